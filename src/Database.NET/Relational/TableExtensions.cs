/*
 * Finds the first column whose name matches regardless of case by comparing upper-invariant forms,
 * and returns its index or -1 if none matches; for example, columns Id and Name with "name" give
 * 1.
 */
using System;
using System.Collections.Generic;

namespace Database.NET.Relational
{
    internal static class TableExtensions
    {
        public static int GetIndex(this List<ColumnInfo> columns, string name)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Name.ToUpperInvariant() == name.ToUpperInvariant())
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
