// The start: does the BPM engine's and the web pages' part. It creates the database, runs T-SQL files
// on it, and calls a handler event or a page's public call as a signed-in user, printing what comes back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Xml;
using COSystemLib;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace Example
{
    /// <summary>
    /// Main returns 0 on success, 1 when a script or the called method fails, and 2 when it prints
    /// the usage text.
    /// </summary>
    public static class Program
    {
        const string Usage = @"Example [--db FILE] init
Example [--db FILE] sql FILE.sql
Example [--db FILE] [--user ID] [--step ID] [--action NAME] CLASS[:TASKID] METHOD [ARG ...]
  ARG: a number, text, true/false, a comma list for int[], a file for an XmlDocument, an enum name,
       JSON for an object or a list ("" for none); out arguments are printed.";

        public static int Main(string[] args)
        {
            // Options are taken out of this copy first, so they may appear anywhere; for example,
            // "--user 7 BudgetDetail:12 METHOD 5" leaves [BudgetDetail:12, METHOD, 5].
            List<string> rest = args.ToList();
            string user = Option(rest, "--user"), step = Option(rest, "--step"), action = Option(rest, "--action"), db = Option(rest, "--db");
            // This is set before init and sql are dispatched, so both commands and the sign-in
            // query use the chosen file.
            if (db != null) DataSource.ConnectionString = "Data Source=" + db;
            if (rest.Count == 0) { Console.WriteLine(Usage); return 2; }
            if (rest[0] == "init") return Init();
            // sql needs exactly one file; with more words, the line falls through and "sql" is
            // taken as a class name.
            if (rest[0] == "sql" && rest.Count == 2) return Check(DataSource.Execute(File.ReadAllText(rest[1])));
            if (rest.Count < 2) { Console.WriteLine(Usage); return 2; }
            // Without --user, the call runs as user 1.
            SignIn(user ?? "1");
            return Call(rest[0], rest[1], rest.Skip(2).ToArray(), step, action);
        }

        /// <summary>
        /// Returns the word after the first occurrence of name and removes both words; a flag given
        /// last, with nothing after it, gives null and stays in the list as a plain word.
        /// </summary>
        static string Option(List<string> args, string name)
        {
            int i = args.IndexOf(name);
            if (i < 0 || i + 1 >= args.Count) return null;
            string value = args[i + 1];
            args.RemoveRange(i, 2);
            return value;
        }

        /// <summary>A new database file from the platform's tables (stubs/) and the module's (db/).</summary>
        public static int Init()
        {
            // The path comes from the Data Source key of the connection string, so init follows
            // --db.
            string file = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = DataSource.ConnectionString }["Data Source"].ToString();
            if (File.Exists(file)) File.Delete(file);
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql");
            // Scripts from all subfolders of sql run in ordinal order of their full paths, so
            // folder names decide first: sql/a/z.sql runs before sql/b/a.sql.
            foreach (string script in Directory.GetFiles(dir, "*.sql", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                ReturnCode rc = DataSource.Execute(File.ReadAllText(script));
                // Only code 100 counts as success; the first failing script stops Init and leaves
                // a database holding the scripts run so far.
                if (rc.Code != 100) { Console.WriteLine(script + ": " + rc.Message); return 1; }
            }
            Console.WriteLine("created " + file);
            return 0;
        }

        static int Check(ReturnCode rc)
        {
            Console.WriteLine(rc.Code == 100 ? "ok" : rc.Message);
            return rc.Code == 100 ? 0 : 1;
        }

        /// <summary>
        /// The web request of the signed-in user: a Session with UserID, UserName and Account from System_Users,
        /// under the platform's culture (zh-CN), in which the module writes numbers into its SQL.
        /// </summary>
        public static void SignIn(string userID)
        {
            // Sets the culture of this thread and the default for threads created later.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("zh-CN");
            // an ASP.NET application at "/" in this folder: with a web request, mono reads every .config section through System.Web
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // A request for the site root whose output is discarded; once it is set as
            // HttpContext.Current, the called code finds it there.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            // The session is in-process, new, not read-only and times out after 20 minutes, so the
            // called code can both read and write its values.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("example", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseUri, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            ParameterList param = new ParameterList();
            param.addParameter("@UserID", SqlDbType.BigInt, 0, userID);
            DataTable dt = new DataTable();
            DataSource.Query("select * from System_Users where UserID=@UserID", param, dt);
            context.Session["UserID"] = userID;
            // An unknown user ID still signs in, with an empty UserName and Account; UserID is
            // kept as the given text.
            context.Session["UserName"] = dt.Rows.Count > 0 ? dt.Rows[0]["UserName"] : "";
            context.Session["Account"] = dt.Rows.Count > 0 ? dt.Rows[0]["Account"] : "";
        }

        static int Call(string target, string methodName, string[] args, string step, string action)
        {
            // For example, BudgetDetail:12 gives the class BudgetManageLib.BudgetDetail and the
            // constructor argument 12.
            string[] parts = target.Split(':');
            // Passing true makes an unknown class name throw TypeLoadException; this lookup runs
            // before the try below.
            Type type = typeof(BudgetManageLib.BudgetDetail).Assembly.GetType("BudgetManageLib." + parts[0], true);
            object instance = null;
            try
            {
                // An overload is chosen by its count of non-out parameters, which must equal the
                // number of ARG words; among overloads with the same count, the first one
                // GetMethods returns wins.
                MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Count(p => !p.IsOut) == args.Length);
                if (method == null) throw new ArgumentException("no public method " + methodName + " of " + args.Length + " arguments");
                if (!method.IsStatic)
                    instance = parts.Length > 1 ? Activator.CreateInstance(type, int.Parse(parts[1])) : Activator.CreateInstance(type);
                // Step and action are applied only when the instance is a CustomBPMHandler; for a
                // static method or any other class, they are ignored.
                CustomBPMHandler handler = instance as CustomBPMHandler;
                if (handler != null && step != null) handler.StepID = int.Parse(step);
                if (handler != null && action != null) handler.ActionType = (COSystemLib.BPMWorkFlow.Enums.BPMActionType)Enum.Parse(typeof(COSystemLib.BPMWorkFlow.Enums.BPMActionType), action);
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                // i walks the parameters and a walks the ARG words; out slots stay null until
                // MethodInfo.Invoke writes their results back into values.
                for (int i = 0, a = 0; i < parameters.Length; i++)
                    if (!parameters[i].IsOut) values[i] = Argument(args[a++], parameters[i].ParameterType);
                object result = method.Invoke(instance, values);
                if (method.ReturnType != typeof(void)) Print(result);
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].IsOut) Console.WriteLine(parameters[i].Name + " = " + values[i]);
                return 0;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is NSBPMException)
            {
                Console.WriteLine(ex.InnerException.Message);
                return 1;
            }
            catch (Exception ex)
            {
                // Reflection wraps what the invoked method throws in TargetInvocationException, so
                // the inner exception is printed to show the method's own error.
                Exception inner = ex is TargetInvocationException ? ex.InnerException : ex;
                Console.WriteLine(inner.GetType().Name + ": " + inner.Message);
                return 1;
            }
        }

        /// <summary>
        /// The checks run in order, so string, XmlDocument and int[] are settled before the general
        /// enum, JSON and Convert cases.
        /// </summary>
        static object Argument(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(XmlDocument))
            {
                if (text == "") return null;
                XmlDocument doc = new XmlDocument();
                // Any other word is loaded as a file path or URI.
                doc.Load(text);
                return doc;
            }
            // "3,5,8" gives {3, 5, 8}, and "" gives an empty array; a non-number in the list
            // throws FormatException.
            if (type == typeof(int[])) return text == "" ? new int[0] : text.Split(',').Select(int.Parse).ToArray();
            if (type.IsEnum) return Enum.Parse(type, text);
            // Other reference types are read from JSON, e.g. {"Name":"x"} for a class with a Name
            // property.
            if (!type.IsValueType) return text == "" ? null : new JavaScriptSerializer().Deserialize(text, type);
            // The invariant culture makes "1.5" mean one and a half, whatever the zh-CN culture
            // set at sign-in would do; bool takes true or false.
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        static void Print(object result)
        {
            if (result == null) { Console.WriteLine("(null)"); return; }
            DataTable table = result as DataTable;
            if (table != null)
            {
                Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join("\t", row.ItemArray));
                return;
            }
            // This comes before the IEnumerable check; without it, a string would print one
            // character per line.
            if (result is string || result.GetType().IsPrimitive || result is decimal || result is DateTime) { Console.WriteLine(result); return; }
            if (result is IEnumerable)
            {
                foreach (object item in (IEnumerable)result) Print(item);
                // After the items come the public properties declared on the collection's own
                // type, e.g. Capacity and Count for a List<T>; indexers are skipped.
                foreach (PropertyInfo property in result.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (property.GetIndexParameters().Length == 0) Console.WriteLine(property.Name + " = " + Value(property, result));
                return;
            }
            // Properties of reference types other than string are left out, so a nested object
            // shows neither its name nor its contents.
            Console.WriteLine(string.Join("; ", result.GetType().GetFields().Select(f => f.Name + "=" + f.GetValue(result)).Concat(result.GetType().GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0 && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))).Select(p => p.Name + "=" + Value(p, result)))));
        }

        static object Value(PropertyInfo property, object item)
        {
            // A getter that throws prints its exception's type name in parentheses, so one failing
            // property does not stop the output.
            try { return property.GetValue(item, null); }
            catch (TargetInvocationException ex) { return "(" + ex.InnerException.GetType().Name + ")"; }
        }
    }
}
