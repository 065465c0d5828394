// Stand-in for SQL Server (part of the SQL Server replacement): T-SQL types and values on SQLite,
// and the functions that SQLite lacks, registered with Mono.Data.Sqlite.
using System;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;

namespace COSystemLib.SqlServer
{
    /// <summary>A T-SQL type: its name (lower case), length or precision, and scale.</summary>
    internal class SqlType
    {
        public string Name;
        public int Length;
        public int Scale;

        public SqlType(string name, int length = 0, int scale = 0)
        {
            Name = name.ToLowerInvariant();
            Length = length;
            Scale = scale;
        }

        public bool IsText { get { return Name.Contains("char") || Name == "text" || Name == "ntext" || Name == "sysname" || Name == "xml"; } }
        public bool IsInteger { get { return Name == "int" || Name == "bigint" || Name == "smallint" || Name == "tinyint" || Name == "bit"; } }
        public bool IsReal { get { return Name == "decimal" || Name == "numeric" || Name == "money" || Name == "smallmoney" || Name == "float" || Name == "real"; } }
        public bool IsNumber { get { return IsInteger || IsReal; } }
        public bool IsDate { get { return Name.Contains("date") || Name == "time"; } }

        /// <summary>The declared type of a SQLite column: T_ keeps Mono.Data.Sqlite from converting, _REAL gives REAL affinity.</summary>
        public string ToSqlite()
        {
            string name = "T_" + Name.ToUpperInvariant() + (IsReal ? "_REAL" : "");
            if (Length == -1) return name + "_MAX";
            if (IsReal && Length > 0) return name + "(" + Length + "," + Scale + ")";
            return Length > 0 ? name + "(" + Length + ")" : name;
        }

        /// <summary>Reads back a declared type written by ToSqlite; null for any other.</summary>
        public static SqlType FromSqlite(string declared)
        {
            if (string.IsNullOrEmpty(declared)) return null;
            if (declared.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)) return new SqlType("int");
            if (!declared.StartsWith("T_", StringComparison.OrdinalIgnoreCase)) return null;
            string name = declared.Substring(2);
            int length = 0, scale = 0;
            int paren = name.IndexOf('(');
            if (paren > 0)
            {
                string[] args = name.Substring(paren + 1).TrimEnd(')').Split(',');
                length = int.Parse(args[0].Trim());
                if (args.Length > 1) scale = int.Parse(args[1].Trim());
                name = name.Substring(0, paren);
            }
            if (name.EndsWith("_MAX", StringComparison.OrdinalIgnoreCase)) { name = name.Substring(0, name.Length - 4); length = -1; }
            if (name.EndsWith("_REAL", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 5);
            return new SqlType(name, length, scale);
        }

        public Type ClrType
        {
            get
            {
                // Here tinyint and smallint come back as int, and time comes back as DateTime.
                // SqlClient gives byte, short and TimeSpan for these types.
                switch (Name)
                {
                    case "int": case "smallint": case "tinyint": return typeof(int);
                    case "bigint": return typeof(long);
                    case "bit": return typeof(bool);
                    case "float": case "real": return typeof(double);
                    default: return IsReal ? typeof(decimal) : IsDate ? typeof(DateTime) : typeof(string);
                }
            }
        }
    }

    /// <summary>An error raised by the T-SQL being run, as SQL Server reports it.</summary>
    internal class TSqlError : Exception
    {
        public TSqlError(string message) : base(message) { }
        /// <summary>An error that ends its statement only, unless XACT_ABORT is ON.</summary>
        public bool StatementOnly;
    }

