/*
 * Row wraps a table key and its table values as one record. It snapshots their values into
 * OriginalValues when built and again on UpdateOriginalValues, and tracks per-slot changes. The
 * indexer reads and writes columns by name and flags each written slot as changed, and names
 * starting with '~' are rejected.
 */
using System;

namespace Database.NET.Relational
{
	public class Row
	{
		internal TableKey TableKey { get; private set; }
		internal TableValues TableValues { get; private set; }
		internal bool[] ChangedValues { get; private set; }
		internal object[] OriginalValues { get; private set; }
		internal bool KeyUpdated { get { return this.TableKey.KeyChanged; } }
		internal bool NewRow { get; set; }

		internal Row(TableKey key, TableValues values, bool newRow)
		{
			TableKey = key;
			TableValues = values;
			// Slots hold key columns first, then value columns shifted by key.ValueCount. For
			// example, 2 key and 3 value columns give length 5, with value column 0 at slot 2.
			ChangedValues = new bool[key.ValueCount + values.ValueCount];
			OriginalValues = new object[key.ValueCount + values.ValueCount];
			UpdateOriginalValues();
			NewRow = newRow;
		}

		public override int GetHashCode()
		{
			return TableKey.GetHashCode();
		}

		internal void UpdateOriginalValues()
		{
			// The key is committed before the snapshot, and every change flag is cleared.
			TableKey.CommitValues();
			for (int c = 0; c < OriginalValues.Length; c++)
			{
				if (c < this.TableKey.ValueCount)
					OriginalValues[c] = this.TableKey.GetValue(c);
				else
					OriginalValues[c] = this.TableValues.GetValue(c - this.TableKey.ValueCount);
				ChangedValues[c] = false;
			}
		}

		internal void Clear(ITransaction transaction)
		{
			this.TableValues.Clear(transaction);
		}

		internal object GetOriginalValue(int ordinal)
		{
			return OriginalValues[ordinal];
		}

		public bool TryGet(string name, out object value)
		{
			if (name[0] != '~')
			{
				// Value columns are searched before key columns, so a name in both resolves to the
				// value column.
				if (!this.TableValues.TryGetValue(name, out value) && !this.TableKey.TryGetValue(name, out value))
					return false;
				return true;
			}
			value = null;
			return false;
		}

		public object this[string name]
		{
			get
			{
				if (name[0] != '~')
				{
					object value = null;

					if (!this.TableValues.TryGetValue(name, out value) && !this.TableKey.TryGetValue(name, out value))
						throw new Exception("Column named " + name + " does not exist");
					return value;
				}
				throw new Exception("Column named " + name + " does not exist");
			}
			set
			{
				if (name[0] != '~')
				{
					int index;
					if (!this.TableValues.StoreValue(name, value, out index) && !this.TableKey.StoreValue(name, value, out index))
						throw new Exception("Column named " + name + " does not exist");
					ChangedValues[index] = true;
					return;
				}

				throw new Exception("Column named " + name + " does not exist");
			}
		}
	}
}
