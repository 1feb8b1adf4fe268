// Stand-in of SQL Server Compact (System.Data.SqlServerCe), which is Windows-only: the same class
// names, handing the work on to SQLite through Mono.Data.Sqlite. Mono's System.Data.Linq picks its
// SQL CE mode from these type names, and sends a few SQL Server forms that SQLite does not take;
// only those are rewritten.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection _connection;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
            // Only the Data Source key reaches SQLite, so any other key in the connection string
            // is dropped. SQL Server Compact applies its other keys, such as a password.
            _connection = new SqliteConnection("Data Source=" + DataSource);
        }

        public override string ConnectionString { get; set; }
        public override string DataSource => (string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"];
        public override string Database => _connection.Database;
        public override string ServerVersion => _connection.ServerVersion;
        public override ConnectionState State => _connection.State;
        public override void ChangeDatabase(string databaseName) => _connection.ChangeDatabase(databaseName);
        public override void Open() => _connection.Open();
        public override void Close() => _connection.Close();
        /// <summary>
        /// The isolation level asked for is ignored in this stub, unlike SQL Server Compact, which
        /// begins the transaction at that level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlCeTransaction(this, _connection.BeginTransaction());
        protected override DbCommand CreateDbCommand() => new SqlCeCommand(this, _connection.CreateCommand());

        protected override void Dispose(bool disposing)
        {
            if (disposing) _connection.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Hands back the connection that began it, as System.Data.Linq checks.</summary>
    public sealed class SqlCeTransaction : DbTransaction
    {
        internal readonly SqliteTransaction Transaction;
        private readonly SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction transaction)
        {
            _connection = connection;
            Transaction = transaction;
        }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => Transaction.IsolationLevel;
        public override void Commit() => Transaction.Commit();
        public override void Rollback() => Transaction.Rollback();
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand _command;
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        internal SqlCeCommand(SqlCeConnection connection, SqliteCommand command)
        {
            _connection = connection;
            _command = command;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => _command.CommandTimeout; set => _command.CommandTimeout = value; }
        public override CommandType CommandType { get => _command.CommandType; set => _command.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => _command.UpdatedRowSource; set => _command.UpdatedRowSource = value; }
        protected override DbConnection DbConnection { get => _connection; set => _connection = (SqlCeConnection)value; }
        protected override DbParameterCollection DbParameterCollection => _command.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (SqlCeTransaction)value;
                _command.Transaction = _transaction?.Transaction;
            }
        }

        public override void Cancel() => _command.Cancel();
        public override void Prepare() => _command.Prepare();
        /// <summary>
        /// Hands out a SqliteParameter where SQL Server Compact gives a SqlCeParameter.
        /// </summary>
        protected override DbParameter CreateDbParameter() => _command.CreateParameter();

        public override int ExecuteNonQuery() => Sqlite().ExecuteNonQuery();
        public override object ExecuteScalar() => Sqlite().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlCeDataReader(Sqlite().ExecuteReader(behavior));

        private SqliteCommand Sqlite()
        {
            _command.CommandText = ToSqlite(CommandText);
            return _command;
        }

        /// <summary>Rewrites the three SQL Server forms that System.Data.Linq sends and SQLite does not take.</summary>
        private static string ToSqlite(string sql)
        {
            // SQL Server Compact runs these forms as sent, while this stub rewrites only these
            // exact texts, and TOP only at the very start of the statement; any other SQL Server
            // form reaches SQLite unchanged. For example, "SELECT TOP (1) x FROM t" becomes
            // "SELECT x FROM t LIMIT 1".
            sql = sql.Replace("Int NOT NULL IDENTITY", "INTEGER NOT NULL").Replace("CONVERT(Int,@@IDENTITY)", "last_insert_rowid()");
            var top = Regex.Match(sql, @"^SELECT TOP \((\S+)\)");
            return top.Success ? "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _command.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>System.Data.Linq reads rows through this type by name, so each call is handed on.</summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly DbDataReader _reader;

        internal SqlCeDataReader(DbDataReader reader)
        {
            _reader = reader;
        }

        public override object this[int ordinal] => _reader[ordinal];
        public override object this[string name] => _reader[name];
        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override object GetValue(int ordinal) => _reader.GetValue(ordinal);
        public override int GetValues(object[] values) => _reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();
        public override IEnumerator GetEnumerator() => ((IEnumerable)_reader).GetEnumerator();
        public override void Close() => _reader.Close();
    }

    /// <summary>Creates the empty database file named by the connection string.</summary>
    public sealed class SqlCeEngine
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            // SQLite's CreateFile makes an empty file and replaces one already there, whereas SQL
            // Server Compact refuses to create a database file that already exists.
            SqliteConnection.CreateFile(new SqlCeConnection(_connectionString).DataSource);
        }
    }
}
