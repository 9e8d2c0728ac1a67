/*
 * Stores a table's definition as a 31-byte record: the IndexDetails base bytes come first, then a
 * 4-byte table id, a 1-byte temporary flag and a dynamic text slot for the name. GetBytes and
 * ReadBytes extend the base serialization starting at base.StorageSize, and Store and Retrieve
 * move those bytes to and from a page. SetDatabase must be called first because it creates the
 * text field, and SetHeap supplies the heap that GetPage passes to entry pages.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using Database.NET.Relational.ColumnFields;
using System;
using System.Text;
using static Database.NET.Engine.Structures.Heap<Database.NET.Relational.TableDetail>;

namespace Database.NET.Relational
{
    internal class TableDetail : IndexDetails, IFixedStorageObject
    {

        public TableDetail()
        { }

        public TableDetail(long streamPosition)  : base(streamPosition)
        {

        }


        public void SetDatabase(IIDatabase database)
        {
            _database = database;
            _textField = new DynamicTextField(_database.DefaultTextEncodingType);
        }
        public override int StorageSize { get { return 31; } }
        public uint TableDetailId { get; set; }
        public bool Temporary { get; set; }


        public string Name {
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

        /// <summary>
        /// Reads all StorageSize bytes and decodes them through ReadBytes.
        /// </summary>
        public void Retrieve(Page page, int position)
        {
            var data = page.Read(position, StorageSize);
            ReadBytes(data);
        }

        protected override Page GetPage(System.IO.Stream stream, long position)
        {
            // Entry pages are initialized with the heap given to SetHeap, so SetHeap must be
            // called before any pages are loaded.
            return PageManager.GetPage<EntryPage>(stream, position, d => d.Initialize(_heap));
        }

        private Heap<TableDetail> _heap;
        public void SetHeap(Heap<TableDetail> heap)
        {
            _heap = heap;
        }

        public void Store(Page page, int position, IITransaction transaction)
        {
            page.Write(position, GetBytes(transaction), transaction);
        }

        /// <summary>
        /// Starts from the base buffer and fills the bytes after the base portion: the id, then the
        /// flag, then the name slot.
        /// </summary>
        public override byte[] GetBytes(IITransaction transaction)
        {
            var data = base.GetBytes(transaction);
            var offset = base.StorageSize;

            Buffer.BlockCopy(BitConverter.GetBytes(TableDetailId), 0, data, offset, 4);
            offset += 4;
            data[offset] = Temporary ? (byte)1 : (byte)0;
            offset++;

            // A changed name gets new dynamic storage, and any old content is cleared first.
            if (_nameChanged)
            {
                if (_nameBytes != null)
                {
                    _textField.Clear(_database, _nameBytes, transaction);
                }
                _nameBytes = _textField.GetBytes(_database, transaction, Name);
            }
            Buffer.BlockCopy(_nameBytes, 0, data, offset, _nameBytes.Length);
            _nameChanged = false;


            return data;
        }



        public override void ReadBytes(byte[] data)
        {
            base.ReadBytes(data);
            var offset = base.StorageSize;


            TableDetailId = BitConverter.ToUInt32(data, offset);
            offset += 4;
            Temporary = data[offset] == 1;
            offset++;


            _nameBytes = new byte[_textField.StorageSize];
            Buffer.BlockCopy(data, offset, _nameBytes, 0, _nameBytes.Length);
            // Goes through the Name setter, which marks the name as changed, so the next GetBytes
            // clears the current content and stores the name again.
            Name = (string)_textField.GetValue(_database, _nameBytes);

        }

        public void Release(IITransaction transaction)
        {
            var page = GetPage(_database.Stream, PageEntryPointer.PagePosition);
            // The name slot sits after the base bytes plus 5 more: 4 for the table id and 1 for
            // the temporary flag.
            _textField.Clear(_database, page.Read(PageEntryPointer.EntryPosition + base.StorageSize + 5, _textField.StorageSize), transaction);
        }
        public void Clear(Page page, int position, IITransaction transaction)
        {

        }


        private IIDatabase _database;

        private IIField _textField;
        private byte[] _nameBytes;
        private bool _nameChanged;
        private string _name;
    }
}
