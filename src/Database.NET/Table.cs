using Database.NET.Engine.Structures;
using Database.NET.Relational.ColumnFields;
using Database.NET.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Database.NET.Relational.Attributes;

namespace Database.NET.Relational
{
	public class Table : IEnumerable<Row>, ICleanableCache
	{
		internal TableInfo TableInfo { get; private set; }
		internal TableManager TableManager { get; private set; }
		internal TableColumnDetail[] TableColumnDetails { get; private set; }

		private Index<TableKey, TableValues> _tableIndex;
		private Stream _stream;

		private Dictionary<TableKey, WeakReference<Row>> _rowCache = new Dictionary<TableKey, WeakReference<Row>>();
		
		internal Table(Stream stream, TableInfo tableInfo, Index<TableKey, TableValues> tableIndex, TableColumnDetail[] tableColumnDetails)
		{
			TableInfo = tableInfo;
			_tableIndex = tableIndex;
			// The TableInfo is pointed at this same index, so both refer to one structure.
			tableInfo.Index = tableIndex;
			TableManager = tableInfo.GetTableManager();
			_stream = stream;
			TableColumnDetails = tableColumnDetails;
		}

		internal void Drop(Transaction transaction)
		{
			// Stored values are cleared only when the manager requires it; the index itself is
			// always released.
			if (TableManager.RequiresClearing)
			{
				foreach(IndexEntry<TableKey,TableValues> values in _tableIndex.GetEntries(_stream))
					values.Value.Clear(transaction);
			}

			_tableIndex.Release(_stream, transaction);
		}

		public Row CreateRow()
		{
			TableKey key = new TableKey();
			TableValues values = new TableValues();

			key.SetTableInfo(TableInfo);
			key.SetDefaults();

			values.SetTableInfo(TableInfo);
			values.SetDefaults();

			return new Row(key, values, true);
		}

		public void Insert(Transaction transaction, Row row)
		{
			// prevent cache manipulation
			Monitor.Enter(_rowCache);
			try
			{
				if (!row.NewRow)
					throw new Exception("This row is already added to the table");

				row.UpdateOriginalValues();
				// UpdateOriginalValues runs before the add so the stored key is the row's current
				// key. Add returns -1 on a duplicate key, and secondary indexes are touched only
				// after it succeeds.
				if (_tableIndex.Add(_stream, transaction, row.TableKey, row.TableValues) == -1)
					throw new Exception("Cannot insert duplicate primary key value");

				foreach (IndexInfo indexInfo in TableInfo.Indexes)
					RelationalDatabase.GetTableIndexManager(indexInfo.Type).Insert(indexInfo, _stream, transaction, row);

				_rowCache.Add(row.TableKey, new WeakReference<Row>(row));

				// This is cleared only after every step succeeds, so a row whose insert threw can
				// be inserted again.
				row.NewRow = false;
				UpdateMetadata(transaction);
			}
			finally
			{
				Monitor.Exit(_rowCache);
			}
		}

