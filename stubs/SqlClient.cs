// Stand-in for System.Data.SqlClient (SQL Server's client), which can't be had here: it keeps the
// members the program calls and hands the SQL on to SQLite (Microsoft.Data.Sqlite). The connection
// string's Data Source is the SQLite file. It rewrites the T-SQL forms the program and db/schema.sql
// use, binds enum values as their numbers, and returns values typed as SQL Server would from the
// column's declared type. One SqlConnection is shared by the service's threads: each command runs
// whole under the database's lock and a reader holds its rows in memory.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder
    {
        public string DataSource { get; set; }
        public string UserID { get; set; }
        public string Password { get; set; }
        public string InitialCatalog { get; set; }
        public bool IntegratedSecurity { get; set; }
        public int ConnectTimeout { get; set; }
        public bool MultipleActiveResultSets { get; set; }
        public bool AsynchronousProcessing { get; set; }

        public string ConnectionString
        {
            // Only these four keywords are written, so IntegratedSecurity, ConnectTimeout and the
            // other flags set on this builder never reach the string, unlike the real builder,
            // which writes every keyword that was set.
            get { return "Data Source=" + DataSource + ";User ID=" + UserID + ";Password=" + Password + ";Initial Catalog=" + InitialCatalog; }
        }
    }

    public class SqlConnection : IDisposable
    {
        private static readonly Dictionary<string, object> locks = new Dictionary<string, object>();
        private readonly string dataSource;
        private SqliteConnection sqlite;
        internal readonly object Lock;
        private static readonly ThreadLocal<long> lastIdentity = new ThreadLocal<long>();

        public SqlConnection(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    dataSource = part.Substring(eq + 1).Trim();
            }
            lock (locks)
            {
                if (!locks.TryGetValue(dataSource, out Lock))
                    locks[dataSource] = Lock = new object();
            }
        }

        public ConnectionState State { get; private set; } = ConnectionState.Closed;

        /// <summary>
        /// Calling Open on a connection that is already open does nothing here, unlike SqlClient,
        /// which throws InvalidOperationException.
        /// </summary>
        public void Open()
        {
            lock (Lock)
            {
                if (sqlite == null)
                {
                    sqlite = new SqliteConnection("Data Source=" + dataSource);
                    sqlite.Open();
                    using (var pragma = sqlite.CreateCommand())
                    {
                        pragma.CommandText = "PRAGMA busy_timeout = 10000; PRAGMA journal_mode = WAL;";
                        pragma.ExecuteNonQuery();
                    }
                }
                State = ConnectionState.Open;
            }
        }

        public void Close()
        {
            lock (Lock)
            {
                sqlite?.Dispose();
                sqlite = null;
                State = ConnectionState.Closed;
            }
        }

        public void Dispose() { Close(); }

        internal T Run<T>(string sql, SqlParameterCollection parameters, Func<SqliteCommand, T> run)
        {
            lock (Lock)
            {
                if (sqlite == null)
                    throw new InvalidOperationException("The connection is not open.");
                using (var cmd = sqlite.CreateCommand())
                {
                    cmd.CommandText = Rewrite(sql);
                    foreach (SqlParameter p in parameters.Items)
                        cmd.Parameters.AddWithValue(p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName, Bind(p.Value));
                    T result = run(cmd);
                    if (Regex.IsMatch(sql, @"\binsert\b", RegexOptions.IgnoreCase))
                    {
                        using (var id = sqlite.CreateCommand())
                        {
                            id.CommandText = "select last_insert_rowid()";
                            lastIdentity.Value = Convert.ToInt64(id.ExecuteScalar());
                        }
                    }
                    return result;
                }
            }
        }

        private static object Bind(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is Enum) return Convert.ToInt64(value);
            if (value is decimal d) return (double)d;
            if (value is bool b) return b ? 1 : 0;
            if (value is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return value;
        }

        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bLEN\s*\(", "LENGTH(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"COLLATE\s+\w+_CI_\w+", "COLLATE NOCASE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"('[^']*')\s*\+\s*(?=@\w+)|(?<=@\w+)\s*\+\s*(?=')", m => m.Groups[1].Success ? m.Groups[1].Value + " || " : " || ");
            sql = Regex.Replace(sql, @"\b(big)?int\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            string[] statements = sql.Split(';');
            for (int i = 0; i < statements.Length; i++)
            {
                string s = statements[i];
                Match top = Regex.Match(s, @"\bselect\s+top\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
                if (top.Success)
                    s = s.Remove(top.Index, top.Length).Insert(top.Index, "select ") + " LIMIT " + top.Groups[1].Value;
                string identity = Regex.IsMatch(string.Join(";", statements, 0, i + 1), @"\binsert\b", RegexOptions.IgnoreCase)
                    ? "last_insert_rowid()" : lastIdentity.Value.ToString(CultureInfo.InvariantCulture);
                statements[i] = Regex.Replace(s, @"@@IDENTITY|SCOPE_IDENTITY\s*\(\s*\)", identity, RegexOptions.IgnoreCase);
            }
            return string.Join(";", statements);
        }
    }

    public class SqlParameter
    {
        public string ParameterName;
        public SqlDbType SqlDbType;
        public object Value { get; set; }
    }

    public class SqlParameterCollection
    {
        internal readonly List<SqlParameter> Items = new List<SqlParameter>();

        public SqlParameter Add(string parameterName, object value)
        {
            var p = new SqlParameter { ParameterName = parameterName, Value = value };
            Items.Add(p);
            return p;
        }

        public SqlParameter Add(string parameterName, SqlDbType type)
        {
            var p = new SqlParameter { ParameterName = parameterName, SqlDbType = type };
            Items.Add(p);
            return p;
        }

        /// <summary>
        /// The size argument is ignored, unlike SqlClient, which sets the parameter's Size.
        /// </summary>
        public SqlParameter Add(string parameterName, SqlDbType type, int size) { return Add(parameterName, type); }

        public SqlParameter AddWithValue(string parameterName, object value) { return Add(parameterName, value); }
    }

    public class SqlCommand : IDisposable
    {
        private readonly string sql;
        private readonly SqlConnection connection;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            sql = cmdText;
            this.connection = connection;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public int ExecuteNonQuery() { return connection.Run(sql, Parameters, c => c.ExecuteNonQuery()); }

        public object ExecuteScalar()
        {
            using (SqlDataReader reader = ExecuteReader())
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }

        public SqlDataReader ExecuteReader()
        {
            return connection.Run(sql, Parameters, c =>
            {
                using (SqliteDataReader r = c.ExecuteReader())
                {
                    var names = new List<string>();
                    var types = new List<string>();
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        names.Add(r.GetName(i));
                        types.Add(r.GetDataTypeName(i).ToLowerInvariant());
                    }
                    var rows = new List<object[]>();
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = SqlDataReader.Typed(r.GetValue(i), types[i]);
                        rows.Add(row);
                    }
                    return new SqlDataReader(names, rows);
                }
            });
        }

        public void Dispose() { }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly List<string> names;
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlDataReader(List<string> names, List<object[]> rows)
        {
            this.names = names;
            this.rows = rows;
        }

        // SQLite hands back long, double and text: give the value the type that the column declares.
        internal static object Typed(object value, string declared)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            try
            {
                if (declared.StartsWith("bigint")) return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (declared.StartsWith("int") || declared.StartsWith("smallint") || declared.StartsWith("tinyint")) return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (declared.StartsWith("bit")) return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
                if (declared.StartsWith("decimal") || declared.StartsWith("money") || declared.StartsWith("numeric")) return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                if (declared.StartsWith("float") || declared.StartsWith("real")) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (declared.StartsWith("datetime") || declared == "date") return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            return value;
        }

        public int FieldCount { get { return names.Count; } }

        public bool HasRows { get { return rows.Count > 0; } }

        public bool Read() { return ++current < rows.Count; }

        /// <summary>
        /// Before the first Read, current is -1, and after the last row it is past the end, so the
        /// list indexer throws ArgumentOutOfRangeException where SqlClient throws
        /// InvalidOperationException.
        /// </summary>
        public object GetValue(int i) { return rows[current][i]; }

        public bool IsDBNull(int i) { return rows[current][i] is DBNull; }

        public object this[int i] { get { return GetValue(i); } }

        public object this[string name]
        {
            get
            {
                int i = names.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) throw new IndexOutOfRangeException(name);
                return GetValue(i);
            }
        }

        /// <summary>
        /// Rows stay readable after Close here, unlike SqlClient, where calling Read or getting
        /// values on a closed reader throws InvalidOperationException.
        /// </summary>
        public void Close() { }

        public void Dispose() { }
    }
}
