/*
 * Index key that orders and stores a fixed list of column values. CompareTo compares column by
 * column, inverts descending columns and can stop after a prefix. Retrieve and Store handle each
 * column's fixed-size slot at consecutive page positions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;

namespace Database.NET.Relational
{
    internal class UniqueIndexKey : IndexKeyBase, IIndexKey<UniqueIndexKey>, IComparable<UniqueIndexKey>, IFixedStorageObject
    {
        public UniqueIndexKey()
        {
        }

        public UniqueIndexKey(IndexColumnInfo[] indexColumnInfos, Row row)
            :base(indexColumnInfos, row)
        {
        }

        public UniqueIndexKey(IndexColumnInfo[] indexColumnInfos, IList<object> values, int matchedColumns)
            :base(indexColumnInfos, values, matchedColumns)
        {
        }

        public int CompareTo(UniqueIndexKey other)
        {
            int end = IndexColumnInfos.Length;
            // When MatchValues differ, only a prefix is compared: this key's count unless it is
            // -1, otherwise the other key's. A key with MatchValues 1 against one with -1 compares
            // column 0 only, so it equals every key that shares that first value.
            if (MatchValues != other.MatchValues)
            {
                end = MatchValues != -1 ? MatchValues : other.MatchValues;
            }

            int result = 0;

            for (int i = 0; i < end; i++)
            {
                result = ((IComparable)Values[i]).CompareTo((IComparable)other.Values[i]);

                if (IndexColumnInfos[i].Sort == Sorting.Descending)
                {
                    // Flipping the sign makes a descending column sort largest first while later
                    // columns still break ties.
                    result *= -1;
                }

                if (result != 0)
                {
                    break;
                }
            }
            
            return result;
        }

        public override void Retrieve(Page page, int position)
        {
            for (int i = 0; i < IndexColumnInfos.Length; i++)
            {
                var field = IndexColumnInfos[i].Field;
                var storageBytes = page.Read(position, field.StorageSize);
                // No database is passed to the fields when key values are decoded or encoded.
                Values[i] = field.GetValue(null, storageBytes);
                position += field.StorageSize;
            }
        }

        public override void Store(Page page, int position, IITransaction transaction)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                var field = IndexColumnInfos[i].Field;
                // A null value writes nothing, but the position still moves past its slot.
                if (Values[i] != null)
                {
                    byte[] bytes = field.GetBytes(null, transaction, Values[i]);
                    page.Write(position, bytes, transaction);
                }

                position += field.StorageSize;
            }
        }
    }
}
