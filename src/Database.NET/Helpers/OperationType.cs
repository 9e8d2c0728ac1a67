/*
 * Comparison kinds used in filters. Unknown and None are aliases of Default, all 0, so they
 * compare equal; values from 1001 up cover sets, ranges and Or.
 */
namespace Database.NET.Helpers
{
    internal enum OperationType
    {
        Default,
        Unknown = Default,
        None = Default,
        Equal = 13,
        NotEqual = 35,
        GreaterThan = 15,
        GreaterThanOrEqual = 16,
        LessThan = 20,
        LessThanOrEqual = 21,
        In = 1001,
        NotIn = 1002,
        Contradictory = 1003,
        BetweenInclusive = 1004,
        BetweenExclusive = 1005,
        GreaterThanAndIncluding = 1006,
        GreaterThanNotIncluding = 1007,
        Or = 1008
    }
}
