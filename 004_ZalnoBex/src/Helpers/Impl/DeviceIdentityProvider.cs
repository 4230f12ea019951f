/*
 * Produces an identifier for the current Windows machine by trying three sources in order: the
 * Windows per-publisher system ID, the registry MachineGuid, and finally a random GUID kept in app
 * preferences. The first two return null on any exception or empty value, so the chain falls
 * through to the next source.
 */
using System.Runtime.Versioning;
using Windows.Security.Cryptography;
using Windows.System.Profile;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using RegistryView = Microsoft.Win32.RegistryView;

namespace ZalnoBex.Helpers.Impl
{
    [SupportedOSPlatform("Windows10.0.19041.0")]
    public sealed class DeviceIdentityProvider : IDeviceIdentityProvider
    {
        public string GetDeviceIdentifier()
        {
            // The first non-null source wins, so preferences are read or written only when both
            // system sources yield nothing.
            return GetSystemIdForPublisher()
                   ?? GetMachineGuid()
                   ?? GetOrCreateInstallationId();
        }

        private static string GetOrCreateInstallationId()
        {
            var stored = Preferences.Default.Get("DeviceIdentifier", string.Empty);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored;
            }

            // Format "N" gives 32 hex digits with no hyphens; it is saved so later calls return
            // the same value.
            var installationId = Guid.NewGuid().ToString("N");
            Preferences.Default.Set("DeviceIdentifier", installationId);
            return installationId;
        }

        private static string GetSystemIdForPublisher()
        {
            try
            {
                var systemIdentificationInfo = SystemIdentification.GetSystemIdForPublisher();
                // Source None means Windows has no identity to give, and Id may be null or empty;
                // either case falls through to return null.
                if (systemIdentificationInfo.Source != SystemIdentificationSource.None && systemIdentificationInfo.Id?.Length > 0)
                {
                    return CryptographicBuffer.EncodeToHexString(systemIdentificationInfo.Id);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private static string GetMachineGuid()
        {
            try
            {
                // Registry64 makes a 32-bit process read the native key instead of the redirected
                // one; a missing subkey gives null, which the ?. below handles.
                using var reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

                if (reg?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid;
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }
    }
}
