/*
 * Persists one index column entry as a fixed 13-byte record: the index column id, index id and
 * column id as 4-byte integers, then the sort order as one byte. Retrieve and Store use the same
 * offsets (0, 4, 8 and 12), and both remember the record's page and position.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using System;
using System.Text;

namespace Database.NET.Relational
{
    internal class TableIndexColumnDetail : IFixedStorageObject
    {
        private IIDatabase _database;

        private Page _page;
        private int _position = -1;

        public int StorageSize { get { return 13; } }

        public uint TableIndexColumnDetailId { get; set; }
        public uint TableIndexDetailId { get; set; }
        public uint ColumnDetailId { get; set; }

        public Sorting Sort { get; set; }

        public void Retrieve(Page page, int position)
        {
            _page = page;
            _position = position;

            TableIndexColumnDetailId = page.ReadUInt(position);
            TableIndexDetailId = page.ReadUInt(position + 4);
            ColumnDetailId = page.ReadUInt(position + 8);
            // Byte 12 holds the sort value cast to a byte, so only Sorting values that fit in one
            // byte round-trip.
            Sort = (Sorting)page.ReadByte(position + 12);
        }

        public void Store(Page page, int position, IITransaction transaction)
        {
            _page = page;
            _position = position;
            // The whole record is built in a 13-byte buffer and written with a single page.Write
            // call under the given transaction.
            var data = new byte[StorageSize];

            Buffer.BlockCopy(BitConverter.GetBytes(TableIndexColumnDetailId), 0, data, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(TableIndexDetailId), 0, data, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(ColumnDetailId), 0, data, 8, 4);
            data[12] = (Byte)Sort;
            page.Write(position, data, transaction);
        }

        public void Release(IITransaction transaction)
        {

        }
        public void SetDatabase(IIDatabase database)
        {
            _database = database;
        }
        public void Clear(Page page, int position, IITransaction transaction)
        {

        }
    }
}
