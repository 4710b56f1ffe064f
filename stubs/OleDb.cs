// Stand-in for the Access (Jet/ACE) database behind System.Data.OleDb and System.Data.Odbc, which
// is Windows-only: the OleDb and Odbc types that the interface classes call, with only the
// members they call, declared here so that they take the place of the framework's. They hand the
// work on to SQLite through Mono's own Mono.Data.Sqlite (loaded by its name at run time) and
// Debian's libsqlite3. The analyser's database is a SQLite file named by "Data Source=" in the
// connection string (for Odbc, "DSN=name" names a [name] section of odbc.ini beside the program,
// or of the file that ODBCINI names, whose Database= is the file). Statements run as the classes
// write them, with only the rewrites Jet SQL needs here: TOP n, Format/Format$, CLng, "text"
// literals, ? parameters and "select (Field)".
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    static class JetOnSqlite
    {
        static DbProviderFactory factory;

        static DbProviderFactory Factory
        {
            get
            {
                if (factory == null)
                {
                    Assembly asm = Assembly.Load("Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                    factory = (DbProviderFactory)asm.GetType("Mono.Data.Sqlite.SqliteFactory").GetField("Instance").GetValue(null);
                }
                return factory;
            }
        }

        /// <summary>Opens the file that the connection string's Data Source (or Database) names.</summary>
        public static DbConnection Open(string conStr)
        {
            string file = null;
            foreach (string part in (conStr ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                if (key == "data source" || key == "database" || key == "dbq") file = part.Substring(eq + 1).Trim().Trim('"');
            }
            if (string.IsNullOrEmpty(file) || !File.Exists(file.Replace('\\', '/')))
                throw new InvalidOperationException("Could not find file '" + file + "'.");
            DbConnection con = Factory.CreateConnection();
            con.ConnectionString = "Data Source=" + file.Replace('\\', '/') + ";Version=3;Default Timeout=30";
            con.Open();
            return con;
        }

        /// <summary>A command for the statement, rewritten for SQLite, with the ? values bound in order.</summary>
        public static DbCommand Command(DbConnection con, string sql, IList<OleDbParameter> values)
        {
            var dateArgs = new HashSet<int>();
            DbCommand cmd = con.CreateCommand();
            cmd.CommandText = Rewrite(sql ?? "", dateArgs);
            cmd.CommandTimeout = 30;
            for (int i = 0; values != null && i < values.Count; i++)
            {
                DbParameter p = Factory.CreateParameter();
                p.ParameterName = "@p" + i;
                object v = values[i].Value ?? DBNull.Value;
                DateTime d;
                // Jet turns a text value into a date where Format wants one.
                if (dateArgs.Contains(i) && v is string && DateTime.TryParse((string)v, out d)) v = d.ToString("yyyy-MM-dd HH:mm:ss");
                else if (v is DateTime) v = ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss");
                p.Value = v;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public static string Rewrite(string sql, HashSet<int> dateArgs)
        {
            // "text" literals become 'text', and each ? outside a literal becomes @p0, @p1, ...
            var sb = new StringBuilder();
            int n = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    int end = sql.IndexOf(c, i + 1);
                    if (end < 0) end = sql.Length - 1;
                    string body = sql.Substring(i + 1, end - i - 1);
                    sb.Append('\'').Append(c == '"' ? body.Replace("'", "''") : body).Append('\'');
                    i = end;
                }
                else if (c == '?') sb.Append("@p" + n++);
                else sb.Append(c);
            }
            sql = sb.ToString();

            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "select " + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"^(\s*select\s+)\(\s*(\w+)\s*\)", "$1$2", RegexOptions.IgnoreCase);
            sql = Call(sql, "CLng", a => "CAST(" + a[0] + " AS INTEGER)");
            sql = Call(sql, @"Format\$?", a =>
            {
                Match p = Regex.Match(a[0].Trim(), @"^@p(\d+)$");
                if (p.Success) dateArgs.Add(int.Parse(p.Groups[1].Value));
                string f = a.Count > 1 ? StrfTime(a[1].Trim().Trim('\'')) : "%m/%d/%Y %H:%M:%S";
                // Format gives back a value that is no date as it is.
                return "COALESCE(strftime('" + f + "'," + a[0] + ")," + a[0] + ")";
            });
            return sql;
        }

        /// <summary>Jet's date format (yyyy, mm, dd, hh, nn, ss; mm after hh is minutes) in strftime's terms.</summary>
        static string StrfTime(string f)
        {
            var sb = new StringBuilder();
            bool afterHour = false;
            for (int i = 0; i < f.Length;)
            {
                string rest = f.Substring(i).ToLowerInvariant();
                if (rest.StartsWith("yyyy")) { sb.Append("%Y"); i += 4; afterHour = false; }
                else if (rest.StartsWith("mm")) { sb.Append(afterHour ? "%M" : "%m"); i += 2; afterHour = false; }
                else if (rest.StartsWith("dd")) { sb.Append("%d"); i += 2; afterHour = false; }
                else if (rest.StartsWith("hh")) { sb.Append("%H"); i += 2; afterHour = true; }
                else if (rest.StartsWith("nn")) { sb.Append("%M"); i += 2; afterHour = false; }
                else if (rest.StartsWith("ss")) { sb.Append("%S"); i += 2; afterHour = false; }
                else { sb.Append(f[i]); i++; }
            }
            return sb.ToString();
        }

        /// <summary>Replaces each call name(args) by what make gives for its arguments.</summary>
        static string Call(string sql, string name, Func<List<string>, string> make)
        {
            Match m;
            int from = 0;
            while ((m = new Regex(@"\b" + name + @"\s*\(", RegexOptions.IgnoreCase).Match(sql, from)).Success)
            {
                var args = new List<string>();
                int depth = 0, start = m.Index + m.Length, i = start;
                bool quoted = false;
                for (; i < sql.Length; i++)
                {
                    char c = sql[i];
                    if (c == '\'') quoted = !quoted;
                    if (quoted) continue;
                    if (c == '(') depth++;
                    else if (c == ',' && depth == 0) { args.Add(sql.Substring(start, i - start)); start = i + 1; }
                    else if (c == ')' && depth-- == 0) break;
                }
                args.Add(sql.Substring(start, i - start));
                string repl = make(args);
                sql = sql.Substring(0, m.Index) + repl + sql.Substring(Math.Min(i + 1, sql.Length));
                from = m.Index + repl.Length;
            }
            return sql;
        }

        public static int Fill(DbConnection open, Func<DbConnection> connect, string sql, IList<OleDbParameter> values, DataTable table)
        {
            DbConnection con = open ?? connect();
            try
            {
                DbDataAdapter a = Factory.CreateDataAdapter();
                a.SelectCommand = Command(con, sql, values);
                return a.Fill(table);
            }
            finally
            {
                if (open == null) con.Dispose();
            }
        }
    }

    public class OleDbConnection : IDisposable
    {
        internal DbConnection Inner;
        public string ConnectionString { get; set; }
        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }
        public void Open()
        {
            if (Inner != null) throw new InvalidOperationException("The connection is already open.");
            Inner = JetOnSqlite.Open(ConnectionString);
        }
        public void Close()
        {
            if (Inner != null) Inner.Dispose();
            Inner = null;
        }
        public void Dispose() { Close(); }
    }

    public class OleDbTransaction
    {
        public OleDbConnection Connection { get; internal set; }
        internal DbTransaction Inner;
    }

    public class OleDbParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            var p = new OleDbParameter { ParameterName = parameterName, Value = value };
            Add(p);
            return p;
        }
    }

    public class OleDbCommand
    {
        public string CommandText { get; set; }
        /// <summary>
        /// CommandType is stored but never read in this stub, so a StoredProcedure command runs its
        /// text as a plain statement; the framework's OleDbCommand calls the named procedure
        /// instead.
        /// </summary>
        public CommandType CommandType { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();
        public OleDbCommand() { }
        public OleDbCommand(string cmdText, OleDbConnection connection) { CommandText = cmdText; Connection = connection; }

        DbCommand Make()
        {
            if (Connection == null || Connection.Inner == null) throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            DbCommand cmd = JetOnSqlite.Command(Connection.Inner, CommandText, Parameters);
            if (Transaction != null) cmd.Transaction = Transaction.Inner;
            return cmd;
        }

        public int ExecuteNonQuery() { using (DbCommand cmd = Make()) return cmd.ExecuteNonQuery(); }
        public object ExecuteScalar() { using (DbCommand cmd = Make()) return cmd.ExecuteScalar(); }
    }

    public class OleDbDataAdapter
    {
        readonly string conStr;
        public OleDbCommand SelectCommand { get; set; }
        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            conStr = selectConnectionString;
            // Here SelectCommand.Connection stays null and Fill opens a connection from conStr.
            // The framework's constructor instead gives the command a new OleDbConnection for that
            // string.
            SelectCommand = new OleDbCommand(selectCommandText, null);
        }
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new OleDbCommand(selectCommandText, selectConnection);
        }

        public int Fill(DataTable dataTable)
        {
            OleDbConnection c = SelectCommand.Connection;
            return JetOnSqlite.Fill(c == null ? null : c.Inner, () => JetOnSqlite.Open(c == null ? conStr : c.ConnectionString), SelectCommand.CommandText, SelectCommand.Parameters, dataTable);
        }

        public int Fill(DataSet dataSet)
        {
            // When the set already has tables, this stub fills the first one whatever its name.
            // The framework's Fill(DataSet) fills the table named Table and adds that table if it
            // is missing.
            DataTable table = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : dataSet.Tables.Add("Table");
            return Fill(table);
        }
    }
}

