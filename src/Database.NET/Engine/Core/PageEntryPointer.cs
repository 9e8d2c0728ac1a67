/*
 * Locates an entry by a page position plus an entry index, and turns it into a fixed 10-byte
 * record that is read from or written to a page at a given position.
 */
using System;
using System.Text;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Engine.Core
{
    class PageEntryPointer : IFixedStorageObject
    {
        public long PagePosition { get; set; }
        public short EntryPosition { get; set; }

        /// <summary>
        /// 8 bytes for PagePosition plus 2 for EntryPosition; GetBytes and RestoreFromBytes both
        /// depend on this layout.
        /// </summary>
        public int StorageSize => 10;

        public void Retrieve(Page page, int position)
        {
            RestoreFromBytes(page.Read(position, StorageSize));
        }

        public void Store(Page page, int position, IITransaction transaction)
        {
            // Goes through the byte-array Write extension and passes the transaction along.
            page.Write(position, GetBytes(), transaction);
        }

        internal byte[] GetBytes()
        {
            byte[] data = new byte[StorageSize];
            
            Buffer.BlockCopy(BitConverter.GetBytes(PagePosition), 0, data, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(EntryPosition), 0, data, 8, 2);
            
            return data;
        }

        internal void RestoreFromBytes(byte[] data)
        {
            PagePosition = BitConverter.ToInt64(data, 0);
            EntryPosition = BitConverter.ToInt16(data, 8);
        }
    }
}
