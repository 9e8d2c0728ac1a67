/*
 * Ranks candidate index lookups so that sorting a list of them puts the stronger kind of match
 * first; a negative result means this lookup sorts ahead of the other.
 */
using Database.NET.Engine.Structures;
using System;

namespace Database.NET.Relational
{
    internal class IndexLookup : IComparable<IndexLookup>
    {
        public Helpers.OperationType Type { get; set; }
        public object[] Values { get; set; }
        public int MatchedValues { get; set; }
        public IIndexInfo IndexInfo { get; set; }

        public int CompareTo(IndexLookup other)
        {
            // With the same operation type, fewer unmatched trailing columns sorts first, then
            // fewer columns overall; otherwise the two tie. For example, an Equal lookup on two
            // columns with both matched sorts ahead of one on three columns with two matched,
            // since 0 unmatched is less than 1.
            if (Type == other.Type)
            {
                if (Values.Length - MatchedValues < other.Values.Length - other.MatchedValues)
                {
                    return -1;
                }
                if (Values.Length < other.Values.Length)
                {
                    return -1;
                }
                return 0;
            }

            // Across different types the order is Equal, then In, then the between and
            // GreaterThanAndIncluding/NotIncluding ranges, then the one-sided comparisons; any
            // type not listed here returns 1.
            if (Type == Helpers.OperationType.Equal)
            {
                return -1;
            }

            if (Type == Helpers.OperationType.In)
            {
                if (other.Type != Helpers.OperationType.Equal)
                {
                    return -1;
                }
            }

            if (Type == Helpers.OperationType.BetweenExclusive || Type == Helpers.OperationType.BetweenInclusive || Type == Helpers.OperationType.GreaterThanAndIncluding || Type == Helpers.OperationType.GreaterThanNotIncluding)
            {
                if (other.Type != Helpers.OperationType.Equal && other.Type != Helpers.OperationType.In)
                {
                    return -1;
                }
            }

            if (Type == Helpers.OperationType.GreaterThan || Type == Helpers.OperationType.GreaterThanOrEqual || Type == Helpers.OperationType.LessThan || Type == Helpers.OperationType.LessThanOrEqual)
            {
                if (other.Type != Helpers.OperationType.Equal && other.Type != Helpers.OperationType.BetweenExclusive && other.Type != Helpers.OperationType.BetweenInclusive && other.Type != Helpers.OperationType.GreaterThanAndIncluding && other.Type != Helpers.OperationType.GreaterThanNotIncluding && other.Type != Helpers.OperationType.In)
                {
                    return -1;
                }
            }

            return 1;
        }
    }
}