		internal void Update(Transaction transaction, Row row)
		{
			if (row.KeyUpdated)
			{
				// prevent cache manipulation
				Monitor.Enter(_rowCache);
				try
				{
					//need to remove from the cache before saving as the key will be changed in the create new row
					_rowCache.Remove(row.TableKey);

					//update the indexes
					_tableIndex.Remove(_stream, transaction, row.TableKey);
					// Removals run before UpdateOriginalValues and the inserts after it; keep that
					// order.
					for (int c = 0; c < TableInfo.IndexList.Count; c++)
						RelationalDatabase.GetTableIndexManager(TableInfo.IndexList[c].Type).Remove(TableInfo.IndexList[c], _stream, transaction, row);

					row.UpdateOriginalValues();
					_rowCache.Add(row.TableKey, new WeakReference<Row>(row));

					// the row moves to a new entry, so every value is written there
					row.TableValues.MarkAllChanged();
					if (_tableIndex.Add(_stream, transaction, row.TableKey, row.TableValues) == -1)
						throw new Exception("Cannot insert duplicate primary key value");

					for (int c = 0; c < TableInfo.IndexList.Count; c++)
						RelationalDatabase.GetTableIndexManager(TableInfo.IndexList[c].Type).Insert(TableInfo.IndexList[c], _stream, transaction, row);
				}
				finally
				{
					Monitor.Exit(_rowCache);
				}
			}
			else
			{
				_tableIndex.Update(_stream, transaction, row.TableKey, row.TableValues);

				//update the indexes
				if (TableInfo.IndexList.Count > 0)
				{
					List<IndexInfo> updatedIndexes = new List<IndexInfo>();
					// ChangedValues is read here, before UpdateOriginalValues resets it, so only
					// indexes with a changed column are removed and re-added.
					for (int c = 0; c < TableInfo.IndexList.Count; c++)
					{
						for (int i = 0; i < TableInfo.IndexList[c].Columns.Length; i++)
						{
							if (row.ChangedValues[TableInfo.IndexList[c].Columns[i].Oridinal])
							{
								updatedIndexes.Add(TableInfo.IndexList[c]);
								RelationalDatabase.GetTableIndexManager(TableInfo.IndexList[c].Type).Remove(TableInfo.IndexList[c], _stream, transaction, row);
								break;
							}
						}
					}

					//update our original record to the newly saved values
					row.UpdateOriginalValues();

					//add the update index values
					for (int i = 0; i < updatedIndexes.Count; i++)
						RelationalDatabase.GetTableIndexManager(updatedIndexes[i].Type).Insert(updatedIndexes[i], _stream, transaction, row);
				}
			}

			UpdateMetadata(transaction);
		}

		private void UpdateMetadata(Transaction transaction)
		{
			// Column 0 is skipped; only fields whose SetMetaData reports a change are written
			// back.
			for (int c = 1; c < TableColumnDetails.Length; c++)
			{
				IIField field = (IIField)TableInfo.ColumnList[c].Field;
				TableColumnDetail columnDetail = TableColumnDetails[c];
				if (field.SetMetaData(columnDetail))
				{
					Heap<TableColumnDetail> columnDetails = TableColumnDetails[c].Database is RelationalDatabase database ? database.ColumnDetails : ((Compatability.Version1.RelationalDatabase)TableColumnDetails[c].Database).ColumnDetails;
					columnDetails.Update(_stream, transaction, columnDetail.Page.Position, Convert.ToInt16(columnDetail.Position), TableColumnDetails[c]);
				}
			}
		}

		/// <summary>
		/// Only the cache step is locked. Values are cleared first, then the primary entry and each
		/// secondary index entry are removed.
		/// </summary>
		public void Remove(Transaction transaction, Row row)
		{
			if (row.KeyUpdated)
				throw new Exception("The row key has been changed. The row must be saved first.");
			_tableIndex.Get(_stream, row.TableKey).Clear(transaction);

			// prevent cache manipulation
			Monitor.Enter(_rowCache);
			try
			{
				_rowCache.Remove(row.TableKey);
			}
			finally
			{
				Monitor.Exit(_rowCache);
			}
			_tableIndex.Remove(_stream, transaction, row.TableKey);
			for (int c = 0; c < TableInfo.IndexList.Count; c++)
				RelationalDatabase.GetTableIndexManager(TableInfo.IndexList[c].Type).Remove(TableInfo.IndexList[c], _stream, transaction, row);
		}

		/// <summary>
		/// Called with the cache lock held by GetRows. A full scan ignores resultLimit, and
		/// allRowsReturned is set only after a full scan.
		/// </summary>
		private void GetInitialRecordSet(IEnumerable<OperationInfo> operations, ref HashSet<Row> rows, ref bool allRowsReturned, int? resultLimit)
		{
			bool usedOperation;
			GetRowsUsingIndex(operations, rows, out usedOperation, resultLimit);
			if (!usedOperation)
			{
				IndexEntry<TableKey,TableValues>[] entries = _tableIndex.GetEntries(_stream).ToArray();
				for(int c=0;c<entries.Length;c++)
				{
					WeakReference<Row> rowReference;
					// if the reference exists, see if the actual object still exists
					if (_rowCache.TryGetValue(entries[c].Key, out rowReference))
					{
						Row r;
						// if the actual row object exists, just use it.
						if (rowReference.TryGetTarget(out r))
						{
							rows.Add(r);
							continue; //go to the next entry
						}
						//the row reference exists, but the target is null, so remove the reference from the cache
						else
						{
							// Dictionary.Add throws on an existing key, so a dead reference is
							// removed before the new row is cached.
							_rowCache.Remove(entries[c].Key);
						}
					}

					Row row = new Row(entries[c].Key, entries[c].Value, false);
					_rowCache.Add(entries[c].Key, new WeakReference<Row>(row));
					rows.Add(row);
				};
				allRowsReturned = true;
				return;
			}
		}

