/*
 * Runs a sign-in based on the current Windows account and shares one in-flight attempt among
 * concurrent callers. ExecuteAuthAsync guards a single stored task under a lock.
 * ExecuteAuthCoreAsync checks the Windows identity, resolves server locations and hands them to a
 * Microsoft auth provider, then raises login and printer-sync events on success. Unexpected errors
 * become failure results, while the interactive-required exception passes through to the caller.
 */
using ZenmeBex.Event;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Services;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using Microsoft.Extensions.Logging;
using System.Security.Principal;

namespace ZalnoBex.Services.Impl;

/// <summary>
/// Initiates system account based authentication
/// </summary>
internal sealed class SystemAccountAuthService(
    ILoggerFactory _loggerFactory,
    IEventBus _eventBus,
    IExternalAuthDiscoveryClient _discoveryClient,
    IServerLocationsSupplier _serverLocationsSupplier
) : ISystemAccountAuthService
{
    private readonly object _lock = new();
    /// <summary>
    /// Holds the running attempt. It is set under the lock in ExecuteAuthAsync and cleared in the
    /// finally block when the attempt ends.
    /// </summary>
    private Task<ExternalAuthResult>? _currentTask;
    
    /// <inheritdoc />
    public bool IsPlatformSupported => true;

    /// <inheritdoc />
    public Task<ExternalAuthResult> ExecuteAuthAsync(bool allowInteractiveLogin, String? serverLocation)
    {
        lock (_lock)
        {
            // Parameters from later callers are ignored while a task is running; they receive the
            // first caller's task. A finished task is never handed out again, even when it finished
            // before it was stored.
            return _currentTask is { IsCompleted: false } ? _currentTask : _currentTask = ExecuteAuthCoreAsync(allowInteractiveLogin, serverLocation);
        }
    }

    private async Task<ExternalAuthResult> ExecuteAuthCoreAsync(
        bool allowInteractiveLogin,
        String? serverLocation
    )
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();

            // Only Microsoft accounts go on; any other account type gets a failure result before
            // the location supplier is asked.
            if (!identity.IsMicrosoftAccount())
            {
                return ExternalAuthResult.Failure(
                    "Non-interactive login is not supported for this Windows account type"
                );
            }

            // A null or empty serverLocation uses the supplier's list. Any other value becomes a
            // one-element array holding a single custom location.
            var serviceLocations = String.IsNullOrEmpty(serverLocation) ? await _serverLocationsSupplier.GetServerLocations() : [ServerLocation.CreateCustom(serverLocation)];

            var wamAuthProvider = new WindowsMicrosoftAuthProvider(_loggerFactory.CreateLogger<WindowsMicrosoftAuthProvider>(), _discoveryClient);

            // The identity is disposed when this method ends, so the context must not be used
            // after the awaited provider call.
            var wamAuthContext = new MicrosoftAuthContext(identity, allowInteractiveLogin);

            // No handler is attached, so phase reports from the provider are not observed here.
            var progress = new Progress<ExternalAuthPhase>();

            var authResult = await wamAuthProvider.ExecuteAuthAsync(wamAuthContext, serviceLocations, progress);

            if (authResult.IsSuccess)
            {
                //  Login succeeded
                _eventBus.Event(new LoginSuccessEvent());
                _eventBus.Event(new SynchronizePrintersEvent(true, false));
            }
            return authResult;
        }
        catch (InteractiveAuthRequiredException)
        {
            // Rethrown unchanged so callers can react to the need for interactive login instead of
            // getting a generic failure.
            throw;
        }
        catch (Exception e)
        {
            // All other exceptions are logged and turned into a failure result, so the returned
            // task does not fault for them.
            _loggerFactory.CreateLogger<SystemAccountAuthService>().LogError(e, "Unexpected error occurred executing auth service");
            return ExternalAuthResult.Failure("An unexpected error occurred, check the logs for more information or contact support");
        }
        finally
        {
            // Clearing the field lets the next ExecuteAuthAsync call start a fresh attempt instead
            // of reusing this one.
            _currentTask = null;
        }
    }
}
