/*
 * Holds plain definition objects for mapping table data: table-and-column references, where
 * clauses, joins, segment layouts, column mappings and CSV column types. TableColumnPair is the
 * shared key type, and WhereDef, JoinDef and ColumnDef each hold one or two of them. Only
 * TableColumnPair has behaviour: it parses and prints the "table:column" form and compares
 * instances by that text. The other classes are property bags with no validation.
 */
using System;

namespace VisionSyncLib
{
    /// <summary>
    /// Keeps the original "table:column" text alongside its two parts; equality and ToString use
    /// the text, while GetHashCode and ToSql use the parts.
    /// </summary>
    public class TableColumnPair
    {
        private string tcp;
        private string table;
        private string column;

        /// <summary>
        /// Parses the text first, so an invalid string such as "Orders" or "a:b:c" throws before
        /// any field is set.
        /// </summary>
        public TableColumnPair(string str)
        {
            FromString(str, out this.table, out this.column);
            tcp = str;
        }

        /// <summary>
        /// Builds the text from the parts without validating them, so a part containing a colon
        /// yields text that FromString would reject.
        /// </summary>
        public TableColumnPair(string table, string column)
        {
            this.tcp = string.Format("{0}:{1}", table, column);
            this.table = table;
            this.column = column;
        }

        public TableColumnPair(TableColumnPair tcp)
        {
            this.tcp = tcp.tcp;
            this.table = tcp.table;
            this.column = tcp.column;
        }

        public static bool operator ==(TableColumnPair lhs, TableColumnPair rhs)
        {
            // The reference check comes first and covers both operands being null, so null == null
            // is true.
            if (object.ReferenceEquals(lhs, rhs))
                return true;
            if (object.ReferenceEquals(lhs, null) || object.ReferenceEquals(rhs, null))
                return false;
            // Plain string comparison, ordinal and case-sensitive: "Orders:Id" and "orders:id" are
            // not equal.
            return lhs.tcp == rhs.tcp;
        }

        public override bool Equals(object obj)
        {
            // check for null and compare run-time types.
            if (obj == null || GetType() != obj.GetType())
                return false;

            // The runtime types already match, so this cast cannot fail; the comparison then goes
            // through operator ==.
            TableColumnPair tcp = (TableColumnPair)obj;
            return (tcp == this);
        }

        public override int GetHashCode()
        {
            // XOR of the part hashes, so "a:b" and "b:a" hash alike, which is allowed because
            // Equals still tells them apart. Throws if either part is null.
            return table.GetHashCode() ^ column.GetHashCode();
        }

        public static bool operator !=(TableColumnPair lhs, TableColumnPair rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            return tcp;
        }

        public string ToSql()
        {
            // Wraps each part in square brackets: "Orders:Id" becomes "[Orders].[Id]".
            return string.Format("[{0}].[{1}]", table, column);
        }

        public string Tcp
        {
            get { return tcp; }
            // FromString writes straight into the fields only after its length check, so an
            // invalid value throws and leaves all three fields unchanged.
            set { FromString(value, out this.table, out this.column); tcp = value; }
        }

        public string Table
        {
            get { return table; }
        }

        public string Column
        {
            get { return column; }
        }

        private void FromString(string tcp, out string table, out string column)
        {
            // Splits on every colon: "Orders:Id" gives two parts and passes, while "Orders" gives
            // one and "a:b:c" gives three, and both of those throw. A null string throws from
            // Split.
            string[] arr = tcp.Split(":".ToCharArray());
            if (arr.Length != 2)
                throw new Exception(string.Format("Invalid TableColumnPair: {0}", tcp));

            table = arr[0];
            column = arr[1];
        }
    }

    /// <summary>
    /// Pairs a column reference with a free-form condition string; neither is checked or combined
    /// here.
    /// </summary>
    public class WhereDef
    {
        private TableColumnPair whereKey;
        private string condition;

        public TableColumnPair WhereKey
        {
            get { return whereKey; }
            set { whereKey = value; }
        }

