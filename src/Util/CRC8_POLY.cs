/*
 * Names five 8-bit CRC variants, each paired with its own byte-sized value.
 */
namespace TuyaSmart.Util
{
    public enum CRC8_POLY
    {
        CRC8 = 0xD5,
        CRC8_CCITT = 0x07,
        CRC8_DALLAS_MAXIM = 0x31,
        CRC8_SAE_J1850 = 0x1D,
        CRC_8_WCDMA = 0x9B
    }
}
