/*
 * Opens or reuses a database over a stream or file, brings it to the latest migration, builds or
 * checks its tables against the context's DbSet<T> properties, and fills those properties with set
 * objects. Contexts on the same stream share one database: a static map from stream to a
 * Connection record counts live contexts under a lock on that map, and the last Dispose closes the
 * database and, if the file was opened here from a path, the file. Navigation calls turn
 * RelationshipAttribute pairs into equality queries on another set. SaveChanges runs each save
 * phase across all sets inside one transaction, then either finishes the objects or rolls back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Database.NET.Helpers;
using Database.NET.Relational.Compatability;
using Database.NET.Relational.ColumnFields;
using Database.NET.Relational.Attributes;

namespace Database.NET.Relational
{
    /// <summary>
    /// A derived class declares public DbSet&lt;T&gt; properties; their names become table names,
    /// and T's simple type name becomes the key for finding the set.
    /// </summary>
    public abstract class DbContext : IDbContext, IDisposable, IProxyManager
    {
        /// <summary>
        /// Maps a stream instance to its shared Connection. It is also the lock object for path
        /// setup, Init and Dispose, so opening and closing contexts never interleave.
        /// </summary>
        private static ConcurrentDictionary<Stream, Connection> _openConnections = new ConcurrentDictionary<Stream, Connection> ();
        /// <summary>
        /// Maps a file path to the stream opened for it. It stays null until the first path-based
        /// context and is only used when _path is set.
        /// </summary>
        private static ConcurrentDictionary<string, Stream> _openFileConnections;

        /// <summary>
        /// Holds the DbSet&lt;&gt; properties sorted by name, so tables are built in the same order
        /// on every run.
        /// </summary>
        private PropertyInfo[] _properties;

        /// <summary>
        /// Shared by every context on the same stream, because later contexts take it from the
        /// first context's Connection.
        /// </summary>
        internal IRelationalDatabase RelationalDatabase { get; private set; }

        /// <summary>
        /// Keyed by entity type Name, not property name. Two properties whose element types share a
        /// simple name would make the Add in Init throw.
        /// </summary>
        private Dictionary<string, IIDbSet<object>> _dbSets = new Dictionary<string, IIDbSet<object>> ();
        private Stream _stream;
        private string _path;
        /// <summary>
        /// Serialises SaveChanges for this instance only; other contexts sharing the database have
        /// their own lock.
        /// </summary>
        private object _locket = new object ();
        /// <summary>
        /// Set once by Dispose and never cleared. SaveChanges, SetNavigationObject and
        /// RebuildAndCompact check it before working.
        /// </summary>
        internal bool Disposed { get; private set; }

        /// <summary>
        /// Initialize a new database from file path with migrations.
        /// </summary>
        /// <param name="path">The path to the database file</param>
        /// <param name="password">Password to open database with</param>
        /// <param name="migrations">List of migrations to run</param>
        /// <param name="defaultTextEncoding">Default encoding to use while writing text</param>
        protected DbContext (string path, string password, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII, IMigration[] migrations = null)
        {
            // The factory is passed as a delegate rather than called here, so Init can build the
            // database a second time from the same stream after migrations.
            StreamSetup (path, migrations, s => RelationalVersionFactory.CreateRelationalDatabase(s, password, defaultTextEncoding));
        }

        /// <summary>
        /// Initialize a new database from file path with migrations.
        /// </summary>
        /// <param name="path">The path to the database file</param>
        /// <param name="migrations">List of migrations to run</param>
        /// <param name="defaultTextEncoding">Default encoding to use while writing text</param>
        protected DbContext (string path, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII, IMigration[] migrations = null)
        {
            StreamSetup (path, migrations, s => RelationalVersionFactory.CreateRelationalDatabase(s, defaultTextEncoding));
        }

        /// <summary>
        /// Initialize a new database from a memory stream with migrations and password encryption
        /// </summary>
        /// <param name="stream">The memory stream to use as the db stream</param>
        /// <param name="password">Password to open database with</param>
        /// <param name="migrations">List of migrations to run</param>
        /// <param name="defaultTextEncoding">Default encoding to use while writing text</param>
        protected DbContext (Stream stream, string password, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII, IMigration[] migrations = null)
        {
            StreamSetup (stream, migrations, s =>RelationalVersionFactory.CreateRelationalDatabase(s, password, defaultTextEncoding));
        }

        /// <summary>
        /// Initialize a new database from a memory stream with migrations
        /// </summary>
        /// <param name="stream">The memory stream to use as the db stream</param>
        /// <param name="migrations">List of migrations to run</param>
        /// <param name="defaultTextEncoding">Default encoding to use while writing text</param>
        protected DbContext (Stream stream, TextEncodingType defaultTextEncoding = TextEncodingType.ASCII, IMigration[] migrations = null)
        {
            StreamSetup (stream, migrations, s =>RelationalVersionFactory.CreateRelationalDatabase(s, defaultTextEncoding));
        }

        /// <summary>
        /// Sets up stream to pass to Init
        /// </summary>
        private void StreamSetup (Stream stream, IMigration[] migrations, Func<Stream, IRelationalDatabase> createDatabaseDelegate)
        {
            // Stored before Init so the catch below knows which stream to check and release.
            _stream = stream;

            try
            {
                Init (_stream, migrations, createDatabaseDelegate);
            }
            catch
            {
                // Cleanup only happens when no Connection exists for the stream. If another
                // context already shares it, that context's database and stream must stay open.
                if (!_openConnections.ContainsKey (_stream))
                {
                    // RelationalDatabase is null if the factory threw. If VerifySchema failed, it
                    // has already disposed the database, hence the Disposed check.
                    if (RelationalDatabase != null && !RelationalDatabase.Disposed)
                    {
                        RelationalDatabase.Dispose ();
                    }

                    // Only a stream this class opened from a path is closed and forgotten, so a
                    // later attempt on the same path opens a fresh FileStream.
                    if (_path != null)
                    {
                        _stream.Dispose ();
                        _openFileConnections.TryRemove (_path, out _);
                    }
                }

                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        #region SetupHelpers

        /// <summary>
        /// Sets up stream to pass to Init
        /// </summary>
        /// <param name="path">File path for database</param>
        /// <param name="migrations">List of migrations to run</param>
        private void StreamSetup (string path, IMigration[] migrations, Func<Stream, IRelationalDatabase> createDatabaseDelegate)
        {
            // under the lock Init and Dispose take, so contexts on one path open its file once
            lock (_openConnections)
            {
                // Created lazily while holding the lock, so two first-time path contexts cannot
                // each create a map.
                if (_openFileConnections == null)
                {
                    _openFileConnections = new ConcurrentDictionary<string, Stream> ();
                }

                _path = path;
                // A path that is already open reuses its stream, so Init finds the existing
                // Connection and shares the database. A second FileStream on the same file would
                // fail, because it is opened with FileShare.None.
                if (!_openFileConnections.TryGetValue (path, out _stream))
                {
                    // OpenOrCreate creates a missing file; RandomAccess with a 4096-byte buffer
                    // suits scattered reads and writes of records.
                    _stream = new FileStream (path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.RandomAccess);
                    _openFileConnections.TryAdd (path, _stream);
                }

                // The stream overload does the Init and the failure cleanup. It takes the same
                // lock again, which Monitor allows on the same thread.
                StreamSetup (_stream, migrations, createDatabaseDelegate);
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds database to new file and removes un-used tables.
        /// </summary>
        /// <param name="outPath">File path for new database.</param>
        public void RebuildAndCompact (string outPath)
        {
            // Refuses to copy from a context whose database has already been released.
            if (this.Disposed)
            {
                throw new ObjectDisposedException ("DbContext");
            }

            // Refuses to overwrite, so an existing database file at outPath is never altered.
            if (File.Exists (outPath))
            {
                throw new Exception ("The file " + outPath + " already exists");
            }

            var rdb = this.RelationalDatabase;
            var tables = rdb.GetTableSchemas ();

            // Activator passes outPath as the only argument, so the derived context needs a public
            // constructor that takes a single string path. The new context runs its own Init on
            // the new file.
            using (var dbContext = (DbContext)Activator.CreateInstance (this.GetType (), outPath))
            {
                var db = dbContext.RelationalDatabase;
                var mt = db.CreateMigrationTransaction ();
                // Copies this database's migration number into the new file, so opening it later
                // with the same migrations does not run them again.
                db.UpdateCurrentMigration (rdb.CurrentMigration, mt);
                mt.MigrationCommit ();

                foreach (var table in tables)
                {
                    // Each row of each table in this database's schema is copied column by column
                    // into a fresh row of the same-named table in the new database.
                    foreach (Row row in this.RelationalDatabase[table.Name])
                    {
                        var nRow = db[table.Name].CreateRow ();

                        foreach (ColumnInfo column in table.Columns)
                        {
                            // A column named "~NULL" is not copied, so the new row keeps whatever
                            // value it was created with for that column.
                            if (column.Name != "~NULL")
                            {
                                nRow[column.Name] = row[column.Name];
                            }
                        }

                        // Each row gets its own transaction. If one row fails, the rows before it
                        // stay committed in the new file, and the using block still disposes the
                        // new context.
                        var t = db.CreateTransaction ();
                        db[table.Name].Insert (t, nRow);
                        t.Commit ();
                    }
                }
            }
        }

        #region Init

        /// <summary>
        /// LOTS OF LOGIC HERE!!!!!!!!!!!!!!!
        /// Sets up the database and DbSets
        /// behavour changes depending on database
        /// 
        /// If the database exists or no it sets up the proxies on _dbset so that Set,
        /// Insert and List can be called.
        ///
        /// VERIFIES/BUILDS NEW DATABASE 
        ///</summary>
        internal void Init (Stream stream, IMigration[] migrations, Func<Stream, IRelationalDatabase> createDatabaseDelegate)
        {
            // Set only when this call opened the database; otherwise the context attaches to the
            // one already open on this stream.
            var connectionCreated = false;

            lock (_openConnections)
            {
                // Only properties whose type is exactly DbSet<T> count as tables; sorting by name
                // fixes both the build order and the order of the set list.
                _properties = GetType ()
                    .GetProperties()
                    .Where (p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition () == typeof (DbSet<>))
                    .OrderBy (p => p.Name)
                    .ToArray ();

                // The first context on a stream opens the database and creates the sets; later
                // contexts skip to the copy branch below.
                if (!_openConnections.ContainsKey (stream))
                {
                    RelationalDatabase = createDatabaseDelegate(stream);

                    // Temporary tables are dropped on every open, each in its own transaction.
                    // ToArray takes a snapshot first, so dropping does not disturb the
                    // enumeration.
                    foreach (var table in this.RelationalDatabase.GetTableSchemas().Where(t => t.Temporary).ToArray())
                    {
                        Transaction t = RelationalDatabase.CreateTransaction ();
                        RelationalDatabase.DropTable (table.Name);
                        t.Commit ();
                    }

                    if (migrations != null)
                    {
                        // On an existing database, only the migrations it has not yet recorded are
                        // applied.
                        if (!RelationalDatabase.IsNew)
                        {
                            foreach (IMigration migration in migrations.OrderBy (m => m.MigrationOrder))
                            {
                                // Example: with the database at 2 and migrations ordered 1, 2, 3
                                // and 4, only 3 and 4 run, in that order. Each commits its own
                                // migration number, so a failure in 4 leaves the database recorded
                                // at 3.
                                if (RelationalDatabase.CurrentMigration < migration.MigrationOrder)
                                {
                                    MigrationTransaction transaction = RelationalDatabase.CreateMigrationTransaction ();
                                    SchemaAlter alter = new SchemaAlter (RelationalDatabase);

                                    migration.Run (alter, transaction);

                                    RelationalDatabase.UpdateCurrentMigration (migration.MigrationOrder, transaction);

                                    transaction.MigrationCommit ();
                                }
                            }

                            //dispose existing DB and recreate
                            stream.Position = 0;
                            // The replacement instance is built from the stream as the migrations
                            // left it, so schema checks below see the altered tables.
                            this.RelationalDatabase.Dispose ();
                            RelationalDatabase = createDatabaseDelegate(stream);
                        }
                        else
                        {
                            // A new database gets its tables straight from the current classes, so
                            // no migration runs. It is stamped with the highest migration order as
                            // if all had been applied, and the stream position is restored after
                            // that write.
                            var p = stream.Position;

                            MigrationTransaction t = RelationalDatabase.CreateMigrationTransaction ();
                            RelationalDatabase.UpdateCurrentMigration(migrations.Max(m => m.MigrationOrder), t);
                            t.MigrationCommit();

                            stream.Position = p;
                        }
                    }

                    // A new database builds every table; an existing one must match the classes,
                    // or VerifySchema adds missing tables and fixes indexes.
                    if (RelationalDatabase.IsNew)
                    {
                        Construct (_properties);
                    }
                    else
                    {
                        VerifySchema (_properties);
                    }

                    // Each DbSet<T> is built through its non-public constructor with the table of
                    // the property's name and this context. It is then assigned to the property
                    // and registered under T's type name.
                    for (int i = 0; i < _properties.Length; i ++)
                    {
                        var property = _properties[i];
                        Table table = RelationalDatabase [property.Name];

                        Type type = property.PropertyType.GetGenericArguments () [0];

                        var dbSetType = typeof (DbSet<>).MakeGenericType (new Type[] { type });
                        var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                        var dbSet = (IIDbSet<object>)Activator.CreateInstance (dbSetType,
                                                                             flags,
                                                                             null,
                                                                             new object[] {
                            table,
                            this
                        },
                                                                             null);
                        property.SetValue (this, dbSet);
                        _dbSets.Add (type.Name, dbSet);
                    }

                    // Registered with a count of zero; the shared increment at the end counts this
                    // first context too.
                    if (!_openConnections.TryAdd (stream, new Connection (this)))
                    {
                       throw new Exception ("Could not add stream");
                    }

                    connectionCreated = true;
                }

                if (!connectionCreated)
                {
                    var cnn = _openConnections [stream];

                    // Replaces the set dictionary from the field initialiser. Each set is copied
                    // from the first context's set, with this context passed in, while the
                    // RelationalDatabase and tables are shared.
                    _dbSets = new Dictionary<string, IIDbSet<object>> ();
                    foreach (var dbSet in cnn.Context._dbSets)
                    {
                        _dbSets.Add (dbSet.Key, dbSet.Value.CopyDataSet (this));
                    }

                    RelationalDatabase = cnn.Context.RelationalDatabase;

                    for (int i = 0; i < _properties.Length; i ++)
                    {
                        Type type = _properties[i].PropertyType.GetGenericArguments () [0];
                        // Looks up by element type name, the same key used when the first context
                        // registered its sets.
                        _properties[i].SetValue (this, _dbSets[type.Name] );
                    }
                }

                // Both branches reach this point, so the first context leaves the count at 1 and
                // each later one adds 1. Dispose relies on this count.
                var connection = _openConnections[stream];
                connection.Connections++;
            }
        }

        /// <summary>
        /// Creates database
        /// </summary>
        /// <param name="propertyInfos">The DbSet properties to build tables from</param>
        private void Construct (PropertyInfo[] propertyInfos)
        {
            // Builds one table per DbSet property, in the name order chosen in Init.
            foreach (var propertyInfo in propertyInfos)
            {
                BuildTable (propertyInfo);
            }
        }

        private void BuildTable (PropertyInfo propertyInfo)
        {
            // The table is named after the property and its columns come from the property's type;
            // Save writes the new table to the database.
            var tableBuilder = RelationalDatabase.CreateTable (propertyInfo.Name);
            tableBuilder.BuildTableFromObject (propertyInfo.PropertyType);
            tableBuilder.Save ();
        }

        /// <summary>
        /// Verifys the database schema is the same as in the config.
        /// </summary>
        private void VerifySchema(PropertyInfo[] propertyInfos)
        {
            // Any mismatch or write failure disposes the database before rethrowing, so
            // StreamSetup's cleanup sees it as disposed and does not dispose it twice.
            try
            {
                var tableInfos = RelationalDatabase.GetTableSchemas ();

                // A table in the file with no matching property is an error, since temporary
                // tables were already dropped in Init. A property with no matching table is simply
                // built below.
                foreach (var table in tableInfos)
                {
                    if (!propertyInfos.Any(p => p.Name == table.Name))
                        throw new SchemaException ($"Table {table.Name} is no longer referenced in Context. Please drop or rename existing table in migration.");
                }

                foreach (var propertyInfo in propertyInfos)
                {
                    if (!tableInfos.Any (t => t.Name == propertyInfo.Name))
                    {
                        BuildTable (propertyInfo);
                    }
                }

                // Read again so the tables just built are included in the column and index checks.
                tableInfos = RelationalDatabase.GetTableSchemas ();

                foreach (var tableProperty in propertyInfos)
                {
                    TableInfo tableInfo = tableInfos.FirstOrDefault(t => t.Name == tableProperty.Name);

                    var generatedSchema = TableBuilder.GetColumnInfos (tableProperty.PropertyType.GenericTypeArguments[0]);

                    //Ignore first column
                    for (int i = 1; i < tableInfo.ColumnList.Length; i ++)
                    {
                        // Each stored column must exist on the class with the same field type, and
                        // both sides must agree on whether it is a primary key; any difference
                        // throws a SchemaException.
                        ColumnInfo column = tableInfo.ColumnList[i];

                        var field = generatedSchema.FirstOrDefault (c => c.Name == column.Name);

                        if (field == null)
                            throw new SchemaException ($"Object {tableProperty.Name} is missing property {column.Name}. Please add property or fix table {tableProperty.Name} in migration.");

                        // Compare returns null when the field types match and an error text
                        // otherwise; that text goes into the exception message.
                        var result = TableBuilder.GetFieldType(field, RelationalDatabase).Compare((IIField)column.Field);
                        if (result != null)
                            throw new SchemaException ($"Object {tableProperty.Name} has a field mismatch on {column.Name}. Error: {result}. Please change property or fix table {tableProperty.Name} in migration.");

                        if (column.PrimaryKey && field.KeyAttribute == null)
                            throw new SchemaException ($"Object {tableProperty.Name} has property {column.Name} that is not set as a primary key but table column is. Please change property or fix table {tableProperty.Name} in migration.");
                        if (!column.PrimaryKey && field.KeyAttribute != null)
                            throw new SchemaException ($"Object {tableProperty.Name} has property {column.Name} that is set as a primary key but table column is not. Please change property or fix table {tableProperty.Name} in migration.");
                    }

                    // The reverse check: every column generated from the class must also exist in
                    // the table, so a new property cannot be silently ignored.
                    for (int i = 0; i < generatedSchema.Count; i++)
                    {
                        if (!tableInfo.ColumnList.Any (c => c.Name == generatedSchema[i].Name))
                            throw new SchemaException ($"Table {tableProperty.Name} is missing column {generatedSchema[i].Name}. Please remove property or fix table {tableProperty.Name} in migration.");
                    }

                    // Stored indexes are reconciled with those generated from the class. An index
                    // is dropped if it is no longer generated, if the column count differs, or if
                    // any column's name, field type, sort or uniqueness differs; dropped indexes
                    // are recreated below.
                    var generatedIndexes = TableBuilder.GetIndexInfos(tableProperty.PropertyType.GenericTypeArguments[0], RelationalDatabase);

                    foreach (var index in tableInfo.Indexes)
                    {
                        var newIndex = generatedIndexes.FirstOrDefault(i => i.Name == index.Name);

                        if (newIndex == null)
                        {
                            DropIndex (tableProperty.Name, index);
                        }
                        else
                        {
                            // Example: a stored index on two columns while the class now generates
                            // three is dropped here, then rebuilt with three columns by the loop
                            // further down.
                            if (index.Columns.Length != newIndex.Columns.Count)
                            {
                                DropIndex (tableProperty.Name, index);
                            }
                            else
                            {
                                var rebuild = false;
                                for (int i = 0; i < index.Columns.Length; i ++)
                                {
                                    var column = index.Columns[i];
                                    var newColumn = newIndex.Columns[i];

                                    if (newColumn.Name != column.Name)
                                    {
                                        rebuild = true;
                                        break;
                                    }

                                    if (newColumn.Field.BaseField.Compare (column.Field) != null)
                                    {
                                        rebuild = true;
                                        break;
                                    }

                                    if (newColumn.Sort != column.Sort)
                                    {
                                        rebuild = true;
                                        break;
                                    }

                                    // Unique columns require an index of type Unique and
                                    // non-unique columns require NonClustered; any other stored
                                    // type triggers a rebuild.
                                    if (newColumn.Unique && index.Type != IndexType.Unique)
                                    {
                                        rebuild = true;
                                        break;
                                    }

                                    if (!newColumn.Unique && index.Type != IndexType.NonClustered)
                                    {
                                        rebuild = true;
                                        break;
                                    }
                                }

                                if (rebuild)
                                {
                                    DropIndex (tableProperty.Name, index);
                                }
                            }
                        }
                    }

                    // Read again after the drops, so dropped indexes count as missing and are
                    // created again with the generated definition.
                    tableInfos = RelationalDatabase.GetTableSchemas ();
                    tableInfo = tableInfos.FirstOrDefault (t => t.Name == tableProperty.Name);

                    // Every generated index not found by name is created, each in its own
                    // transaction that is rolled back if creation fails.
                    foreach (var generatedIndex in generatedIndexes)
                    {
                        if (tableInfo.Indexes.FirstOrDefault(i => i.Name == generatedIndex.Name) == null)
                        {
                            var index = new IndexInfo
                            {
                                Name = generatedIndex.Name,
                                Type = generatedIndex.Type,
                                Columns = new IndexColumnInfo[generatedIndex.Columns.Count]
                            };

                            for (int i = 0; i < generatedIndex.Columns.Count; i ++)
                            {
                                var column = generatedIndex.Columns[i];
                                index.Columns[i] = new IndexColumnInfo (column.Name, column.Sort);
                                // The ordinal is copied from the generated column; Sort is set
                                // again after construction.
                                index.Columns[i].Oridinal = column.Oridinal;
                                index.Columns[i].Sort = column.Sort;
                            }

                            var transaction = RelationalDatabase.CreateTransaction ();

                            try
                            {
                                RelationalDatabase.CreateIndex (tableInfo, index.Name, index.Type, index.Columns, transaction);
                            
                                transaction.Commit ();
                            }
                            catch 
                            {
                                transaction.RoleBack ();
                                throw;
                            }
                        }
                    }   
                }
            }
            catch
            {
                RelationalDatabase.Dispose ();
                throw;
            }
        }

        /// <summary>
        /// Drops one index in its own transaction, rolling back and rethrowing if the drop fails.
        /// </summary>
        private void DropIndex (string tableName, IndexInfo index)
        {
            var transaction = RelationalDatabase.CreateTransaction ();

            try
            {
                RelationalDatabase.DropIndex(tableName, index, transaction);
                transaction.Commit ();
            }
            catch
            {
                transaction.RoleBack ();
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Because &amp;&amp; binds before ||, an enum-typed property is kept even if it cannot be
        /// read or written. Other properties must be readable, writable and of a type listed in
        /// ProxyGenerator.FieldTypes.
        /// </summary>
        private List<PropertyInfo> GetFields (Type type)
        {
            var fields = new List<PropertyInfo> ();

            foreach (var property in type.GetProperties ())
            {
                if (property.CanRead && property.CanWrite && ProxyGenerator.FieldTypes.Contains (property.PropertyType) || property.PropertyType.IsEnum)
                {
                    fields.Add (property);
                }
            }

            return fields;
        }

        /// <summary>
        /// Loads a single related object for the parent's property named typeName. Each
        /// RelationshipAttribute on that property pairs a foreign-key property on the parent with a
        /// key field on the target set, and the pairs are combined into equality filters.
        /// </summary>
        object IProxyManager.GetNavigationObject(object parent, string typeName)
        { 
            var parentProperty = parent.GetType().GetProperties().First(p => p.Name == typeName);
            if (parentProperty == null)
            {
                throw new Exception("Could not find property named " + parentProperty.Name + " on object " + parent.GetType().Name);
            }

            var relationAttributes = parentProperty.GetCustomAttributes<Attributes.RelationshipAttribute>().ToArray();

            if (relationAttributes.Length == 0)
            {
                throw new Exception("Could not find RelationshipsAttribute on property " + parentProperty.Name);
            }

            var type = parentProperty.PropertyType;

            // The target set is found by the navigation property's type name, matching the keys
            // registered in Init.
            var dbSet = _dbSets[type.Name];
            var ops = new OperationInfo[relationAttributes.Length];

            for (var i = 0; i < relationAttributes.Length; i ++)
            {
                var property = parent.GetType().GetProperty(relationAttributes[i].ForeignKey);
                if (property == null)
                {
                    throw new Exception("Could not find property " + relationAttributes[i].ForeignKey + " on object " + parent.GetType().BaseType.Name);
                }

                var value = property.GetMethod.Invoke(parent, null);

                // A null foreign key means there is no related object, so null is returned without
                // running a query.
                if (value == null)
                    return null;

                // Example: Relationship(ForeignKey "CustomerId", PrimaryKey "Id") with CustomerId
                // 7 produces the filter Id equal to 7 on the target set.
                ops[i] = new OperationInfo
                {
                    FieldName = relationAttributes[i].PrimaryKey,
                    Type = OperationType.Equal,
                    Value = value
                };
            }

            var objects = dbSet.Where(ops).ToArray();

            if (objects.Length == 0)
                return null;

            // No match returns null, while more than one match throws, because a navigation
            // property holds a single object.
            if (objects.Length > 1)
            {
                throw new Exception("Navigation returned more than one result");
            }

            return objects[0];
        }

        public void Dispose ()
        {
            // Holds the shared lock so a context opening on the same stream cannot see the count
            // in the middle of a change.
            lock (_openConnections)
            {
                // A second Dispose returns at once, so the shared count is decremented only once
                // per context.
                if (Disposed)
                {
                    return;
                }

                 // Contexts other than the last only decrement the count and mark themselves
                 // disposed; the database stays open for the contexts still sharing it.
                 _openConnections[_stream].Connections--;

                if ( _openConnections[_stream].Connections == 0)
                {
                    // The last context on the stream disposes the database and removes the
                    // stream's Connection, so the next context on that stream opens it anew.
                    this.RelationalDatabase.Dispose ();
                    this.RelationalDatabase = null;

                    if (_stream != null)
                    {
                        // only a stream opened here on a path is closed; a caller's stream stays the caller's
                        if (_path != null)
                        {
                            _stream.Dispose ();
                            _openFileConnections.TryRemove (_path, out _);
                        }

                        _openConnections.TryRemove (_stream, out _);
                        _stream = null;
                    }
                }

                Disposed = true;
            }
        }

        /// <summary>
        /// With CallerMemberName, a property setter that calls this passes its own name, which
        /// selects the navigation property whose RelationshipAttributes are used.
        /// </summary>
        public void SetNavigationObject (object parent, object value, [CallerMemberName] string typeName = null)
        {
            if (Disposed)
            {
                throw new ObjectDisposedException ("DBContext");
            }

            var parentProperty = parent.GetType().GetProperties().First(p => p.Name == typeName);
            if (parentProperty == null)
            {
                throw new Exception("Could not find property named " + parentProperty.Name + " on object " + parent.GetType().Name);
            }

            var relationshipAttribute = parentProperty.GetCustomAttributes<Attributes.RelationshipAttribute>().ToArray();

            if (relationshipAttribute.Length == 0)
            {
                throw new Exception("Could not find NavigationAttribute on property " + parentProperty.Name);
            }

            var type = parentProperty.PropertyType;

            var dbSet = _dbSets[type.Name];
            if (value != null)
            {
                // Setting a related object copies each of its key values into the matching
                // foreign-key property on the parent; the link is written when the parent is
                // saved.
                for (int i = 0; i < relationshipAttribute.Length; i++)
                {
                    var valueProperty = value.GetType().GetProperty(relationshipAttribute[i].PrimaryKey);

                    parent.GetType().GetProperty(relationshipAttribute[i].ForeignKey).SetMethod.Invoke(parent, new object[]
                    {
                        valueProperty.GetMethod.Invoke(value, null)
                    });
                }
            }
            else
            {
                // Clearing the relation sets each foreign key to null when its type allows null,
                // and otherwise to the type's default, for example 0 for an int key.
                for (int i = 0; i < relationshipAttribute.Length; i++)
                {
                    var property = parent.GetType().GetProperty(relationshipAttribute[i].ForeignKey);

                    if (property.PropertyType.IsNullable())
                    {
                        property.SetMethod.Invoke(parent, new object[] { null });
                    }
                    else
                    {
                        property.SetMethod.Invoke(parent, new object[] { GetDefaultValue (property.PropertyType) });
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the set by entity type name; an unknown name throws KeyNotFoundException.
        /// </summary>
        internal IIDbSet<object> GetDbSet(string name)
        {
            return _dbSets[name];
        }


        /// <summary>
        /// Saves changes to objects
        /// </summary>
        public void SaveChanges()
        {
            // Each phase runs across all sets before the next begins, so later phases in one set
            // can rely on earlier phases already done in every set. Everything shares the single
            // transaction t.
            lock (_locket)
            {
                if (Disposed)
                {
                    throw new ObjectDisposedException ("DbContext");
                }

                Transaction t = RelationalDatabase.CreateTransaction();

                // The lists line up by index with sets; each one gathers the objects saved or
                // changed in its set for the navigation and finishing steps.
                var newCollections = new List<UpdatingObject>[_dbSets.Count];

                var sets = _dbSets.ToArray();

                try
                {
                    for (var i = 0; i < sets.Length; i ++)
                    {
                        sets[i].Value.Lock();
                    }

                    for (int i = 0; i < sets.Length; i ++)
                    {
                        sets[i].Value.CacheNewProxies ();
                    }

                    for (int i = 0; i < sets.Length; i++)
                    {
                        // The objects written as new are collected first, and ProcessChanges adds
                        // the updated ones, so UpdateNavigationObjects sees both.
                        newCollections[i] = sets[i].Value.SaveNewProxies (t);    
                    }

                    for (int i = 0; i < sets.Length; i++)
                    {
                        newCollections[i].AddRange (sets[i].Value.ProcessChanges(t));
                    }

                    for (int i = 0; i < sets.Length; i++)
                    {
                        sets[i].Value.UpdateNavigationObjects (newCollections[i], t);
                    }

                    t.Commit();
                }
                catch (Exception ex)
                {
                    // After a rollback, each set's row cache is cleared so no rows read or written
                    // by the failed transaction remain. Each set is unlocked, and
                    // UpdateProcessedObjects is not called, so the objects are not marked as
                    // processed.
                    t.RoleBack();
                    for (var i = 0; i < sets.Length; i ++)
                    {
                        sets[i].Value.Table.ClearRowCache();
                        sets[i].Value.Unlock();
                    }
                    throw ex;
                }

                // Runs only after a successful commit, so objects are updated only once their rows
                // are stored; sets stay locked until all of them are updated.
                for (var i = 0; i < sets.Length; i ++)
                {
                    sets[i].Value.UpdateProcessedObjects(newCollections[i]);
                }

                for (var i = 0; i < sets.Length; i ++)
                {
                    sets[i].Value.Unlock();
                }
            }
        }

        /// <summary>
        /// Returns the default value of a type
        /// </summary>
        public static object GetDefaultValue(Type t)
        {
            // A non-nullable value type yields a new instance, for example 0 for int and false for
            // bool; Nullable<T> and reference types yield null.
            if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
            {
                return Activator.CreateInstance(t);
            }

            return null;
        }

        /// <summary>
        /// Builds a lazy collection for the parent's property named typeName.
        /// NavigationCollectionAttribute.PropertyName names the property on T that points back to
        /// the parent, and that property's RelationshipAttributes supply the key pairs used to
        /// filter T.
        /// </summary>
        NavigationCollection<T> IProxyManager.GetNavigationCollection<T> (object parent, string typeName)
        {
            var parentProperty = parent.GetType().GetProperties().First(p => p.Name == typeName);
            if (parentProperty == null)
            {
                throw new Exception("Could not find property named " + parentProperty.Name + " on object " + parent.GetType().Name);
            }

            var collectionAttribute = parentProperty.GetCustomAttribute<NavigationCollectionAttribute>();
            if (collectionAttribute == null)
            {
                throw new Exception("Could not find NavigationCollectionAttribute on property " + parentProperty.Name);
            }

            var type = typeof(T);
            var property = type.GetProperties().FirstOrDefault(p => p.Name == collectionAttribute.PropertyName);
            if (property == null)
            {
                throw new Exception("Could not find property named " + collectionAttribute.PropertyName + " on object " + type.Name);

            }

            var relationshipAttributes = property.GetCustomAttributes<Attributes.RelationshipAttribute>().ToArray();

            if (relationshipAttributes.Length == 0)
            {
                throw new Exception("Could not find RelationshipsAttribute on property " + property.Name);
            }

            try
            {
                // The set is found by the element type name of the parent's collection property,
                // for example Order for a collection of Order.
                var dbSet = _dbSets[parentProperty.PropertyType.GenericTypeArguments[0].Name];
                var operationInfos = new OperationInfo[relationshipAttributes.Length];

                for (var i = 0; i < relationshipAttributes.Length; i ++)
                {
                    // The filter mirrors GetNavigationObject: T's ForeignKey field is compared
                    // with the parent's PrimaryKey property. The parent property is stored rather
                    // than its current value, so the collection can read it when it runs.
                    var propInfo = parent.GetType().GetProperties().FirstOrDefault(p => p.Name == relationshipAttributes[i].PrimaryKey);

                    operationInfos[i] = new OperationInfo
                    {
                        FieldName = relationshipAttributes[i].ForeignKey,
                        Type = OperationType.Equal,
                        PropertyInfo = propInfo
                    };
                }

                // Any failure inside the try, including a failed cast of the set to DbSet<T>, is
                // rethrown as a missing-DbSet error with the original exception kept as the inner
                // exception.
                return new NavigationCollection<T>((IIProxy)parent, property, (DbSet<T>)(object)dbSet, operationInfos);
            }
            catch (Exception ex)
            {
                throw new Exception("Could not find a DbSet for object " + parentProperty.PropertyType.GenericTypeArguments[0].Name + " in the context", ex);
            }
        }

        /// <summary>
        /// One record per open stream: the context that created the sets, which later contexts copy
        /// and share, and the count of contexts not yet disposed.
        /// </summary>
        private class Connection
        {
            public Connection (DbContext context)
            {
                this.Context = context;
            }

            public DbContext Context { get; private set; }
            public int Connections { get; set; }
        }
    }
}
