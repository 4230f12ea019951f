using ZalnoBex.Ipc;

namespace ZalnoBex.Services;

/// <summary>
/// Creates printer installers bound to a specific spooler connection. Because proxies and tunnels are recreated
/// on every sync cycle, the installer cannot be DI-registered at startup and has to be built on demand instead.
/// </summary>
internal interface IPrinterInstallerFactory
{
    /// <summary>
    /// Takes the connection of the current sync cycle, so do not cache the installer across cycles.
    /// </summary>
    IPrinterInstaller Create(IWorkerIpcConnection connection);
}
