/*
 * Describes a table: its id, name, columns and secondary indexes. Through IIndexInfo it also
 * presents the table itself as a clustered index over its primary-key columns.
 */
using System;
using System.Collections.Generic;
using Database.NET.Relational.ColumnFields;
using Database.NET.Engine.Structures;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using System.Linq;

namespace Database.NET.Relational
{
    public class TableInfo : IIndexInfo
    {
        IIDatabase _database;
        internal IList<IColumnInfo> _columnInfo;
        private TableManager _tableManager;

        /// <summary>
        /// Creates the manager on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        internal TableManager GetTableManager()
        {
            if (_tableManager == null)
            {
                _tableManager = new TableManager(_database, this);
            }
            return _tableManager;
        }

        internal TableInfo(IIDatabase database)
        {
            _database = database;
        }

        internal UInt32 TableDetailId { get; set; }

        public string Name { get; internal set; }

        internal bool Temporary { get; set; }

        internal Index<TableKey, TableValues> Index { get; set; }

        internal ColumnInfo[] ColumnList { get; set; }

        public IEnumerable<ColumnInfo> Columns { get { return ColumnList; } }

        internal List<IndexInfo> IndexList { get; } = new List<IndexInfo>();

        public IEnumerable<IndexInfo> Indexes { get { return IndexList; } }

        /// <summary>
        /// The table reports itself as the clustered index, keyed by its primary-key columns.
        /// </summary>
        IndexType IIndexInfo.Type { get { return IndexType.ClusteredIndex; } }

        IList<IColumnInfo> IIndexInfo.Columns
        {
            get
            {
                // Primary-key columns are picked from ColumnList on first access and cached, so
                // later changes to ColumnList are not seen here.
                if (_columnInfo == null)
                    _columnInfo = ColumnList.Where(c => c.PrimaryKey).ToArray();
                return _columnInfo;
            }
        }
    }
}
