// Stand-in for System.Data.SqlClient: no SQL Server can be had here, so these types (declared in
// the compilation, they take the place of the framework's) hand the statements of Sql_Util and
// Sql_Util_local on to MariaDB through MySql.Data. The connection string is read as SQL Server's
// (Server=host[,port];Database=...;User ID=...;Password=...). Statements run as written, with only
// the rewrites they need: [name] -> `name`, SELECT TOP n ... -> SELECT ... LIMIT n,
// exec p @a='x',@b=1 -> CALL p('x',1); strings keep T-SQL's rules (no backslash escapes).
// Only the members the project calls are here.
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Hands SQL Server-style connections, commands and adapter fills on to a MariaDB connection,
    /// rewriting each command's text through TSql before it runs.
    /// </summary>
    public sealed class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString)
        {
            var sql = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            var my = new MySqlConnectionStringBuilder { SslMode = MySqlSslMode.None, AllowPublicKeyRetrieval = true, CharacterSet = "utf8" };
            foreach (string key in sql.Keys)
            {
                string value = Convert.ToString(sql[key]);
                // Keys outside these cases are dropped silently here, whereas the real
                // SqlConnection rejects an unknown keyword with an ArgumentException.
                switch (key.ToLowerInvariant().Replace(" ", ""))
                {
                    case "server": case "datasource": case "address": case "addr":
                        string[] hostPort = value.Replace("tcp:", "").Split(',');
                        my.Server = hostPort[0];
                        if (hostPort.Length > 1) my.Port = uint.Parse(hostPort[1]);
                        break;
                    case "database": case "initialcatalog": my.Database = value; break;
                    case "userid": case "uid": case "user": my.UserID = value; break;
                    case "password": case "pwd": my.Password = value; break;
                }
            }
            Inner = new MySqlConnection(my.ConnectionString);
        }

        public ConnectionState State { get { return Inner.State; } }

        public void Open()
        {
            Inner.Open();
            new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES')", Inner).ExecuteNonQuery();
        }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    public sealed class SqlTransaction
    {
        /// <summary>
        /// Only Connection exists here, and nothing sets it; the real SqlTransaction also offers
        /// Commit and Rollback.
        /// </summary>
        public SqlConnection Connection { get; internal set; }
    }

    public sealed class SqlCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public int CommandTimeout { get; set; }

        internal MySqlCommand ToMySql()
        {
            // CommandType, Transaction and CommandTimeout are ignored here, unlike the real
            // SqlCommand, which applies all three.
            return new MySqlCommand(TSql.ToMySql(CommandText), Connection.Inner);
        }

        public int ExecuteNonQuery() { return ToMySql().ExecuteNonQuery(); }

        public object ExecuteScalar() { return ToMySql().ExecuteScalar(); }
    }

    public sealed class SqlDataAdapter
    {
        public SqlCommand SelectCommand { get; set; }

        public SqlDataAdapter(string selectCommandText, string selectConnectionString)
        {
            SelectCommand = new SqlCommand { CommandText = selectCommandText, Connection = new SqlConnection(selectConnectionString) };
        }

        public int Fill(DataSet dataSet)
        {
            SqlConnection con = SelectCommand.Connection;
            try
            {
                con.Open();
                return new MySqlDataAdapter(SelectCommand.ToMySql()).Fill(dataSet);
            }
            finally
            {
                con.Close();
            }
        }
    }

    /// <summary>The few T-SQL forms the project's statements use, written for MariaDB.</summary>
    static class TSql
    {
        static readonly Regex Literal = new Regex("('(?:[^']|'')*')");

        public static string ToMySql(string text)
        {
            Match exec = Regex.Match(text, @"^\s*exec(?:ute)?\s+([\w.\[\]]+)\s*(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
            {
                var args = new List<string>();
                foreach (Match a in Regex.Matches(exec.Groups[2].Value, @"(?:@\w+\s*=\s*)?('(?:[^']|'')*'|[^,]+)"))
                    args.Add(a.Groups[1].Value.Trim());
                return "CALL " + Names(exec.Groups[1].Value) + "(" + string.Join(",", args) + ")";
            }
            string limit = "";
            string[] parts = Literal.Split(text);
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Names(parts[i]);
                Match top = Regex.Match(parts[i], @"\bselect\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
                if (top.Success)
                {
                    limit = " LIMIT " + top.Groups[1].Value;
                    parts[i] = parts[i].Remove(top.Index, top.Length).Insert(top.Index, "SELECT ");
                }
            }
            string sql = string.Concat(parts);
            if (limit != "") sql = sql.TrimEnd(' ', ';', '\r', '\n', '\t') + limit;
            return sql;
        }

        static string Names(string text)
        {
            return Regex.Replace(text, @"\[([^\]]*)\]", "`$1`");
        }
    }
}
