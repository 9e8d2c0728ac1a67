/*
 * Represents one fixed 18-byte transaction slot stored directly in a stream: an Active flag, a
 * page position, a page offset and a Ready flag.
 */
using System;
using System.IO;
using System.Text;
using Database.NET.Structures;

namespace Database.NET.Engine.Core.Transactions
{
    class TransactionBlockEntry
    {
        /// <summary>
        /// 1 byte Active + 8 PagePosition + 8 PageOffset + 1 Ready, at offsets 0, 1, 9 and 17.
        /// </summary>
        public static int Size => 18;
        public bool Active { get; set; }
        public bool Ready { get; set; }
        public long PagePosition { get; set; }
        public long PageOffset { get; set; }
        
        public void Retrieve(Stream stream, long position)
        {
            // Fields are read in the same order that Store lays them out, so the two methods must
            // change together.
            stream.Position = position;
            Active = stream.ReadBool();
            PagePosition = stream.ReadLong();
            PageOffset = stream.ReadLong();
            Ready = stream.ReadBool();
        }

        public void Store(Stream stream, long position)
        {
            byte[] data = new byte[Size];
            Buffer.BlockCopy(BitConverter.GetBytes(Active), 0, data, 0, 1);
            Buffer.BlockCopy(BitConverter.GetBytes(PagePosition), 0, data, 1, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(PageOffset), 0, data, 9, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(Ready), 0, data, 17, 1);

            stream.Position = position;
            stream.Write(data);
        }
    }
}
