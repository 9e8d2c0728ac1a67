/*
 * Opens a relational database on a caller-supplied stream and keeps its schema in step between
 * memory and storage. Initialize writes or checks the file header and wires up the page manager,
 * transaction log and page queue. It then lays out fixed-size descriptors for a blob store and
 * four schema heaps (tables, columns, indexes, index columns) one after another, and either
 * creates them in one transaction or reloads them. LoadTables rebuilds every TableInfo, Table and
 * index from those heaps. After that, AddTable, CreateIndex, DropTable, DropIndex and RenameTable
 * change the heap records and the in-memory lists together, handing out ids from one counter.
 */
using Database.NET.Engine.Structures;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Database.NET.Relational.Compatability.Version1
{
    using ColumnFields;
    using Engine.Core.PageIos;
    using Engine.Core.Transactions;
    using Engine;
    using Engine.Core;
    using Helpers;

    class RelationalDatabase
        : IRelationalDatabase, IIDatabase, IDatabase, IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance in the process: a stream whose hash code is
        /// listed here cannot be opened a second time until Dispose removes it.
        /// </summary>
        private static HashSet<int> _openStreams = new HashSet<int>();

        /// <summary>
        /// Always reports the same fixed page size; it never depends on the stream or on the page
        /// IO in use.
        /// </summary>
        int IIDatabase.PageSize
        {
            get
            {
                return 8060;
            }
        }

        /// <summary>
        /// Both index managers are static, so all open databases share the same two manager
        /// objects; GetTableIndexManager picks between them by IndexType.
        /// </summary>
        internal static ITableIndexManager UniqueIndexManager = new TableIndexManager<UniqueIndexKey>();
        internal static ITableIndexManager NonClusteredManager = new TableIndexManager<NonClusteredIndexKey>();

        Blob IIDatabase.Blob
        {
            get
            {
                return _blob;
            }
        }

        Stream IIDatabase.Stream
        {
            get
            {
                return _stream;
            }
        }

        bool IRelationalDatabase.IsNew
        {
            get
            {
                return _isNew;
            }
        }

        int IRelationalDatabase.CurrentMigration
        {
            get
            {
                return _currentMigration;
            }
        }

        Blob _blob;
        /// <summary>
        /// Heap of column records, exposed internally. Each loaded entry gets its database
        /// reference through the callback set in Initialize.
        /// </summary>
        internal Heap<TableColumnDetail> ColumnDetails
        {
            get;
            private set;
        }
        TextEncodingType _defaultTextEncoding;
        Stream _stream;
        DateTime _createdTime;
        bool _isNew;
        int _currentMigration;
        PageManager _pageManager;
        TransactionLog _transactionLog;
        Heap<TableDetail> _tableDetails;
        Heap<TableIndexDetail> _tableIndexDetails;
        Heap<TableIndexColumnDetail> _tableIndexColumnDetails;
        /// <summary>
        /// Source of ids for table, column, index and index-column records, all drawn from this one
        /// sequence. LoadTables moves it one past the highest stored id.
        /// </summary>
        uint _nextSchemaId;

        public bool Disposed { get; private set; }

        /// <summary>
        /// Live schemas of committed tables. GetTableSchemas returns copies of these, and
        /// CreateIndex and DropIndex look up the stored IndexInfo objects here.
        /// </summary>
        List<TableInfo> _tableSchemas = new List<TableInfo>();
        /// <summary>
        /// Open tables keyed by upper-cased name, so lookups through the indexer ignore case.
        /// </summary>
        Dictionary<string, Table> _tables = new Dictionary<string, Table>();

        /// <summary>
        /// Plain page IO, with no password.
        /// </summary>
        internal RelationalDatabase(Stream stream, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            Initialize(stream, new StandardPageIo(), defaultTextEncoding);
        }

        /// <summary>
        /// Same setup as the plain constructor, but pages go through AesPageIo built from the given
        /// password.
        /// </summary>
        internal RelationalDatabase(Stream stream, string password, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            Initialize(stream, new AesPageIo(password), defaultTextEncoding);
        }

        /// <summary>
        /// The order matters: the header is read or written first, then the page and log machinery,
        /// then metadata, then the structure descriptors from the current stream position. The
        /// stream is registered as open only after every step succeeds.
        /// </summary>
        void Initialize(Stream stream, IPageIo pageIo, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII)
        {
            // Rejects a stream that another live instance already holds, matched by hash code in
            // the static set.
            if (_openStreams.Contains(stream.GetHashCode()))
            {
                throw new Exception("The stream is already open in a database");
            }

            _stream = stream;

            stream.Position = 0;

            // An empty stream means a new database. Any other length must start with the header
            // this method writes.
            bool isNew = stream.Length == 0;

            if (isNew)
            {
                // The header begins with the format marker 1 followed by the migration number as
                // ints. UpdateCurrentMigration later overwrites the migration at byte offset 4,
                // directly after the marker.
                stream.Write(1);
                stream.Write(_currentMigration);
                _isNew = true;
            }
            else
            {
                // A stream whose first int is not 1 is refused before any structure is built on
                // it.
                if (stream.ReadInt() != 1)
                {
                    throw new Exception("Database version is incorrect");
                }
                _currentMigration = stream.ReadInt();
                _isNew = false;
            }

            _pageManager = new PageManager(this, pageIo);
            // Registers the page manager for cache cleaning. Dispose unregisters it again.
            CacheCleaner.RegisterCleanableCached(_pageManager);

            var transactionLogStream = new TransactionLogStream(this, _pageManager);
            var transactionBlockEntries = new TransactionBlockEntries(this);
            _transactionLog = new TransactionLog(this, transactionLogStream);

            var pageQueue = new PageQueue();

            _pageManager.Initialize(pageQueue);
            transactionBlockEntries.Initialize(stream, _pageManager);

            // The log is set up after the page manager has its queue and the block entries are
            // initialized, and before the queue itself is initialized against the stream.
            _transactionLog.Initialize(stream, _pageManager, transactionBlockEntries, 50, TimeSpan.FromSeconds(60), 50000000);

            pageQueue.Initialize(stream, _pageManager);

            // Writes or reads the encoding byte and creation time. This moves the stream to where
            // the structure descriptors begin.
            SetupMetadata(isNew, defaultTextEncoding);

            // Every descriptor's position is derived from this point. Each one starts at the
            // previous start plus that descriptor's StorageSize, in the order blob, index, table,
            // column, index, index-column. A new database and a reopened one must use the same
            // chain, or the reads land on the wrong bytes.
            var blobDetailStartPosition = stream.Position;

            // Both last-page positions start at -1. In a reopened database they are replaced by
            // what Retrieve reads.
            var blobDetails = new BlobDetails(blobDetailStartPosition)
            {
                LastPageLastEntryPosition = -1,
                LastPagePosition = -1
            };

            var indexDetailStartPosition = blobDetailStartPosition + blobDetails.StorageSize;
            var indexDetails = new IndexDetails(indexDetailStartPosition);
            var tableDetailStartPosition = indexDetailStartPosition + indexDetails.StorageSize;

            _blob = new Blob(this);

            var tableDetailDetails = new HeapDetails(tableDetailStartPosition);
            var tableColumnDetailDetailsPosition = tableDetailStartPosition + tableDetailDetails.StorageSize;

            // The callback gives each table record loaded from the heap a reference back to this
            // database. The three heaps that follow do the same for their own record types.
            _tableDetails = new Heap<TableDetail>(
                this,
                e =>
                {
                    e.SetDatabase(this);
                });

            var tableColumnDetailDetails = new HeapDetails(tableColumnDetailDetailsPosition);
            var tableIndexDetailDetailsPosition = tableColumnDetailDetailsPosition + tableColumnDetailDetails.StorageSize;

            ColumnDetails = new Heap<TableColumnDetail>(
                this,
                e =>
                {
                    e.SetDatabase(this);
                });

            var tableIndexDetailDetails = new HeapDetails(tableIndexDetailDetailsPosition);
            var tableIndexColumnDetailDetailsPosition = tableIndexDetailDetailsPosition + tableIndexDetailDetails.StorageSize;

            _tableIndexDetails = new Heap<TableIndexDetail>(
                this,
                e =>
                {
                    e.SetDatabase(this);
                });

            var tableIndexColumnDetailDetails = new HeapDetails(tableIndexColumnDetailDetailsPosition);
            var nextStructurePosition = tableIndexColumnDetailDetailsPosition + tableIndexColumnDetailDetails.StorageSize;

            _tableIndexColumnDetails = new Heap<TableIndexColumnDetail>(
                this,
                e =>
                {
                    e.SetDatabase(this);
                });

            // New database: write each descriptor in its initial state, then create the blob store
            // and all four heaps in one default transaction and commit it.
            if (isNew)
            {

                blobDetails.Store(stream, null);

                indexDetails.Store(stream, null);

                tableDetailDetails.Store(stream, null);

                tableColumnDetailDetails.Store(stream, null);

                tableIndexDetailDetails.Store(stream, null);

                tableIndexColumnDetailDetails.Store(stream, null);

                Transaction defaultTransaction = new Transaction(stream, _transactionLog);

                // The blob is created with the blob and index descriptors and the value 30. The
                // reopen path passes the same 30 to Initialize.
                _blob.Create(stream, _pageManager, defaultTransaction, blobDetails, indexDetails, 30);

                _tableDetails.Create(stream, _pageManager, defaultTransaction, tableDetailDetails);

                ColumnDetails.Create(stream, _pageManager, defaultTransaction, tableColumnDetailDetails);

                _tableIndexDetails.Create(stream, _pageManager, defaultTransaction, tableIndexDetailDetails);

                _tableIndexColumnDetails.Create(stream, _pageManager, defaultTransaction, tableIndexColumnDetailDetails);

                defaultTransaction.Commit();
            }
            else
            {
                // Existing database: read the descriptors back from their fixed positions, then
                // attach the blob store and heaps to them without a transaction.
                blobDetails.Retrieve(stream);

                indexDetails.Retrieve(stream);

                tableDetailDetails.Retrieve(stream);

                tableIndexDetailDetails.Retrieve(stream);

                tableIndexColumnDetailDetails.Retrieve(stream);

                _blob.Initialize(stream, _pageManager, blobDetails, indexDetails, 30);

                _tableDetails.Initialize(stream, _pageManager, tableDetailDetails);

                ColumnDetails.Initialize(stream, _pageManager, tableColumnDetailDetails);

                _tableIndexDetails.Initialize(stream, _pageManager, tableIndexDetailDetails);

                _tableIndexColumnDetails.Initialize(stream, _pageManager, tableIndexColumnDetailDetails);
            }

            // Rebuilds all tables and indexes from the heaps, and sets _nextSchemaId, before the
            // instance is usable.
            LoadTables();

            // Marks the stream as taken only once loading has finished.
            _openStreams.Add(stream.GetHashCode());
        }

        TextEncodingType IIDatabase.DefaultTextEncodingType
        {
            get
            {
                return _defaultTextEncoding;
            }
        }

        /// <summary>
        /// Records the new migration number as a 4-byte change at stream offset 4, the header slot
        /// written in Initialize. The in-memory value changes at once, while the stored value
        /// follows the transaction.
        /// </summary>
        void IRelationalDatabase.UpdateCurrentMigration(int migration, Transaction transaction)
        {
            (transaction as IITransaction).AddChange(4L, BitConverter.GetBytes(migration));
            _currentMigration = migration;
        }

        /// <summary>
        /// Header metadata directly after the migration number: one encoding byte, then the
        /// creation time as UTC ticks. For an existing database the stored encoding wins and the
        /// argument is ignored.
        /// </summary>
        private void SetupMetadata(bool newDatabase, TextEncodingType defaultTextEncoding)
        {
            if (newDatabase)
            {
                // NotUsed is not kept as a default. For example, NotUsed becomes ASCII before it
                // is written.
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
                _defaultTextEncoding = (TextEncodingType)(byte)_stream.ReadByte();
                _createdTime = new DateTime(_stream.ReadLong(), DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Returns a builder for the named table; nothing is written to the stream here.
        /// </summary>
        public TableBuilder CreateTable(string name)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            return new TableBuilder(this, name);
        }
        /// <summary>
        /// Same as the public overload, but also passes the temporary flag to the builder.
        /// </summary>
        TableBuilder IRelationalDatabase.CreateTable(string name, bool temporary)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            return new TableBuilder(this, name, temporary);
        }

        public Table this[string name]
        {
            get
            {
                if (Disposed)
                {
                    throw new ObjectDisposedException(nameof(RelationalDatabase));
                }

                // Upper-cases the name, so "users" and "USERS" give the same table. An unknown
                // name makes the dictionary throw KeyNotFoundException.
                return _tables[name.ToUpper()];
            }
        }

        /// <summary>
        /// Stores a new table in one transaction: table record, a leading null-flag column plus the
        /// declared columns, the row index, and then each declared index. The schema is added to
        /// _tableSchemas only after the commit succeeds.
        /// </summary>
        void IRelationalDatabase.AddTable(TableInfo tableInfo)
        {
            Transaction transaction = new Transaction(_stream, _transactionLog);

            TableDetail tableDetails = new TableDetail();

            tableDetails.Name = tableInfo.Name;
            // Ids come from the shared counter, so a table and its columns get consecutive ids
            // when nothing else intervenes.
            tableDetails.TableDetailId = _nextSchemaId++;
            tableDetails.Temporary = tableInfo.Temporary;

            tableInfo.TableDetailId = tableDetails.TableDetailId;

            tableDetails.SetDatabase(this);

            // Add returns where the record landed. That pointer is kept so the same record can be
            // rewritten after the row index is created.
            var tableDetailPointer = _tableDetails.Add(_stream, transaction, tableDetails);

            tableDetails.SetPagePointer(_pageManager, tableDetailPointer);
            tableDetails.SetHeap(_tableDetails);

            // Add a column for nulls
            var nullByteCount = (tableInfo.Columns.Count(c => c.PrimaryKey == false) / 8) + 1;

            // A hidden "~NULL" column is put in front of the declared columns. Its width is one
            // bit per non-primary-key column, rounded up by integer division plus one. For
            // example, 7 such columns give 7/8+1 = 1 byte, 8 give 2 bytes and 10 give 2 bytes.
            var newColumns = new ColumnInfo[tableInfo.ColumnList.Length + 1];

            newColumns[0] = new ColumnInfo { Field = Fields.FixedBinary(nullByteCount), Name = "~NULL" };

            for (int i = 1; i < newColumns.Length; i++)
            {
                newColumns[i] = tableInfo.ColumnList[i - 1];
            }

            tableInfo.ColumnList = newColumns;

            int counter = 0;

            // The array has one slot per entry of the expanded ColumnList and is filled in the
            // order the Columns loop visits them.
            var columnDetails = new TableColumnDetail[tableInfo.ColumnList.Length];

            foreach (ColumnInfo column in tableInfo.Columns)
            {
                IIField field = column.Field as IIField;

                TableColumnDetail columnDetail = new TableColumnDetail();

                columnDetail.Name = column.Name;
                columnDetail.FieldTypeId = field.Id;
                columnDetail.PrimaryKey = column.PrimaryKey;
                columnDetail.TableDetailId = tableDetails.TableDetailId;
                columnDetail.Sort = column.Sort;
                columnDetail.TableColumnDetailId = _nextSchemaId++;

                // The generated id is copied back onto the ColumnInfo, which is how CreateIndex
                // later links index-column records to this column.
                column.ColumnDetailId = columnDetail.TableColumnDetailId;

                columnDetail.SetDatabase(this);

                // The field writes its own metadata into the column record before the record is
                // added to the heap.
                field.SetMetaData(columnDetail);

                ColumnDetails.Add(_stream, transaction, columnDetail);

                columnDetails[counter] = columnDetail;

                counter++;
            }

            // The row index receives tableInfo through its callback, so every TableValues it loads
            // knows the table's columns.
            var index = new Index<TableKey, TableValues>(this, (o) =>
            {
                (o as ITableValues).SetTableInfo(tableInfo);
            });

            index.Create(_stream, _pageManager, transaction, tableDetails);

            // Rewrites the table record at its pointer after the row index has been created
            // against it, within the same transaction.
            _tableDetails.Update(_stream, transaction, tableDetailPointer.PagePosition, tableDetailPointer.EntryPosition, tableDetails);

            Table table = new Table(_stream, tableInfo, index, columnDetails);

            // The table must be in _tables before the indexes are built, because CreateIndex walks
            // its rows through this[tableInfo.Name].
            _tables.Add(tableInfo.Name.ToUpper(), table);

            CacheCleaner.RegisterCleanableCached(table);

            // Loops over a copy, because CreateIndex removes and adds entries in IndexList, which
            // would break a live enumeration of the list.
            foreach (var indexInfo in tableInfo.IndexList.ToArray())
            {
                var errorMessage = ((IRelationalDatabase)this).CreateIndex(tableInfo, indexInfo.Name, indexInfo.Type, indexInfo.Columns, transaction);
                // CreateIndex reports problems as a message, not an exception. Here any message
                // rolls back the whole transaction, undoes the in-memory registration and throws.
                if (errorMessage != null)
                {
                    transaction.RoleBack();

                    CacheCleaner.UnregisterCleanableCache(table);

                    _tables.Remove(tableInfo.Name.ToUpper());

                    throw new Exception($"Error creating table \"{tableInfo.Name}\": {errorMessage}");
                }
            }

            transaction.Commit();

            _tableSchemas.Add(tableInfo);
        }

        /// <summary>
        /// Maps Unique and NonClustered to the shared static managers; any other IndexType throws.
        /// </summary>
        internal static ITableIndexManager GetTableIndexManager(IndexType indexType)
        {
            switch (indexType)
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
        /// Returns null on success or an error message on failure, and writes nothing until every
        /// column check has passed. It works on the stored schema when the table is already
        /// committed; during AddTable the table is not yet in _tableSchemas, so the caller's
        /// TableInfo is used.
        /// </summary>
        string IRelationalDatabase.CreateIndex(TableInfo tableInfo, string name, IndexType type, IndexColumnInfo[] columns, Transaction transaction)
        {
            var schemaTableInfo = _tableSchemas.FirstOrDefault(c => c.Name == tableInfo.Name);

            if (schemaTableInfo != null)
            {
                tableInfo = schemaTableInfo;
            }

            // Each column must exist, be allowed as a key, have an ordinal no other named column
            // shares, and appear only once. For example, A and B both with ordinal 1 fail with the
            // "same order" message. Names are compared with exact case here.
            foreach (var column in columns)
            {
                var columnInfo = tableInfo.Columns.FirstOrDefault(c => c.Name == column.Name);

                if (columnInfo == null)
                {
                    return $"Index \"{name}\" cannot be created because column \"{column.Name}\" does not exist on table \"{tableInfo.Name}\"";
                }

                if (!(columnInfo.Field as IIField).CanBeKeyValue)
                {
                    return $"Index \"{name}\" cannot be created because column \"{column.Name}\" is a field type \"{columnInfo.Field.Name}\" which cannot be a key value";
                }

                var sameOrdinal = columns.FirstOrDefault(c => c.Oridinal == column.Oridinal && c.Name != column.Name);
                if (sameOrdinal != null)
                {
                    return $"Index \"{name}\" cannot be created because column \"{column.Name}\" has the same order as column {sameOrdinal.Name}";
                }

                if (columns.Count(c => c.Name == column.Name) > 1)
                {
                    return $"Index \"{name}\" cannot be created because column \"{column.Name}\" is added more than once";
                }
            }


            var indexManager = GetTableIndexManager(type);

            var indexInfo = tableInfo.Indexes.FirstOrDefault(i => i.Name == name);

            // A same-named entry that is not yet created is replaced, which is how indexes
            // declared on a TableInfo before AddTable are turned into real ones. A created one is
            // an error.
            if (indexInfo != null)
            {
                if (indexInfo.Created)
                {
                    return $"Index \"{name}\" already exists.";
                }
                else
                {
                    tableInfo.IndexList.Remove(indexInfo);
                }
            }

            // The manager supplies the IndexInfo subtype for this index kind.
            indexInfo = indexManager.CreateIndexInfo();
            indexInfo.Columns = columns;
            indexInfo.Name = name;
            indexInfo.Type = type;

            tableInfo.IndexList.Add(indexInfo);

            TableIndexDetail indexDetails = new TableIndexDetail();

            indexDetails.Name = name;
            indexDetails.TableDetailId = tableInfo.TableDetailId;
            indexDetails.TableIndexDetailId = _nextSchemaId++;

            indexInfo.TableIndexDetailId = indexDetails.TableIndexDetailId;

            indexDetails.SetDatabase(this);

            var indexDetailsPointer = _tableIndexDetails.Add(_stream, transaction, indexDetails);

            indexDetails.SetPagePointer(_pageManager, indexDetailsPointer);
            indexDetails.SetHeap(_tableIndexDetails);

            indexDetails.Type = type;

            // The manager builds the index object and assigns it. The callback creates its storage
            // in the caller's transaction against the new index record.
            indexManager.CreateAndAssignIndex(this, tableInfo, indexInfo, index =>
            {
                index.Create(_stream, _pageManager, transaction, indexDetails);
            });

            // Rewrites the index record at its pointer after creation, the same pattern AddTable
            // uses for the table record.
            _tableIndexDetails.Update(_stream, transaction, indexDetailsPointer.PagePosition, indexDetailsPointer.EntryPosition, indexDetails);

            // Here columns are matched ignoring case. Each IndexColumnInfo gets the column's base
            // field and id, and its own record with a fresh id.
            foreach (var indexColumnInfo in columns)
            {
                var columnInfo = tableInfo.Columns.First(c => c.Name.ToUpper() == indexColumnInfo.Name.ToUpper());

                if (columnInfo == null)
                {
                    return $"Index \"{name}\" could not find column named \"{indexColumnInfo.Name}\".";
                }

                if (!(columnInfo.Field as IIField).CanBeKeyValue)
                {
                    return $"Index \"{name}\" cannot be created because column \"{indexColumnInfo.Name}\" is a field type \"{columnInfo.Field.Name}\" which cannot be a key value";
                }

                indexColumnInfo.Field = (columnInfo.Field as IIField).BaseField;
                indexColumnInfo.ColumnDetailId = columnInfo.ColumnDetailId;

                TableIndexColumnDetail tableIndexColumnDetail = new TableIndexColumnDetail();

                tableIndexColumnDetail.Sort = indexColumnInfo.Sort;
                tableIndexColumnDetail.TableIndexDetailId = indexDetails.TableIndexDetailId;
                tableIndexColumnDetail.ColumnDetailId = columnInfo.ColumnDetailId;
                tableIndexColumnDetail.TableIndexColumnDetailId = _nextSchemaId++;

                indexColumnInfo.TableIndexColumnDetail = tableIndexColumnDetail;
                tableIndexColumnDetail.SetDatabase(this);

                _tableIndexColumnDetails.Add(_stream, transaction, tableIndexColumnDetail);
            }

            // Fills the new index with every existing row. A fresh table has no rows yet, but an
            // index added later to a populated table is built in full here.
            foreach (Row row in this[tableInfo.Name])
            {
                indexManager.Insert(indexInfo, _stream, transaction, row);
            }

            return null;
        }

        /// <summary>
        /// Drops the table in its own transaction and commits it.
        /// </summary>
        public void DropTable(string name)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            Transaction transaction = new Transaction(_stream, _transactionLog);

            DropTable(name, transaction);

            transaction.Commit();
        }

        /// <summary>
        /// Creates a transaction bound to this stream and log. Nothing is written until the caller
        /// commits it.
        /// </summary>
        public Transaction CreateTransaction()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            return new Transaction(_stream, _transactionLog);
        }
        /// <summary>
        /// Same as CreateTransaction but produces a MigrationTransaction.
        /// </summary>
        MigrationTransaction IRelationalDatabase.CreateMigrationTransaction()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            return new MigrationTransaction(_stream, _transactionLog);
        }

        /// <summary>
        /// Removes everything stored for the table inside the caller's transaction: its record, its
        /// column records, its data, and then every index listed on its schema. It also removes the
        /// table from _tables and _tableSchemas. The name is matched ignoring case, and an unknown
        /// name throws.
        /// </summary>
        public void DropTable(string name, Transaction transaction)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            var table = _tableSchemas.FirstOrDefault(t => t.Name.ToUpper() == name.ToUpper());

            if (table != null)
            {
                // The heap entry is found by stored id rather than by name.
                var tableDetailEntry = _tableDetails.Where(_stream, t => t.TableDetailId == table.TableDetailId).First();

                tableDetailEntry.Entry.SetPagePointer(_pageManager, tableDetailEntry);

                tableDetailEntry.Entry.Release(transaction);

                foreach (var c in ColumnDetails.Where(_stream, d => d.TableDetailId == tableDetailEntry.Entry.TableDetailId))
                {
                    // Each column record is released and then deleted from its heap position.
                    c.Entry.Release(transaction);
                    ColumnDetails.Delete(_stream, transaction, c.PagePosition, c.EntryPosition);
                }

                var dbTable = _tables[name.ToUpper()];

                // The table drops its own data in the same transaction.
                dbTable.Drop(transaction);

                _tableDetails.Delete(_stream, transaction, tableDetailEntry.PagePosition, tableDetailEntry.EntryPosition);

                CacheCleaner.UnregisterCleanableCache(dbTable);

                _tables.Remove(name.ToUpper());

                // Indexes are dropped from the stored schema's list, which carries the
                // TableIndexDetailId each index was saved with.
                foreach (var indexInfo in table.IndexList)
                {
                    DropIndex(indexInfo, transaction);
                }

                _tableSchemas.Remove(table);


            }
            else
            {
                throw new Exception($"Could not find table named {name}");
            }
        }

        /// <summary>
        /// Drops an index using the stored schema's IndexInfo rather than the caller's instance, so
        /// the stored id is the one used. The table name is matched with exact case, and an unknown
        /// table throws. An unknown index name drops nothing in storage, and the given instance is
        /// then removed from the list.
        /// </summary>
        public void DropIndex(string tableName, IndexInfo indexInfo, Transaction transaction)
        {
            var realTable = _tableSchemas.FirstOrDefault(t => t.Name == tableName);

            if (realTable != null)
            {
                var realIndexInfo = realTable.Indexes.FirstOrDefault(i => i.Name == indexInfo.Name);
                if (realIndexInfo != null)
                {
                    indexInfo = realIndexInfo;
                    DropIndex(realIndexInfo, transaction);
                }
            }
            else
            {
                throw new Exception($"Could not find table named {tableName}");
            }

            realTable.IndexList.Remove(indexInfo);
        }

        /// <summary>
        /// Finds the index record by id, releases it, deletes its column records, lets the type's
        /// manager drop the index structure, and finally deletes the index record.
        /// </summary>
        private void DropIndex(IndexInfo indexInfo, Transaction transaction)
        {
            var indexDetailEntry = _tableIndexDetails.Where(_stream, i => i.TableIndexDetailId == indexInfo.TableIndexDetailId)
                .First();

            indexDetailEntry.Entry.SetPagePointer(_pageManager, indexDetailEntry);
            indexDetailEntry.Entry.Release(transaction);

            foreach (var c in _tableIndexColumnDetails.Where(_stream, c => c.TableIndexDetailId == indexInfo.TableIndexDetailId))
            {
                c.Entry.Release(transaction);
                _tableIndexColumnDetails.Delete(_stream, transaction, c.PagePosition, c.EntryPosition);
            }

            GetTableIndexManager(indexInfo.Type)
                .Drop(indexInfo, _stream, transaction);

            _tableIndexDetails.Delete(_stream, transaction, indexDetailEntry.PagePosition, indexDetailEntry.EntryPosition);
        }

        /// <summary>
        /// Returns deep copies of tables, columns, indexes and index columns, so callers can change
        /// the copies without touching the live schema. Field objects and TableIndexColumnDetail
        /// records are still shared by reference.
        /// </summary>
        public IEnumerable<TableInfo> GetTableSchemas()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(nameof(RelationalDatabase));
            }

            var tables = new TableInfo[_tableSchemas.Count];

            for (int i = 0; i < _tableSchemas.Count; i++)
            {
                tables[i] = new TableInfo(this)
                {
                    Name = _tableSchemas[i].Name,
                    ColumnList = new ColumnInfo[_tableSchemas[i].ColumnList.Length],
                    Temporary = _tableSchemas[i].Temporary
                };

                for (int j = 0; j < _tableSchemas[i].ColumnList.Length; j++)
                {
                    tables[i].ColumnList[j] = new ColumnInfo
                    {
                        Field = _tableSchemas[i].ColumnList[j].Field,
                        Name = _tableSchemas[i].ColumnList[j].Name,
                        Ordinal = _tableSchemas[i].ColumnList[j].Ordinal,
                        PrimaryKey = _tableSchemas[i].ColumnList[j].PrimaryKey,
                        Sort = _tableSchemas[i].ColumnList[j].Sort,
                        ColumnDetailId = _tableSchemas[i].ColumnList[j].ColumnDetailId
                    };
                }

                for (int j = 0; j < _tableSchemas[i].IndexList.Count; j++)
                {
                    tables[i].IndexList.Add(new IndexInfo
                    {
                        Name = _tableSchemas[i].IndexList[j].Name,
                        Type = _tableSchemas[i].IndexList[j].Type,
                        TableIndexDetailId = _tableSchemas[i].IndexList[j].TableIndexDetailId,
                        Columns = new IndexColumnInfo[_tableSchemas[i].IndexList[j].Columns.Length]
                    });

                    for (int k = 0; k < _tableSchemas[i].IndexList[j].Columns.Length; k++)
                    {
                        tables[i].IndexList[j].Columns[k] = new IndexColumnInfo(
                            _tableSchemas[i].IndexList[j].Columns[k].Name,
                            _tableSchemas[i].IndexList[j].Columns[k].Sort)
                        {
                            Field = _tableSchemas[i].IndexList[j].Columns[k].Field,
                            Oridinal = _tableSchemas[i].IndexList[j].Columns[k].Oridinal,
                            ColumnDetailId = _tableSchemas[i].IndexList[j].Columns[k].ColumnDetailId,
                            TableIndexColumnDetail = _tableSchemas[i].IndexList[j].Columns[k].TableIndexColumnDetail
                        };
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Renames within the caller's transaction. Renaming also clears Temporary, so a renamed
        /// temporary table becomes permanent. The old name is matched with exact case against the
        /// stored records.
        /// </summary>
        public void RenameTable(string oldName, string newName, Transaction transaction)
        {
            var entryInfo = _tableDetails.Where(_stream, t => t.Name == oldName).FirstOrDefault();

            if (entryInfo == null)
            {
                throw new Exception($"Could not find table named {oldName}.");
            }

            entryInfo.Entry.Name = newName;
            // Clearing Temporary here is written to storage together with the new name.
            entryInfo.Entry.Temporary = false;

            _tableDetails.Update(_stream, transaction, entryInfo.PagePosition, entryInfo.EntryPosition, entryInfo.Entry);

            var schemaInfo = _tableSchemas.First(t => t.Name == oldName);

            schemaInfo.Name = newName;

            // The table is re-keyed under the upper-cased new name. Dictionary.Add throws if that
            // key already exists.
            _tables.Add(newName.ToUpper(), _tables[oldName.ToUpper()]);

            _tables.Remove(oldName.ToUpper());
        }

        /// <summary>
        /// Rebuilds the in-memory schema from the four heaps: for each table record, its columns,
        /// its indexes with their columns, and its row index, then a Table registered for cache
        /// cleaning. It also tracks the highest id of every record kind.
        /// </summary>
        private void LoadTables()
        {
            var tableDetailDetails = _tableDetails.GetEntries(_stream);
            var columnDetailDetails = ColumnDetails.GetEntries(_stream);
            var tableIndexDetailsDetails = _tableIndexDetails.GetEntries(_stream);
            var tableIndexColumnDetailDetails = _tableIndexColumnDetails.GetEntries(_stream);

            foreach (var tableDetailEntry in _tableDetails.GetEntries(_stream))
            {
                tableDetailEntry.Entry.SetPagePointer(_pageManager, tableDetailEntry);
                tableDetailEntry.Entry.SetHeap(_tableDetails);

                var tableInfo = new TableInfo(this)
                {
                    TableDetailId = tableDetailEntry.Entry.TableDetailId,
                    Name = tableDetailEntry.Entry.Name,
                    Temporary = tableDetailEntry.Entry.Temporary
                };

                if (tableInfo.TableDetailId > _nextSchemaId)
                {
                    _nextSchemaId = tableInfo.TableDetailId;
                }

                // Columns are found by table id and kept in the order the heap returns them, which
                // becomes the ColumnList order.
                var columnDetails = columnDetailDetails.Where(d => d.Entry.TableDetailId == tableDetailEntry.Entry.TableDetailId);

                tableInfo.ColumnList = new ColumnInfo[columnDetails.Count()];
                var tableColumnDetails = new TableColumnDetail[columnDetails.Count()];

                int counter = 0;

                foreach (var columnDetailEntry in columnDetails)
                {
                    tableInfo.ColumnList[counter] = new ColumnInfo
                    {
                        ColumnDetailId = columnDetailEntry.Entry.TableColumnDetailId,
                        Name = columnDetailEntry.Entry.Name,
                        PrimaryKey = columnDetailEntry.Entry.PrimaryKey,
                        Sort = columnDetailEntry.Entry.Sort,
                        Field = Fields.GetFieldType(columnDetailEntry.Entry)
                    };

                    (tableInfo.ColumnList[counter].Field as IIField).LoadMetaData(columnDetailEntry.Entry);

                    // Ids of every kind share one counter, so the maximum is taken across tables,
                    // columns, indexes and index columns alike.
                    if (columnDetailEntry.Entry.TableColumnDetailId > _nextSchemaId)
                    {
                        _nextSchemaId = columnDetailEntry.Entry.TableColumnDetailId;
                    }
                    tableColumnDetails[counter] = columnDetailEntry.Entry;

                    counter++;
                }

                foreach (var indexDetailEntry in tableIndexDetailsDetails.Where(d => d.Entry.TableDetailId == tableDetailEntry.Entry.TableDetailId))
                {
                    indexDetailEntry.Entry.SetPagePointer(_pageManager, indexDetailEntry);
                    indexDetailEntry.Entry.SetHeap(_tableIndexDetails);

                    if (indexDetailEntry.Entry.TableIndexDetailId > _nextSchemaId)
                    {
                        _nextSchemaId = indexDetailEntry.Entry.TableIndexDetailId;
                    }

                    var indexManager = GetTableIndexManager(indexDetailEntry.Entry.Type);

                    var indexInfo = indexManager.CreateIndexInfo();

                    indexInfo.Name = indexDetailEntry.Entry.Name;
                    indexInfo.Type = indexDetailEntry.Entry.Type;
                    indexInfo.TableIndexDetailId = indexDetailEntry.Entry.TableIndexDetailId;

                    tableInfo.IndexList.Add(indexInfo);

                    var indexColumnDetails = tableIndexColumnDetailDetails.Where(c => c.Entry.TableIndexDetailId == indexDetailEntry.Entry.TableIndexDetailId);

                    indexInfo.Columns = new IndexColumnInfo[indexColumnDetails.Count()];

                    var columnCounter = 0;

                    foreach (var indexColumnEntry in indexColumnDetails)
                    {
                        // An index column is tied to its table column by stored column id. The
                        // ordinal is taken from that column.
                        var columnInfo = tableInfo.Columns.First(c => c.ColumnDetailId == indexColumnEntry.Entry.ColumnDetailId);

                        indexInfo.Columns[columnCounter] = new IndexColumnInfo(columnInfo.Name, indexColumnEntry.Entry.Sort)
                        {
                            Field = (columnInfo.Field as IIField).BaseField,
                            ColumnDetailId = columnInfo.ColumnDetailId,
                            Oridinal = columnInfo.Ordinal,
                            TableIndexColumnDetail = indexColumnEntry.Entry,
                            Sort = indexColumnEntry.Entry.Sort
                        };

                        if (indexColumnEntry.Entry.TableIndexColumnDetailId > _nextSchemaId)
                        {
                            _nextSchemaId = indexColumnEntry.Entry.TableIndexColumnDetailId;
                        }
                        columnCounter++;
                    }

                    // The manager builds the index and points it at its stored record without a
                    // transaction.
                    indexManager.CreateAndAssignIndex(this, tableInfo, indexInfo, n => n.Initialize(_stream, _pageManager, indexDetailEntry.Entry));
                }

                _tableSchemas.Add(tableInfo);

                // As in AddTable, the row index's callback passes tableInfo to every TableValues
                // it loads.
                var index = new Index<TableKey, TableValues>(this, o => (o as ITableValues).SetTableInfo(tableInfo));
                index.Initialize(_stream, _pageManager, tableDetailEntry.Entry);

                var table = new Table(_stream, tableInfo, index, tableColumnDetails);

                _tables.Add(tableInfo.Name.ToUpper(), table);

                CacheCleaner.RegisterCleanableCached(table);
            }

            // Moves one past the highest id found. For example, a highest stored id of 42 makes
            // the next one 43, and an empty database starts at 1.
            _nextSchemaId++;
        }

        /// <summary>
        /// Calling it again does nothing. It unregisters the caches and frees the stream's slot in
        /// the open set, but does not close or dispose the stream itself.
        /// </summary>
        public void Dispose()
        {
            if (Disposed)
            {
                return;
            }

            Disposed = true;

            CacheCleaner.UnregisterCleanableCache(_pageManager);

            foreach (var table in _tables.Values)
            {
                CacheCleaner.UnregisterCleanableCache(table);
            }

            // Frees the slot so a new instance can open the same stream.
            _openStreams.Remove(_stream.GetHashCode());

            _stream = null;
        }
    }
}
