/*
 * Three device kinds numbered from 1; the enum's default value 0 names none.
 */
namespace TuyaSmart.Device
{
    public enum TuyaDeviceType
    {
        WifiRegistration = 1,
        Switch = 2,
        LightBulb = 3,
    }
}