    internal static class SqlValues
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>A .NET value as SQLite stores it: long, double, string or null.</summary>
        public static object ToStorage(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is string || value is long || value is double) return value;
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat, Invariant);
            if (value is decimal) return (double)(decimal)value;
            if (value is float) return (double)(float)value;
            if (value is Guid || value is char) return value.ToString();
            if (value is IConvertible) return System.Convert.ToInt64(value, Invariant);
            return value.ToString();
        }

        /// <summary>Converts a value to a T-SQL type, as SQL Server's implicit and explicit conversions do.</summary>
        public static object Convert(object value, SqlType type, int style = -1)
        {
            value = ToStorage(value);
            if (value == null || type == null) return value;
            if (type.IsText)
            {
                // A decimal(10,2) value of 1.50 turns into the text '1.5' here, but '1.50' in SQL
                // Server. A float of 1234567 turns into '1234567' here, but '1.23457e+006' in SQL
                // Server.
                string text;
                if (value is string)
                {
                    text = (string)value;
                    DateTime date;
                    // SQL Server applies a style only when the source is a date or time value.
                    // Here any text that looks like a date and parses as one is reformatted.
                    if (style >= 0 && LooksLikeDate(text) && TryDate(text, out date)) text = FormatDate(date, style);
                }
                else if (value is double) text = ((double)value).ToString("0.##########", Invariant);
                else text = value.ToString();
                int length = type.Length == 0 ? 30 : type.Length;
                return length > 0 && text.Length > length ? text.Substring(0, length) : text;
            }
            if (type.IsInteger)
            {
                if (value is long) return type.Name == "bit" ? ((long)value != 0 ? 1L : 0L) : value;
                if (value is double) return (long)Math.Truncate((double)value);
                string s = ((string)value).Trim();
                long l;
                if (long.TryParse(s, NumberStyles.Integer, Invariant, out l)) return type.Name == "bit" ? (l != 0 ? 1L : 0L) : l;
                if (type.Name == "bit" && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase)))
                    return s.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
                throw new TSqlError("Conversion failed when converting the varchar value '" + value + "' to data type " + type.Name + ".");
            }
            if (type.IsReal)
            {
                double d;
                if (value is long) d = (long)value;
                else if (value is double) d = (double)value;
                else if (!double.TryParse(((string)value).Trim(), NumberStyles.Float, Invariant, out d))
                    throw new TSqlError("Error converting data type varchar to " + type.Name + ".");
                // Values stay double. Math.Round sends a midpoint to even, so cast(2.5 as
                // decimal(2,0)) gives 2 here where SQL Server gives 3. A decimal with no precision
                // is not rounded, so cast(2.7 as decimal) stays 2.7 here where SQL Server gives 3.
                return (type.Name == "decimal" || type.Name == "numeric") && type.Length > 0 ? Math.Round(d, type.Scale) : d;
            }
            if (type.IsDate)
            {
                DateTime date;
                // A number never becomes a date here. SQL Server turns an int into a datetime as
                // days from its base date, so cast(1 as datetime) fails only here.
                if (!(value is string) || !TryDate((string)value, out date))
                    throw new TSqlError("Conversion failed when converting date and/or time from character string.");
                return type.Name == "date" ? date.ToString("yyyy-MM-dd", Invariant) : date.ToString(DateFormat, Invariant);
            }
            return value;
        }

        static bool LooksLikeDate(string text)
        {
            return text.Length >= 8 && (text.IndexOf('-') > 0 || text.IndexOf('/') > 0);
        }

        public static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, Invariant, DateTimeStyles.None, out date)
                || DateTime.TryParseExact(text, "yyyyMMdd", Invariant, DateTimeStyles.None, out date);
        }

        public static DateTime ToDate(object value)
        {
            DateTime date;
            value = ToStorage(value);
            if (value is string && TryDate((string)value, out date)) return date;
            throw new TSqlError("Conversion failed when converting date and/or time from character string.");
        }

        static string FormatDate(DateTime date, int style)
        {
            // Every style except 23 and 120, including 112, gives the full yyyy-MM-dd HH:mm:ss.fff
            // form. SQL Server gives style 112 as yyyyMMdd.
            return date.ToString(style == 23 ? "yyyy-MM-dd" : style == 120 ? "yyyy-MM-dd HH:mm:ss" : DateFormat, Invariant);
        }

        /// <summary>A stored value as the .NET type of a result column; a decimal with the column's scale, as SqlClient gives it.</summary>
        public static object ToClr(object value, Type type, int scale)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (type == typeof(string)) return value is double ? ((double)value).ToString("0.##########", Invariant) : System.Convert.ToString(value, Invariant);
            if (type == typeof(decimal))
            {
                decimal d = value is string ? decimal.Parse((string)value, NumberStyles.Float, Invariant) : System.Convert.ToDecimal(value, Invariant);
                return scale > 0 ? Math.Round(d, scale) + new decimal(0, 0, 0, false, (byte)scale) : d;
            }
            if (type == typeof(DateTime)) return ToDate(value);
            if (type == typeof(bool)) return System.Convert.ToInt64(value, Invariant) != 0;
            if (value is string) return System.Convert.ChangeType(decimal.Parse((string)value, NumberStyles.Float, Invariant), type, Invariant);
            return System.Convert.ChangeType(value, type, Invariant);
        }

        public static bool IsNumber(object value)
        {
            return value is long || value is double;
        }

        public static double ToDouble(object value)
        {
            if (value is long) return (long)value;
            if (value is double) return (double)value;
            double d;
            if (double.TryParse(System.Convert.ToString(value, Invariant).Trim(), NumberStyles.Float, Invariant, out d)) return d;
            throw new TSqlError("Conversion failed when converting the varchar value '" + value + "' to a number.");
        }
    }

    /// <summary>T-SQL text comparison: letter case and trailing blanks do not matter.</summary>
    [SqliteFunction(Name = "TSQL", FuncType = FunctionType.Collation)]
    internal class TSqlCollation : SqliteFunction
    {
        public override int Compare(string x, string y)
        {
            // Text sorts by code point, not by the language order of a SQL Server collation.
            return string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Base of the T-SQL functions: an error is kept for the statement, never thrown into SQLite.</summary>
    internal abstract class TSqlFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                for (int i = 0; i < args.Length; i++) if (args[i] is DBNull) args[i] = null;
                return Call(args) ?? DBNull.Value;
            }
            catch (Exception ex)
            {
                TSqlEngine.FunctionError(ex);
                return DBNull.Value;
            }
        }

        protected abstract object Call(object[] args);
    }

    /// <summary>a + b: concatenation when both are text, else addition (text converted to a number).</summary>
    [SqliteFunction(Name = "tsql_add", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class TSqlAdd : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[0] == null || a[1] == null) return null;
            if (a[0] is string && a[1] is string) return (string)a[0] + (string)a[1];
            if (a[0] is long && a[1] is long) return (long)a[0] + (long)a[1];
            if (a[0] is string && a[1] is long || a[0] is long && a[1] is string)
            {
                long x, y;
                if (long.TryParse(a[0].ToString().Trim(), out x) && long.TryParse(a[1].ToString().Trim(), out y)) return x + y;
            }
            // '1.5' + 1 reaches this line and gives 2.5. SQL Server would convert the text to int
            // and raise a conversion error.
            return SqlValues.ToDouble(a[0]) + SqlValues.ToDouble(a[1]);
        }
    }

    /// <summary>convert / cast: tsql_convert(type, value[, style]).</summary>
    [SqliteFunction(Name = "tsql_convert", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class TSqlConvert : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            SqlType type = SqlType.FromSqlite((string)a[0]);
            int style = a.Length > 2 && a[2] != null ? (int)SqlValues.ToDouble(a[2]) : -1;
            return SqlValues.Convert(a[1], type, style);
        }
    }

    /// <summary>charindex(find, text[, start]), ignoring letter case.</summary>
    [SqliteFunction(Name = "tsql_charindex", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class TSqlCharIndex : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[0] == null || a[1] == null) return null;
            string find = SqlValues.Convert(a[0], new SqlType("nvarchar", -1)).ToString();
            string text = SqlValues.Convert(a[1], new SqlType("nvarchar", -1)).ToString();
            int start = a.Length > 2 && a[2] != null ? Math.Max((int)SqlValues.ToDouble(a[2]), 1) : 1;
            if (find.Length == 0 || start > text.Length) return 0L;
            return (long)(text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1);
        }
    }

    /// <summary>substring(text, start, length), left(text, n) as substring(text, 1, n), right(text, n) as tsql_substring(text, -n).</summary>
    [SqliteFunction(Name = "tsql_substring", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class TSqlSubstring : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[0] == null || a[1] == null) return null;
            string text = SqlValues.Convert(a[0], new SqlType("nvarchar", -1)).ToString();
            long start = (long)SqlValues.ToDouble(a[1]);
            if (a.Length < 3)
            {
                long n = -start;
                if (n < 0) throw new TSqlError("Invalid length parameter passed to the right function.");
                return n >= text.Length ? text : text.Substring(text.Length - (int)n);
            }
            if (a[2] == null) return null;
            long length = (long)SqlValues.ToDouble(a[2]);
            if (length < 0) throw new TSqlError("Invalid length parameter passed to the substring function.");
            long from = Math.Max(start, 1), to = Math.Min(start + length, text.Length + 1);
            return to <= from ? "" : text.Substring((int)from - 1, (int)(to - from));
        }
    }

    /// <summary>year / month / day (date).</summary>
    [SqliteFunction(Name = "tsql_datepart", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class TSqlDatePart : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[1] == null) return null;
            DateTime d = SqlValues.ToDate(a[1]);
            string part = (string)a[0];
            // Any part name other than year or month gives the day.
            return (long)(part == "year" ? d.Year : part == "month" ? d.Month : d.Day);
        }
    }

    /// <summary>datediff(part, start, end): the number of part boundaries crossed.</summary>
    [SqliteFunction(Name = "tsql_datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class TSqlDateDiff : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[1] == null || a[2] == null) return null;
            DateTime x = SqlValues.ToDate(a[1]), y = SqlValues.ToDate(a[2]);
            switch (((string)a[0]).ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return (long)(y.Year - x.Year);
                case "month": case "mm": case "m": return (long)((y.Year - x.Year) * 12 + y.Month - x.Month);
                case "day": case "dd": case "d": return (long)(y.Date - x.Date).TotalDays;
                // Hour, minute, week and the other parts that SQL Server's datediff accepts raise
                // this error here.
                default: throw new TSqlError("datediff " + a[0] + " is not supported.");
            }
        }
    }

    /// <summary>dateadd(part, number, date).</summary>
    [SqliteFunction(Name = "tsql_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class TSqlDateAdd : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            if (a[1] == null || a[2] == null) return null;
            DateTime d = SqlValues.ToDate(a[2]);
            int n = (int)SqlValues.ToDouble(a[1]);
            switch (((string)a[0]).ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": d = d.AddYears(n); break;
                case "month": case "mm": case "m": d = d.AddMonths(n); break;
                case "day": case "dd": case "d": d = d.AddDays(n); break;
                // In the same way, parts such as hour or week fail here but work in SQL Server.
                default: throw new TSqlError("dateadd " + a[0] + " is not supported.");
            }
            // A date input comes back as datetime text, whereas SQL Server's dateadd keeps the
            // date type.
            return d.ToString(SqlValues.DateFormat, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A user function of the database: tsql_udf(name, arguments...).</summary>
    [SqliteFunction(Name = "tsql_udf", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class TSqlUserFunction : TSqlFunction
    {
        protected override object Call(object[] a)
        {
            object[] args = new object[a.Length - 1];
            Array.Copy(a, 1, args, 0, args.Length);
            return TSqlEngine.Current.CallScalarFunction((string)a[0], args);
        }
    }
}
