// Stand-in for SQL Server and its System.Data.SqlClient provider: SqlConnection and SqlTransaction
// hand the work to SQLite (Microsoft.Data.Sqlite), on the file database that the connection string names,
// and run SQL Server's dialect as far as SignFlow's SQL uses it.
using System;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        private static readonly Regex SelectTop = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);

        private readonly SqliteConnection _connection;
        private SqlTransaction _transaction;

        public SqlConnection(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            _connection.Open();
        }

        public SqlTransaction BeginTransaction()
        {
            _transaction = new SqlTransaction(this, _connection.BeginTransaction());
            return _transaction;
        }

        // a transaction that was not committed is rolled back
        public void Dispose()
        {
            if (_transaction != null)
            {
                _transaction.Inner.Dispose();
            }
            _connection.Dispose();
        }

        internal SqliteCommand CreateCommand(string sql, SqlTransaction sqlTran)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = ToSqlite(sql);
            if (sqlTran != null)
            {
                command.Transaction = sqlTran.Inner;
            }
            return command;
        }

        /// <summary>
        /// Real SqlClient sends the command text to SQL Server unchanged; this stub instead
        /// rewrites ISNULL, CONVERT(BIT, x), DELETE without FROM and SELECT TOP n into SQLite
        /// syntax first.
        /// </summary>
        private static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCONVERT\(\s*BIT\s*,\s*([^()]+?)\s*\)", "CAST($1 AS INTEGER)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);

            // SELECT TOP n ... => SELECT ... LIMIT n, at the end of its own statement or sub-query
            Match top = SelectTop.Match(sql);
            // For "SELECT TOP 1 a FROM t WHERE b IN (SELECT c FROM u)", the scan skips the nested
            // parentheses and stops at the end of the text, so LIMIT 1 is appended there.
            while (top.Success)
            {
                int end = top.Index + top.Length;
                int depth = 0;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '(')
                        depth++;
                    else if (c == ')')
                    {
                        if (depth == 0)
                            break;
                        depth--;
                    }
                    else if (c == ';' && depth == 0)
                        break;
                }
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
                top = SelectTop.Match(sql);
            }
            return sql;
        }
    }

    public class SqlTransaction
    {
        private readonly SqlConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        public void Commit()
        {
            Inner.Commit();
        }
    }
}
