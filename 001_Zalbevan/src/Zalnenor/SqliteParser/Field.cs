namespace Zalnenor.SqliteParser
{
    using System;

    /// <summary>
    /// One value of a table record, with the serial type it was stored as.
    /// </summary>
    public class Field
    {
        public FieldType Type { get; }

        /// <summary>
        /// null, Int64, Double, byte[] or String.
        /// </summary>
        public Object Value { get; }

        public Field(FieldType type, Object value)
        {
            this.Type = type;
            this.Value = value;
        }
    }

    /// <summary>
    /// Raised for every record of the table that is being read.
    /// </summary>
    public class TableRecordReadEventArgs : EventArgs
    {
        public Field[] Fields { get; }

        public TableRecordReadEventArgs(Field[] fields)
        {
            this.Fields = fields;
        }
    }
}
