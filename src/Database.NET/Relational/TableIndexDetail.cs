/*
 * Stores one index's description as a fixed-size heap entry. The entry holds the base index
 * fields, then the table index id, the owning table id, a one-byte index type and the name's
 * fixed-size field bytes. GetBytes and ReadBytes convert that layout to and from bytes, Store and
 * Retrieve move it to and from a page, and Release clears the name's stored text. SetDatabase must
 * run before any of these, and SetHeap before GetPage, because those calls use the fields they
 * set.
 */
using System;
using Database.NET.Engine.Structures;
using System.Text;
using System.IO;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Relational.ColumnFields;

namespace Database.NET.Relational
{
    internal class TableIndexDetail : IndexDetails ,IFixedStorageObject
    {
        IIDatabase _database;
        DynamicTextField _textField;
        Heap<TableIndexDetail> _heap;
        /// <summary>
        /// Fixed-size bytes that the text field returned for the current name, kept so the old
        /// stored text can be cleared when the name is replaced.
        /// </summary>
        byte[] _nameBytes;
        /// <summary>
        /// Set by every assignment to Name, including the one in ReadBytes, so the next GetBytes
        /// stores the name again through the text field.
        /// </summary>
        bool _nameChanged;
        string _name;

        public TableIndexDetail()
        { }

        public void SetDatabase(IIDatabase database)
        {
            _database = database;
            // The text field uses the database's default encoding, and ReadBytes, GetBytes and
            // Release all depend on it and on _database being set here.
            _textField = new DynamicTextField(_database.DefaultTextEncodingType);
        }

        public override int StorageSize => 35;

        public UInt32 TableIndexDetailId { get; set; }

        public UInt32 TableDetailId { get; set; }

        public IndexType Type { get; set; }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _nameChanged = true;
                _name = value;
            }
        }

        public void Retrieve(Page page, int position)
        {
            var data = page.Read(position, StorageSize);
            ReadBytes(data);
        }

        protected override Page GetPage(Stream stream, long position)
        {
            // Pages load as heap entry pages bound to _heap, so SetHeap must be called before
            // this.
            return PageManager.GetPage<Heap<TableIndexDetail>.EntryPage>(stream, position, d => d.Initialize(_heap));
        }

        public void SetHeap(Heap<TableIndexDetail> heap)
        {
            _heap = heap;
        }

        public void Store(Page page, int position, IITransaction transaction)
        {
            page.Write(position, GetBytes(transaction), transaction);
        }     

        public override byte[] GetBytes(IITransaction transaction)
        {
            var bytes = base.GetBytes(transaction);
            // The derived fields follow the base's bytes: 4 for the table index id, 4 for the
            // table id, 1 for the type, then the name slot.
            var offset = base.StorageSize;
            Buffer.BlockCopy(BitConverter.GetBytes(TableIndexDetailId), 0, bytes, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(TableDetailId), 0, bytes, offset, 4);
            offset += 4;
            bytes[offset] = (byte)Type;
            offset += 1;
            // The name goes through the text field only when it has changed, and any previously
            // stored value is cleared first so it is not left behind.
            if (_nameChanged)
            {
                if (_nameBytes != null)
                {
                    ((IIField)_textField).Clear(_database, _nameBytes, transaction);
                }
                _nameBytes = ((IIField)_textField).GetBytes(_database, transaction, Name);
            }

            Buffer.BlockCopy(_nameBytes, 0, bytes, offset, _nameBytes.Length);

            _nameChanged = false;
            return bytes;
        }

        public override void ReadBytes(byte[] data)
        {
            base.ReadBytes(data);
            // Mirrors the GetBytes layout; the name slot is as long as the text field's
            // StorageSize and is turned back into a string through the database.
            int offset = base.StorageSize;
            TableIndexDetailId = BitConverter.ToUInt32(data, offset);
            offset += 4;
            TableDetailId = BitConverter.ToUInt32(data, offset);
            offset += 4;
            Type = (IndexType)data[offset];
            offset += 1;
            _nameBytes = new byte[((IIField)_textField).StorageSize];
            Buffer.BlockCopy(data, offset, _nameBytes, 0, _nameBytes.Length);
            Name = (string)((IIField)_textField).GetValue(_database, _nameBytes);
        }


        public void Release(IITransaction transaction)
        {
            var page = GetPage(_database.Stream, PageEntryPointer.PagePosition);
            var field = new DynamicTextField(_database.DefaultTextEncodingType);
            // Offset 9 past the base data skips the two 4-byte ids and the type byte to reach the
            // name slot, which is then cleared.
            var data = page.Read(PageEntryPointer.EntryPosition + base.StorageSize + 9, ((IIField)field).StorageSize);
            ((IIField)field).Clear(_database, data, transaction);
        }


        public void Clear(Page page, int position, IITransaction transaction)
        {
            throw new Exception("Clear name and index pages");
        }


 
    }
}
