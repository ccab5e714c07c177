// Stand-in for classic ADO (ADODB, Microsoft ActiveX Data Objects, a Windows COM library).
// Only the members this project calls, working over System.Data.SqlClient as ADO's SQLOLEDB
// provider does: OLE DB connection strings, client-side recordsets, '?' parameters, MSDataShape
// SHAPE ... APPEND ({...} RELATE a TO b) commands, and errors raised as COMException.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ADODB
{
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenForwardOnly = 0, adOpenKeyset = 1, adOpenDynamic = 2, adOpenStatic = 3 }
    public enum LockTypeEnum { adLockUnspecified = -1, adLockReadOnly = 1, adLockPessimistic = 2, adLockOptimistic = 3, adLockBatchOptimistic = 4 }
    public enum CommandTypeEnum { adCmdUnspecified = -1, adCmdText = 1, adCmdTable = 2, adCmdStoredProc = 4, adCmdUnknown = 8 }
    public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }
    public enum SearchDirectionEnum { adSearchBackward = -1, adSearchForward = 1 }
    public enum BookmarkEnum { adBookmarkCurrent = 0, adBookmarkFirst = 1, adBookmarkLast = 2 }
    public enum PersistFormatEnum { adPersistADTG = 0, adPersistXML = 1 }
    public enum ParameterDirectionEnum { adParamUnknown = 0, adParamInput = 1, adParamOutput = 2, adParamInputOutput = 3, adParamReturnValue = 4 }
    public enum FieldAttributeEnum { adFldUnspecified = -1, adFldIsNullable = 32 }
    public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
    public enum DataTypeEnum
    {
        adEmpty = 0, adTinyInt = 16, adSmallInt = 2, adInteger = 3, adBigInt = 20, adUnsignedTinyInt = 17,
        adUnsignedSmallInt = 18, adUnsignedInt = 19, adUnsignedBigInt = 21, adSingle = 4, adDouble = 5,
        adCurrency = 6, adDecimal = 14, adNumeric = 131, adBoolean = 11, adDate = 7, adDBTimeStamp = 135,
        adChar = 129, adVarChar = 200, adWChar = 130, adVarWChar = 202, adBinary = 128, adVarBinary = 204,
        adGUID = 72, adChapter = 136, adVariant = 12
    }

    internal static class Ado
    {
        internal static COMException Error(Exception e)
        {
            return e as COMException ?? new COMException(e.Message, unchecked((int)0x80040E14));
        }

        internal static DataTypeEnum TypeOf(Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return DataTypeEnum.adBoolean;
                case TypeCode.Byte: return DataTypeEnum.adUnsignedTinyInt;
                case TypeCode.Int16: return DataTypeEnum.adSmallInt;
                case TypeCode.Int32: return DataTypeEnum.adInteger;
                case TypeCode.Int64: return DataTypeEnum.adBigInt;
                case TypeCode.Single: return DataTypeEnum.adSingle;
                case TypeCode.Double: return DataTypeEnum.adDouble;
                case TypeCode.Decimal: return DataTypeEnum.adNumeric;
                case TypeCode.DateTime: return DataTypeEnum.adDBTimeStamp;
                case TypeCode.String: return DataTypeEnum.adVarWChar;
            }
            if (t == typeof(byte[])) return DataTypeEnum.adVarBinary;
            if (t == typeof(Guid)) return DataTypeEnum.adGUID;
            return DataTypeEnum.adVariant;
        }

        internal static bool Same(object a, object b)
        {
            if (a == null || a is DBNull || b == null || b is DBNull) return false;
            decimal da, db;
            if (decimal.TryParse(Convert.ToString(a), out da) && decimal.TryParse(Convert.ToString(b), out db)) return da == db;
            return string.Equals(Convert.ToString(a).TrimEnd(), Convert.ToString(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Connection
    {
        internal SqlConnection Sql;
        public string ConnectionString { get; set; } = "";
        public int ConnectionTimeout { get; set; } = 15;
        public int CommandTimeout { get; set; } = 30;

        // An OLE DB connection string (SQLOLEDB, or MSDataShape over SQLOLEDB) becomes a SqlClient one.
        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            // UserID, Password and Options are ignored in this stub; in ADO, a UserID and Password
            // given to Open override those of the connection string.
            if (!string.IsNullOrEmpty(ConnectionString)) this.ConnectionString = ConnectionString;
            StringBuilder lcConn = new StringBuilder();
            bool lbTimeout = false;
            foreach (string lcPart in this.ConnectionString.Split(';'))
            {
                string lcKey = lcPart.Split('=')[0].Trim().ToLower();
                if (lcKey.Length == 0 || lcKey == "provider" || lcKey == "data provider") continue;
                lbTimeout |= lcKey.StartsWith("connect") && lcKey.EndsWith("timeout");
                lcConn.Append(lcPart.Trim()).Append(';');
            }
            if (!lbTimeout) lcConn.Append("Connect Timeout=" + ConnectionTimeout + ";");
            try
            {
                Sql = new SqlConnection(lcConn.ToString());
                Sql.Open();
            }
            catch (Exception e) { Sql = null; throw Ado.Error(e); }
        }

        /// <summary>
        /// Closing a connection that is already closed does nothing here, whereas ADO raises an
        /// error that the operation is not allowed when the object is closed.
        /// </summary>
        public void Close()
        {
            if (Sql != null) Sql.Close();
            Sql = null;
        }

        internal SqlConnection Live()
        {
            if (Sql == null) throw new COMException("Operation is not allowed when the object is closed.", unchecked((int)0x800A0E78));
            return Sql;
        }
    }

    public class ConnectionClass : Connection { }

    public class Parameter
    {
        public string Name { get; set; }
        public DataTypeEnum Type { get; set; }
        public ParameterDirectionEnum Direction { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }
    }

    public class Parameters
    {
        private readonly List<Parameter> items = new List<Parameter>();
        public int Count { get { return items.Count; } }
        public Parameter this[int Index] { get { return items[Index]; } }
        public void Append(object Object) { items.Add((Parameter)Object); }
        public void Delete(object Index) { items.RemoveAt(Convert.ToInt32(Index)); }
        /// <summary>
        /// Refresh does nothing in this stub, while ADO's Refresh asks the provider for the
        /// parameter definitions of the command.
        /// </summary>
        public void Refresh() { }
    }

    public class Command
    {
        public Connection ActiveConnection { get; set; }
        public string CommandText { get; set; } = "";
        public CommandTypeEnum CommandType { get; set; } = CommandTypeEnum.adCmdText;
        public int CommandTimeout { get; set; } = 30;
        public Parameters Parameters { get; } = new Parameters();

        public Parameter CreateParameter(string Name = "", DataTypeEnum Type = DataTypeEnum.adEmpty, ParameterDirectionEnum Direction = ParameterDirectionEnum.adParamInput, int Size = 0, object Value = null)
        {
            return new Parameter { Name = Name, Type = Type, Direction = Direction, Size = Size, Value = Value };
        }

        /// <summary>
        /// CommandType and Options are ignored here, and the text always runs as a batch whose
        /// results are dropped. ADO's Execute returns a Recordset, runs adCmdStoredProc as a stored
        /// procedure, and takes parameter values from its Parameters argument.
        /// </summary>
        public void Execute(out object RecordsAffected, ref object Parameters, int Options = -1)
        {
            try
            {
                using (SqlCommand loCmd = Build(CommandText, CommandTimeout))
                    RecordsAffected = loCmd.ExecuteNonQuery();
            }
            catch (Exception e) { throw Ado.Error(e); }
        }

        // The provider's '?' markers, outside quoted text, become @P1, @P2, ...
        internal SqlCommand Build(string lcText, int lnTimeout)
        {
            if (ActiveConnection == null) throw new COMException("The connection cannot be used to perform this operation.", unchecked((int)0x800A0E7D));
            SqlCommand loCmd = new SqlCommand("", ActiveConnection.Live());
            loCmd.CommandTimeout = lnTimeout;
            StringBuilder lcSql = new StringBuilder();
            bool lbQuoted = false;
            int lnParm = 0;
            foreach (char c in lcText)
            {
                if (c == '\'') lbQuoted = !lbQuoted;
                if (c == '?' && !lbQuoted && lnParm < Parameters.Count)
                {
                    lnParm++;
                    lcSql.Append("@P" + lnParm);
                    loCmd.Parameters.AddWithValue("@P" + lnParm, Parameters[lnParm - 1].Value ?? DBNull.Value);
                }
                else lcSql.Append(c);
            }
            loCmd.CommandText = lcSql.ToString();
            return loCmd;
        }
    }

    public class CommandClass : Command { }

    public class Field
    {
        private readonly _Recordset rs;
        private readonly int col;
        internal Field(_Recordset rs, int col) { this.rs = rs; this.col = col; }
        public string Name { get { return rs.names[col]; } }
        public DataTypeEnum Type { get { return rs.types[col]; } }
        public object Value
        {
            get { return rs.Current()[col] ?? DBNull.Value; }
            set { rs.Current()[col] = value ?? DBNull.Value; }
        }
    }

    public class Fields
    {
        private readonly _Recordset rs;
        internal Fields(_Recordset rs) { this.rs = rs; }
        public int Count { get { return rs.names.Count; } }

        public Field this[object Index]
        {
            get
            {
                int lnCol = -1;
                if (Index is string)
                    lnCol = rs.names.FindIndex(n => string.Equals(n, (string)Index, StringComparison.OrdinalIgnoreCase));
                else
                    lnCol = Convert.ToInt32(Index);
                if (lnCol < 0 || lnCol >= rs.names.Count)
                    throw new COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.", unchecked((int)0x800A0CC1));
                return new Field(rs, lnCol);
            }
        }

        /// <summary>
        /// DefinedSize, Attrib and FieldValue are ignored in this stub, and rows already held get
        /// no slot for the new column.
        /// </summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize = 0, FieldAttributeEnum Attrib = FieldAttributeEnum.adFldUnspecified, object FieldValue = null)
        {
            rs.names.Add(Name);
            rs.types.Add(Type);
        }
    }

    public class _Recordset
    {
        internal List<string> names = new List<string>();
        internal List<DataTypeEnum> types = new List<DataTypeEnum>();
        internal List<object[]> rows = new List<object[]>();
        private int pos;
        // A SHAPE child: all its rows, kept to those of the master's current row.
        private List<object[]> allRows;
        private _Recordset master;
        private int[] masterCols, childCols;
        private readonly List<_Recordset> chapters = new List<_Recordset>();

        public Fields Fields { get { return new Fields(this); } }
        public CursorLocationEnum CursorLocation { get; set; } = CursorLocationEnum.adUseServer;
        public CursorTypeEnum CursorType { get; set; } = CursorTypeEnum.adOpenForwardOnly;
        public int CacheSize { get; set; } = 1;
        public bool StayInSync { get; set; } = true;
        public object ActiveConnection { get; set; }
        public bool EOF { get { return pos >= rows.Count; } }
        public bool BOF { get { return pos < 0 || rows.Count == 0; } }
        /// <summary>
        /// RecordCount is the number of loaded rows whatever the cursor type; ADO gives -1 for a
        /// forward-only cursor. The CursorType and LockType passed to Open are not used here.
        /// </summary>
        public int RecordCount { get { return rows.Count; } }
        // Open while it holds a result's columns; a command that gives none leaves it closed.
        public int State { get { return (int)(names.Count == 0 ? ObjectStateEnum.adStateClosed : ObjectStateEnum.adStateOpen); } }
        public object Bookmark { get { return pos; } set { Go(Convert.ToInt32(value)); } }

        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            rows = new List<object[]>();
            chapters.Clear();
            try
            {
                if (Source is Command)
                {
                    Command loCmd = (Command)Source;
                    using (SqlCommand loSql = loCmd.Build(loCmd.CommandText, loCmd.CommandTimeout)) Load(loSql);
                }
                else if (Source is string)
                {
                    Connection loConn = ActiveConnection as Connection;
                    if (loConn == null && ActiveConnection is string)
                    {
                        loConn = new Connection();
                        loConn.Open((string)ActiveConnection);
                    }
                    Command loCmd = new Command { ActiveConnection = loConn, CommandTimeout = loConn == null ? 30 : loConn.CommandTimeout };
                    string lcSql = ((string)Source).Trim();
                    if (lcSql.StartsWith("SHAPE", StringComparison.OrdinalIgnoreCase)) Shape(loCmd, lcSql);
                    else using (SqlCommand loSql = loCmd.Build(lcSql, loCmd.CommandTimeout)) Load(loSql);
                }
                this.ActiveConnection = ActiveConnection;
            }
            catch (Exception e) { throw Ado.Error(e); }
            Go(0);
        }

        private void Load(SqlCommand loSql)
        {
            names = new List<string>();
            types = new List<DataTypeEnum>();
            using (SqlDataReader loRd = loSql.ExecuteReader())
            {
                while (loRd.FieldCount == 0 && loRd.NextResult()) { }
                if (loRd.FieldCount == 0) return;
                for (int i = 0; i < loRd.FieldCount; i++)
                {
                    names.Add(loRd.GetName(i));
                    types.Add(Ado.TypeOf(loRd.GetFieldType(i)));
                }
                while (loRd.Read())
                {
                    object[] laRow = new object[loRd.FieldCount];
                    loRd.GetValues(laRow);
                    rows.Add(laRow);
                }
                // Later result sets are read past and dropped, whereas ADO keeps them for
                // NextRecordset.
                while (loRd.NextResult()) { }
            }
        }

        // SHAPE {master} APPEND ({child} RELATE m TO c[, m2 TO c2]) [AS name], ...
        private void Shape(Command loCmd, string lcShape)
        {
            int lnAt = 0;
            string lcMaster = Braced(lcShape, ref lnAt);
            using (SqlCommand loSql = loCmd.Build(lcMaster, loCmd.CommandTimeout)) Load(loSql);
            int lnChapter = 0;
            while (lcShape.IndexOf('{', lnAt) >= 0)
            {
                string lcChild = Braced(lcShape, ref lnAt);
                int lnEnd = lcShape.IndexOf('{', lnAt);
                string lcRel = lnEnd < 0 ? lcShape.Substring(lnAt) : lcShape.Substring(lnAt, lnEnd - lnAt);
                lnChapter++;
                Match loAs = Regex.Match(lcRel, @"\)\s*AS\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);
                string lcName = loAs.Success ? loAs.Groups[1].Value : "Chapter" + lnChapter;
                RecordsetClass loChild = new RecordsetClass();
                using (SqlCommand loSql = loCmd.Build(lcChild, loCmd.CommandTimeout)) loChild.Load(loSql);
                loChild.allRows = loChild.rows;
                loChild.master = this;
                MatchCollection loPairs = Regex.Matches(lcRel, @"\[?(\w+)\]?\s+TO\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);
                loChild.masterCols = new int[loPairs.Count];
                loChild.childCols = new int[loPairs.Count];
                for (int i = 0; i < loPairs.Count; i++)
                {
                    loChild.masterCols[i] = Column(loPairs[i].Groups[1].Value);
                    loChild.childCols[i] = loChild.Column(loPairs[i].Groups[2].Value);
                }
                names.Add(lcName);
                types.Add(DataTypeEnum.adChapter);
                for (int r = 0; r < rows.Count; r++)
                {
                    object[] laRow = new object[names.Count];
                    Array.Copy(rows[r], laRow, rows[r].Length);
                    laRow[names.Count - 1] = loChild;
                    rows[r] = laRow;
                }
                chapters.Add(loChild);
            }
        }

        private static string Braced(string lcText, ref int lnAt)
        {
            int lnStart = lcText.IndexOf('{', lnAt) + 1, lnDepth = 1, i = lnStart;
            for (; i < lcText.Length && lnDepth > 0; i++)
            {
                if (lcText[i] == '{') lnDepth++;
                if (lcText[i] == '}') lnDepth--;
            }
            lnAt = i;
            return lcText.Substring(lnStart, i - lnStart - 1);
        }

        private int Column(string lcName)
        {
            int lnCol = names.FindIndex(n => string.Equals(n, lcName, StringComparison.OrdinalIgnoreCase));
            if (lnCol < 0) throw new COMException("Item cannot be found in the collection corresponding to the requested name or ordinal.", unchecked((int)0x800A0CC1));
            return lnCol;
        }

        private void Go(int lnPos)
        {
            pos = lnPos;
            if (!StayInSync) return;
            foreach (_Recordset loChild in chapters) loChild.Sync();
        }

        private void Sync()
        {
            rows = new List<object[]>();
            if (!master.EOF && !master.BOF)
            {
                object[] laMaster = master.rows[master.pos];
                foreach (object[] laRow in allRows)
                {
                    bool lbSame = true;
                    for (int i = 0; i < masterCols.Length && lbSame; i++)
                        lbSame = Ado.Same(laMaster[masterCols[i]], laRow[childCols[i]]);
                    if (lbSame) rows.Add(laRow);
                }
            }
            Go(0);
        }

        internal object[] Current()
        {
            if (EOF || BOF) throw new COMException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.", unchecked((int)0x800A0BCD));
            return rows[pos];
        }

        /// <summary>
        /// As with Connection.Close, closing a recordset that is already closed is allowed here,
        /// unlike in ADO, which raises an error.
        /// </summary>
        public void Close()
        {
            rows = new List<object[]>();
            names = new List<string>();
            types = new List<DataTypeEnum>();
            chapters.Clear();
            pos = 0;
        }

        /// <summary>
        /// MoveNext at EOF does nothing here, whereas ADO raises an error because there is no
        /// current record.
        /// </summary>
        public void MoveNext() { if (!EOF) Go(pos + 1); }
        public void MoveFirst() { Go(0); }

        // Criteria "column = value" (value bare, or in single quotes).
        public void Find(string Criteria, int SkipRecords = 0, SearchDirectionEnum SearchDirection = SearchDirectionEnum.adSearchForward, object Start = null)
        {
            Match loCrit = Regex.Match(Criteria, @"^\s*\[?(\w+)\]?\s*=\s*'?(.*?)'?\s*$");
            int lnCol = Column(loCrit.Groups[1].Value);
            int lnFrom = Start is BookmarkEnum && (BookmarkEnum)Start == BookmarkEnum.adBookmarkFirst ? 0 : pos;
            int lnStep = SearchDirection == SearchDirectionEnum.adSearchBackward ? -1 : 1;
            for (int i = lnFrom + SkipRecords * lnStep; i >= 0 && i < rows.Count; i += lnStep)
                if (Ado.Same(rows[i][lnCol], loCrit.Groups[2].Value)) { Go(i); return; }
            Go(lnStep > 0 ? rows.Count : -1);
        }

        public void AddNew(object FieldList = null, object Values = null)
        {
            rows.Add(new object[names.Count]);
            Go(rows.Count - 1);
        }

        /// <summary>
        /// Update only changes the row held in memory, and AddNew ignores its field and value
        /// lists; ADO's Update writes the new or changed record to the data source.
        /// </summary>
        public void Update(object Fields = null, object Values = null)
        {
            if (Fields != null && Fields != Missing.Value) this.Fields[Fields].Value = Values;
        }

        // The rows go to the file with their schema (ADTG is ADO's own binary format; XML serves here).
        public void Save(string Destination, PersistFormatEnum PersistFormat = PersistFormatEnum.adPersistADTG)
        {
            DataTable loTable = new DataTable("Recordset");
            List<int> laCols = new List<int>();
            for (int i = 0; i < names.Count; i++)
            {
                if (types[i] == DataTypeEnum.adChapter) continue;
                Type loType = typeof(string);
                foreach (object[] laRow in rows)
                    if (laRow[i] != null && !(laRow[i] is DBNull)) { loType = laRow[i].GetType(); break; }
                loTable.Columns.Add(names[i], loType);
                laCols.Add(i);
            }
            foreach (object[] laRow in rows)
                loTable.Rows.Add(laCols.ConvertAll(i => laRow[i] ?? DBNull.Value).ToArray());
            loTable.WriteXml(Destination, XmlWriteMode.WriteSchema);
        }
    }

    public class Recordset : _Recordset { }

    public class RecordsetClass : Recordset { }
}