namespace System.Data.Odbc
{
    using System.Data.OleDb;

    public class OdbcConnection
    {
        internal DbConnection Inner;
        public string ConnectionString { get; set; }
        public OdbcConnection(string connectionString) { ConnectionString = connectionString; }

        public void Open()
        {
            // Open replaces Inner without checking, so opening twice raises no error, unlike the
            // framework's OdbcConnection, which throws when already open. This stub also has no
            // Close or Dispose.
            Inner = JetOnSqlite.Open("Data Source=" + DataFile());
        }

        /// <summary>The Database= of the DSN's section in odbc.ini, as unixODBC reads it.</summary>
        string DataFile()
        {
            string dsn = null;
            foreach (string part in (ConnectionString ?? "").Split(';'))
                if (part.Trim().StartsWith("DSN=", StringComparison.OrdinalIgnoreCase)) dsn = part.Trim().Substring(4).Trim();
            if (dsn == null) throw new InvalidOperationException("ERROR [IM002] Data source name not found and no default driver specified");
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "odbc.ini");
            if (!File.Exists(ini)) ini = Environment.GetEnvironmentVariable("ODBCINI") ?? "";
            string section = null;
            if (File.Exists(ini))
                foreach (string line in File.ReadAllLines(ini))
                {
                    string l = line.Trim();
                    if (l.StartsWith("[")) section = l.Trim('[', ']');
                    else if (string.Equals(section, dsn, StringComparison.OrdinalIgnoreCase) && l.StartsWith("Database", StringComparison.OrdinalIgnoreCase) && l.Contains("="))
                        return l.Substring(l.IndexOf('=') + 1).Trim();
                }
            throw new InvalidOperationException("ERROR [IM002] Data source name not found: " + dsn);
        }
    }

    public class OdbcDataAdapter
    {
        readonly string sql;
        readonly OdbcConnection con;
        public OdbcDataAdapter(string selectCommandText, OdbcConnection selectConnection) { sql = selectCommandText; con = selectConnection; }

        public int Fill(DataTable dataTable)
        {
            return JetOnSqlite.Fill(con.Inner, () => { con.Open(); DbConnection c = con.Inner; con.Inner = null; return c; }, sql, null, dataTable);
        }
    }
}
