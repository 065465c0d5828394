// Stand-in for COSystemLib.Base of the BPM platform's framework (COSystemLib), which is not here:
// the result object, the parameter list and the conversion helpers that BudgetManageLib calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;

namespace COSystemLib.Base
{
    /// <summary>Result of a database call: Code 100 is success, a negative Code an error.</summary>
    public class ReturnCode
    {
        public int Code = 100;
        public string Summary = "";
        private string message;

        public string Message
        {
            get { return message ?? Summary; }
            set { message = value; }
        }
    }

    public class ParameterList : List<ParameterList.Parameter>
    {
        public class Parameter
        {
            public string Name;
            public SqlDbType Type;
            public int Size;
            public object Value;
        }

        public void addParameter(string name, SqlDbType type, int size, object value)
        {
            Add(new Parameter { Name = name.Trim(), Type = type, Size = size, Value = value });
        }
    }

    public class PublicFuction
    {
        public static string CNullToStr(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public static decimal CNullToDec(object value)
        {
            decimal result;
            if (value == null || value is DBNull) return 0M;
            if (value is IConvertible && !(value is string)) return Convert.ToDecimal(value);
            decimal.TryParse(value.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out result);
            return result;
        }

        public static int CNullToInt(object value)
        {
            if (value == null || value is DBNull) return 0;
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is IConvertible && !(value is string)) return Convert.ToInt32(value);
            return (int)CNullToDec(value);
        }

        public static long CNullToInt64(object value)
        {
            if (value == null || value is DBNull) return 0;
            if (value is IConvertible && !(value is string)) return Convert.ToInt64(value);
            return (long)CNullToDec(value);
        }

        public static DateTime CNullToDate(object value)
        {
            DateTime result;
            if (value is DateTime) return (DateTime)value;
            if (value == null || value is DBNull) return DateTime.MinValue;
            DateTime.TryParse(value.ToString(), out result);
            return result;
        }

        /// <summary>Shows a message to the user; outside a web page it goes to the console.</summary>
        public static void PopMsg(string message)
        {
            Console.WriteLine(message);
        }
    }

    public class PublicFunction
    {
        /// <summary>
        /// One record in the object form {Key:value,Key:'text'} (or Key=value,...) into key/value pairs.
        /// </summary>
        public static Hashtable Str2HashTable(string record)
        {
            Hashtable table = new Hashtable();
            string text = (record ?? "").Trim();
            if (text.StartsWith("{") && text.EndsWith("}")) text = text.Substring(1, text.Length - 2);
            int i = 0;
            while (i < text.Length)
            {
                int separator = text.IndexOfAny(new[] { ':', '=' }, i);
                if (separator < 0) break;
                string key = text.Substring(i, separator - i).Trim().Trim('\'', '"');
                i = separator + 1;
                while (i < text.Length && text[i] == ' ') i++;
                StringBuilder value = new StringBuilder();
                if (i < text.Length && (text[i] == '\'' || text[i] == '"'))
                {
                    char quote = text[i++];
                    while (i < text.Length && text[i] != quote) value.Append(text[i++]);
                    i = text.IndexOf(',', i);
                    i = i < 0 ? text.Length : i + 1;
                }
                else
                {
                    int comma = text.IndexOf(',', i);
                    if (comma < 0) comma = text.Length;
                    value.Append(text.Substring(i, comma - i).Trim());
                    i = comma + 1;
                }
                if (key.Length > 0) table[key] = value.ToString();
            }
            return table;
        }
    }
}