        // Condition pulled out so user can specify ==, !=, <>, like, etc.
        public string Condition
        {
            get { return condition; }
            set { condition = value; }
        }
    }

    public class JoinDef
    {
        private TableColumnPair joinKey1;
        private TableColumnPair joinKey2;

        /// <summary>
        /// Assigns through the properties, which store the values as given, including null.
        /// </summary>
        public JoinDef(TableColumnPair joinKey1, TableColumnPair joinKey2)
        {
            this.JoinKey1 = joinKey1;
            this.JoinKey2 = joinKey2;
        }

        public TableColumnPair JoinKey1
        {
            get { return joinKey1; }
            set { joinKey1 = value; }
        }

        public TableColumnPair JoinKey2
        {
            get { return joinKey2; }
            set { joinKey2 = value; }
        }
    }

    // Z-segment definition
    public class ZSegmentDef
    {
        private string name;
        private string table;
        private string linkField;
        private string sql;
        private string[] fields;
        private int width;
        // Indicated if segments should be created for each record in the table (up to number filled)
        // or if data should be mapped in one segment for multiple records
        private bool bRepeat;       // Def: false

        /// <summary>
        /// Takes the field names directly and sets Sql to empty.
        /// </summary>
        public ZSegmentDef(string name, int width, string table, string linkField, string[] fields, bool bRepeat)
        {
            this.name = name;
            this.width = width;
            this.table = table;
            this.linkField = linkField;
            this.bRepeat = bRepeat;
            this.fields = fields;
            this.sql = string.Empty;
        }

        /// <summary>
        /// Allocates numFields slots, all null, instead of taking names, and stores the given SQL;
        /// a negative numFields throws.
        /// </summary>
        public ZSegmentDef(string name, int width, string table, string linkField, int numFields, string sql, bool bRepeat)
        {
            this.name = name;
            this.width = width;
            this.table = table;
            this.linkField = linkField;
            this.bRepeat = bRepeat;
            fields = new string[numFields];
            this.sql = sql;
        }

        /// <summary>
        /// Leaves the strings and Fields null, Width zero and Repeat false.
        /// </summary>
        public ZSegmentDef()
        {
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public string Table
        {
            get { return table; }
            set { table = value; }
        }

        public string Sql
        {
            get { return sql; }
            set { sql = value; }
        }

        public string LinkField
        {
            get { return linkField; }
            set { linkField = value; }
        }

        public string[] Fields
        {
            get { return fields; }
            set { fields = value; }
        }

        public bool Repeat
        {
            get { return bRepeat; }
            set { bRepeat = value; }
        }
    }

    public class ColumnDef
    {
        private TableColumnPair tcp;
        private string newColumn;
        private string translation;
        private int repeatCount;    // Used for directory x- Group fields

        public ColumnDef()
        {
        }

        /// <summary>
        /// RepeatCount is left at zero by both constructors.
        /// </summary>
        public ColumnDef(TableColumnPair tcp, string newColumn, string translation)
        {
            this.tcp = tcp;
            this.newColumn = newColumn;
            this.translation = translation;
        }

        public TableColumnPair Tcp
        {
            get { return tcp; }
            set { tcp = value; }
        }

        public string NewColumn
        {
            get { return newColumn; }
            set { newColumn = value; }
        }

        public string Translation
        {
            get { return translation; }
            set { translation = value; }
        }

        public int RepeatCount
        {
            get { return repeatCount; }
            set { repeatCount = value; }
        }
    }

    /// <summary>
    /// Holds a numeric type code and a size for one CSV column, both zero after the parameterless
    /// constructor.
    /// </summary>
    public class CsvColumnDef
    {
        private int type;
        private int size;

        public CsvColumnDef(int type, int size)
        {
            this.type = type;
            this.size = size;
        }

        public CsvColumnDef()
        {
        }

        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public int Size
        {
            get { return size; }
            set { size = value; }
        }
    }
}
