/*
 * Builds index keys of type T by reflection and forwards each row change or lookup to the Index<T,
 * TableKey> held in the index info, returning only the TableKey values of matching entries.
 * CreateAndAssignIndex stores that Index on the info object, and every other method reads it back
 * through an IIndexInfo<T> cast. Lookups match earlier lookup values exactly, and range and IN
 * queries take their bounds or alternatives from the last lookup value.
 */
using System;
using System.Collections.Generic;
using Database.NET.Engine.Structures;
using System.Linq;
using System.IO;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Relational
{
    /// <summary>
    /// The new() constraint only promises a parameterless constructor, but every key here is built
    /// with (columns, row) or (columns, values, matched count) arguments, so a T lacking those
    /// constructors fails at runtime with MissingMethodException.
    /// </summary>
    internal class TableIndexManager<T> : ITableIndexManager,   IIndexManager<TableKey> where T : IIndexKey<T>, new()
    {

        public IndexInfo CreateIndexInfo()
        {
            return new IndexInfo<T>();
        }

        public void CreateAndAssignIndex(IRelationalDatabase database, TableInfo tableInfo, IndexInfo indexInfo, Action<IIndex> init)
        {
            // The callback is applied to storage objects the index hands it: key objects receive
            // the index's column list and table keys receive the table info, while any other
            // object type is left as it is.
            var tableIndex = new Index<T, TableKey>(database, new Action<IFixedStorageObject>((o) =>
            {
                switch (o)
                {
                    case IndexKeyBase ikb:
                        ikb.Init( indexInfo.Columns);
                        break;

                    case TableKey tk:
                        tk.SetTableInfo(tableInfo);
                        break;
                }
            }));
            // The caller's init runs on the new index before it is attached to indexInfo.
            init(tableIndex);
            ((IIndexInfo<T>)indexInfo).Index = tableIndex;
        }

        public void Insert(IndexInfo indexInfo, Stream stream, IITransaction transaction, Row row)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, row });
            var result = ((IIndexInfo<T>)indexInfo).Index.Add(stream, transaction, key, row.TableKey);
            // Any non-Ok add result is reported as a duplicate key, with the index name in the
            // message.
            if (result != AddResult.Ok)
            {
                throw new Exception("Cannot add duplicate key to index " + indexInfo.Name);
            }
        }

        public void Remove(IndexInfo indexInfo, Stream stream, IITransaction transaction, Row row)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, row });
            // Matching on all columns finds every entry with the row's column values, and the
            // First filter then picks the one whose value is this row's table key, since several
            // rows can share the same column values; First throws if no such entry exists.
            key.MatchValues = indexInfo.Columns.Length;
            var index = ((IIndexInfo<T>)indexInfo).Index;
            index.Remove(stream, transaction, index.Matching(stream, key, null).First(e => e.Value.CompareTo(row.TableKey) == 0).Key);
        }

        public void Drop(IndexInfo indexInfo, Stream stream, IITransaction transaction)
        {
            ((IIndexInfo<T>)indexInfo).Index.Release(stream, transaction);
        }

        public IEnumerable<TableKey> GetEquals(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup, int? resultLimit)
        {
            // MatchedValues limits comparison to the leading columns, e.g. for an index on (A, B)
            // with MatchedValues 1 and Values {7}, every entry whose A is 7 matches whatever its
            // B.
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues });
            key.MatchValues = indexLookup.MatchedValues;
            return ((IIndexInfo<T>)indexInfo).Index.Matching(stream, key, resultLimit).Select(d => d.Value);
        }


        public IEnumerable<TableKey> LessThan(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues });
            key.MatchValues = indexLookup.MatchedValues;
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesLessThan(stream, key, resultLimit).Select(d => d.Value);
        }


        public IEnumerable<TableKey> LessThanOrEqual(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues });
            key.MatchValues = indexLookup.MatchedValues;
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesLessThanOrEqualTo(stream, key, resultLimit).Select(d => d.Value);
        }


        public IEnumerable<TableKey> GreaterThan(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues });
            key.MatchValues = indexLookup.MatchedValues;
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesGreaterThan(stream, key, resultLimit).Select(d => d.Value);
        }


        public IEnumerable<TableKey> GreaterThanOrEqual(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var key = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, indexLookup.Values, indexLookup.MatchedValues });
            key.MatchValues = indexLookup.MatchedValues;
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesGreaterThanOrEqualTo(stream, key, resultLimit).Select(d => d.Value);
        }

        /// <summary>
        /// The last matched value holds the two bounds and the earlier values form a shared exact
        /// prefix, e.g. Values {5, [10, 20]} with MatchedValues 2 yields lessKey from {5, 10} and
        /// greaterKey from {5, 20}.
        /// </summary>
        private (T, T) GetBetweenKeys(IIndexInfo indexInfo, IndexLookup indexLookup)
        {
            var between = (object[])indexLookup.Values[indexLookup.MatchedValues - 1];
            var lessValues = new object[indexLookup.MatchedValues];
            for (var i = 0; i < indexLookup.MatchedValues - 1; i++)
                lessValues[i] = indexLookup.Values[i];           
            lessValues[lessValues.Length - 1] = between[0];
            var lessKey = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, lessValues, indexLookup.MatchedValues });
            lessKey.MatchValues = indexLookup.MatchedValues;
            // The same array is reused for the upper key, with only its last slot overwritten by
            // the second bound.
            lessValues[lessValues.Length - 1] = between[1];
            var greaterKey = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, lessValues, indexLookup.MatchedValues });
            greaterKey.MatchValues = indexLookup.MatchedValues;
            return (lessKey, greaterKey);
        }

        public IEnumerable<TableKey> BetweenInclusive(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var (lessKey, greaterKey) = GetBetweenKeys(indexInfo, indexLookup);
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesBetweenInclusive(stream, lessKey, greaterKey, resultLimit).Select(d => d.Value);
        }


        public IEnumerable<TableKey> BetweenExclusive(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var (lessKey, greaterKey) = GetBetweenKeys(indexInfo, indexLookup);
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesBetweenExclusive(stream, lessKey, greaterKey, resultLimit).Select(d => d.Value);
        }

        /// <summary>
        /// Both keys come from the same [low, high] pair as the between lookups; how each bound is
        /// treated is decided by the Index method called.
        /// </summary>
        public IEnumerable<TableKey> GreaterThanAndIncluding(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var (lessKey, greaterKey) = GetBetweenKeys(indexInfo, indexLookup);
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesGreaterThanAndIncluding(stream, lessKey, greaterKey, resultLimit).Select(d => d.Value);
        }

        public IEnumerable<TableKey> GreaterThanNotIncluding(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var (lessKey, greaterKey) = GetBetweenKeys(indexInfo, indexLookup);
            return ((IIndexInfo<T>)indexInfo).Index.GetEntriesGreaterNotIncluding(stream, lessKey, greaterKey, resultLimit).Select(d => d.Value);
        }


        /// <summary>
        /// The last lookup value holds the IN alternatives, and one key is built per alternative
        /// with the same prefix, e.g. Values {5, [1, 2, 3]} gives keys {5, 1}, {5, 2} and {5, 3};
        /// the position comes from Values.Length, not MatchedValues.
        /// </summary>
        public IEnumerable<TableKey> InValues(IIndexInfo indexInfo, Stream stream, IndexLookup indexLookup,  int? resultLimit)
        {
            var inValues = (object[])indexLookup.Values[indexLookup.Values.Length - 1];
            var keys = new T[inValues.Length];
            var values = new object[indexLookup.Values.Length];
            for (var i = 0; i < values.Length - 1; i++)
                values[i] = indexLookup.Values[i];
            for (var i = 0; i < inValues.Length; i++)
            {
                values[values.Length - 1] = inValues[i];
                keys[i] = (T)Activator.CreateInstance(typeof(T), new object[] { indexInfo.Columns, values, indexLookup.MatchedValues });
            }
            var list = new List<TableKey>();
            // Keys are queried in order until the limit is reached, each call receiving the
            // remaining allowance, e.g. a limit of 10 with 4 results from the first key queries
            // the second with 6; with no limit, resultLimit - list.Count stays null, so every
            // query is unbounded, and results from different keys are simply appended.
            for (var i = 0; i < inValues.Length && (resultLimit == null || list.Count < resultLimit); i++)
            {
                foreach (var entry in ((IIndexInfo<T>)indexInfo).Index.Matching(stream, keys[i], resultLimit - list.Count))
                    list.Add(entry.Value);
            }
            return list;
        }
    }
}
