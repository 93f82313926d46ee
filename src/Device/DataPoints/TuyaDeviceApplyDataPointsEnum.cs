/*
 * Three numbered choices, 1 to 3; All's value 3 equals the other two ORed together.
 */
namespace TuyaSmart.Device.DataPoints
{
    public enum TuyaDeviceApplyDataPointsEnum
    {
        Changed = 1,
        Set = 2,
        All = 3,
    }
}
