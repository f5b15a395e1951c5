using System.Text;

namespace LansaLix
{
    /// <summary>
    /// CRC-32 (the IEEE polynomial, as zip uses) of a string's UTF-8 bytes: the game's symbols and
    /// mapping ids compare by it.
    /// </summary>
    public static class CoreCRC
    {
        private static readonly uint[] table = BuildTable();

        public static uint GenerateCRC(string text)
        {
            uint crc = 0xFFFFFFFFu;
            if (text != null)
            {
                foreach (byte b in Encoding.UTF8.GetBytes(text))
                    crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        private static uint[] BuildTable()
        {
            var result = new uint[256];
            for (uint n = 0; n < 256; ++n)
            {
                uint c = n;
                for (int k = 0; k < 8; ++k)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                result[n] = c;
            }
            return result;
        }
    }
}
