// Stand-in of the Oracle client library: the connection, its transaction and the Oracle error.
// There is no Oracle server here; the server stand-in (OracleServer) keeps the data in the SQLite
// file named by Server= in the connection string.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Devart.Data.Oracle
{
  /// <summary>
  /// A session on the server stand-in. Connection string: User Id=...;Password=...;Server=PATH,
  /// where PATH is the SQLite file of that server. The schema is the upper-cased user id.
  /// </summary>
  public class OracleConnection : DbConnection
  {
    string connectionString = string.Empty;
    ConnectionState state = ConnectionState.Closed;
    internal SqliteConnection Sqlite;
    internal OracleTransaction Transaction;
    internal OracleServer Server;

    public OracleConnection()
    {
    }

    public OracleConnection(string connectionString)
    {
      ConnectionString = connectionString;
    }

    public override string ConnectionString
    {
      get { return connectionString; }
      set { connectionString = value ?? string.Empty; }
    }

    string Setting(params string[] keys)
    {
      var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
      foreach (string key in keys)
      {
        object value;
        if (builder.TryGetValue(key, out value))
          return (string)value;
      }
      return null;
    }

    public string UserId
    {
      get { return Setting("User Id", "UserId", "User") ?? string.Empty; }
    }

    /// <summary>The schema of the user's own objects.</summary>
    internal string Schema
    {
      get { return UserId.ToUpperInvariant(); }
    }

    public override string Database
    {
      get { return Schema; }
    }

    public override string DataSource
    {
      get { return Setting("Server", "Data Source") ?? string.Empty; }
    }

    /// <summary>
    /// This stub reports the SQLite engine's version, unlike the real connection, which gives the
    /// version of the Oracle server it is connected to.
    /// </summary>
    public override string ServerVersion
    {
      get { return "SQLite " + (Sqlite != null ? Sqlite.ServerVersion : string.Empty); }
    }

    public override ConnectionState State
    {
      get { return state; }
    }

    /// <summary>Opening an open connection does nothing.</summary>
    public override void Open()
    {
      if (state == ConnectionState.Open)
        return;
      if (string.IsNullOrEmpty(DataSource))
        throw new InvalidOperationException("The connection string names no Server (the data file).");
      if (string.IsNullOrEmpty(UserId))
        throw new InvalidOperationException("The connection string names no User Id.");
      Server = OracleServer.Open(this);
      state = ConnectionState.Open;
      OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
    }

    public override void Close()
    {
      if (state == ConnectionState.Closed)
        return;
      if (Transaction != null)
        Transaction.Rollback();
      Sqlite.Dispose();
      Sqlite = null;
      Server = null;
      state = ConnectionState.Closed;
      OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Close();
      base.Dispose(disposing);
    }

    public override void ChangeDatabase(string databaseName)
    {
      throw new NotSupportedException();
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      return BeginTransaction(isolationLevel);
    }

    public new OracleTransaction BeginTransaction()
    {
      return BeginTransaction(IsolationLevel.ReadCommitted);
    }

    public new OracleTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
      CheckOpen();
      if (Transaction != null)
        throw new InvalidOperationException("The connection already has an open transaction.");
      // SQLite knows only these two levels: Serializable takes the write lock at once.
      var level = isolationLevel == IsolationLevel.Serializable ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted;
      Transaction = new OracleTransaction(this, isolationLevel, Sqlite.BeginTransaction(level));
      return Transaction;
    }

    protected override DbCommand CreateDbCommand()
    {
      return CreateCommand();
    }

    public new OracleCommand CreateCommand()
    {
      return new OracleCommand { Connection = this };
    }

    public override DataTable GetSchema(string collectionName)
    {
      return GetSchema(collectionName, null);
    }

    /// <summary>
    /// Tables, Columns, Triggers, Procedures, Functions and Sequences, restricted by owner and
    /// name as OracleServer.GetSchema describes.
    /// </summary>
    public override DataTable GetSchema(string collectionName, string[] restrictionValues)
    {
      CheckOpen();
      return Server.GetSchema(this, collectionName, restrictionValues ?? new string[0]);
    }

    internal void CheckOpen()
    {
      if (state != ConnectionState.Open)
        throw new InvalidOperationException("The connection is not open.");
    }
  }

  public class OracleTransaction : DbTransaction
  {
    readonly OracleConnection connection;
    readonly IsolationLevel isolationLevel;
    internal SqliteTransaction Sqlite;

    internal OracleTransaction(OracleConnection connection, IsolationLevel isolationLevel, SqliteTransaction sqlite)
    {
      this.connection = connection;
      this.isolationLevel = isolationLevel;
      Sqlite = sqlite;
    }

    public new OracleConnection Connection
    {
      get { return Sqlite != null ? connection : null; }
    }

    protected override DbConnection DbConnection
    {
      get { return Connection; }
    }

    public override IsolationLevel IsolationLevel
    {
      get { return isolationLevel; }
    }

    public override void Commit()
    {
      End().Commit();
    }

    public override void Rollback()
    {
      End().Rollback();
    }

    SqliteTransaction End()
    {
      if (Sqlite == null)
        throw new InvalidOperationException("The transaction has already been committed or rolled back.");
      var sqlite = Sqlite;
      Sqlite = null;
      connection.Transaction = null;
      return sqlite;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && Sqlite != null)
        Rollback();
      base.Dispose(disposing);
    }
  }

  /// <summary>An error of the server stand-in, with Oracle's error code (942 for ORA-00942).</summary>
  public class OracleException : DbException
  {
    readonly int code;

    internal OracleException(int code, string message)
      : base(code > 0 ? string.Format("ORA-{0:D5}: {1}", code, message) : message)
    {
      this.code = code;
    }

    internal OracleException(int code, string message, Exception inner)
      : base(code > 0 ? string.Format("ORA-{0:D5}: {1}", code, message) : message, inner)
    {
      this.code = code;
    }

    public int Code
    {
      get { return code; }
    }

    public override int ErrorCode
    {
      get { return code; }
    }
  }

  /// <summary>The factory that a DbProviderFactories entry for this assembly names.</summary>
  public sealed class OracleProviderFactory : DbProviderFactory
  {
    public static readonly OracleProviderFactory Instance = new OracleProviderFactory();

    public override DbConnection CreateConnection()
    {
      return new OracleConnection();
    }

    public override DbCommand CreateCommand()
    {
      return new OracleCommand();
    }
  }
}
