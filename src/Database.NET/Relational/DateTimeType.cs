/*
 * Byte-sized marker for whether a date-time value is UTC (0) or local (1).
 */
namespace Database.NET.Relational
{
    public enum DateTimeType : byte
    {
        UTC,
        Local
    }
}
