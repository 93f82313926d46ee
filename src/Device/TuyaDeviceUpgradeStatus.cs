/*
 * Upgrade states; negative values mark unknown or in-progress states, 0 means no upgrade.
 */
namespace TuyaSmart.Device
{
    public enum TuyaDeviceUpgradeStatus
    {
        UNKNOWN = -2,
        UPGRADING = -1,
        NO_UPGRADE = 0,
        HAS_UPGRADE = 1,
        HAS_FORCE_OR_REMIND_UPGRADE = 2,
        HAS_CHECK_UPGRADE = 3,
    }
}
