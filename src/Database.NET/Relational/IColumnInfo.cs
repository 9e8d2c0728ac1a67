/*
 * A column's name paired with its IIField describing the stored field.
 */
using Database.NET.Relational.ColumnFields;

namespace Database.NET.Relational
{
    internal interface IColumnInfo
    {
        string Name { get; }
        IIField Field { get; }
    }
}