		internal Row Get(TableKey tableKey)
		{
			// prevent cache manipulation
			Monitor.Enter(_rowCache);
			try
			{
				WeakReference<Row> rowReference;
				// if the reference exists, see if the actual object still exists
				if (_rowCache.TryGetValue(tableKey, out rowReference))
				{
					Row row;
					// if the actual row object exists, just use it.
					if (rowReference.TryGetTarget(out row))
						return row;
					// the row reference exists, but the target is null, so remove the reference from the cache
					else
					{
						_rowCache.Remove(tableKey);
					}
				}

				// this means that either the row was never created, or that we've removed the reference
				TableValues tableValues = _tableIndex.Get(_stream, tableKey);
				if (tableValues != null)
				{
					Row row = new Row(tableKey, tableValues, false);
					_rowCache.Add(tableKey, new WeakReference<Row>(row));

					return row;
				}

				return null;
			}
			finally
			{
				Monitor.Exit(_rowCache);
			}
		}

		internal IEnumerable<Row> GetRows(OperationInfo[] operations, int? resultLimit)
		{
			// prevent cache manipulation
			Monitor.Enter(_rowCache);
			try
			{
				HashSet<Row> rows = new HashSet<Row>();
				bool usedOperation = false;

				if (!usedOperation)
				{
					// When every operation is an Or, each branch's sub-operations are looked up
					// separately and merged into one set. Cached rows are reused by key, so a key
					// found by two branches adds the same object and the set holds it once. A
					// branch that falls back to a full scan ends the loop, since every row is
					// already in the set.
					if (operations.Length == 0 || operations.Any(o => o.Type != OperationType.Or))
					{
						GetInitialRecordSet(operations, ref rows, ref usedOperation, resultLimit);
					}
					else foreach (OperationInfo operation in operations)
						{
							GetInitialRecordSet(operation.SubOperations, ref rows, ref usedOperation, resultLimit);
							if (usedOperation)
								break;
						}
				}
				return rows;
			}
			finally
			{
				Monitor.Exit(_rowCache);
			}
		}

		private void GetRowsUsingIndex(IEnumerable<OperationInfo> operations, HashSet<Row> rows, out bool usedOperation, int? resultLimit)
		{
			if (operations.Any(o => o.Type == OperationType.Contradictory))
			{
				//There are no rows to return, we want an and condition and there are two conflicting conditions e.g. equals 1 and equals 3
				// nothing gets added to the list
				usedOperation = true;
				return;
			}

			// The primary key is tried first. If its lookup yields null, as for NotIn, the
			// secondary indexes are tried next.
			IndexLookup indexLookup = GetIndexLookup(operations, TableInfo);
			if (indexLookup != null)
			{
				usedOperation = true;
				//perform index on kvp
				IEnumerable<Row> tableValues = GetOperationResults<Row>(indexLookup, TableManager, resultLimit);
				if (tableValues != null)
				{
					foreach (Row row in tableValues)
					{
						WeakReference<Row> rowReference;
						// if the reference exists, see if the actual object still exists
						if (_rowCache.TryGetValue(row.TableKey, out rowReference))
						{
							Row r;
							// if the actual row object exists, just use it.
							if (rowReference.TryGetTarget(out r))
							{
								rows.Add(r);
							}
							//the row reference exists, but the target is null, so remove the reference from the cache
							else
							{
								_rowCache.Remove(row.TableKey);
								_rowCache.Add(row.TableKey, new WeakReference<Row>(row));
								rows.Add(row);
							}
						}
						else
						{
							_rowCache.Add(row.TableKey, new WeakReference<Row>(row));
							rows.Add(row);
						}
					}
					return;
				}
			}

			if (TableInfo.IndexList.Count > 0)
			{
				List<IndexLookup> results = new List<IndexLookup>();
				foreach (IndexInfo indexInfo in TableInfo.IndexList)
				{
					IndexLookup foundIndexLookup = GetIndexLookup(operations, indexInfo);
					if (foundIndexLookup != null)
						results.Add(foundIndexLookup);
				}

				if (results.Count > 0)
				{
					// The first lookup after sorting decides which secondary index is used; the
					// others are ignored.
					results.Sort();
					IndexLookup lookup = results[0];
					ITableIndexManager tableIndexManager = RelationalDatabase.GetTableIndexManager(lookup.IndexInfo.Type);

					IEnumerable<TableKey> indexValue = GetOperationResults<TableKey>(lookup, tableIndexManager, resultLimit);
					if (indexValue != null)
					{
						foreach (TableKey key in indexValue.ToArray())
						{
							WeakReference<Row> rowReference;
							// if the reference exists, see if the actual object still exists
							if (_rowCache.TryGetValue(key, out rowReference))
							{
								Row r;
								if (rowReference.TryGetTarget(out r))
								{
									rows.Add(r);
									continue;
								}
								else
									_rowCache.Remove(key);
							}
							// A secondary index gives only keys, so each row's values are loaded
							// from the primary index.
							Row row = new Row(key, _tableIndex.Get(_stream, key), false);
							_rowCache.Add(key, new WeakReference<Row>(row));
							rows.Add(row);
						}
						usedOperation = true;
						return;
					}
				}
			}
			usedOperation = false;
		}

