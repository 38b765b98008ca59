// Stand-in of the Oracle client library: Oracle's column types as the client gives their values,
// and objects and collections (OracleObject, OracleArray) of the types kept in the server
// stand-in's catalog. An object is stored in a column as the text of its constructor, for example
// MDSYS.SDO_POINT_TYPE(1, 2, NULL).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Devart.Data.Oracle
{
  /// <summary>A declared Oracle type such as NUMBER(7,2), VARCHAR2(14) or MDSYS.SDO_GEOMETRY.</summary>
  internal sealed class OracleType
  {
    public string Declared = string.Empty;
    public string Base = string.Empty;
    public int? Length, Precision, Scale;
    /// <summary>The value type; null for an expression (no declared type) or an unknown type name.</summary>
    public Type Clr;
    /// <summary>The catalog type of an object or collection column.</summary>
    public OracleObjectType Object;

    static readonly string[] Characters = { "VARCHAR2", "NVARCHAR2", "VARCHAR", "CHAR", "NCHAR", "CLOB", "NCLOB", "LONG" };
    static readonly string[] Numbers = { "NUMBER", "INTEGER", "INT", "SMALLINT", "DECIMAL", "NUMERIC" };
    static readonly string[] Floats = { "FLOAT", "BINARY_DOUBLE", "BINARY_FLOAT", "REAL", "DOUBLE PRECISION" };
    static readonly string[] Binaries = { "RAW", "BLOB", "LONG RAW" };

    /// <summary>
    /// NUMBER(p) or NUMBER(p,0) with p up to 9 is Int32, NUMBER(p,s) with a scale Double, plain
    /// NUMBER (and p over 9) Decimal; DATE and TIMESTAMP DateTime; character types String; RAW and
    /// BLOB byte[]; a catalog type OracleObject or OracleArray. Catalog types are looked up only
    /// when a connection is given, in preferredOwner first.
    /// </summary>
    public static OracleType Parse(string declared, OracleConnection connection, string preferredOwner = null)
    {
      var type = new OracleType { Declared = (declared ?? string.Empty).Trim() };
      string text = type.Declared;
      int open = text.IndexOf('(');
      type.Base = (open < 0 ? text : text.Substring(0, open)).Trim().ToUpperInvariant();
      if (open >= 0)
      {
        var args = text.Substring(open + 1).TrimEnd(')', ' ').Split(',')
          .Select(a => a.Trim().Split(' ')[0]).Select(a => { int n; return int.TryParse(a, out n) ? (int?)n : null; }).ToArray();
        if (Numbers.Contains(type.Base) || type.Base == "FLOAT")
        {
          type.Precision = args[0];
          type.Scale = args.Length > 1 ? args[1] : (type.Base == "NUMBER" ? 0 : (int?)null);
        }
        else if (type.Base.StartsWith("TIMESTAMP"))
          type.Scale = args[0];
        else
          type.Length = args[0];
      }
      if (type.Base == "NUMBER")
        type.Clr = type.Scale > 0 ? typeof(double) : type.Precision <= 9 ? typeof(int) : typeof(decimal);
      else if (Numbers.Contains(type.Base))
        type.Clr = typeof(decimal);
      else if (Floats.Contains(type.Base))
        type.Clr = typeof(double);
      else if (type.Base == "DATE" || type.Base.StartsWith("TIMESTAMP"))
        type.Clr = typeof(DateTime);
      else if (Characters.Contains(type.Base))
        type.Clr = typeof(string);
      else if (Binaries.Contains(type.Base))
        type.Clr = typeof(byte[]);
      else if (type.Base.Length > 0 && connection != null)
      {
        type.Object = OracleObjectType.Find(connection, type.Base, preferredOwner);
        if (type.Object != null)
          type.Clr = type.Object.IsCollection ? typeof(OracleArray) : typeof(OracleObject);
      }
      return type;
    }

    /// <summary>The length as Oracle's dictionary gives it (22 for NUMBER, 7 for DATE ...).</summary>
    public int? DictionaryLength
    {
      get
      {
        if (Length != null) return Length;
        if (Numbers.Contains(Base) || Base == "FLOAT") return 22;
        if (Base == "DATE") return 7;
        if (Base.StartsWith("TIMESTAMP")) return 11;
        if (Base.EndsWith("LOB")) return 4000;
        return null;
      }
    }

    /// <summary>The scale as Oracle's dictionary gives it (a TIMESTAMP's is its fraction digits, 6 by default).</summary>
    public int? DictionaryScale
    {
      get { return Base.StartsWith("TIMESTAMP") ? (Scale ?? 6) : Scale; }
    }

    /// <summary>A value as SQLite gave it, in this type's value type.</summary>
    public object FromSqlite(object raw, OracleConnection connection)
    {
      if (Clr == null)
        return raw is long || raw is double ? Convert.ToDecimal(raw, CultureInfo.InvariantCulture) : raw;
      if (Object != null)
        return OracleObjectText.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture), connection);
      return ToClr(raw);
    }

    /// <summary>A value given by the caller or read from text, in this type's value type.</summary>
    public object ToClr(object value)
    {
      if (value == null || value is DBNull)
        return DBNull.Value;
      if (Clr == typeof(byte[]))
        return value as byte[] ?? FromHex(Convert.ToString(value, CultureInfo.InvariantCulture));
      if (Clr == typeof(DateTime) && value is string)
        return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
      if (Clr == null || Object != null)
        return value;
      return Convert.ChangeType(value, Clr, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A parameter value as the stand-in stores it: dates as yyyy-MM-dd HH:mm:ss text, RAW (byte[]
    /// and Guid) as upper-case hex text, objects as their constructor text.
    /// </summary>
    public static object ToSqlite(object value)
    {
      if (value == null || value is DBNull)
        return DBNull.Value;
      if (value is DateTime)
        return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
      if (value is Guid)
        return ToHex(((Guid)value).ToByteArray());
      if (value is byte[])
        return ToHex((byte[])value);
      if (value is bool)
        return (bool)value ? 1 : 0;
      if (value is decimal)
      {
        decimal d = (decimal)value;
        return d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue ? (object)(long)d : (double)d;
      }
      if (value is OracleObject || value is OracleArray)
        return (object)OracleObjectText.Write(value) ?? DBNull.Value;
      if (value is Enum)
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
      if (value is char || value is TimeSpan)
        return value.ToString();
      return value;
    }

    public static string ToHex(byte[] bytes)
    {
      return BitConverter.ToString(bytes).Replace("-", string.Empty);
    }

    public static byte[] FromHex(string hex)
    {
      var bytes = new byte[hex.Length / 2];
      for (int i = 0; i < bytes.Length; i++)
        bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return bytes;
    }

    /// <summary>The parameter type for a PL/SQL type name.</summary>
    public static OracleDbType DbTypeOf(string name)
    {
      switch (name)
      {
        case "NUMBER": case "NUMERIC": case "DECIMAL": return OracleDbType.Number;
        case "INTEGER": case "INT": case "SMALLINT": case "PLS_INTEGER": case "BINARY_INTEGER": return OracleDbType.Integer;
        case "FLOAT": case "BINARY_DOUBLE": case "BINARY_FLOAT": return OracleDbType.Double;
        case "VARCHAR2": case "VARCHAR": return OracleDbType.VarChar;
        case "NVARCHAR2": return OracleDbType.NVarChar;
        case "CHAR": return OracleDbType.Char;
        case "NCHAR": return OracleDbType.NChar;
        case "DATE": return OracleDbType.Date;
        case "TIMESTAMP": return OracleDbType.TimeStamp;
        case "RAW": return OracleDbType.Raw;
        case "BLOB": return OracleDbType.Blob;
        case "CLOB": return OracleDbType.Clob;
        case "NCLOB": return OracleDbType.NClob;
        case "LONG": return OracleDbType.Long;
        case "SYS_REFCURSOR": return OracleDbType.Cursor;
        default: return OracleDbType.Object;
      }
    }
  }

  /// <summary>An object or collection type of the catalog, read from its CREATE TYPE text.</summary>
  internal sealed class OracleObjectType
  {
    public string Owner, Name;
    public bool IsCollection;
    public readonly List<KeyValuePair<string, OracleType>> Attributes = new List<KeyValuePair<string, OracleType>>();
    public OracleType Element;

    public string FullName
    {
      get { return Owner + "." + Name; }
    }

    /// <summary>
    /// NAME or OWNER.NAME; an unqualified name is looked up in preferredOwner, then the user's
    /// schema, then any schema (as Oracle's public synonyms let MDSYS's types be named alone).
    /// </summary>
    public static OracleObjectType Find(OracleConnection connection, string typeName, string preferredOwner)
    {
      var t = new Tokens(typeName);
      string owner, name;
      t.ReadName(t.Next(-1), null, out owner, out name);
      return Find(connection, owner, name, preferredOwner);
    }

    public static OracleObjectType Find(OracleConnection connection, string owner, string name, string preferredOwner)
    {
      string text = null, foundOwner = null;
      if (owner == null && preferredOwner != null)
        text = connection.Server.Lookup(connection, "TYPE", preferredOwner, name, out foundOwner);
      if (text == null)
        text = connection.Server.Lookup(connection, "TYPE", owner, name, out foundOwner);
      if (text == null)
        return null;
      var type = new OracleObjectType { Owner = foundOwner, Name = name };
      var t = new Tokens(text);
      int i = t.Next(-1);
      while (i < t.End && t.Word(i) != "AS" && t.Word(i) != "IS")
        i = t.Next(i);
      i = t.Next(i);
      if (t.Word(i) == "OBJECT")
      {
        int open = t.Next(i);
        foreach (var part in t.Split(open + 1, t.Matching(open)))
          type.Attributes.Add(new KeyValuePair<string, OracleType>(Tokens.Name(t[part.Key]),
            OracleType.Parse(Text(t, t.Next(part.Key), part.Value), connection, foundOwner)));
      }
      else
      {
        type.IsCollection = true;
        while (i < t.End && t.Word(i) != "OF")
          i = t.Next(i);
        type.Element = OracleType.Parse(Text(t, t.Next(i), t.End), connection, foundOwner);
      }
      return type;
    }

    static string Text(Tokens t, int start, int end)
    {
      var text = new StringBuilder();
      for (int i = start; i < end; i++)
        text.Append(t[i].Kind == 'q' ? t[i].Text : t[i].Text.ToUpperInvariant());
      return text.ToString().Trim().TrimEnd(';').Trim();
    }
  }

  /// <summary>An instance of an object type; attributes by name, SQL NULL ones as DBNull.Value.</summary>
  public class OracleObject
  {
    internal readonly OracleObjectType Type;
    readonly object[] values;
    readonly bool isNull;

    public OracleObject(string typeName, OracleConnection connection)
    {
      connection.CheckOpen();
      Type = OracleObjectType.Find(connection, typeName, null);
      if (Type == null || Type.IsCollection)
        throw new OracleException(4043, string.Format("object type {0} does not exist", typeName));
      values = Type.Attributes.Select(a => (object)DBNull.Value).ToArray();
    }

    /// <summary>The SQL NULL object of a type.</summary>
    internal OracleObject(OracleObjectType type)
    {
      Type = type;
      isNull = true;
    }

    internal OracleObject(OracleObjectType type, object[] values)
    {
      Type = type;
      this.values = values;
    }

    public bool IsNull
    {
      get { return isNull; }
    }

    int Index(string name)
    {
      if (isNull)
        throw new InvalidOperationException("The object is NULL.");
      int index = Type.Attributes.FindIndex(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase));
      if (index < 0)
        throw new ArgumentException(string.Format("The type {0} has no attribute {1}.", Type.FullName, name));
      return index;
    }

    public object this[string name]
    {
      get { return values[Index(name)]; }
      set
      {
        int index = Index(name);
        values[index] = Type.Attributes[index].Value.ToClr(value);
      }
    }

    public object GetOracleValue(string name)
    {
      return this[name];
    }

    internal object[] Values
    {
      get { return values; }
    }
  }

  /// <summary>An instance of a VARRAY or nested-table type.</summary>
  public class OracleArray
  {
    internal readonly OracleObjectType Type;
    internal readonly List<object> Items = new List<object>();

    public OracleArray(string typeName, OracleConnection connection)
    {
      connection.CheckOpen();
      Type = OracleObjectType.Find(connection, typeName, null);
      if (Type == null || !Type.IsCollection)
        throw new OracleException(4043, string.Format("collection type {0} does not exist", typeName));
    }

    internal OracleArray(OracleObjectType type)
    {
      Type = type;
    }

    public int Count
    {
      get { return Items.Count; }
    }

    public object this[int index]
    {
      get { return Items[index]; }
      set { Items[index] = Type.Element.ToClr(value); }
    }

    public int Add(object value)
    {
      Items.Add(Type.Element.ToClr(value));
      return Items.Count - 1;
    }
  }

  /// <summary>The stored text of objects and collections: OWNER.TYPE(value, ...).</summary>
  internal static class OracleObjectText
  {
    /// <summary>The text of an object or array; null for a NULL object.</summary>
    public static string Write(object value)
    {
      var text = new StringBuilder();
      Write(text, value);
      string result = text.ToString();
      return result == "NULL" ? null : result;
    }

    static void Write(StringBuilder text, object value)
    {
      var obj = value as OracleObject;
      var array = value as OracleArray;
      if (value == null || value is DBNull || (obj != null && obj.IsNull))
        text.Append("NULL");
      else if (obj != null || array != null)
      {
        text.Append(obj != null ? obj.Type.FullName : array.Type.FullName).Append('(');
        var items = obj != null ? (IList<object>)obj.Values : array.Items;
        for (int i = 0; i < items.Count; i++)
        {
          if (i > 0)
            text.Append(", ");
          Write(text, items[i]);
        }
        text.Append(')');
      }
      else if (value is string || value is DateTime || value is byte[])
        text.Append('\'').Append(Convert.ToString(OracleType.ToSqlite(value), CultureInfo.InvariantCulture).Replace("'", "''")).Append('\'');
      else
        text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    public static OracleObject Parse(string text, OracleConnection connection)
    {
      var t = new Tokens(text);
      int i = t.Next(-1);
      var value = Read(t, ref i, null, connection);
      var obj = value as OracleObject;
      if (obj == null)
        throw new InvalidCastException("The value is not an object: " + text);
      return obj;
    }

    static object Read(Tokens t, ref int i, OracleType expected, OracleConnection connection)
    {
      Token token = t[i];
      if (t.Word(i) == "NULL")
      {
        i = t.Next(i);
        return DBNull.Value;
      }
      if (token.Kind == 'n' || token.Text == "-")
      {
        bool negative = token.Text == "-";
        if (negative)
          i = t.Next(i);
        decimal number = decimal.Parse(t[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        i = t.Next(i);
        return expected.ToClr(negative ? -number : number);
      }
      if (token.Kind == 's')
      {
        i = t.Next(i);
        return expected.ToClr(token.Text.Substring(1, token.Text.Length - 2).Replace("''", "'"));
      }
      string owner, name;
      i = t.ReadName(i, null, out owner, out name);
      OracleObjectType type = OracleObjectType.Find(connection, owner, name, null);
      if (type == null)
        throw new OracleException(4043, string.Format("object type {0}.{1} does not exist", owner, name));
      var items = new List<object>();
      i = t.Next(i);
      for (int k = 0; t[i].Text != ")"; k++)
      {
        items.Add(Read(t, ref i, type.IsCollection ? type.Element : type.Attributes[k].Value, connection));
        if (t[i].Text == ",")
          i = t.Next(i);
      }
      i = t.Next(i);
      if (!type.IsCollection)
        return new OracleObject(type, items.ToArray());
      var array = new OracleArray(type);
      array.Items.AddRange(items);
      return array;
    }
  }
}
