// Stand-in of the Oracle client library: command, parameters and data reader. The command hands
// its text to the server stand-in (OracleServer), which runs it in SQLite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace Devart.Data.Oracle
{
  /// <summary>
  /// This stub's enum lists only some of the Oracle types that the real client library defines, so
  /// code that names a member missing here will not compile against it.
  /// </summary>
  public enum OracleDbType
  {
    Array, Blob, Char, Clob, Cursor, Date, Double, Float, Int16, Int32, Int64, Integer, Long, LongRaw,
    NChar, NClob, NVarChar, Number, Object, Raw, TimeStamp, VarChar
  }

  public class OracleCommand : DbCommand
  {
    OracleConnection connection;
    OracleTransaction transaction;
    readonly OracleParameterCollection parameters = new OracleParameterCollection();

    public OracleCommand()
    {
      CommandText = string.Empty;
      CommandType = CommandType.Text;
      CommandTimeout = 30;
      UpdatedRowSource = UpdateRowSource.Both;
    }

    public OracleCommand(string commandText)
      : this()
    {
      CommandText = commandText;
    }

    public OracleCommand(string commandText, OracleConnection connection)
      : this(commandText)
    {
      this.connection = connection;
    }

    /// <summary>The component name that designer code gives the command.</summary>
    public string Name { get; set; }

    /// <summary>The component (form or control) that owns the command in designer code.</summary>
    public object Owner { get; set; }

    public override string CommandText { get; set; }
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new OracleConnection Connection
    {
      get { return connection; }
      set { connection = value; }
    }

    protected override DbConnection DbConnection
    {
      get { return connection; }
      set { connection = (OracleConnection)value; }
    }

    public new OracleParameterCollection Parameters
    {
      get { return parameters; }
    }

    protected override DbParameterCollection DbParameterCollection
    {
      get { return parameters; }
    }

    /// <summary>An explicitly set transaction; without one the connection's open transaction is used.</summary>
    public new OracleTransaction Transaction
    {
      get { return transaction ?? (connection != null ? connection.Transaction : null); }
      set { transaction = value; }
    }

    protected override DbTransaction DbTransaction
    {
      get { return Transaction; }
      set { transaction = (OracleTransaction)value; }
    }

    /// <summary>
    /// Cancel does nothing in this stub, unlike the real command, which asks the server to stop a
    /// statement that is running.
    /// </summary>
    public override void Cancel()
    {
    }

    /// <summary>
    /// Prepare does nothing in this stub, unlike the real command, which prepares the statement on
    /// the server before it runs.
    /// </summary>
    public override void Prepare()
    {
    }

    protected override DbParameter CreateDbParameter()
    {
      return new OracleParameter();
    }

    public new OracleParameter CreateParameter()
    {
      return new OracleParameter();
    }

    public new OracleDataReader ExecuteReader()
    {
      return ExecuteReader(CommandBehavior.Default);
    }

    public new OracleDataReader ExecuteReader(CommandBehavior behavior)
    {
      if (connection == null)
        throw new InvalidOperationException("The command has no connection.");
      connection.CheckOpen();
      return connection.Server.Execute(this, behavior);
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
      return ExecuteReader(behavior);
    }

    public override int ExecuteNonQuery()
    {
      using (var reader = ExecuteReader())
      {
        reader.Close();
        return reader.RecordsAffected;
      }
    }

    public override object ExecuteScalar()
    {
      using (var reader = ExecuteReader())
        return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
    }
  }

  public class OracleParameter : DbParameter
  {
    OracleDbType? oracleDbType;
    string sourceColumn = string.Empty;
    string parameterName = string.Empty;

    public OracleParameter()
    {
      Direction = ParameterDirection.Input;
      SourceVersion = DataRowVersion.Current;
    }

    public OracleParameter(string parameterName, OracleDbType dbType)
      : this()
    {
      ParameterName = parameterName;
      OracleDbType = dbType;
    }

    public OracleParameter(string parameterName, OracleDbType dbType, int size, ParameterDirection direction, bool isNullable,
      byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
      : this(parameterName, dbType)
    {
      Size = size;
      Direction = direction;
      IsNullable = isNullable;
      Precision = precision;
      Scale = scale;
      SourceColumn = sourceColumn;
      SourceVersion = sourceVersion;
      Value = value;
    }

    /// <summary>The Oracle type: set explicitly, through DbType, or else taken from the value.</summary>
    public OracleDbType OracleDbType
    {
      get { return oracleDbType ?? TypeOfValue(Value); }
      set { oracleDbType = value; }
    }

    public override DbType DbType
    {
      get
      {
        switch (OracleDbType)
        {
          case OracleDbType.Number: return DbType.Decimal;
          case OracleDbType.Int16: return DbType.Int16;
          case OracleDbType.Int32: case OracleDbType.Integer: return DbType.Int32;
          case OracleDbType.Int64: return DbType.Int64;
          case OracleDbType.Double: case OracleDbType.Float: return DbType.Double;
          case OracleDbType.Date: case OracleDbType.TimeStamp: return DbType.DateTime;
          case OracleDbType.Raw: case OracleDbType.LongRaw: case OracleDbType.Blob: return DbType.Binary;
          case OracleDbType.Cursor: case OracleDbType.Object: case OracleDbType.Array: return DbType.Object;
          default: return DbType.String;
        }
      }
      set
      {
        switch (value)
        {
          case DbType.Byte: case DbType.SByte: case DbType.Int16: case DbType.UInt16: oracleDbType = OracleDbType.Int16; break;
          case DbType.Int32: case DbType.UInt32: case DbType.Boolean: oracleDbType = OracleDbType.Int32; break;
          case DbType.Int64: case DbType.UInt64: oracleDbType = OracleDbType.Int64; break;
          case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: oracleDbType = OracleDbType.Number; break;
          case DbType.Double: oracleDbType = OracleDbType.Double; break;
          case DbType.Single: oracleDbType = OracleDbType.Float; break;
          case DbType.Date: case DbType.DateTime: case DbType.DateTime2: case DbType.Time: oracleDbType = OracleDbType.Date; break;
          case DbType.DateTimeOffset: oracleDbType = OracleDbType.TimeStamp; break;
          case DbType.Binary: case DbType.Guid: oracleDbType = OracleDbType.Raw; break;
          case DbType.StringFixedLength: case DbType.AnsiStringFixedLength: oracleDbType = OracleDbType.Char; break;
          case DbType.Object: oracleDbType = OracleDbType.Object; break;
          default: oracleDbType = OracleDbType.VarChar; break;
        }
      }
    }

    static OracleDbType TypeOfValue(object value)
    {
      if (value is int || value is short || value is byte || value is bool) return OracleDbType.Int32;
      if (value is long) return OracleDbType.Int64;
      if (value is decimal) return OracleDbType.Number;
      if (value is double || value is float) return OracleDbType.Double;
      if (value is DateTime) return OracleDbType.Date;
      if (value is byte[] || value is Guid) return OracleDbType.Raw;
      if (value is OracleObject) return OracleDbType.Object;
      if (value is OracleArray) return OracleDbType.Array;
      return OracleDbType.VarChar;
    }

    public override void ResetDbType()
    {
      oracleDbType = null;
    }

    public override ParameterDirection Direction { get; set; }
    public override bool IsNullable { get; set; }

    public override string ParameterName
    {
      get { return parameterName; }
      set { parameterName = value ?? string.Empty; }
    }

    public override int Size { get; set; }

    public override string SourceColumn
    {
      get { return sourceColumn; }
      set { sourceColumn = value ?? string.Empty; }
    }

    public override bool SourceColumnNullMapping { get; set; }
    public override DataRowVersion SourceVersion { get; set; }
    public override object Value { get; set; }
  }

  /// <summary>Parameters looked up by name, case-insensitively and with or without the leading colon.</summary>
  public class OracleParameterCollection : DbParameterCollection
  {
    readonly List<OracleParameter> items = new List<OracleParameter>();

    public OracleParameter Add(string parameterName, OracleDbType dbType)
    {
      var parameter = new OracleParameter(parameterName, dbType);
      items.Add(parameter);
      return parameter;
    }

    public new OracleParameter this[int index]
    {
      get { return items[index]; }
      set { items[index] = value; }
    }

    public new OracleParameter this[string parameterName]
    {
      get
      {
        int index = IndexOf(parameterName);
        if (index < 0)
          throw new IndexOutOfRangeException(string.Format("The parameter {0} is not in the collection.", parameterName));
        return items[index];
      }
      set { items[IndexOf(parameterName)] = value; }
    }

    internal static string Bare(string name)
    {
      return (name ?? string.Empty).TrimStart(':');
    }

    public override int Add(object value)
    {
      items.Add((OracleParameter)value);
      return items.Count - 1;
    }

    public override void AddRange(Array values)
    {
      foreach (object value in values)
        Add(value);
    }

    public override void Clear()
    {
      items.Clear();
    }

    public override bool Contains(object value)
    {
      return items.Contains(value as OracleParameter);
    }

    public override bool Contains(string value)
    {
      return IndexOf(value) >= 0;
    }

    public override void CopyTo(Array array, int index)
    {
      ((ICollection)items).CopyTo(array, index);
    }

    public override int Count
    {
      get { return items.Count; }
    }

    public override IEnumerator GetEnumerator()
    {
      return items.GetEnumerator();
    }

    protected override DbParameter GetParameter(int index)
    {
      return items[index];
    }

    protected override DbParameter GetParameter(string parameterName)
    {
      return this[parameterName];
    }

    public override int IndexOf(object value)
    {
      return items.IndexOf(value as OracleParameter);
    }

    public override int IndexOf(string parameterName)
    {
      return items.FindIndex(p => string.Equals(Bare(p.ParameterName), Bare(parameterName), StringComparison.OrdinalIgnoreCase));
    }

    public override void Insert(int index, object value)
    {
      items.Insert(index, (OracleParameter)value);
    }

    public override bool IsFixedSize
    {
      get { return false; }
    }

    public override bool IsReadOnly
    {
      get { return false; }
    }

    public override bool IsSynchronized
    {
      get { return false; }
    }

    public override void Remove(object value)
    {
      items.Remove((OracleParameter)value);
    }

    public override void RemoveAt(int index)
    {
      items.RemoveAt(index);
    }

    public override void RemoveAt(string parameterName)
    {
      items.RemoveAt(IndexOf(parameterName));
    }

    protected override void SetParameter(int index, DbParameter value)
    {
      items[index] = (OracleParameter)value;
    }

    protected override void SetParameter(string parameterName, DbParameter value)
    {
      items[IndexOf(parameterName)] = (OracleParameter)value;
    }

    public override object SyncRoot
    {
      get { return items; }
    }
  }

  /// <summary>
  /// Reads SQLite's rows and gives each value the type that the column's declared Oracle type
  /// calls for (OracleServer.ClrType). A reader without a SQLite reader has no columns and no rows.
  /// </summary>
  public class OracleDataReader : DbDataReader
  {
    readonly OracleConnection connection;
    readonly SqliteDataReader inner;
    readonly CommandBehavior behavior;
    readonly OracleType[] types;
    bool closed;

    internal OracleDataReader(OracleConnection connection, SqliteDataReader inner, CommandBehavior behavior)
    {
      this.connection = connection;
      this.inner = inner;
      this.behavior = behavior;
      types = new OracleType[inner != null ? inner.FieldCount : 0];
    }

    OracleType TypeOf(int ordinal)
    {
      if (types[ordinal] == null)
        types[ordinal] = OracleType.Parse(inner.GetDataTypeName(ordinal), connection);
      return types[ordinal];
    }

    public override bool Read()
    {
      return inner != null && !closed && inner.Read();
    }

    public override bool NextResult()
    {
      return false;
    }

    public override void Close()
    {
      if (closed)
        return;
      closed = true;
      if (inner != null)
        inner.Close();
      if ((behavior & CommandBehavior.CloseConnection) != 0)
        connection.Close();
    }

    public override int Depth
    {
      get { return 0; }
    }

    public override int FieldCount
    {
      get { return types.Length; }
    }

    public override bool HasRows
    {
      get { return inner != null && inner.HasRows; }
    }

    public override bool IsClosed
    {
      get { return closed; }
    }

    public override int RecordsAffected
    {
      get { return inner != null ? inner.RecordsAffected : -1; }
    }

    public override object this[int ordinal]
    {
      get { return GetValue(ordinal); }
    }

    public override object this[string name]
    {
      get { return GetValue(GetOrdinal(name)); }
    }

    public override string GetName(int ordinal)
    {
      return inner.GetName(ordinal);
    }

    public override int GetOrdinal(string name)
    {
      for (int i = 0; i < FieldCount; i++)
        if (GetName(i) == name)
          return i;
      for (int i = 0; i < FieldCount; i++)
        if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
          return i;
      throw new IndexOutOfRangeException(string.Format("The reader has no column {0}.", name));
    }

    public override string GetDataTypeName(int ordinal)
    {
      return TypeOf(ordinal).Declared;
    }

    public override Type GetFieldType(int ordinal)
    {
      var type = TypeOf(ordinal);
      if (type.Clr != null)
        return type.Clr;
      // An expression without a declared type: SQLite's numbers come back as Oracle's NUMBER.
      Type sqliteType = inner.GetFieldType(ordinal);
      return sqliteType == typeof(long) || sqliteType == typeof(double) ? typeof(decimal) : sqliteType;
    }

    public override object GetValue(int ordinal)
    {
      if (inner.IsDBNull(ordinal))
        return DBNull.Value;
      // RAW and BLOB values are stored as hex text; SQLite's reader would give a BLOB column's
      // text as its bytes.
      var type = TypeOf(ordinal);
      return type.FromSqlite(type.Clr == typeof(byte[]) ? inner.GetString(ordinal) : inner.GetValue(ordinal), connection);
    }

    public override int GetValues(object[] values)
    {
      int count = Math.Min(values.Length, FieldCount);
      for (int i = 0; i < count; i++)
        values[i] = GetValue(i);
      return count;
    }

    public override bool IsDBNull(int ordinal)
    {
      return inner.IsDBNull(ordinal);
    }

    /// <summary>An object column's value; SQL NULL gives an object whose IsNull is true.</summary>
    public OracleObject GetOracleObject(int ordinal)
    {
      if (IsDBNull(ordinal))
        return new OracleObject(TypeOf(ordinal).Object);
      return (OracleObject)GetValue(ordinal);
    }

    /// <summary>A RAW(16) value, or its hex text, as the Guid whose ToByteArray it holds.</summary>
    public override Guid GetGuid(int ordinal)
    {
      object value = GetValue(ordinal);
      return new Guid(value as byte[] ?? OracleType.FromHex(Convert.ToString(value, CultureInfo.InvariantCulture)));
    }

    public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture); }
    public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture); }

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
    {
      return Copy((byte[])GetValue(ordinal), dataOffset, buffer, bufferOffset, length);
    }

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
    {
      return Copy(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
    }

    static long Copy<T>(T[] data, long dataOffset, T[] buffer, int bufferOffset, int length)
    {
      if (buffer == null)
        return data.Length;
      int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
      Array.Copy(data, dataOffset, buffer, bufferOffset, count);
      return count;
    }

    public override IEnumerator GetEnumerator()
    {
      return new DbEnumerator(this, (behavior & CommandBehavior.CloseConnection) != 0);
    }

    /// <summary>SQLite's schema table with the Oracle types, the owner and no catalog.</summary>
    public override DataTable GetSchemaTable()
    {
      if (inner == null)
        return null;
      DataTable table = inner.GetSchemaTable();
      for (int i = 0; i < table.Rows.Count; i++)
      {
        DataRow row = table.Rows[i];
        var type = TypeOf(i);
        row["DataType"] = GetFieldType(i);
        row["DataTypeName"] = type.Declared;
        if (type.Length != null && type.Clr == typeof(string))
          row["ColumnSize"] = type.Length.Value;
        row["BaseCatalogName"] = DBNull.Value;
        row["BaseSchemaName"] = row.IsNull("BaseTableName") || (string)row["BaseTableName"] == string.Empty ? (object)DBNull.Value : connection.Schema;
      }
      return table;
    }
  }
}
