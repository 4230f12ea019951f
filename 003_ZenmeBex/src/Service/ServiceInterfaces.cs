/*
 * Declares the contracts the client's services are resolved by, from time and file storage to
 * scheduled tasks and cloud access. It also defines the options bound from the PrintServer
 * configuration section for the local print server.
 */
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Model;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Sdk.Models.DestinationTokens;

namespace ZenmeBex.Service;

public interface IAppContextSupplier
{
    IAppContext GetAppContext();
}

public interface ICleaner
{
    void DeleteFile(string path);

    void DeleteDirectory(string path);

    void DeleteFileSystemEntry(string path);
}

public interface IClock
{
    DateTime Now { get; }

    DateTime NowUtc { get; }

    DateTimeOffset OffsetNow { get; }

    DateTimeOffset OffsetNowUtc { get; }
}

public interface IFileSerializer
{
    /// <summary>
    /// The caller supplies the JsonTypeInfo, so reading and writing use the given metadata for T;
    /// the result may be null.
    /// </summary>
    T? DeserializeFromFile<T>(string filePath, JsonTypeInfo<T> typeInfo);

    void SerializeToFile<T>(string file, T value, JsonTypeInfo<T> typeInfo);
}

public interface IScheduledTask
{
    string Key { get; }

    bool IsRunning { get; }

    void Start();

    Task StopAsync();
}

public interface IScheduledService
{
    bool IsRunning(string scheduledTaskName);

    void Start(string scheduledTaskName);

    Task StopAsync(string scheduledTaskName);
}

public interface ICloudClientFactory
{
    OptimiCaptureClient CreateClient(Uri serverUri);

    OptimiCaptureClient CreateAuthenticatedClient();
}

public interface IAccessResolver
{
    /// <summary>
    /// T selects the kind of destination token. UploadClientFactory treats null as no personal
    /// token and uploads to the cloud's node instead.
    /// </summary>
    Task<T?> ResolveAccessAsync<T>(InstalledPrinterServerInfo printerInfo) where T : IAccessToken;
}

public interface IUserInfoService
{
    Task<UserInfo> GetUserInfoAsync(bool includeDevicePermissions, bool includeUserPermissions);
}

public interface ISsoUsernameSupplier
{
    Task<string?> GetCurrentUsernameAsync();
}

public interface IDownloadDocumentsService
{
    Task DownloadDocuments();
}

public interface ISetupNLog
{
    void Setup();
}

/// <summary>
/// Addresses and ports of the local print server that installed printers point at.
/// </summary>
public sealed class PrintServerOptions
{
    /// <summary>
    /// Defaults to an empty string, and both ports default to 0 when the section leaves them unset.
    /// </summary>
    public string BindAddress { get; set; } = "";

    public int LpdPort { get; set; }

    public int IppPort { get; set; }
}
