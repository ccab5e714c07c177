// Stand-in for Microsoft SQL Server: the T-SQL functions and the comparison rules that SQLite lacks,
// registered with Mono.Data.Sqlite. Text compares without case and without trailing spaces.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public static class Functions
    {
        private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
        private static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            foreach (Type t in typeof(Functions).GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                if (t.IsSubclassOf(typeof(SqliteFunction))) SqliteFunction.RegisterFunction(t);
        }

        public static bool IsIsoDate(string s)
        {
            DateTime d;
            return s.Length >= 19 && DateTime.TryParseExact(s.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        public static DateTime? ToDate(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is DateTime) return (DateTime)v;
            if (v is long || v is double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            DateTime d;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            if (DateTime.TryParse(s, Us, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture); }
        private static bool Null(object v) { return v == null || v is DBNull; }
        private static string Str(object v) { return v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture); }

        private static bool LooksLikeDate(string s)
        {
            return s.Length >= 8 && char.IsDigit(s[0]) && (s.IndexOf('/') > 0 || s.IndexOf('-') > 0);
        }

        [SqliteFunction(Name = "TSQL", FuncType = FunctionType.Collation)]
        public class TsqlCollation : SqliteFunction
        {
            public override int Compare(string x, string y)
            {
                x = (x ?? "").TrimEnd();
                y = (y ?? "").TrimEnd();
                // SQL Server compares text by collation alone, but here two texts that look like
                // dates are compared as dates, so '12/1/2019' sorts before '1/2/2020', unlike a
                // text comparison.
                if (LooksLikeDate(x) && LooksLikeDate(y))
                {
                    DateTime? a = ToDate(x), b = ToDate(y);
                    if (a.HasValue && b.HasValue) return a.Value.CompareTo(b.Value);
                }
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetDate : SqliteFunction
        {
            /// <summary>
            /// SQL Server returns a datetime, but this stub returns ISO text with milliseconds, as
            /// do all of its date results.
            /// </summary>
            public override object Invoke(object[] a) { return Iso(DateTime.Now); }
        }

        [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class NewId : SqliteFunction
        {
            public override object Invoke(object[] a) { return Guid.NewGuid().ToString().ToUpperInvariant(); }
        }

        [SqliteFunction(Name = "len", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Len : SqliteFunction
        {
            public override object Invoke(object[] a) { return Null(a[0]) ? (object)DBNull.Value : (long)Str(a[0]).TrimEnd().Length; }
        }

        [SqliteFunction(Name = "charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
        public class CharIndex : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0]) || Null(a[1])) return DBNull.Value;
                int start = a.Length > 2 && !Null(a[2]) ? Math.Max(1, Convert.ToInt32(a[2])) : 1;
                string s = Str(a[1]);
                if (start > s.Length) return 0L;
                // Case is always ignored here, while SQL Server follows the collation, so a
                // case-sensitive collation finds no match where this stub finds one.
                return (long)(s.IndexOf(Str(a[0]), start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }
        }

        [SqliteFunction(Name = "left", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Left : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0]) || Null(a[1])) return DBNull.Value;
                string s = Str(a[0]);
                // SQL Server raises an error for a negative length, but here the result is an
                // empty string; RIGHT does the same.
                return s.Substring(0, Math.Max(0, Math.Min(s.Length, Convert.ToInt32(a[1]))));
            }
        }

        [SqliteFunction(Name = "right", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class Right : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0]) || Null(a[1])) return DBNull.Value;
                string s = Str(a[0]);
                int n = Math.Max(0, Math.Min(s.Length, Convert.ToInt32(a[1])));
                return s.Substring(s.Length - n);
            }
        }

        [SqliteFunction(Name = "stuff", Arguments = 4, FuncType = FunctionType.Scalar)]
        public class Stuff : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0])) return DBNull.Value;
                string s = Str(a[0]);
                int start = Convert.ToInt32(a[1]) - 1, len = Convert.ToInt32(a[2]);
                if (start < 0 || start >= s.Length || len < 0) return DBNull.Value;
                return s.Substring(0, start) + Str(a[3]) + s.Substring(Math.Min(s.Length, start + len));
            }
        }

        [SqliteFunction(Name = "space", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Space : SqliteFunction
        {
            /// <summary>
            /// SQL Server gives NULL for a negative count, but here the result is an empty string.
            /// </summary>
            public override object Invoke(object[] a) { return new string(' ', Math.Max(0, Convert.ToInt32(a[0]))); }
        }

        [SqliteFunction(Name = "day", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class Day : SqliteFunction
        {
            public override object Invoke(object[] a) { DateTime? d = ToDate(a[0]); return d.HasValue ? (object)(long)d.Value.Day : DBNull.Value; }
        }

        private static string Part(object p)
        {
            switch (Str(p).ToLowerInvariant())
            {
                case "yy": case "yyyy": case "year": return "year";
                case "qq": case "q": case "quarter": return "quarter";
                case "mm": case "m": case "month": return "month";
                case "dy": case "y": case "dayofyear": return "dayofyear";
                case "dd": case "d": case "day": return "day";
                case "wk": case "ww": case "week": return "week";
                case "dw": case "w": case "weekday": return "weekday";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
            }
            throw new ArgumentException("unknown date part " + Str(p));
        }

        [SqliteFunction(Name = "datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                DateTime? x = ToDate(a[1]), y = ToDate(a[2]);
                if (!x.HasValue || !y.HasValue) return DBNull.Value;
                DateTime s = x.Value, e = y.Value;
                switch (Part(a[0]))
                {
                    case "year": return (long)(e.Year - s.Year);
                    case "quarter": return (long)((e.Year - s.Year) * 4 + (e.Month - 1) / 3 - (s.Month - 1) / 3);
                    case "month": return (long)((e.Year - s.Year) * 12 + e.Month - s.Month);
                    case "week": return (long)Math.Floor((e.Date.AddDays(-(int)e.DayOfWeek) - s.Date.AddDays(-(int)s.DayOfWeek)).TotalDays / 7);
                    case "hour": return (long)(Trunc(e, TimeSpan.TicksPerHour) - Trunc(s, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                    case "minute": return (long)(Trunc(e, TimeSpan.TicksPerMinute) - Trunc(s, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                    case "second": return (long)(Trunc(e, TimeSpan.TicksPerSecond) - Trunc(s, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                    case "millisecond": return (long)(e - s).TotalMilliseconds;
                    default: return (long)(e.Date - s.Date).TotalDays;
                }
            }

            private static long Trunc(DateTime d, long unit) { return d.Ticks / unit * unit; }
        }

        [SqliteFunction(Name = "dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                DateTime? x = ToDate(a[2]);
                if (!x.HasValue || Null(a[1])) return DBNull.Value;
                double n = Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
                DateTime d = x.Value;
                switch (Part(a[0]))
                {
                    case "year": return Iso(d.AddYears((int)n));
                    case "quarter": return Iso(d.AddMonths((int)n * 3));
                    case "month": return Iso(d.AddMonths((int)n));
                    case "week": return Iso(d.AddDays((int)n * 7));
                    case "hour": return Iso(d.AddHours((int)n));
                    case "minute": return Iso(d.AddMinutes((int)n));
                    case "second": return Iso(d.AddSeconds((int)n));
                    case "millisecond": return Iso(d.AddMilliseconds(n));
                    default: return Iso(d.AddDays((int)n));
                }
            }
        }

        [SqliteFunction(Name = "datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class DatePart : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                DateTime? x = ToDate(a[1]);
                if (!x.HasValue) return DBNull.Value;
                DateTime d = x.Value;
                switch (Part(a[0]))
                {
                    case "year": return (long)d.Year;
                    case "quarter": return (long)((d.Month - 1) / 3 + 1);
                    case "month": return (long)d.Month;
                    case "dayofyear": return (long)d.DayOfYear;
                    // Week and weekday always count Sunday as the first day, the US default,
                    // whereas SQL Server follows SET DATEFIRST.
                    case "week": return (long)Us.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
                    case "weekday": return (long)d.DayOfWeek + 1;
                    case "hour": return (long)d.Hour;
                    case "minute": return (long)d.Minute;
                    case "second": return (long)d.Second;
                    case "millisecond": return (long)d.Millisecond;
                    default: return (long)d.Day;
                }
            }
        }

        // CONVERT(type, value[, style]) and CAST(value AS type).
        [SqliteFunction(Name = "tsql_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
        public class TsqlConvert : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                object v = a[1];
                if (Null(v)) return DBNull.Value;
                string type = Str(a[0]).ToLowerInvariant().Replace(" ", "");
                int style = a.Length > 2 && !Null(a[2]) ? Convert.ToInt32(a[2]) : -1;
                string baseType = type.Split('(')[0];
                switch (baseType)
                {
                    case "int": case "bigint": case "smallint": case "tinyint":
                        if (v is double) return (long)Math.Truncate((double)v);
                        if (v is long) return v;
                        // SQL Server fails to convert text such as '1.5' to int, but this stub
                        // truncates it to 1.
                        return (long)decimal.Truncate(decimal.Parse(Str(v).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture));
                    case "bit":
                        string b = Str(v).Trim().ToLowerInvariant();
                        // Any non-empty text other than 'false' and '0' gives 1 here, while SQL
                        // Server raises a conversion error for text such as 'abc'.
                        return b == "true" || (b != "false" && b != "0" && b.Length > 0) ? 1L : 0L;
                    case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real":
                        if (v is long || v is double) return v;
                        // SQL Server keeps decimal and money exact, but here they become double
                        // and carry binary rounding.
                        return double.Parse(Str(v).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
                    case "datetime": case "smalldatetime": case "date": case "datetime2":
                        // Only styles 103 and 3 read the day first; other input styles, such as
                        // 104, are read by US rules, unlike SQL Server.
                        DateTime? d = style == 103 || style == 3 ? DateFromDmy(Str(v)) : ToDate(v);
                        if (!d.HasValue) throw new FormatException("Conversion failed when converting date and/or time from character string.");
                        return Iso(baseType == "date" ? d.Value.Date : d.Value);
                    case "varchar": case "nvarchar": case "char": case "nchar": case "text": case "ntext":
                        string s;
                        DateTime? dt = style >= 0 && !(v is long) && !(v is double) ? ToDate(v) : null;
                        if (dt.HasValue) s = Styled(dt.Value, style);
                        else if (v is double) s = ((double)v).ToString(CultureInfo.InvariantCulture);
                        else s = Str(v);
                        int n;
                        string len = type.Contains("(") ? type.Split('(')[1].TrimEnd(')') : "30";
                        if (int.TryParse(len, out n) && s.Length > n) s = s.Substring(0, n);
                        if (baseType.EndsWith("char") && !baseType.Contains("var") && s.Length < n) s = s.PadRight(n);
                        return s;
                }
                return v;
            }

            private static DateTime? DateFromDmy(string s)
            {
                DateTime d;
                return DateTime.TryParse(s, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.None, out d) ? d : (DateTime?)null;
            }

            private static string Styled(DateTime d, int style)
            {
                string f;
                switch (style)
                {
                    case 1: f = "MM/dd/yy"; break;
                    case 101: f = "MM/dd/yyyy"; break;
                    case 3: f = "dd/MM/yy"; break;
                    case 103: f = "dd/MM/yyyy"; break;
                    case 10: f = "MM-dd-yy"; break;
                    case 110: f = "MM-dd-yyyy"; break;
                    case 8: case 108: case 24: f = "HH:mm:ss"; break;
                    case 12: f = "yyMMdd"; break;
                    case 112: f = "yyyyMMdd"; break;
                    case 20: case 120: f = "yyyy-MM-dd HH:mm:ss"; break;
                    case 21: case 121: f = "yyyy-MM-dd HH:mm:ss.fff"; break;
                    case 23: f = "yyyy-MM-dd"; break;
                    case 126: f = "yyyy-MM-ddTHH:mm:ss.fff"; break;
                    default: f = "MMM d yyyy h:mmtt"; break;
                }
                return d.ToString(f, Us);
            }
        }

        // column.write(text, offset, length): text put in at offset (at the end when offset is NULL) over length characters.
        [SqliteFunction(Name = "tsql_write", Arguments = 4, FuncType = FunctionType.Scalar)]
        public class TsqlWrite : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                string value = Null(a[0]) ? "" : Str(a[0]), text = Null(a[1]) ? "" : Str(a[1]);
                if (Null(a[2])) return value + text;
                int at = Math.Min(value.Length, Convert.ToInt32(a[2]));
                int end = Null(a[3]) ? value.Length : Math.Min(value.Length, at + Convert.ToInt32(a[3]));
                return value.Substring(0, at) + text + value.Substring(end);
            }
        }

        [SqliteFunction(Name = "hashbytes", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class HashBytes : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[1])) return DBNull.Value;
                byte[] data = a[1] is byte[] ? (byte[])a[1] : Encoding.UTF8.GetBytes(Str(a[1]));
                // SQL Server hashes nvarchar as UTF-16, but this stub hashes all text as UTF-8, so
                // the hashes differ for nvarchar input.
                using (System.Security.Cryptography.HashAlgorithm h = System.Security.Cryptography.HashAlgorithm.Create(Str(a[0]).ToUpperInvariant().Replace("SHA2_", "SHA")))
                    return h.ComputeHash(data);
            }
        }

        // a + b: numbers add, a date and a number add days, other text concatenates.
        [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class TsqlAdd : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0]) || Null(a[1])) return DBNull.Value;
                bool n0 = a[0] is long || a[0] is double, n1 = a[1] is long || a[1] is double;
                if (n0 && n1)
                {
                    if (a[0] is long && a[1] is long) return (long)a[0] + (long)a[1];
                    return Convert.ToDouble(a[0]) + Convert.ToDouble(a[1]);
                }
                if (n0 != n1)
                {
                    object num = n0 ? a[0] : a[1];
                    string text = Str(n0 ? a[1] : a[0]);
                    double d;
                    if (IsIsoDate(text) || (LooksLikeDate(text) && ToDate(text).HasValue))
                        return Iso(ToDate(text).Value.AddDays(Convert.ToDouble(num)));
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        return num is long && d == Math.Floor(d) && !text.Contains(".") ? (object)((long)d + (long)num) : d + Convert.ToDouble(num);
                }
                // Here 'abc' + 5 gives 'abc5', while SQL Server raises a conversion error.
                return Str(a[0]) + Str(a[1]);
            }
        }

        // a - b: a datetime less a number of days, else numbers
        [SqliteFunction(Name = "tsql_sub", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class TsqlSub : SqliteFunction
        {
            public override object Invoke(object[] a)
            {
                if (Null(a[0]) || Null(a[1])) return DBNull.Value;
                string text = Str(a[0]);
                if ((a[1] is long || a[1] is double) && !(a[0] is long || a[0] is double) && (IsIsoDate(text) || (LooksLikeDate(text) && ToDate(text).HasValue)))
                    return Iso(ToDate(text).Value.AddDays(-Convert.ToDouble(a[1])));
                if (a[0] is long && a[1] is long) return (long)a[0] - (long)a[1];
                return Convert.ToDouble(a[0], CultureInfo.InvariantCulture) - Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
            }
        }
    }
}
