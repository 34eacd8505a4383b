/*
 * Computes a CRC-32 over shorts, feeding each one as its low byte and then its high byte through a
 * 256-entry table that is built once, when the class is first used.
 */
namespace RenroRo.Shared
{
    /// <summary>
    /// CRC-32 (IEEE polynomial) of a sequence of shorts, each taken as two bytes, low byte first.
    /// </summary>
    internal class Crc32Calculator
    {
        private static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // Each entry takes eight one-bit shifts, xoring in the reflected polynomial
                // whenever the bit shifted out is 1.
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Reads only the first count values; count 0 skips the loop and returns ~0xFFFFFFFF, which
        /// is 0.
        /// </summary>
        public uint Compute(short[] values, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < count; i++)
            {
                crc = Table[(crc ^ (byte)values[i]) & 0xFF] ^ (crc >> 8);
                // The short widens to int and shifts arithmetically, so the byte cast yields its
                // high byte; -1 feeds 0xFF twice.
                crc = Table[(crc ^ (byte)(values[i] >> 8)) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }
    }
}
