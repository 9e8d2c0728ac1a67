/*
 * Adds typed read and write helpers to Page. Each Write overload turns its value into bytes with
 * BitConverter, in the machine's byte order, and hands them to Page.Write as a delegate along with
 * the position and transaction. Each reader except ReadByte calls Page.Read with the position, the
 * value's byte width and a delegate that decodes that many bytes from the page's Data buffer
 * through the IIPage interface.
 */
using System;
using System.Text;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Structures;

namespace Database.NET.Engine.Core
{
    static class PageExtensions
    {
        #region Write

        public static void Write(this Page page, int position, byte[] data, IITransaction transaction)
        {
            // The delegate returns the caller's own array, not a converted copy.
            page.Write(() =>
            {
                return data;
            }, position, transaction);
        }

        public static void Write(this Page page, int position, bool data, IITransaction transaction)
        {
            page.Write(() =>
            {
                // BitConverter encodes a bool as a single byte, 1 for true and 0 for false.
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, ulong data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, long data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, uint data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, int data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, ushort data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, short data, IITransaction transaction)
        {
            page.Write(() =>
            {
                return BitConverter.GetBytes(data);
            }, position, transaction);
        }

        public static void Write(this Page page, int position, byte data, IITransaction transaction)
        {
            page.Write(() =>
            {
                // A single byte needs no conversion, so it is wrapped in a one-element array.
                return new byte[] { data };
            }, position, transaction);
        }

        #endregion

        #region Read

        public static byte ReadByte(this Page page, int position)
        {
            // Unlike the other readers, this one indexes Data directly and does not go through
            // Page.Read, so whatever Page.Read does around a read does not happen here.
            return ((IIPage)page).Data[position];
        }

        public static ulong ReadULong(this Page page, int position)
        {
            // The 8 after position is the number of bytes the decoder consumes; it must match the
            // type's width, as 4 does for ReadInt and 2 for ReadShort.
            return page.Read(() =>
            {
                return BitConverter.ToUInt64(((IIPage)page).Data, position);
            }, position, 8);
        }

        public static long ReadLong(this Page page, int position)
        {
            return page.Read(() =>
            {
                return BitConverter.ToInt64(((IIPage)page).Data, position);
            }, position, 8);
        }

        public static uint ReadUInt(this Page page, int position)
        {
            return page.Read(() =>
            {
                return BitConverter.ToUInt32(((IIPage)page).Data, position);
            }, position, 4);
        }

        public static int ReadInt(this Page page, int position)
        {
            return page.Read(() =>
            {
                return BitConverter.ToInt32(((IIPage)page).Data, position);
            }, position, 4);
        }

        public static ushort ReadUShort(this Page page, int position)
        {
            return page.Read(() =>
            {
                return BitConverter.ToUInt16(((IIPage)page).Data, position);
            }, position, 2);
        }

        public static short ReadShort(this Page page, int position)
        {
            return page.Read(() =>
            {
                return BitConverter.ToInt16(((IIPage)page).Data, position);
            }, position, 2);
        }

        public static bool ReadBool(this Page page, int position)
        {
            return page.Read(() =>
            {
                // ToBoolean reads one byte and returns true for any nonzero value, so values
                // written by the bool Write overload read back unchanged.
                return BitConverter.ToBoolean(((IIPage)page).Data, position);
            }, position, 1);
        }

        #endregion
    }
}
