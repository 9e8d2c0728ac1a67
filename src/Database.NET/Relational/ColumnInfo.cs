/*
 * Describes one table column: its name, field, primary key flag, sort order, and an internal
 * ordinal and detail id.
 */
using Database.NET.Relational.ColumnFields;


namespace Database.NET.Relational
{
    public class ColumnInfo:IColumnInfo
    {
        internal uint ColumnDetailId { get; set; }
        public string Name { get; internal set; }
        public IField Field { get; internal set; }
        public bool PrimaryKey { get; internal set; }
        public Sorting Sort { get; internal set; }
        internal int Ordinal { get; set; }

        IIField IColumnInfo.Field
        {
            get
            {
                // The IColumnInfo view casts Field to IIField, so a field that does not implement
                // IIField throws InvalidCastException here.
                return (IIField)Field;
            }
        }
    }
}
