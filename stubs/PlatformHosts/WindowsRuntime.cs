// Stand-in for the Windows Runtime members DeviceIdentityProvider calls: Windows.System.Profile.SystemIdentification
// (the system id comes from /etc/machine-id, a stored id like the Registry source) and
// Windows.Security.Cryptography.CryptographicBuffer.EncodeToHexString. The id is a byte array here (an IBuffer there).
namespace Windows.System.Profile
{
    public enum SystemIdentificationSource
    {
        None,
        Registry,
    }

    public sealed class SystemIdentificationInfo
    {
        internal SystemIdentificationInfo(byte[]? id, SystemIdentificationSource source)
        {
            Id = id;
            Source = source;
        }

        public byte[]? Id { get; }

        public SystemIdentificationSource Source { get; }
    }

    public static class SystemIdentification
    {
        private const string MachineIdFile = "/etc/machine-id";

        public static SystemIdentificationInfo GetSystemIdForPublisher()
        {
            var text = global::System.IO.File.Exists(MachineIdFile) ? global::System.IO.File.ReadAllText(MachineIdFile).Trim() : "";
            try
            {
                return text.Length > 0
                    ? new SystemIdentificationInfo(global::System.Convert.FromHexString(text), SystemIdentificationSource.Registry)
                    : new SystemIdentificationInfo(null, SystemIdentificationSource.None);
            }
            catch (global::System.FormatException)
            {
                return new SystemIdentificationInfo(null, SystemIdentificationSource.None);
            }
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static string EncodeToHexString(byte[] buffer) => global::System.Convert.ToHexStringLower(buffer);
    }
}
