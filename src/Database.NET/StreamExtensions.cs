/*
 * Reads and writes primitive values on a stream as raw bytes in BitConverter's order, which
 * follows the machine's byte order, so data written on one byte order reads back differently on
 * the other. Each ReadX pairs with the Write overload of the same type and uses the same byte
 * count: 8 for long and ulong, 4 for int, 2 for short, 1 for bool and byte. All reads go through
 * Read(length).
 */
using System;
using System.IO;

namespace Database.NET
{
    internal static class StreamExtensions
    {
        public static void Write(this Stream stream, ulong data)
        {
            stream.Write(BitConverter.GetBytes(data));
        }

        public static ulong ReadULong(this Stream stream)
        {
            return BitConverter.ToUInt64(stream.Read(8), 0);
        }

        public static void Write(this Stream stream, int data)
        {
            stream.Write(BitConverter.GetBytes(data));
        }

        public static int ReadInt(this Stream stream)
        {
            return BitConverter.ToInt32(stream.Read(4), 0);
        }

        public static void Write(this Stream stream, long data)
        {
            stream.Write(BitConverter.GetBytes(data));
        }

        public static long ReadLong(this Stream stream)
        {
            return BitConverter.ToInt64(stream.Read(8), 0);
        }

        public static void Write(this Stream stream, bool data)
        {
            stream.Write(BitConverter.GetBytes(data));
        }

        public static bool ReadBool(this Stream stream)
        {
            return BitConverter.ToBoolean(stream.Read(1), 0);
        }

        public static void Write(this Stream stream, short data)
        {
            stream.Write(BitConverter.GetBytes(data));
        }

        public static short ReadShort(this Stream stream)
        {
            return BitConverter.ToInt16(stream.Read(2), 0);
        }

        public static void Write(this Stream stream, byte data)
        {
            stream.Write(new byte[] { data });
        }

        public static byte ReadByte(this Stream stream)
        {
            return stream.Read(1)[0];
        }

        public static void Write(this Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public static void Write(this Stream stream, byte[] data, int length)
        {
            stream.Write(data, 0, length);
        }

        public static void Write(this Stream stream, int start, byte[] data)
        {
            // Writes from start to the end of the array, so a 10-byte array with start 4 writes
            // its last 6 bytes.
            stream.Write(data, start, data.Length - start);
        }

        public static void Write(this Stream stream, int start, byte[] data, int length)
        {
            stream.Write(data, start, length);
        }

        public static byte[] Read(this Stream stream, int length)
        {
            byte[] bytes = new byte[length];

            // With throwOnEndOfStream false, a stream that ends early leaves the rest of the
            // buffer zeroed, so reading an int with only 2 bytes left returns those bytes padded
            // with zeros instead of throwing.
            stream.ReadAtLeast(bytes, length, throwOnEndOfStream: false);

            return bytes;
        }
    }
}
