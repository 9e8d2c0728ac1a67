/*
 * Copies an integer's bytes, in the machine's byte order from BitConverter, into an existing array
 * at an offset: 8 bytes for long and ulong, 4 for int and uint. A long written at position 4 fills
 * indexes 4 to 11, so the array needs at least 12 bytes or BlockCopy throws.
 */
using System;

namespace Database.NET
{
    internal static class ByteArrayExtensions
    {
        public static void Write(this byte[] array, int position, ulong data)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, array, position, 8);
        }

        public static void Write(this byte[] array, int position, long data)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, array, position, 8);
        }

        public static void Write(this byte[] array, int position, uint data)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, array, position, 4);
        }

        public static void Write(this byte[] array, int position, int data)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(data), 0, array, position, 4);
        }
    }
}
