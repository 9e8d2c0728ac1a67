/*
 * Maps a table's columns onto a fixed-width row layout and reads and writes that layout on pages
 * for an index. The constructor splits columns into primary-key and value lists, totals their
 * storage sizes and assigns ordinals with key columns first. The read and write methods then walk
 * a row by adding each field's StorageSize to a running position. Value column 0 holds a bitmap
 * that ReadValues and ClearValues use to skip null columns. The lookup methods turn an IndexLookup
 * into TableKey search keys, run a search on the table's Index and wrap each entry in a Row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using Database.NET.Relational.ColumnFields;

namespace Database.NET.Relational
{
    internal class TableManager : IIndexManager<Row>
    {
        /// <summary>
        /// Passed to each field's GetValue, GetBytes and Clear call during row reads and writes.
        /// </summary>
        private IIDatabase _database;

        public TableManager(IIDatabase database, TableInfo tableInfo)
        {
            _database = database;

            PrimaryKeyColumns = new List<ColumnInfo>();
            ValueColumns = new List<ColumnInfo>();

            // The column order in tableInfo fixes the byte order inside the key and value blocks,
            // since sizes are summed here and walked later in this same order.
            foreach (ColumnInfo column in tableInfo.Columns)
	        {
                if (column.PrimaryKey)
                {
                    PrimaryKeyColumns.Add(column);
                    // KeySize is the sum of the key column slots, so every encoded key is a block
                    // of the same width.
                    KeySize += ((IIField)column.Field).StorageSize;
                }
                else
                {
                    ValueColumns.Add(column);
                    IIField field = (IIField)column.Field;
                    ValueSize += field.StorageSize;
                    if (field.Clearable)
                    {
                        // One clearable value column is enough to make ClearValues walk the row;
                        // key columns are not checked.
                        RequiresClearing = true;
                    }
                }
	        }
            

            // One bit per value column, rounded up to whole bytes: 10 value columns give (9/8)+1 =
            // 2. With no value columns, -1/8 truncates to 0, so the result is still 1.
            NullColumnSize = ((ValueColumns.Count - 1) / 8) + 1;

            List<ColumnInfo> allColumns = new List<ColumnInfo>();
            allColumns.AddRange(PrimaryKeyColumns);
            allColumns.AddRange(ValueColumns);

            // With key columns A, B and value columns C, D the ordinals are A=0, B=1, C=2, D=3.
            for (int i = 0; i < allColumns.Count; i++)
            {
                allColumns[i].Ordinal = i;
            }

            foreach (var indexInfo in tableInfo.Indexes)
            {
                foreach (var indexColumn in indexInfo.Columns)
                {
                    // Index columns are matched to table columns by name; First throws
                    // InvalidOperationException if an index names a column the table lacks.
                    indexColumn.Oridinal = 
                        allColumns.
                        First(c => c.Name == indexColumn.Name).
                        Ordinal;
                }
            }

            // This counts key and value columns together, unlike ValueColumns.Count.
            ValueCount = allColumns.Count;
        }

        public List<ColumnInfo> PrimaryKeyColumns { get; private set; }
        public List<ColumnInfo> ValueColumns { get; private set; }

        public int KeySize { get; private set; }
        public int ValueSize { get; private set; }
        public int NullColumnSize { get; private set; }
        public bool RequiresClearing { get; private set; }
        public int ValueCount { get; private set; }

        /// <summary>
        /// Walks the value block from position and calls Clear on each clearable field whose null
        /// bit is not set; null or non-clearable columns are only stepped over.
        /// </summary>
        public void ClearValues(Page page, int position, ITransaction transaction)
        {
            if (RequiresClearing)
            {
                byte[] nullColumn = null;

                for (int i = 0; i < ValueColumns.Count; i++)
	            {
                    IIField field = (IIField)ValueColumns[i].Field;

                    // nullColumn is still null at i == 0, so the bitmap column itself is always
                    // processed; from column 1 on, the bitmap read at i == 0 decides.
                    if (nullColumn == null || !IsNull(nullColumn, i))
                    {
                        if (field.Clearable)
                        {
                            byte[] storageBytes = page.Read(position, field.StorageSize);
                            field.Clear(_database, storageBytes, (IITransaction)transaction);
                        }

                        // Column 0's stored value becomes the null bitmap for the rest of the row.
                        if (i == 0)
                        {
                            byte[] storageBytes = page.Read(position, field.StorageSize);
                            nullColumn = (byte[])field.GetValue(_database, storageBytes);
                        }
                    }

                    // Null columns still occupy their slot, so the position advances either way.
                    position += field.StorageSize;
	            }
            }
        }

        /// <summary>
        /// Decodes each key column in order and also copies its raw bytes into keyBytes from offset
        /// 0, so keyBytes must hold at least KeySize bytes.
        /// </summary>
        public object[] ReadKeyValues(Page page, int position, ref byte[] keyBytes)
        {
            int offset = 0;

            object[] values = new object[PrimaryKeyColumns.Count];
            for (int i = 0; i < PrimaryKeyColumns.Count; i++)
            {
                IIField field = (IIField)PrimaryKeyColumns[i].Field;

                byte[] storageBytes = page.Read(position, field.StorageSize);
                values[i] = field.GetValue(_database, storageBytes);
                Buffer.BlockCopy(storageBytes, 0, keyBytes, offset, storageBytes.Length);
                position += field.StorageSize;
                offset += field.StorageSize;
            }

            return values;
        }

        /// <summary>
        /// Bits are numbered from column 1, most significant first. Column 10 gives byte 9/8 = 1,
        /// bit index 1, mask 1 &lt;&lt; 6 = 0x40. Column 0 would need a shift of 8, which
        /// Convert.ToByte rejects with OverflowException; the callers here pass it only for columns
        /// after 0.
        /// </summary>
        private bool IsNull(byte[] nullColumn, int columnIndex)
        {
            int position = (columnIndex - 1) / 8;
            int byteIndex = (columnIndex - 1) % 8;
            return (nullColumn[position] & Convert.ToByte(1 << (7 - byteIndex))) > 0;
        }

        /// <summary>
        /// Returns one entry per value column; a column flagged in the bitmap stays null in the
        /// result, and its bytes are not read.
        /// </summary>
        public object[] ReadValues(Page page, int position)
        {
            byte[] nullColumn = null;
            object[] values = new object[ValueColumns.Count];
            for (int i = 0; i < ValueColumns.Count; i++)
            {
                IIField field = (IIField)ValueColumns[i].Field;

                if (nullColumn == null || !IsNull(nullColumn, i))
                {
                    byte[] storageBytes = page.Read(position, field.StorageSize);
                    values[i] = field.GetValue(_database, storageBytes);

                    if (i == 0)
                    {
                        // Value column 0 must decode to a byte[]; otherwise this cast throws.
                        nullColumn = (byte[])values[i];
                    }
                }

                position += field.StorageSize;
            }

            return values;
        }

        /// <summary>
        /// Encodes the key once, hands those bytes back through keyBytes and writes the same block
        /// to the page, so the caller's copy matches what was stored.
        /// </summary>
        public void WriteKeyValues(
            Page page,
            int position,
            object[] values,
            ITransaction transaction,
            ref byte[] keyBytes)
        {
            keyBytes = GetKeyBytes(values);

            WriteKeyValues(
                page,
                position,
                values,
                PrimaryKeyColumns,
                transaction,
                keyBytes);
        }

        /// <summary>
        /// values, changedColumns and releaseRequired are indexed by value-column position;
        /// releaseRequired may be null.
        /// </summary>
        public void WriteValues(
            Page page,
            int position,
            object[] values,
            bool[] changedColumns,
            bool[] releaseRequired,
            ITransaction transaction)
        {
            WriteValues(
                page,
                position,
                values,
                changedColumns,
                releaseRequired,
                ValueColumns,
                transaction);
        }

        /// <summary>
        /// Places each key column's encoded bytes at a running offset in a KeySize buffer; no
        /// transaction is given to the fields.
        /// </summary>
        public byte[] GetKeyBytes(object[] values)
        {
            byte[] keyBytes = new byte[KeySize];
            
            int offset = 0;
            for (int i = 0; i < PrimaryKeyColumns.Count; i++)
	        {
                IIField field = (IIField)PrimaryKeyColumns[i].Field;
                byte[] storageBytes = field.GetBytes(_database, null, values[i]);
                Buffer.BlockCopy(storageBytes, 0, keyBytes, offset, storageBytes.Length);
                offset += field.StorageSize;
	        }

            return keyBytes;
        }

        /// <summary>
        /// Writes the whole prepared key block at position in one page write.
        /// </summary>
        public void WriteKeyValues(
            Page page,
            int position,
            object[] values,
            List<ColumnInfo> columns,
            ITransaction transaction,
            byte[] keyBytes)
        {
            page.Write(position, keyBytes, (IITransaction)transaction);
        }

        /// <summary>
        /// Overlays the non-null entries of values onto an existing key buffer at their column
        /// offsets and leaves bytes alone for null entries. With {5, null}, only the first slot is
        /// rewritten, and the offset still moves past the second. values may be shorter than the
        /// key column list but not longer, since PrimaryKeyColumns[i] would be out of range.
        /// </summary>
        public void AggregateKeyBytes(
            object[] values,
            ref byte[] keyBytes)
        {
            int offset = 0;
            for (int i = 0; i < values.Length; i++)
            {
                IIField field = (IIField)PrimaryKeyColumns[i].Field;
                
                if (values[i] != null)
                {
                    byte[] storageBytes = field.GetBytes(_database, null, values[i]);
                    Buffer.BlockCopy(storageBytes, 0, keyBytes, offset, storageBytes.Length);
                }

                offset += field.StorageSize;
            }
        }

        public void WriteValues(
            Page page,
            int position, 
            object[] values, 
            bool[] changed,
            bool[] releaseRequired,
            List<ColumnInfo> columns,
            ITransaction transaction)
        {
            for (int i = 0; i < values.Length; i++)
            {
                IIField field = (IIField)columns[i].Field;

                // Column 0, the null bitmap, is written on every call; other columns are written
                // only when changed[i] is set.
                if (changed[i] || i == 0)
                {
                    // The old value is released before it is overwritten, because Clear works from
                    // the bytes still on the page.
                    if (releaseRequired != null && releaseRequired[i])
                    {
                        byte[] storageBytes = page.Read(position, field.StorageSize);
                        field.Clear(_database, storageBytes, (IITransaction)transaction);
                    }

                    // A null value writes nothing, so its slot keeps whatever bytes it had;
                    // ReadValues relies on the bitmap to skip it.
                    if (values[i] != null)
                    {
                        byte[] storageBytes = field.GetBytes(_database, (IITransaction)transaction, values[i]);
                        page.Write(position, storageBytes, (IITransaction)transaction);
                    }
                }

                position += field.StorageSize;
            }
        }

        /// <summary>
        /// Single-key search: builds a TableKey from the lookup values with MatchedValues as the
        /// count of leading columns, runs the supplied index search and wraps each entry as a Row.
        /// </summary>
        private IEnumerable<Row> GetRows(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit,
            Func<Stream, TableKey, int?, IEnumerable<IndexEntry<TableKey, TableValues>>> call)
        {
            TableKey indexKey = new TableKey(indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues);
            indexKey.SetTableInfo((TableInfo)indexInfo);

            var entries = call(stream, indexKey, resultLimit);

            // The array is sized with Count(), and then a separate foreach pass over entries fills
            // it.
            Row[] rows = new Row[entries.Count()];

            int i = 0;
            foreach (var value in entries)
            {
                rows[i] = new Row(value.Key, value.Value, false);
                i++;
            }

            return rows;
        }
        
        /// <summary>
        /// Range search: like the single-key form, but the index call gets a lower and an upper key
        /// from GetBetweenKeys.
        /// </summary>
        private IEnumerable<Row> GetRows(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit,
            Func<Stream, TableKey, TableKey, int?, IEnumerable<IndexEntry<TableKey, TableValues>>> call)
        {
            var keys = GetBetweenKeys(indexInfo, indexLookup);

            var entries = call(stream, keys.Item1, keys.Item2, resultLimit);

            Row[] rows = new Row[entries.Count()];

            int i = 0;
            foreach (var value in entries)
            {
                rows[i] = new Row(value.Key, value.Value, false);
                i++;
            }

            return rows;
        }

        public IEnumerable<Row> GetEquals(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            // Each lookup method differs only in the Index search it passes; the GetRows overload
            // is chosen by that method's signature.
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.Matching);
        }

        public IEnumerable<Row> LessThan(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesLessThan);
        }

        public IEnumerable<Row> LessThanOrEqual(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesLessThanOrEqualTo);
        }

        public IEnumerable<Row> GreaterThan(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesGreaterThan);
        }

        public IEnumerable<Row> GreaterThanOrEqual(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesGreaterThanOrEqualTo);
        }

        /// <summary>
        /// The last matched lookup value is a two-item array of bounds, and the values before it
        /// form an exact prefix. With MatchedValues 2 and Values {7, [10, 20]}, the keys are {7,
        /// 10} and {7, 20}.
        /// </summary>
        private (TableKey,TableKey) GetBetweenKeys(IIndexInfo indexInfo, IndexLookup indexLookup)
        {
            object[] finalKeyValues = (object[])indexLookup.Values[indexLookup.MatchedValues - 1];

            object[] values = new object[indexLookup.MatchedValues];
            for (int i = 0; i < indexLookup.MatchedValues - 1; i++)
            {
                values[i] = indexLookup.Values[i];
            }

            values[values.Length - 1] = finalKeyValues[0];
            TableKey lessKey = new TableKey(indexInfo.Columns, values, indexLookup.MatchedValues);
            lessKey.SetTableInfo((TableInfo)indexInfo);
            lessKey.MatchValues = indexLookup.MatchedValues;

            values[values.Length - 1] = finalKeyValues[1];
            TableKey greaterKey = new TableKey(indexInfo.Columns, values, indexLookup.MatchedValues);
            greaterKey.SetTableInfo((TableInfo)indexInfo);
            greaterKey.MatchValues = indexLookup.MatchedValues;

            return (lessKey, greaterKey);
        }

        public IEnumerable<Row> BetweenInclusive(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesBetweenInclusive);
        }

        public IEnumerable<Row> BetweenExclusive(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesBetweenExclusive);
        }

        public IEnumerable<Row> GreaterThanAndIncluding(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesGreaterThanAndIncluding);
        }

        public IEnumerable<Row> GreaterThanNotIncluding(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            return GetRows(indexInfo, stream, indexLookup, resultLimit, ((TableInfo)indexInfo).Index.GetEntriesGreaterNotIncluding);
        }

        /// <summary>
        /// The last lookup value is an array of candidates. Each candidate gets a key that shares
        /// the preceding prefix and is searched with Matching. Rows accumulate in candidate order
        /// until resultLimit is reached.
        /// </summary>
        public IEnumerable<Row> InValues(
            IIndexInfo indexInfo,
            Stream stream,
            IndexLookup indexLookup,
            int? resultLimit)
        {
            object[] inValues = (object[])indexLookup.Values[indexLookup.Values.Length - 1];
            TableKey[] keys = new TableKey[inValues.Length];

            object[] values = new object[indexLookup.Values.Length];
            for (int i = 0; i < values.Length - 1; i++)
            {
                values[i] = indexLookup.Values[i];
            }

            for (int i = 0; i < inValues.Length; i++)
            {
                values[values.Length - 1] = inValues[i];
                keys[i] = new TableKey(indexInfo.Columns, values, indexLookup.MatchedValues);
                keys[i].SetTableInfo((TableInfo)indexInfo);
            }

            List<Row> rows = new List<Row>();
            for (int i = 0; i < inValues.Length && (resultLimit == null || rows.Count < resultLimit); i++)
            {
                // The remaining allowance is passed down: with a limit of 5 and 3 rows from the
                // first candidate, the next search gets 2. With no limit, resultLimit - rows.Count
                // stays null.
                foreach (var value in ((TableInfo)indexInfo).Index.Matching(stream, keys[i], resultLimit - rows.Count))
                {
                    rows.Add(new Row(value.Key, value.Value, false));
                }
            }

            return rows;
        }
    }
}
