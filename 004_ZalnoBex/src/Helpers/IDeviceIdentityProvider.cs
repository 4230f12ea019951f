/*
 * Supplies a string that identifies the current device.
 */
namespace ZalnoBex.Helpers
{
    public interface IDeviceIdentityProvider
    {
        string GetDeviceIdentifier();
    }
}
