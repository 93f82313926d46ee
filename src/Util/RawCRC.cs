/*
 * Computes the same reflected CRC-32 as Crc32Original (polynomial 0xEDB88320, initial value all
 * ones, final inversion) bit by bit instead of through a lookup table.
 */
namespace TuyaSmart.Util
{
    class RawCRC
    {
        public static uint ComputeChecksum(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            if (bytes.Length != 0)
            {
                for (int i = 0; i < bytes.Length; ++i)
                {
                    uint b = bytes[i];
                    uint poly = 0xEDB88320;

                    // First of eight reflected shift steps on the low byte of crc XOR b: shift
                    // right one bit and XOR in the polynomial when the bit shifted out was 1.
                    uint tableIndex = ((b ^ crc) & 0xff) >> 1;
                    uint temp = tableIndex ^ poly;
                    if ((((b ^ crc) & 0xff) % 2) == 1) tableIndex = temp;

                    // The next seven blocks repeat that step, so after all eight, tableIndex
                    // equals the entry Crc32Original's table holds for this byte.
                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    temp = tableIndex >> 1;
                    if ((tableIndex % 2) == 1) { temp ^= poly; }
                    tableIndex = temp;

                    uint crc_temp = crc >> 8;

                    crc = crc_temp ^ tableIndex;
                }
                crc = ~crc;
            }
            else
            {
                // Empty input returns 0, the same value the inverted all-ones register would give.
                crc = 0x00000000;
            }
            return crc;
        }
    }
}
