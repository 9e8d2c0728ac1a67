/*
 * Persists one column's definition as a fixed 40-byte record inside a page: a column id, an owning
 * table id and a field type id, then the name and the metadata, each held in a dynamic field slot
 * that refers to separately stored content, then a primary-key flag and a sort byte. SetDatabase
 * must run first because it creates the two dynamic fields that Retrieve, Store and Release use.
 * Retrieve and Store both remember the page and position, which Release later uses to find and
 * free the dynamic content.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Relational.ColumnFields;
using System;
using System.Text;

namespace Database.NET.Relational
{
    internal class TableColumnDetail : IFixedStorageObject
    {




        /// <summary>
        /// Reads the fields in the same order Store writes them, advancing position by each width.
        /// The raw name and metadata slot bytes are kept so a later Store can reuse them, or clear
        /// them when they are replaced.
        /// </summary>
        public void Retrieve(Page page, int position)
        {
            Page = page;
            Position = position;
            TableColumnDetailId = page.ReadUInt(position);
            position += 4;
            TableDetailId = page.ReadUInt(position);
            position += 4;
            FieldTypeId = page.ReadUShort(position);

            position += 2;
            _nameBytes = page.Read(position, _textField.StorageSize);
            position += _textField.StorageSize;
            // Assigns the backing field rather than Name, so the value is not marked as changed
            // and the next Store writes the existing slot bytes back unchanged.
            _name = (string)_textField.GetValue(Database, _nameBytes);

            _metaBytes = page.Read(position, _binaryField.StorageSize);
            position += _binaryField.StorageSize;
            _metaData = (byte[])_binaryField.GetValue(Database, _metaBytes);

            PrimaryKey = page.ReadBool(position);
            position++;
            Sort = (Sorting)page.ReadByte(position);


        }
        /// <summary>
        /// Builds the whole record in a StorageSize buffer and writes it with one page.Write call
        /// under the given transaction.
        /// </summary>
        public void Store(Page page, int position, IITransaction transaction)
        {
            Page = page;
            Position = position;
            int offset = 0;
            var data = new byte[this.StorageSize];
            Buffer.BlockCopy(BitConverter.GetBytes(TableColumnDetailId), 0, data, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(TableDetailId), 0, data, offset, 4);
            offset += 4;
            Buffer.BlockCopy(BitConverter.GetBytes(FieldTypeId), 0, data, offset, 2);
            offset += 2;


            // Only a changed name gets new dynamic storage, and any old content is cleared first
            // so it is not left behind.
            if (_nameChanged)
            {
                if (_nameBytes != null)
                {
                    _textField.Clear(Database, _nameBytes, transaction);
                }
                _nameBytes = _textField.GetBytes(Database, transaction, Name);
            }
            Buffer.BlockCopy(_nameBytes, 0, data, offset, _nameBytes.Length);
            _nameChanged = false;
            // Advances by the full slot width rather than the number of bytes copied, so the
            // metadata starts at the fixed offset that Retrieve and Release expect.
            offset += _textField.StorageSize;
            

            // Setting the property to an empty array also marks the metadata as changed, so a
            // record whose metadata is null still gets dynamic bytes stored.
            if (_metaData == null)
            {
                Metadata = new byte[0];
            }

            if (_metaDataChanged)
            {
                if (_metaBytes != null)
                {
                    _binaryField.Clear(Database, _metaBytes, transaction);
                }

                _metaBytes = _binaryField.GetBytes(Database, transaction, Metadata);
            }
            Buffer.BlockCopy(_metaBytes, 0, data, offset, _metaBytes.Length);
            _metaDataChanged = false;
            offset += _binaryField.StorageSize;


            // PrimaryKey takes one byte, 1 or 0, and the sort value takes the next byte, matching
            // the order Retrieve reads them.
            data[offset] = Convert.ToByte(PrimaryKey);
            offset++;
            data[offset] = (byte)Sort;
            
            page.Write(position, data, transaction);

        }

        /// <summary>
        /// Frees the dynamic name and metadata content referenced by the record at the remembered
        /// position. It throws when neither Retrieve nor Store has set a position.
        /// </summary>
        public void Release(IITransaction transaction)
        {
            if (Position == -1)
            {
                throw new Exception("The position has not been set");
            }

            // Offset 10 skips the two 4-byte ids and the 2-byte field type. For a record at
            // position 100, the name slot starts at 110 and the metadata slot follows directly
            // after it.
            var nameBytes = Page.Read(Position + 10, this._textField.StorageSize);
            _textField.Clear(Database, nameBytes, transaction);
            var metaBytes = Page.Read(Position + 10 + this._textField.StorageSize, this._binaryField.StorageSize);
            _binaryField.Clear(Database, metaBytes, transaction);


        }

        public int Position { get; private set; } = -1;

        /// <summary>
        /// Creates new dynamic fields, with the text field using the database's default encoding.
        /// </summary>
        public void SetDatabase(IIDatabase database)
        {
            this.Database = database;
            _textField = new DynamicTextField(database.DefaultTextEncodingType);
            _binaryField = new DynamicBinaryField();
        }


        public void Clear(Page page, int position, IITransaction transaction)
        {

        }

        public int StorageSize { get { return 40; } }

        public uint TableColumnDetailId { get; set; }

        public uint TableDetailId { get; set; }

        public ushort FieldTypeId { get; set; }



        /// <summary>
        /// Setting Name, even to the same value, flags it so the next Store clears and replaces its
        /// dynamic storage.
        /// </summary>
        public string Name { get
            {
                return _name;
            }
            set {
                _nameChanged = true;
                _name = value;
            }
        }
        /// <summary>
        /// Metadata uses the same change tracking as Name.
        /// </summary>
        public byte[] Metadata {
            get
            { return _metaData; }
            set
            {
                _metaDataChanged = true;
                _metaData = value;
            }
        }
        public Sorting Sort { get; set; }

        public Page Page { get; private set; }
        public bool PrimaryKey { get; set; }
        public IIDatabase Database { get; private set; }

        private IIField _textField;
        
        private IIField _binaryField;


        /// <summary>
        /// Holds the last stored or retrieved slot bytes for the name, which point to the dynamic
        /// content that Store and Release clear.
        /// </summary>
        private byte[] _nameBytes;
        private bool _nameChanged;
        private string _name;

        private byte[] _metaData;
        private bool _metaDataChanged;
        private byte[] _metaBytes;
    }
}
