/*
 * Computes a 32-bit hash of a string, taken as its UTF-8 bytes, or of a byte array: four-byte
 * blocks are mixed into a state seeded with the input length, any leftover bytes are folded in,
 * and a final series of shifts and multiplications scrambles the result.
 */
using System.Text;

namespace Database.NET.Helpers
{
    internal class MurmurHash2
    {
        private const uint m = 0x5bd1e995;
        private const int r = 24;

        public static uint Hash(string data)
        {
            return Hash(Encoding.UTF8.GetBytes(data));
        }

        public static uint Hash(byte[] data)
        {
            return Hash(data, 0xc58f1a7a);
        }

        public static uint Hash(byte[] data, uint seed)
        {
            var length = data.Length;
            // Empty input returns 0 whatever the seed.
            if (length == 0)
                return 0;
            var h = seed ^ (uint)length;
            int currentIndex = 0;
            while (length >= 4)
            {
                // Bytes combine little-endian, so 01 02 03 04 gives 0x04030201.
                uint k = (uint)(data[currentIndex++] | data[currentIndex++] << 8 | data[currentIndex++] << 16 | data[currentIndex++] << 24);
                k *= m;
                k ^= k >> r;
                k *= m;

                h *= m;
                h ^= k;
                length -= 4;
            }
            // Handles the 0 to 3 trailing bytes; with none, no case matches and only the final
            // mixing runs.
            switch (length)
            {
                case 3:
                    h ^= (ushort)(data[currentIndex++] | data[currentIndex++] << 8);
                    h ^= (uint)(data[currentIndex] << 16);
                    h *= m;
                    break;
                case 2:
                    h ^= (ushort)(data[currentIndex++] | data[currentIndex] << 8);
                    h *= m;
                    break;
                case 1:
                    h ^= data[currentIndex];
                    h *= m;
                    break;
            }

            // Final mixing spreads high bits into low ones.
            h ^= h >> 13;
            h *= m;
            h ^= h >> 15;

            return h;
        }
    }
}