		private IEnumerable<T> GetOperationResults<T>(IndexLookup indexLookup, IIndexManager<T> indexManager, int? resultLimit)
		{
			IEnumerable<T> tableValues = null;

			// MatchedValues - 1 is the last matched column. This rewrites the lookup in place: on
			// a descending column a range of [10, 20] becomes [20, 10] and LessThan becomes
			// GreaterThan. In is left alone because its values are a list, not a range.
			if (indexLookup.IndexInfo.Columns[indexLookup.MatchedValues - 1] is IndexColumnInfo { Sort: Sorting.Descending } or ColumnInfo { Sort: Sorting.Descending })
			{
				// a descending index or key holds the highest values first, so a range is read from the other end
				if (indexLookup.Values[indexLookup.MatchedValues - 1] is object[] range && indexLookup.Type != OperationType.In)
					indexLookup.Values[indexLookup.MatchedValues - 1] = new object[] { range[1], range[0] };
				indexLookup.Type = indexLookup.Type switch
				{
					OperationType.LessThan => OperationType.GreaterThan,
					OperationType.LessThanOrEqual => OperationType.GreaterThanOrEqual,
					OperationType.GreaterThan => OperationType.LessThan,
					OperationType.GreaterThanOrEqual => OperationType.LessThanOrEqual,
					OperationType.GreaterThanAndIncluding => OperationType.GreaterThanNotIncluding,
					OperationType.GreaterThanNotIncluding => OperationType.GreaterThanAndIncluding,
					_ => indexLookup.Type
				};
			}

			switch (indexLookup.Type)
			{
				case OperationType.Equal:
					tableValues = indexManager.GetEquals(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.LessThan:
					tableValues = indexManager.LessThan(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.LessThanOrEqual:
					tableValues = indexManager.LessThanOrEqual(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.GreaterThan:
					tableValues = indexManager.GreaterThan(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.GreaterThanOrEqual:
					tableValues = indexManager.GreaterThanOrEqual(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.BetweenInclusive:
					tableValues = indexManager.BetweenInclusive(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.BetweenExclusive:
					tableValues = indexManager.BetweenExclusive(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.GreaterThanAndIncluding:
					tableValues = indexManager.GreaterThanAndIncluding(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.GreaterThanNotIncluding:
					tableValues = indexManager.GreaterThanNotIncluding(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.In:
					tableValues = indexManager.InValues(indexLookup.IndexInfo, _stream, indexLookup, resultLimit);
					break;
				case OperationType.NotIn:
					break;
				case OperationType.Contradictory:
					break;
				default:
					break;
			}
			// This is null for NotIn, Contradictory and anything unlisted, which tells the caller
			// no index result was produced.
			return tableValues;
		}

		/// <summary>
		/// Later columns are added only while every match is Equal; the first range or In ends the
		/// lookup. With an index on (A, B, C), A = 1 and B &gt; 5 give Values [1, 5, null],
		/// MatchedValues 2 and type GreaterThan. If several operations name the first column, the
		/// last one wins.
		/// </summary>
		private IndexLookup GetIndexLookup(IEnumerable<OperationInfo> operations, IIndexInfo indexInfo)
		{
			IndexLookup lookup = null;
			foreach (OperationInfo operation in operations)
			{
				if (operation.FieldName == indexInfo.Columns[0].Name)
				{
					lookup = new IndexLookup();
					lookup.Values = new object[indexInfo.Columns.Count];
					lookup.Values[0] = operation.Value;
					lookup.MatchedValues = 1;
					lookup.Type = operation.Type;
					lookup.IndexInfo = indexInfo;
					// loop through columns one at a time
					for(int c = 1;c<indexInfo.Columns.Count && lookup.Type == OperationType.Equal;c++)
					{
						// get the operation related to this column
						OperationInfo opInfo = operations.FirstOrDefault(o => o.FieldName == indexInfo.Columns[c].Name);
						// if there is no op for the column, previous column was the last column in the lookup
						if (opInfo.Type == OperationType.None)
							break;
						if (opInfo.Type == OperationType.Equal)
						{
							lookup.Values[c] = opInfo.Value;
							//we have a matched value, and we're still equal, so the matched type is equals
							lookup.MatchedValues++;
							lookup.Type = OperationType.Equal;
						}
						// if the operation is a range, then we will use the range operator to do the search, but there are no more columns to match
						else if (opInfo.Type == OperationType.GreaterThan || opInfo.Type == OperationType.GreaterThanOrEqual || opInfo.Type == OperationType.LessThan
							|| opInfo.Type == OperationType.LessThanOrEqual || opInfo.Type == OperationType.BetweenInclusive || opInfo.Type == OperationType.BetweenExclusive
							|| opInfo.Type == OperationType.GreaterThanAndIncluding || opInfo.Type == OperationType.GreaterThanNotIncluding || opInfo.Type == OperationType.In)
						{
							lookup.Values[c] = opInfo.Value;
							lookup.MatchedValues++;
							lookup.Type = opInfo.Type;
							break;
						}
						else
						{
							//we only ever break, so may as well do nothing here. at most there is a value in lookup.Values, but that will be over ridden next time. MatchedType is greater than 0, but all values must match an index to use
							break;
						}
					}
				}
			}
			return lookup;
		}

		/// <summary>
		/// Enumeration bypasses the row cache, so it yields new Row objects, not the cached
		/// instances.
		/// </summary>
		public IEnumerator<Row> GetEnumerator()
		{
			IEnumerable<IndexEntry<TableKey, TableValues>> entries = _tableIndex.GetEntries(_stream);
			List<Row> rows = new List<Row>();
			foreach (IndexEntry<TableKey, TableValues> entry in entries)
				rows.Add(new Row(entry.Key, entry.Value, false));
			return rows.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public IEnumerable<Row> AllEntries(int? resultLimit)
		{
			IEnumerable<IndexEntry<TableKey, TableValues>> entries = _tableIndex.GetEntries(_stream, resultLimit);
			List<Row> rows = new List<Row>();
			foreach (IndexEntry<TableKey, TableValues> entry in entries)
				rows.Add(new Row(entry.Key, entry.Value, false));
			return rows;
		}

		internal void ClearRowCache()
		{
			lock (_rowCache)
				_rowCache.Clear();
		}

		void ICleanableCache.CleanCache()
		{
			// TryEnter lets cleanup skip a pass rather than wait while the cache is in use. The
			// snapshot is needed because removing entries while enumerating a Dictionary throws.
			if (Monitor.TryEnter(_rowCache))
			{
				try
				{
					KeyValuePair<TableKey, WeakReference<Row>>[] values = _rowCache.ToArray();
					for (int c = 0; c < values.Length; c++)
					{
						Row row;
						if (!values[c].Value.TryGetTarget(out row))
						{
							_rowCache.Remove(values[c].Key);
						}
					}
				}
				finally
				{
					Monitor.Exit(_rowCache);
				}
			}
		}


	}
}
