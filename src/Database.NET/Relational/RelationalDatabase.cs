/*
 * Opens or creates a relational database on a single stream, writing or reading a small header
 * (format version, migration number, text encoding, creation time) followed by the storage details
 * for a blob store and four metadata heaps that describe tables, columns, indexes and index
 * columns. Initialize must run first: it wires the page manager, transaction log and page queue,
 * then creates or opens the heaps and calls LoadTables to rebuild in-memory TableInfo schemas and
 * Table objects from the stored records. Schema changes such as AddTable, CreateIndex, DropTable
 * and RenameTable write heap records inside a Transaction and keep the in-memory lists in step
 * with them. All schema records draw their ids from one shared counter, _nextSchemaId. A static
 * set of stream hash codes stops the same stream from backing two open databases at once.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.PageIos;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using Database.NET.Helpers;
using Database.NET.Relational.ColumnFields;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Database.NET.Relational
{
    /// <summary>
    /// Implements both the public relational interface and the internal database interface, so the
    /// storage layer reads the stream, blob and page size back through the explicit IIDatabase
    /// members.
    /// </summary>
    internal class RelationalDatabase : IRelationalDatabase, IIDatabase
    {
        /// <summary>
        /// In-memory schemas in load or creation order; table names here are compared with their
        /// original case, unlike the _tables keys.
        /// </summary>
        private List<TableInfo> _tableSchemas = new List<TableInfo>();

        Blob _blob;

        /// <summary>
        /// Tables keyed by upper-cased name, so the indexer and drop lookups ignore case.
        /// </summary>
        private Dictionary<string, Table> _tables = new Dictionary<string, Table>();

        /// <summary>
        /// Static, so it is shared by every instance; it holds the hash code of each stream
        /// currently owned by an undisposed database.
        /// </summary>
        private static HashSet<int> _openStreams = new HashSet<int>();

        TextEncodingType _defaultTextEncoding;

        /// <summary>
        /// Fixed page size handed to the storage layer; it is not read from or stored in the
        /// header.
        /// </summary>
        int IIDatabase.PageSize => 8192;

        Blob IIDatabase.Blob => _blob;

        Stream _stream;

        DateTime _createdTime;

        int _currentMigration;

        bool _isNew;

        PageManager _pageManager;

        TransactionLog _transactionLog;

        Heap<TableDetail> _tableDetails;

        Heap<TableIndexDetail> _tableIndexDetails;

        Heap<TableIndexColumnDetail> _tableIndexColumnDetails;

        Stream IIDatabase.Stream => _stream;

        /// <summary>
        /// Column records are exposed internally, unlike the other heaps, so other types in the
        /// assembly can reach them.
        /// </summary>
        internal Heap<TableColumnDetail> ColumnDetails { get; private set; }

        /// <summary>
        /// Single counter for table, column, index and index-column record ids. LoadTables sets it
        /// one past the highest stored id, and each new record takes the current value and then
        /// increments it.
        /// </summary>
        uint _nextSchemaId;

        public bool Disposed { get; private set; }  

        /// <summary>
        /// Pages are written by StandardPageIo, with no password.
        /// </summary>
        internal RelationalDatabase(Stream stream, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            Initialize(stream, new StandardPageIo(), defaultTextEncoding);
        }

        /// <summary>
        /// Pages go through AesPageIo, which is built from the password, so the same password must
        /// be supplied again to reopen the stream.
        /// </summary>
        internal RelationalDatabase(Stream stream, string password, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            Initialize(stream, new AesPageIo(password), defaultTextEncoding);
        }
        private void Initialize(Stream stream, IPageIo pageIo, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            // Rejects a stream already registered by another live instance; the entry is only
            // added at the end of a successful Initialize and removed by Dispose.
            if(_openStreams.Contains(stream.GetHashCode()))
            {
                throw new Exception("The stream is already open in a database");
            }

            this._stream = stream;
            // The header is always read or written from the start of the stream, whatever its
            // current position.
            stream.Position = 0;

            bool newFile = false;

            // An empty stream is treated as a new database, and the header is written; any other
            // stream must start with format version 2.
            if (stream.Length == 0)
            {
                newFile = true;
                //Save the version
                stream.Write(2);
                //Save the MIgrateVersion
                stream.Write(_currentMigration);

                this._isNew = true;
            }
            else
            {
                var version = stream.ReadInt();

                if(version != 2)
                {
                    throw new Exception("Database version is incorrect");
                }

                // The stored migration number replaces the default of 0 that a new file writes.
                _currentMigration = stream.ReadInt();

                this._isNew = false;
            }

            // Wiring order matters: the log stream and block entries take the page manager, and
            // the page manager is initialized with the page queue before the block entries, the
            // log and the queue are initialized against the stream.
            _pageManager = new PageManager(this, pageIo);
            CacheCleaner.RegisterCleanableCached(_pageManager);

            var transactionLogStream = new TransactionLogStream(this, _pageManager);
            var blockEntries = new TransactionBlockEntries(this);

            _transactionLog = new TransactionLog(this, transactionLogStream);
            PageQueue pageQueue = new PageQueue();

            _pageManager.Initialize(pageQueue);
            blockEntries.Initialize(stream, _pageManager);
            _transactionLog.Initialize(stream, _pageManager, blockEntries, 50, TimeSpan.FromSeconds(60), 10000000 * 5);
            pageQueue.Initialize(stream, _pageManager);

            // Continues the header right after the version and migration integers, so the stream
            // position afterwards marks where the storage details begin.
            SetupMetadata(newFile, defaultTextEncoding);

            // Each details record is placed at a running offset: blob details at the current
            // position, then index details, then the four heap details, each starting where the
            // previous one's StorageSize ends.
            long position = stream.Position;

            // The -1 positions mark a blob that has no last page yet; on an existing file Retrieve
            // reads the stored values in their place.
            BlobDetails blobDetails = new BlobDetails(position)
            {
                LastPageLastEntryPosition = -1,
                LastPagePosition = -1
            };

            long nextPos = position + blobDetails.StorageSize;

            IndexDetails indexDetails = new IndexDetails(nextPos);

            nextPos += indexDetails.StorageSize;

            //Blob
            _blob = new Blob(this);

            HeapDetails tabeDetailsDetails = new HeapDetails(nextPos);

            nextPos += tabeDetailsDetails.StorageSize;
            //Tables
            _tableDetails = new Heap<TableDetail>(this, e => e.SetDatabase(this));


            HeapDetails columnDetailsDetails = new HeapDetails(nextPos);

            nextPos += columnDetailsDetails.StorageSize;

            //Columns
            ColumnDetails = new Heap<TableColumnDetail>(this, e => e.SetDatabase(this));


            HeapDetails tableIndexDetailDetails = new HeapDetails(nextPos);

            nextPos += tableIndexDetailDetails.StorageSize;

            _tableIndexDetails = new Heap<TableIndexDetail>(this, e => e.SetDatabase(this));

            HeapDetails tableIndexColumnDetailDetails = new HeapDetails(nextPos);

            _tableIndexColumnDetails = new Heap<TableIndexColumnDetail>(this, e=>e.SetDatabase(this));

            // A new file first stores all six details records in layout order, then creates the
            // blob and the four heaps in one transaction, so they are committed together.
            if (newFile)
            {
                blobDetails.Store(stream, null);
                indexDetails.Store(stream, null);
                tabeDetailsDetails.Store(stream, null);
                columnDetailsDetails.Store(stream, null);
                tableIndexDetailDetails.Store(stream, null);
                tableIndexColumnDetailDetails.Store(stream, null);

                Transaction transaction = new Transaction(stream, _transactionLog);

                _blob.Create(stream, _pageManager, transaction, blobDetails, indexDetails, 30);
                _tableDetails.Create(stream, _pageManager, transaction, tabeDetailsDetails);
                ColumnDetails.Create(stream, _pageManager, transaction, columnDetailsDetails);
                _tableIndexDetails.Create(stream, _pageManager, transaction, tableIndexDetailDetails);
                _tableIndexColumnDetails.Create(stream, _pageManager, transaction, tableIndexColumnDetailDetails);
                transaction.Commit();
            }
            else
            {
                // Existing files read each details record back from its computed offset before the
                // structures are opened with them.
                blobDetails.Retrieve(stream);
                indexDetails.Retrieve(stream);
                tabeDetailsDetails.Retrieve(stream);
                tableIndexDetailDetails.Retrieve(stream);
                tableIndexColumnDetailDetails.Retrieve(stream);

                _blob.Initialize(stream, _pageManager, blobDetails, indexDetails, 30);
                _tableDetails.Initialize(stream, _pageManager, tabeDetailsDetails);
                ColumnDetails.Initialize(stream, _pageManager, columnDetailsDetails);
                _tableIndexDetails.Initialize(stream, _pageManager, tableIndexDetailDetails);
                _tableIndexColumnDetails.Initialize(stream, _pageManager, tableIndexColumnDetailDetails);
            }

            // Runs for new and existing files alike; on a new file the heaps are empty, so no
            // tables load and the first schema id given out is 1.
            LoadTables();
            // Registering only after everything succeeded means a failed open leaves the stream
            // free to be opened again.
            _openStreams.Add(stream.GetHashCode());
        }
        bool IRelationalDatabase.IsNew => _isNew;

        int IRelationalDatabase.CurrentMigration => _currentMigration;

        TextEncodingType IIDatabase.DefaultTextEncodingType => _defaultTextEncoding;

        /// <summary>
        /// The change is logged at position 4, the migration integer written after the 4-byte
        /// version, so it is persisted when the transaction commits, while the in-memory value
        /// updates at once.
        /// </summary>
        void IRelationalDatabase.UpdateCurrentMigration(int migration, Transaction transaction)
        {
            ((IITransaction)transaction).AddChange(4, BitConverter.GetBytes(migration));

            _currentMigration = migration;
        }
        /// <summary>
        /// Header layout after version and migration: one byte of text encoding, then the creation
        /// time as UTC ticks in a long; the read branch consumes them in that same order.
        /// </summary>
        private void SetupMetadata(bool newDatabase, TextEncodingType defaultTextEncoding)
        { 
            if(newDatabase)
            {
                // NotUsed is never stored as the default; it becomes ASCII.
                if (defaultTextEncoding == TextEncodingType.NotUsed)
                {
                    _defaultTextEncoding = TextEncodingType.ASCII;
                }
                else
                {
                    _defaultTextEncoding = defaultTextEncoding;
                }
                _stream.Write((byte)_defaultTextEncoding);
                _createdTime = DateTime.UtcNow;
                _stream.Write(_createdTime.Ticks);
            }
            else
            {
                _defaultTextEncoding = (TextEncodingType)_stream.ReadByte();

                _createdTime = new DateTime(_stream.ReadLong(), DateTimeKind.Utc);
            }
        }
        /// <summary>
        /// Returns a builder only; nothing is stored until the builder hands a TableInfo back
        /// through AddTable.
        /// </summary>
        public TableBuilder CreateTable(string name)
        {
            if (Disposed){
                throw new ObjectDisposedException("RelationalDatabase");
            }
            return new TableBuilder(this, name);
        }

        /// <summary>
        /// Same as the public CreateTable but lets the caller mark the table as temporary, a flag
        /// that RenameTable clears.
        /// </summary>
        TableBuilder IRelationalDatabase.CreateTable(string name, bool temporary)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            return new TableBuilder(this, name, temporary);
        }

        public Table this[string name]
        {
            get
            {
                if (Disposed)
                {
                    throw new ObjectDisposedException("RelationalDatabase");
                }
                // Names are upper-cased to match the keys in _tables, so "orders" and "ORDERS"
                // reach the same table; an unknown name throws KeyNotFoundException from the
                // dictionary.
                return _tables[name.ToUpper()];
            }
        }
        
        /// <summary>
        /// Stores a new table's records in one transaction: the table detail, one column detail per
        /// column (including a leading "~NULL" column), the primary index, and any declared
        /// secondary indexes. If any index fails, the transaction is rolled back and the table is
        /// unregistered before the exception is thrown.
        /// </summary>
        void IRelationalDatabase.AddTable(TableInfo tableInfo)
        {
            var transaction = new Transaction(_stream, _transactionLog);

            TableDetail tableDetail = new TableDetail
            {
                Name = tableInfo.Name,
                TableDetailId = _nextSchemaId++,
                Temporary = tableInfo.Temporary
            };

            tableInfo.TableDetailId = tableDetail.TableDetailId;

            tableDetail.SetDatabase(this);

            // The heap position returned by Add is kept on the detail so later updates and drops
            // can address this exact entry.
            var tableDetailsPagePointer = _tableDetails.Add(_stream, transaction, tableDetail);

            tableDetail.SetPagePointer(_pageManager, tableDetailsPagePointer);
            tableDetail.SetHeap(_tableDetails);

            // One bit per non-primary-key column, rounded up with one spare byte: 10 such columns
            // give 10 / 8 + 1 = 2 bytes, and 8 columns also give 2 bytes.
            int nullByteCount = tableInfo.Columns.Count(c => !c.PrimaryKey) / 8 + 1;


            // The hidden "~NULL" column is placed first, shifting every declared column up by one,
            // and has no primary key flag of its own.
            ColumnInfo[] newColumnInfos = new ColumnInfo[tableInfo.ColumnList.Length + 1];
            newColumnInfos[0] = new ColumnInfo
            {
                Field = Fields.FixedBinary(nullByteCount),
                Name = "~NULL"
            };
            for (int i = 1; i < newColumnInfos.Length; i++)
            {
                newColumnInfos[i] = tableInfo.ColumnList[i - 1];
            }

            tableInfo.ColumnList = newColumnInfos;

            int index = 0;

            TableColumnDetail[] tableColumnDetails = new TableColumnDetail[tableInfo.ColumnList.Length];

            // Each column gets its own schema id, and its field is given the column detail before
            // the record is added, so field metadata goes into the stored entry.
            foreach (var column in tableInfo.Columns)
            {
                IIField columnField = (IIField)column.Field;

                TableColumnDetail columnDetail = new TableColumnDetail
                {
                    Name = column.Name,
                    FieldTypeId = columnField.Id,
                    PrimaryKey = column.PrimaryKey,
                    TableDetailId = tableDetail.TableDetailId,
                    Sort = column.Sort,
                    TableColumnDetailId = _nextSchemaId++
                };

                column.ColumnDetailId = columnDetail.TableColumnDetailId;

                columnDetail.SetDatabase(this);

                columnField.SetMetaData(columnDetail);

                ColumnDetails.Add(_stream, transaction, columnDetail);
     
                tableColumnDetails[index] = columnDetail;

                index++;
            }


            // The primary index stores TableKey to TableValues and binds each value object to this
            // table's schema through the factory callback.
            Index<TableKey, TableValues> tableIndex =  new Index<TableKey, TableValues>(this, o=>((ITableValues)o).SetTableInfo(tableInfo));

            tableIndex.Create(_stream, _pageManager, transaction, tableDetail);

            // The detail entry is rewritten after tableIndex.Create has received it, so the stored
            // copy reflects its state after the index was created rather than at the earlier Add.
            _tableDetails.Update(_stream, transaction, tableDetailsPagePointer.PagePosition, tableDetailsPagePointer.EntryPosition, tableDetail);

            Table table = new Table(_stream, tableInfo, tableIndex, tableColumnDetails);

            // The table is registered before indexes are created because CreateIndex fills each
            // new index by enumerating this[tableInfo.Name].
            _tables.Add(tableInfo.Name.ToUpper(), table);
            CacheCleaner.RegisterCleanableCached(table);

            // Copied to an array because CreateIndex removes and adds entries in IndexList while
            // this loop runs.
            var indexes = tableInfo.IndexList.ToArray();

            foreach (var indexInfo in indexes)
            {
                string error = ((IRelationalDatabase)this).CreateIndex(tableInfo, indexInfo.Name, indexInfo.Type, indexInfo.Columns, transaction);
                if (error != null)
                {
                    transaction.RoleBack();
                    CacheCleaner.UnregisterCleanableCache(table);
                    _tables.Remove(tableInfo.Name.ToUpper());
                    throw new Exception("Error creating table \"" + tableInfo.Name + "\": " + error);
                }
            }

            transaction.Commit();
            // The schema joins _tableSchemas only after commit, so during this call CreateIndex
            // does not find it there and works on the passed tableInfo.
            _tableSchemas.Add(tableInfo);
        }

        /// <summary>
        /// Matches table and index names with exact case and throws from First if either is absent.
        /// </summary>
        internal IndexInfo GetIndex(string tableName, string indexName)
        {
            return _tableSchemas.First(d => d.Name == tableName).IndexList.First(d => d.Name == indexName);
        }
        /// <summary>
        /// One shared manager per index type, used by every database instance.
        /// </summary>
        internal static ITableIndexManager UniqueIndexManager = new TableIndexManager<UniqueIndexKey>();
        internal static ITableIndexManager NonClusteredManager = new TableIndexManager<NonClusteredIndexKey>();
        internal static ITableIndexManager GetTableIndexManager(IndexType indexType)
        {
            switch(indexType)
            {
                case IndexType.Unique:
                    return UniqueIndexManager;
                case IndexType.NonClustered:
                    return NonClusteredManager;
                default:
                    throw new Exception("Unknown Index Type");
            }
        }

        

        /// <summary>
        /// Validates the columns, stores an index detail and one detail per index column, creates
        /// the index through the manager for its type, then inserts every existing row of the
        /// table. It returns an error message instead of throwing, or null on success, and it
        /// leaves committing to the caller's transaction.
        /// </summary>
        string IRelationalDatabase.CreateIndex(TableInfo tableInfo, string name, IndexType type, IndexColumnInfo[] columns, Transaction transaction)
        {
            // A registered schema takes precedence over the passed one, so the index is added to
            // the live schema that the stored table uses.
            TableInfo tableSchema = _tableSchemas.FirstOrDefault(c => c.Name == tableInfo.Name);
            if (tableSchema != null)
            {
                tableInfo = tableSchema;
            }
            foreach (var column in columns)
            {
                var columnSchema = tableInfo.Columns.FirstOrDefault(c => c.Name == column.Name);
                if (columnSchema == null)
                {
                    return "Index \"" + name + "\" cannot be created because column \"" + column.Name + "\" does not exist on table \"" + tableInfo.Name + "\"";
                }

                if (!((IIField)columnSchema.Field).CanBeKeyValue)
                {
                    return "Index \"" + name + "\" cannot be created because column \"" + column.Name + "\" is a field type \"" + columnSchema.Field.Name + "\" which cannot be a key value";
                }

                // Two entries may not share an ordinal under different names; for example columns
                // A and B both at ordinal 1 are rejected.
                IndexColumnInfo existingIndexColumnInfo = columns.FirstOrDefault(c => c.Oridinal == column.Oridinal && c.Name != column.Name);

                if (existingIndexColumnInfo != null)
                {
                    return "Index \"" + name + "\" cannot be created because column \"" + column.Name + "\" has the same order as column " + existingIndexColumnInfo.Name;
                }

                if (columns.Count(c => c.Name == column.Name) > 1)
                {
                    return "Index \"" + name + "\" cannot be created because column \"" + column.Name + "\" is added more than once";
                }
            }


            ITableIndexManager tableIndexManager = GetTableIndexManager(type);
            IndexInfo indexInfo = tableInfo.Indexes.FirstOrDefault(i => i.Name == name);

            // An index already marked Created is an error; a declared but not yet created entry
            // with the same name is replaced by the new one.
            if (indexInfo != null)
            {
                if (indexInfo.Created)
                {
                    return "Index \"" + name + "\" already exists.";
                }
                else
                {
                    tableInfo.IndexList.Remove(indexInfo);
                }
            }

            
            indexInfo = tableIndexManager.CreateIndexInfo();
            indexInfo.Columns = columns;
            indexInfo.Name = name;
            indexInfo.Type = type;
            tableInfo.IndexList.Add(indexInfo);

            TableIndexDetail indexDetails = new TableIndexDetail
            {
                Name = name,
                TableDetailId = tableInfo.TableDetailId,
                TableIndexDetailId = _nextSchemaId++
            };

            indexInfo.TableIndexDetailId = indexDetails.TableIndexDetailId;


            indexDetails.SetDatabase(this);


            var indexDetlailsPagePointer = _tableIndexDetails.Add(_stream, transaction, indexDetails);

            indexDetails.SetPagePointer(_pageManager, indexDetlailsPagePointer);
            indexDetails.SetHeap(_tableIndexDetails);

            indexDetails.Type = type;

            // The manager builds the index object and runs Create on it with this transaction and
            // the new index detail.
            tableIndexManager.CreateAndAssignIndex(this, tableInfo, indexInfo, (i)=> i.Create(_stream, _pageManager, transaction, indexDetails));

            // The index detail is written again after creation, so the stored entry reflects its
            // state after the index was created.
            _tableIndexDetails.Update(_stream, transaction, indexDetlailsPagePointer.PagePosition, indexDetlailsPagePointer.EntryPosition, indexDetails);


            foreach (var indexColumn in columns)
            {
                // Unlike the validation above, this lookup ignores case.
                ColumnInfo columnInfo = tableInfo.Columns.First(c => c.Name.ToUpper() == indexColumn.Name.ToUpper());

                if (columnInfo == null)
                {
                    return "Index \"" + name + "\" could not find column named \"" + indexColumn.Name + "\".";
                }

                if(!((IIField)columnInfo.Field).CanBeKeyValue)
                {
                    return "Index \"" + name + "\" cannot be created because column \"" + indexColumn.Name + "\" is a field type \"" + columnInfo.Field.Name + "\" which cannot be a key value";
                }

                // Index columns keep the column's base field, which is what the index uses for its
                // key values.
                indexColumn.Field = ((IIField)columnInfo.Field).BaseField;
                indexColumn.ColumnDetailId = columnInfo.ColumnDetailId;

                TableIndexColumnDetail columnDetail = new TableIndexColumnDetail
                {
                    Sort = indexColumn.Sort,
                    TableIndexDetailId = indexDetails.TableIndexDetailId,
                    ColumnDetailId = columnInfo.ColumnDetailId,
                    TableIndexColumnDetailId = _nextSchemaId++
                };

                indexColumn.TableIndexColumnDetail = columnDetail;

                columnDetail.SetDatabase(this);

                _tableIndexColumnDetails.Add(_stream, transaction, columnDetail);

                
            }

            // Backfills the new index with every row already in the table; on a table just created
            // by AddTable this loop has nothing to insert.
            foreach (Row row in this[tableInfo.Name])
                tableIndexManager.Insert(indexInfo, _stream, transaction, row);

            return null;
        }

        /// <summary>
        /// Runs the drop in its own transaction and commits it straight away.
        /// </summary>
        public void DropTable(string name)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            var transaction = new Transaction(_stream, _transactionLog);

            DropTable(name, transaction);

            transaction.Commit();

        }
        /// <summary>
        /// Transactions share the stream and the log with this database; the caller decides when to
        /// commit.
        /// </summary>
        public Transaction CreateTransaction()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            return new Transaction(_stream, _transactionLog);
        }
        MigrationTransaction IRelationalDatabase.CreateMigrationTransaction()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            return new MigrationTransaction(_stream, _transactionLog);
        }
        /// <summary>
        /// Finds the table with a case-insensitive name, releases and deletes its table detail and
        /// column details, drops the table's data, unregisters it, then drops each of its indexes
        /// inside the caller's transaction. An unknown name throws.
        /// </summary>
        public void DropTable(string name, Transaction transaction)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            TableInfo tableSchema = _tableSchemas.FirstOrDefault(t => t.Name.ToUpper() == name.ToUpper());

            if (tableSchema != null)
            {
                var tableDetailEntry = _tableDetails.Where(_stream, t => t.TableDetailId == tableSchema.TableDetailId).First();

                // The heap entry found by Where is given its page pointer before Release uses it.
                tableDetailEntry.Entry.SetPagePointer(_pageManager, tableDetailEntry);
                tableDetailEntry.Entry.Release(transaction);

                foreach (var info in ColumnDetails.Where(_stream, d => d.TableDetailId == tableDetailEntry.Entry.TableDetailId))
                {
                    info.Entry.Release(transaction);
                    ColumnDetails.Delete(_stream, transaction, info.PagePosition, info.EntryPosition);
                }
                Table table = _tables[name.ToUpper()];

                table.Drop(transaction);

                _tableDetails.Delete(_stream, transaction, tableDetailEntry.PagePosition, tableDetailEntry.EntryPosition);

                CacheCleaner.UnregisterCleanableCache(table);
                _tables.Remove(name.ToUpper());

                // Indexes are dropped after the table detail has been deleted; each drop removes
                // the index detail, its column details and the index data.
                foreach (IndexInfo index in tableSchema.IndexList)
                {
                    DropIndex(index, transaction);
                }

                // The schema is removed last, so the in-memory list still has the table while its
                // parts are being dropped.
                _tableSchemas.Remove(tableSchema);
            }
            else
            {
                throw new Exception("Could not find table named " + name);
            }
        }

        /// <summary>
        /// Looks up the table and the index with exact-case names, drops the stored index if it is
        /// found, then removes the entry from the schema's index list.
        /// </summary>
        public void DropIndex(string tableName, IndexInfo indexInfo, Transaction transaction)
        {
            TableInfo tableSchema = _tableSchemas.FirstOrDefault(t => t.Name == tableName);
            if (tableSchema != null)
            {
                IndexInfo indexToDrop = tableSchema.Indexes.FirstOrDefault(i => i.Name == indexInfo.Name);
                if (indexToDrop != null)
                {
                    indexInfo = indexToDrop;
                    DropIndex(indexToDrop, transaction);
                }
            }
            else
            {
                throw new Exception("Could not find table named " + tableName);
            }

            tableSchema.IndexList.Remove(indexInfo);
        }

        /// <summary>
        /// Removes the index detail, every index-column detail pointing at it, and the index data
        /// held by the manager for its type.
        /// </summary>
        private void DropIndex(IndexInfo indexInfo, Transaction transaction)
        {
            var indexDetailEntry = _tableIndexDetails.Where(_stream, i => i.TableIndexDetailId == indexInfo.TableIndexDetailId).First();

            indexDetailEntry.Entry.SetPagePointer(_pageManager, indexDetailEntry);
            indexDetailEntry.Entry.Release(transaction);

            foreach (var info in _tableIndexColumnDetails.Where(_stream, c => c.TableIndexDetailId == indexInfo.TableIndexDetailId))
            {
                info.Entry.Release(transaction);
                _tableIndexColumnDetails.Delete(_stream, transaction, info.PagePosition, info.EntryPosition);
            }

            GetTableIndexManager(indexInfo.Type).Drop(indexInfo, _stream, transaction);

            _tableIndexDetails.Delete(_stream, transaction, indexDetailEntry.PagePosition, indexDetailEntry.EntryPosition);
        }

        /// <summary>
        /// Builds copies of every schema, including columns, indexes and index columns, so callers
        /// can change the returned objects without touching the live lists; Field and
        /// TableIndexColumnDetail objects are shared by reference, not copied.
        /// </summary>
        public IEnumerable<TableInfo> GetTableSchemas()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException("RelationalDatabase");
            }
            TableInfo[] result = new TableInfo[_tableSchemas.Count];
            for (int i = 0; i < _tableSchemas.Count; i++)
            {
                result[i] = new TableInfo(this)
                {
                    Name = _tableSchemas[i].Name,
                    ColumnList = new ColumnInfo[_tableSchemas[i].ColumnList.Length],
                    Temporary = _tableSchemas[i].Temporary
                };
                for (int e = 0; e < _tableSchemas[i].ColumnList.Length; e++)
                {
                    result[i].ColumnList[e] = new ColumnInfo
                    {
                        Field = _tableSchemas[i].ColumnList[e].Field,
                        Name = _tableSchemas[i].ColumnList[e].Name,
                        Ordinal = _tableSchemas[i].ColumnList[e].Ordinal,
                        PrimaryKey = _tableSchemas[i].ColumnList[e].PrimaryKey,
                        Sort = _tableSchemas[i].ColumnList[e].Sort,
                        ColumnDetailId = _tableSchemas[i].ColumnList[e].ColumnDetailId
                    };
                }


                for (int e = 0; e < _tableSchemas[i].IndexList.Count; e++)
                {
                    result[i].IndexList.Add(new IndexInfo
                    {
                        Name = _tableSchemas[i].IndexList[e].Name,
                        Type = _tableSchemas[i].IndexList[e].Type,
                        TableIndexDetailId = _tableSchemas[i].IndexList[e].TableIndexDetailId,
                        Columns = new IndexColumnInfo[_tableSchemas[i].IndexList[e].Columns.Length]
                    });
                    for (int f = 0; f < _tableSchemas[i].IndexList[e].Columns.Length; f++)
                    {
                        result[i].IndexList[e].Columns[f] = new IndexColumnInfo(_tableSchemas[i].IndexList[e].Columns[f].Name, _tableSchemas[i].IndexList[e].Columns[f].Sort)
                        {
                            Field = _tableSchemas[i].IndexList[e].Columns[f].Field,
                            Oridinal = _tableSchemas[i].IndexList[e].Columns[f].Oridinal,
                            ColumnDetailId = _tableSchemas[i].IndexList[e].Columns[f].ColumnDetailId,
                            TableIndexColumnDetail = _tableSchemas[i].IndexList[e].Columns[f].TableIndexColumnDetail
                        };
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches the stored name with exact case, rewrites the detail with the new name, and
        /// clears Temporary, so a renamed temporary table becomes permanent.
        /// </summary>
        public void RenameTable(string oldName, string newName, Transaction transaction)
        {
            var table = _tableDetails.Where(_stream, e => e.Name == oldName).FirstOrDefault();
            if (table == null)
            {
                throw new Exception("Could not find table named " + oldName + ".");
            }
            table.Entry.Name = newName;
            table.Entry.Temporary = false;
            _tableDetails.Update(_stream, transaction, table.PagePosition, table.EntryPosition, table.Entry);
            _tableSchemas.First(t => t.Name == oldName).Name = newName;
            // The table is added under the new key before the old key is removed, so the same
            // Table object is reachable throughout.
            _tables.Add(newName.ToUpper(), _tables[oldName.ToUpper()]);
            _tables.Remove(oldName.ToUpper());
        }

        /// <summary>
        /// Reads all four metadata heaps and rebuilds a TableInfo, its columns and indexes, and a
        /// Table for every stored table detail, matching records by their stored ids. It also
        /// raises _nextSchemaId to the highest id seen and then adds one.
        /// </summary>
        private void LoadTables()
        {
            var tableDetailEntries =  _tableDetails.GetEntries(_stream);

            var columnDetails = ColumnDetails.GetEntries(_stream);

            var indexDetails = _tableIndexDetails.GetEntries(_stream);

            var indexColumnDetails = _tableIndexColumnDetails.GetEntries(_stream);

            foreach (var tableDetailEntry in _tableDetails.GetEntries(_stream))
            {
                tableDetailEntry.Entry.SetPagePointer(_pageManager, tableDetailEntry);
                tableDetailEntry.Entry.SetHeap(_tableDetails);

                TableInfo tableInfo = new TableInfo(this)
                {
                    TableDetailId = tableDetailEntry.Entry.TableDetailId,
                    Name = tableDetailEntry.Entry.Name,
                    Temporary = tableDetailEntry.Entry.Temporary
                };

                // Ids are tracked across all four record kinds because they share one counter; if
                // the highest id seen is 17, the next new record gets 18.
                if (tableInfo.TableDetailId > _nextSchemaId)
                {
                    _nextSchemaId = tableInfo.TableDetailId;
                }

                // Column order follows the order of entries in the column heap, which includes the
                // leading "~NULL" column written by AddTable.
                var tableDetailsColumnDetails = columnDetails.Where(d => d.Entry.TableDetailId == tableDetailEntry.Entry.TableDetailId);

                tableInfo.ColumnList = new ColumnInfo[tableDetailsColumnDetails.Count()];
                TableColumnDetail[] tableColumnDetails = new TableColumnDetail[tableDetailsColumnDetails.Count()];

                int columnInfoIndex = 0;

                foreach (var tableDetailsColumnDetail in tableDetailsColumnDetails)
                {
                    // The field type is rebuilt from the stored column detail, and LoadMetaData
                    // then restores that field's own settings from the same entry.
                    tableInfo.ColumnList[columnInfoIndex] = new ColumnInfo
                    {
                        ColumnDetailId = tableDetailsColumnDetail.Entry.TableColumnDetailId,
                        Name = tableDetailsColumnDetail.Entry.Name,
                        PrimaryKey = tableDetailsColumnDetail.Entry.PrimaryKey,
                        Sort = tableDetailsColumnDetail.Entry.Sort,
                        Field = Fields.GetFieldType(tableDetailsColumnDetail.Entry)
                    };

                    ((IIField)tableInfo.ColumnList[columnInfoIndex].Field).LoadMetaData(tableDetailsColumnDetail.Entry);

                    if (tableDetailsColumnDetail.Entry.TableColumnDetailId > _nextSchemaId)
                    {
                        _nextSchemaId = tableDetailsColumnDetail.Entry.TableColumnDetailId;
                    }

                    tableColumnDetails[columnInfoIndex] = tableDetailsColumnDetail.Entry;

                    columnInfoIndex++;
                }
                foreach (var tableDetailsIndex in indexDetails.Where(d => d.Entry.TableDetailId == tableDetailEntry.Entry.TableDetailId))
                {
                    tableDetailsIndex.Entry.SetPagePointer(_pageManager, tableDetailsIndex);
                    tableDetailsIndex.Entry.SetHeap(_tableIndexDetails);

                    if (tableDetailsIndex.Entry.TableIndexDetailId > _nextSchemaId)
                    {
                        _nextSchemaId = tableDetailsIndex.Entry.TableIndexDetailId;
                    }

                    // The stored index type picks the manager, and an unknown type throws.
                    ITableIndexManager tableIndexManager = GetTableIndexManager(tableDetailsIndex.Entry.Type);

                    IndexInfo indexSchema = tableIndexManager.CreateIndexInfo();
                    indexSchema.Name = tableDetailsIndex.Entry.Name;
                    indexSchema.Type = tableDetailsIndex.Entry.Type;
                    indexSchema.TableIndexDetailId = tableDetailsIndex.Entry.TableIndexDetailId;

                    tableInfo.IndexList.Add(indexSchema);

                    var tableDetailsIndexColumnDetails = indexColumnDetails.Where(c => c.Entry.TableIndexDetailId == tableDetailsIndex.Entry.TableIndexDetailId);

                    indexSchema.Columns = new IndexColumnInfo[tableDetailsIndexColumnDetails.Count()];

                    int i = 0;
                   
                        foreach (var tableDetailsIndexColumnDetail in tableDetailsIndexColumnDetails)
                        {
                            // Each index column is mapped back to its table column by
                            // ColumnDetailId, so its name, base field and ordinal come from the
                            // column just loaded.
                            var columnInfo = tableInfo.Columns.First(c => c.ColumnDetailId == tableDetailsIndexColumnDetail.Entry.ColumnDetailId);

                            indexSchema.Columns[i] = new IndexColumnInfo(columnInfo.Name, tableDetailsIndexColumnDetail.Entry.Sort)
                            {
                                Field = ((IIField)columnInfo.Field).BaseField,
                                ColumnDetailId = columnInfo.ColumnDetailId,
                                Oridinal = columnInfo.Ordinal,
                                TableIndexColumnDetail = tableDetailsIndexColumnDetail.Entry,
                                Sort = tableDetailsIndexColumnDetail.Entry.Sort
                            };

                            if (tableDetailsIndexColumnDetail.Entry.TableIndexColumnDetailId > _nextSchemaId)
                            {
                                _nextSchemaId = tableDetailsIndexColumnDetail.Entry.TableIndexColumnDetailId;
                            }

                            i++;

                        }
                        // Existing indexes are opened with Initialize against their stored detail,
                        // rather than Create as in CreateIndex.
                        tableIndexManager.CreateAndAssignIndex(this, tableInfo, indexSchema, (n) => n.Initialize(_stream, _pageManager, tableDetailsIndex.Entry));

                }

                _tableSchemas.Add(tableInfo);

                // The primary index is opened from the table's detail entry, with its values bound
                // to this schema as in AddTable.
                Index<TableKey, TableValues> index =  new Index<TableKey, TableValues>(this, o => ((ITableValues)o).SetTableInfo(tableInfo));

                index.Initialize(_stream, _pageManager, tableDetailEntry.Entry);

                Table table = new Table(_stream, tableInfo, index, tableColumnDetails);

                _tables.Add(tableInfo.Name.ToUpper(), table);

                CacheCleaner.RegisterCleanableCached(table);
            }
            
            // Moves the counter one past the highest stored id so new records never reuse an
            // existing id.
            _nextSchemaId++;
        }
        /// <summary>
        /// Can be called more than once, since later calls return at once. It unregisters caches,
        /// frees the stream's hash code for other instances and drops the stream reference, but
        /// does not close the stream.
        /// </summary>
        public void Dispose()
        {
            if (Disposed)
            {
                return;
            }
            Disposed = true;

            CacheCleaner.UnregisterCleanableCache(_pageManager);

            foreach(var table in _tables.Values)
            {
                CacheCleaner.UnregisterCleanableCache(table);
            }

            _openStreams.Remove(_stream.GetHashCode());

            _stream = null;
        }
    }
}
