// Stand-in for TM.Controller, the maker's framework: SQL scripts and parameters, CtrlDB running them on the
// database of the web application's connection string, data-row and query-string helpers.
// CtrlPage, the ASP.NET host as the code reads it, stands in CtrlPage.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using Microsoft.Data.Sqlite;

namespace TM.Controller
{
    public class SQLScript
    {
        private readonly StringBuilder _text = new StringBuilder();

        // each set adds a line, so a -- comment ends at its line
        public string SQL
        {
            get { return _text.ToString(); }
            set { _text.AppendLine(value); }
        }

        public void Clear()
        {
            _text.Length = 0;
        }

        public static implicit operator string(SQLScript script)
        {
            return script.SQL;
        }
    }

    public class DBParam
    {
        internal readonly List<KeyValuePair<string, object>> Pairs = new List<KeyValuePair<string, object>>();

        public DBParam()
        {
        }

        public DBParam(string name, object value)
        {
            Add(name, value);
        }

        public void Add(string name, object value)
        {
            Pairs.Add(new KeyValuePair<string, object>(name, value));
        }

        public void Clear()
        {
            Pairs.Clear();
        }
    }

    public class CtrlDB
    {
        // set by the web application
        public static string ConnectionString;

        public static SqlConnection DefaultSqlConnection
        {
            get { return new SqlConnection(ConnectionString); }
        }

        public static DataTable ExecQuery(string sql)
        {
            return ExecQuery(sql, new DBParam());
        }

        public static DataTable ExecQuery(string sql, DBParam param)
        {
            using (SqlConnection conn = DefaultSqlConnection)
            {
                conn.Open();
                return Fill(conn, sql, param, null);
            }
        }

        public static DataTable ExecQuery(string sql, DBParam param, ref SqlTransaction sqlTran)
        {
            return Fill(sqlTran.Connection, sql, param, sqlTran);
        }

        public static T GetVal<T>(string sql, DBParam param)
        {
            return (T)Convert.ChangeType(ExecQuery(sql, param).Rows[0][0], typeof(T));
        }

        public static T GetVal<T>(string sql, DBParam param, ref SqlTransaction sqlTran)
        {
            return (T)Convert.ChangeType(ExecQuery(sql, param, ref sqlTran).Rows[0][0], typeof(T));
        }

        private static DataTable Fill(SqlConnection conn, string sql, DBParam param, SqlTransaction sqlTran)
        {
            using (SqliteCommand command = conn.CreateCommand(sql, sqlTran))
            {
                foreach (KeyValuePair<string, object> pair in param.Pairs)
                {
                    command.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        dt.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        dt.Rows.Add(values);
                    }
                    while (reader.NextResult())
                    {
                    }
                    return dt;
                }
            }
        }
    }

    public class CtrlDataRow
    {
        public static void SetVal(ref DataRow dr, string columnName, object value)
        {
            dr[columnName] = value ?? DBNull.Value;
        }

        public static object GetObject(ref DataRow dr, string columnName)
        {
            return dr[columnName];
        }
    }

    public class WebParam
    {
        private readonly StringBuilder _query = new StringBuilder();

        public void Add(string name, string value)
        {
            if (_query.Length > 0)
            {
                _query.Append('&');
            }
            _query.Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(value));
        }

        public override string ToString()
        {
            return _query.ToString();
        }
    }
}
