// Stand-in of the Oracle server, over SQLite: one SQLite file is one server. Tables, queries, DML
// and transactions run in SQLite after a small translation of Oracle's syntax; what SQLite has no
// statement for (sequences, procedures, functions, triggers, types) lives in a catalog table in the
// same file, kept but never run. Of PL/SQL, an anonymous block runs when it holds only DECLAREs of
// scalar variables, assignments, FOR loops over a query and INSERT, UPDATE or DELETE (RunBlock).
// Pipes and queues live in memory, one set per file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace Devart.Data.Oracle
{
  internal sealed class OracleServer
  {
    const string Catalog = "\"STANDIN$CATALOG\"";
    /// <summary>
    /// Servers, and so their pipes and queues, are shared only by connections in one process that
    /// open the same full path. Oracle's pipes and queues are seen by every session of the
    /// database.
    /// </summary>
    static readonly Dictionary<string, OracleServer> servers = new Dictionary<string, OracleServer>();
    static readonly string[] CatalogKinds = { "SEQUENCE", "PROCEDURE", "FUNCTION", "TRIGGER", "TYPE" };

    readonly Dictionary<string, Queue<OraclePipeMessage[]>> pipes = new Dictionary<string, Queue<OraclePipeMessage[]>>();
    readonly Dictionary<string, Queue<KeyValuePair<OracleObjectType, string>>> queues = new Dictionary<string, Queue<KeyValuePair<OracleObjectType, string>>>();

    /// <summary>
    /// Opens the connection's SQLite session on the server of its data file. A new file is first
    /// filled from the seed script.
    /// </summary>
    internal static OracleServer Open(OracleConnection connection)
    {
      string path = Path.GetFullPath(connection.DataSource);
      OracleServer server;
      lock (servers)
      {
        if (!servers.TryGetValue(path, out server))
          servers.Add(path, server = new OracleServer());
      }
      lock (server)
      {
        bool isNew = !File.Exists(path) || new FileInfo(path).Length == 0;
        var sqlite = new SqliteConnection("Data Source=" + path);
        sqlite.Open();
        try
        {
          connection.Sqlite = sqlite;
          connection.Server = server;
          // Unlike Oracle's ALL_CONSTRAINTS, these views list only primary keys. Each key is named
          // PK_ followed by the table name, and every table is given to the session's user. Oracle
          // also lists foreign, unique and check constraints under their own names.
          using (var command = new SqliteCommand(
            "PRAGMA case_sensitive_like = ON;" +
            "CREATE TABLE IF NOT EXISTS " + Catalog + " (OWNER TEXT NOT NULL, NAME TEXT NOT NULL, KIND TEXT NOT NULL, TABLE_NAME TEXT, TEXT TEXT, " +
            "SEQ_START INTEGER, SEQ_INCREMENT INTEGER, SEQ_VALUE INTEGER, PRIMARY KEY (OWNER, NAME, KIND));" +
            // The session's own objects: the user's schema, DUAL and the primary-key dictionary views.
            "CREATE TEMP TABLE \"STANDIN$SESSION\" (OWNER TEXT);" +
            "INSERT INTO \"STANDIN$SESSION\" VALUES (@owner);" +
            "CREATE TEMP VIEW DUAL AS SELECT 'X' AS DUMMY;" +
            "CREATE TEMP VIEW ALL_CONS_COLUMNS AS SELECT s.OWNER AS OWNER, 'PK_' || m.name AS CONSTRAINT_NAME, m.name AS TABLE_NAME, " +
            "p.name AS COLUMN_NAME, p.pk AS POSITION FROM \"STANDIN$SESSION\" s, sqlite_master m, pragma_table_info(m.name) p " +
            "WHERE m.type = 'table' AND p.pk > 0 AND m.name NOT LIKE 'sqlite%' AND m.name <> 'STANDIN$CATALOG';" +
            "CREATE TEMP VIEW ALL_CONSTRAINTS AS SELECT DISTINCT OWNER, CONSTRAINT_NAME, 'P' AS CONSTRAINT_TYPE, TABLE_NAME FROM ALL_CONS_COLUMNS;", sqlite))
          {
            command.Parameters.Add(new SqliteParameter("@owner", connection.Schema));
            command.ExecuteNonQuery();
          }
          if (isNew)
            server.Seed(connection);
        }
        catch
        {
          sqlite.Dispose();
          connection.Sqlite = null;
          throw;
        }
      }
      return server;
    }

    /// <summary>Runs the seed script (statements separated by lines holding only "/").</summary>
    void Seed(OracleConnection connection)
    {
      string script;
      using (var stream = typeof(OracleServer).Assembly.GetManifestResourceStream("Devart.Data.Oracle.Seed.sql"))
      using (var reader = new StreamReader(stream))
        script = reader.ReadToEnd();
      using (var transaction = connection.Sqlite.BeginTransaction())
      {
        connection.Transaction = new OracleTransaction(connection, IsolationLevel.ReadCommitted, transaction);
        try
        {
          foreach (string statement in script.Replace("\r\n", "\n").Split(new[] { "\n/\n" }, StringSplitOptions.RemoveEmptyEntries))
            if (statement.Trim().Length > 0)
              Run(connection, statement, new OracleParameterCollection(), CommandBehavior.Default).Close();
          transaction.Commit();
        }
        finally
        {
          connection.Transaction = null;
        }
      }
    }

    #region Statements

    internal OracleDataReader Execute(OracleCommand command, CommandBehavior behavior)
    {
      if (command.CommandType == CommandType.StoredProcedure)
      {
        // Only the procedure's text is checked. Output and return-value parameters are not set
        // here, whereas Oracle runs the procedure and fills them.
        CheckCall(command);
        return new OracleDataReader(command.Connection, null, behavior);
      }
      return Run(command.Connection, command.CommandText, command.Parameters, behavior);
    }

    static OracleException NoPlSql()
    {
      return new OracleException(0, "The Oracle server stand-in runs PL/SQL blocks of DECLAREs of scalar variables, assignments, " +
        "FOR loops over a query, and INSERT, UPDATE and DELETE only.");
    }

    /// <summary>
    /// Runs an anonymous block: DECLARE name type; ... BEGIN statements END. Its variables, the
    /// fields of a FOR loop's record and :name(i), element i (from 1) of an array parameter, are
    /// bound values in its statements; an expression is evaluated as SELECT expression FROM DUAL.
    /// </summary>
    OracleDataReader RunBlock(OracleConnection connection, Tokens t, OracleParameterCollection parameters, CommandBehavior behavior)
    {
      var scope = new Dictionary<string, object>();
      int i = t.Next(-1);
      if (t.Word(i) == "DECLARE")
        for (i = t.Next(i); i < t.End && t.Word(i) != "BEGIN"; i = t.Next(i))
        {
          int k = t.Next(t.Next(i));
          if (t[k].Text == "(")
            k = t.Next(t.Matching(k));
          if (t[i].Kind != 'w' || t[t.Next(i)].Kind != 'w' || t[k].Text != ";")
            throw NoPlSql();
          scope[Tokens.Name(t[i])] = DBNull.Value;
          i = k;
        }
      if (t.Word(i) != "BEGIN" || t.Word(t.End - 1) != "END")
        throw NoPlSql();
      RunStatements(connection, t, t.Next(i), t.End - 1, parameters, scope);
      return new OracleDataReader(connection, null, behavior);
    }

    void RunStatements(OracleConnection connection, Tokens t, int start, int end, OracleParameterCollection parameters, Dictionary<string, object> scope)
    {
      for (int i = start; i < end; i = t.Next(i))
      {
        string word = t.Word(i);
        if (word == "FOR")
        {
          // FOR record IN (query) LOOP statements END LOOP;
          string record = Tokens.Name(t[t.Next(i)]);
          int open = t.Next(t.Next(t.Next(i)));
          if (t.Word(t.Next(t.Next(i))) != "IN" || t[open].Text != "(")
            throw NoPlSql();
          int close = t.Matching(open), loop = t.Next(close), last = loop;
          for (int depth = 1; depth > 0 && last < end; )
          {
            last = t.Next(last);
            if (t.Word(last) == "LOOP")
              depth += t.Word(t.Previous(last)) == "END" ? -1 : 1;
          }
          if (t.Word(loop) != "LOOP" || last >= end || t[t.Next(last)].Text != ";")
            throw NoPlSql();
          var query = new Statement(this, connection, parameters, scope) { RowLimit = int.MaxValue };
          var rows = new List<Dictionary<string, object>>();
          using (var reader = query.Open(query.Translate(t, open + 1, close), CommandBehavior.Default))
            while (rows.Count < query.RowLimit && reader.Read())
              rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(c => record + "." + reader.GetName(c).ToUpperInvariant(), reader.GetValue));
          foreach (var row in rows)
          {
            foreach (var field in row)
              scope[field.Key] = field.Value;
            RunStatements(connection, t, t.Next(loop), t.Previous(last), parameters, scope);
          }
          i = t.Next(last);
          continue;
        }
        int semicolon = i;
        while (semicolon < end && t[semicolon].Text != ";")
          semicolon = t.Next(semicolon);
        if (semicolon >= end)
          throw NoPlSql();
        int assign = t.Next(i);
        if (scope.ContainsKey(Tokens.Name(t[i])) && t[assign].Text == ":" && t[t.Next(assign)].Text == "=")
          scope[Tokens.Name(t[i])] = Evaluate(connection, t, t.Next(t.Next(assign)), semicolon, parameters, scope);
        else if (word == "INSERT" || word == "UPDATE" || word == "DELETE")
        {
          var statement = new Statement(this, connection, parameters, scope);
          statement.Open(statement.Translate(t, i, semicolon), CommandBehavior.Default).Close();
        }
        else
          throw NoPlSql();
        i = semicolon;
      }
    }

    object Evaluate(OracleConnection connection, Tokens t, int start, int end, OracleParameterCollection parameters, Dictionary<string, object> scope)
    {
      var statement = new Statement(this, connection, parameters, scope);
      using (var reader = statement.Open("SELECT " + statement.Translate(t, start, end) + " FROM DUAL", CommandBehavior.Default))
        return reader.Read() ? reader.GetValue(0) : DBNull.Value;
    }

    OracleDataReader Run(OracleConnection connection, string text, OracleParameterCollection parameters, CommandBehavior behavior)
    {
      var t = new Tokens(text ?? string.Empty);
      while (t.End > 0 && (t[t.End - 1].Kind == ' ' || t[t.End - 1].Text == ";" || t[t.End - 1].Text == "/"))
        t.End--;
      int i = t.Next(-1);
      string first = t.Word(i);
      string schema = connection.Schema;
      var statement = new Statement(this, connection, parameters);

      if (first == "BEGIN" || first == "DECLARE")
        return RunBlock(connection, t, parameters, behavior);

      if (first == "CREATE")
      {
        int k = t.Next(i);
        bool orReplace = false;
        if (t.Word(k) == "OR" && t.Word(t.Next(k)) == "REPLACE")
        {
          orReplace = true;
          k = t.Next(t.Next(k));
        }
        if (t.Word(k) == "EDITIONABLE" || t.Word(k) == "NONEDITIONABLE")
          k = t.Next(k);
        string kind = t.Word(k);
        if (CatalogKinds.Contains(kind))
        {
          k = t.Next(k);
          if (kind == "TYPE" && t.Word(k) == "BODY")
          {
            kind = "TYPE BODY";
            k = t.Next(k);
          }
          string owner, name;
          k = t.ReadName(k, schema, out owner, out name);
          string table = null;
          if (kind == "TRIGGER")
          {
            while (k < t.End && t.Word(k) != "ON")
              k = t.Next(k);
            string tableOwner;
            if (k < t.End)
              t.ReadName(t.Next(k), schema, out tableOwner, out table);
          }
          // Only START WITH and INCREMENT BY are read. MINVALUE, MAXVALUE and CYCLE are ignored,
          // so the sequence never stops or wraps the way Oracle's does at its bounds.
          long start = 1, increment = 1;
          if (kind == "SEQUENCE")
            for (int j = k; j < t.End; j = t.Next(j))
            {
              if (t.Word(j) == "START" && t.Word(t.Next(j)) == "WITH")
                start = t.Number(t.Next(t.Next(j)));
              if (t.Word(j) == "INCREMENT" && t.Word(t.Next(j)) == "BY")
                increment = t.Number(t.Next(t.Next(j)));
            }
          // Procedures, functions and triggers are stored without being compiled, so a text with
          // errors is accepted silently. Oracle compiles the text and reports its errors.
          CreateObject(connection, kind, owner, name, table, text, orReplace, start, increment);
          return new OracleDataReader(connection, null, behavior);
        }
      }

      if (first == "DROP")
      {
        int k = t.Next(i);
        string kind = t.Word(k);
        string owner, name;
        t.ReadName(t.Next(k), schema, out owner, out name);
        if (CatalogKinds.Contains(kind))
        {
          DropObject(connection, kind, owner, name);
          return new OracleDataReader(connection, null, behavior);
        }
        if (kind == "TABLE" || kind == "VIEW")
        {
          if (owner != schema || !SqliteObjectExists(connection, kind.ToLowerInvariant(), name))
            throw new OracleException(942, "table or view does not exist");
          if (kind == "TABLE")
            Sqlite(connection, "DELETE FROM " + Catalog + " WHERE KIND = 'TRIGGER' AND OWNER = @p0 AND TABLE_NAME = @p1", owner, name).ExecuteNonQuery();
          return statement.Open("DROP " + kind + " " + Quote(name), behavior);
        }
      }

      if (first == "ALTER" && t.Word(t.Next(i)) == "TABLE")
      {
        // ALTER TABLE x ADD (a ..., b ...) becomes one ALTER TABLE x ADD COLUMN a ... per column.
        int nameStart = t.Next(t.Next(i));
        string owner, name;
        int k = t.ReadName(nameStart, schema, out owner, out name);
        if (t.Word(k) == "ADD" && t[t.Next(k)].Text == "(")
        {
          int open = t.Next(k);
          int close = t.Matching(open);
          string head = "ALTER TABLE " + statement.Translate(t, nameStart, k) + " ADD COLUMN ";
          foreach (var part in t.Split(open + 1, close))
            statement.Open(head + statement.Translate(t, part.Key, part.Value), CommandBehavior.Default).Close();
          return new OracleDataReader(connection, null, behavior);
        }
      }

      // Oracle's TRUNCATE is DDL: it commits and cannot be rolled back. Here it becomes a DELETE
      // inside the current transaction, so a rollback restores the rows.
      if (first == "TRUNCATE" && t.Word(t.Next(i)) == "TABLE")
        return statement.Open("DELETE FROM " + statement.Translate(t, t.Next(t.Next(i)), t.End), behavior);

      // Oracle commits the open transaction before DDL. Here every statement, including CREATE and
      // DROP TABLE and catalog changes, runs in the connection's SQLite transaction, so a rollback
      // undoes them too.
      return statement.Open(statement.Translate(t, 0, t.End), behavior);
    }

    /// <summary>
    /// One statement's translation to SQLite: its bound parameters and sequence values, and in a
    /// block its variables (scope: NAME and RECORD.FIELD).
    /// </summary>
    sealed class Statement
    {
      readonly OracleServer server;
      readonly OracleConnection connection;
      readonly OracleParameterCollection parameters;
      readonly Dictionary<string, object> scope;
      readonly List<SqliteParameter> binds = new List<SqliteParameter>();
      readonly Dictionary<string, string> names = new Dictionary<string, string>();

      internal Statement(OracleServer server, OracleConnection connection, OracleParameterCollection parameters, Dictionary<string, object> scope = null)
      {
        this.server = server;
        this.connection = connection;
        this.parameters = parameters;
        this.scope = scope;
      }

      /// <summary>Set, a block's query takes ROWNUM &lt;= n and lowers this to n: the rows to read.</summary>
      internal int? RowLimit;

      string Bind(string key, Func<object> value)
      {
        string name;
        if (!names.TryGetValue(key, out name))
        {
          names.Add(key, name = "@p" + names.Count);
          binds.Add(new SqliteParameter(name, value()));
        }
        return name;
      }

      /// <summary>
      /// Oracle's syntax to SQLite's: unquoted names upper-cased, the user's schema dropped from
      /// qualified names, :name parameters bound, SEQ.nextval taken, SYSDATE, SYSTIMESTAMP, NVL,
      /// DATE '...' literals and (n CHAR|BYTE) lengths rewritten.
      /// </summary>
      internal string Translate(Tokens t, int start, int end)
      {
        var sql = new StringBuilder();
        for (int i = start; i < end; i++)
        {
          Token token = t[i];
          if (token.Kind == 'p')
          {
            int index = parameters.IndexOf(token.Text);
            if (index < 0)
              throw new OracleException(1008, "not all variables bound");
            OracleParameter parameter = parameters[index];
            int open = t.Next(i);
            if (scope != null && open < end && t[open].Text == "(")
            {
              int close = t.Matching(open);
              var array = parameter.Value as Array;
              int element = Convert.ToInt32(server.Evaluate(connection, t, open + 1, close, parameters, scope), CultureInfo.InvariantCulture);
              if (array == null || element < 1 || element > array.Length)
                throw new OracleException(1403, "no data found");
              sql.Append(Bind(":" + token.Text.ToUpperInvariant() + "(" + element + ")", () => OracleType.ToSqlite(array.GetValue(element - 1))));
              i = close;
              continue;
            }
            sql.Append(Bind(":" + token.Text.ToUpperInvariant(), () => OracleType.ToSqlite(parameter.Direction == ParameterDirection.Output ? null : parameter.Value)));
            continue;
          }
          if (token.Kind != 'w' && token.Kind != 'q')
          {
            sql.Append(token.Text);
            continue;
          }
          int dot = t.Next(i);
          if (scope != null)
          {
            // A block's variable, or record.field of a FOR loop's record.
            string variable = Tokens.Name(token);
            int variableEnd = i;
            if (dot < end && t[dot].Text == "." && scope.ContainsKey(variable + "." + Tokens.Name(t[t.Next(dot)])))
            {
              variableEnd = t.Next(dot);
              variable += "." + Tokens.Name(t[variableEnd]);
            }
            if (scope.ContainsKey(variable))
            {
              sql.Append(Bind(variable, () => OracleType.ToSqlite(scope[variable])));
              i = variableEnd;
              continue;
            }
          }
          if (dot < end && t[dot].Text == ".")
          {
            int after = t.Next(dot);
            if (after < end && Tokens.Name(token) == connection.Schema && (t[after].Kind == 'w' || t[after].Kind == 'q'))
            {
              i = dot;
              continue;
            }
            if (after < end && t.Word(after) == "NEXTVAL")
            {
              string name = Tokens.Name(token);
              // The value is bound once per statement, so every row of a multi-row INSERT ...
              // SELECT gets the same number, where Oracle gives each row a new one. Only NEXTVAL
              // is rewritten; CURRVAL reaches SQLite as written.
              sql.Append(Bind("SEQ " + name, () => server.NextValue(connection, connection.Schema, name)));
              i = after;
              continue;
            }
          }
          if (token.Kind == 'q')
          {
            // SQLite matches table and column names without regard to ASCII case. So "abc" and abc
            // (upper-cased to ABC) name one object here but two in Oracle.
            sql.Append(Quote(token.Text));
            continue;
          }
          string word = token.Text.ToUpperInvariant();
          int next = t.Next(i);
          int previous = t.Previous(i);
          // SYSDATE and SYSTIMESTAMP become SQLite text of the local time, not Oracle DATE or
          // TIMESTAMP values.
          if (word == "SYSDATE")
            sql.Append("(datetime('now', 'localtime'))");
          else if (word == "SYSTIMESTAMP")
            sql.Append("(strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))");
          else if (word == "NVL")
            sql.Append("IFNULL");
          else if (word == "ROWNUM" && RowLimit != null && t[next].Text == "<" && t[t.Next(next)].Text == "=" && t[t.Next(t.Next(next))].Kind == 'n')
          {
            i = t.Next(t.Next(next));
            RowLimit = Math.Min(RowLimit.Value, (int)t.Number(i));
            sql.Append("1 = 1");
          }
          else if ((word == "DATE" || word == "TIMESTAMP") && next < end && t[next].Kind == 's')
            i = next - 1;
          else if ((word == "CHAR" || word == "BYTE") && previous >= 0 && t[previous].Kind == 'n' && next < end && t[next].Text == ")")
            continue;
          else
            sql.Append(word);
        }
        return sql.ToString();
      }

      internal OracleDataReader Open(string sql, CommandBehavior behavior)
      {
        var command = new SqliteCommand(sql, connection.Sqlite, connection.Transaction != null ? connection.Transaction.Sqlite : null);
        foreach (var bind in binds)
          command.Parameters.Add(bind);
        try
        {
          return new OracleDataReader(connection, command.ExecuteReader(behavior & ~CommandBehavior.CloseConnection), behavior);
        }
        catch (SqliteException e)
        {
          throw ToOracle(e);
        }
      }
    }

    /// <summary>SQLite's errors with the Oracle code that the same fault has.</summary>
    static OracleException ToOracle(SqliteException e)
    {
      string detail = e.Message.Replace("SQLite error", string.Empty).Trim();
      if (detail.Contains("no such table"))
        return new OracleException(942, "table or view does not exist (" + detail + ")", e);
      if (detail.Contains("already exists"))
        return new OracleException(955, "name is already used by an existing object (" + detail + ")", e);
      if (detail.Contains("UNIQUE constraint failed"))
        return new OracleException(1, "unique constraint violated (" + detail + ")", e);
      if (detail.Contains("NOT NULL constraint failed"))
        return new OracleException(1400, "cannot insert NULL (" + detail + ")", e);
      if (detail.Contains("no such column"))
        return new OracleException(904, "invalid identifier (" + detail + ")", e);
      // Faults that match none of the messages above get code 0, which Oracle uses for successful
      // completion rather than for an error.
      return new OracleException(0, detail, e);
    }

    static string Quote(string name)
    {
      return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    static SqliteCommand Sqlite(OracleConnection connection, string sql, params object[] values)
    {
      var command = new SqliteCommand(sql, connection.Sqlite, connection.Transaction != null ? connection.Transaction.Sqlite : null);
      for (int i = 0; i < values.Length; i++)
        command.Parameters.Add(new SqliteParameter("@p" + i, values[i] ?? DBNull.Value));
      return command;
    }

    static bool SqliteObjectExists(OracleConnection connection, string type, string name)
    {
      using (var command = Sqlite(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = @p0 AND name = @p1", type, name))
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    #endregion

    #region Catalog

    // Triggers and type bodies have their own namespaces; the other kinds share one.
    static string Namespace(string kind)
    {
      return kind == "TRIGGER" || kind == "TYPE BODY" ? kind : string.Empty;
    }

    void CreateObject(OracleConnection connection, string kind, string owner, string name, string table, string text,
      bool orReplace, long start, long increment)
    {
      var kinds = new List<string>();
      using (var command = Sqlite(connection, "SELECT KIND FROM " + Catalog + " WHERE OWNER = @p0 AND NAME = @p1", owner, name))
      using (var reader = command.ExecuteReader())
        while (reader.Read())
          kinds.Add(reader.GetString(0));
      foreach (string existing in kinds.Where(k => Namespace(k) == Namespace(kind)))
      {
        if (!orReplace || existing != kind)
          throw new OracleException(955, "name is already used by an existing object");
        Sqlite(connection, "DELETE FROM " + Catalog + " WHERE OWNER = @p0 AND NAME = @p1 AND KIND = @p2", owner, name, kind).ExecuteNonQuery();
      }
      Sqlite(connection, "INSERT INTO " + Catalog + " (OWNER, NAME, KIND, TABLE_NAME, TEXT, SEQ_START, SEQ_INCREMENT) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
        owner, name, kind, table, text, start, increment).ExecuteNonQuery();
    }

    void DropObject(OracleConnection connection, string kind, string owner, string name)
    {
      if (Sqlite(connection, "DELETE FROM " + Catalog + " WHERE OWNER = @p0 AND NAME = @p1 AND KIND = @p2", owner, name, kind).ExecuteNonQuery() > 0)
        return;
      if (kind == "SEQUENCE")
        throw new OracleException(2289, "sequence does not exist");
      if (kind == "TRIGGER")
        throw new OracleException(4080, string.Format("trigger '{0}' does not exist", name));
      throw new OracleException(4043, string.Format("object {0} does not exist", name));
    }

    /// <summary>The text of a catalog object, or null; without an owner the user's schema comes first, then any.</summary>
    internal string Lookup(OracleConnection connection, string kind, string owner, string name, out string foundOwner)
    {
      // Without an owner, an object in any other schema is found if the user's schema has none,
      // taking the first owner by name. Oracle resolves an unqualified name only in the user's
      // schema and then through public synonyms.
      using (var command = Sqlite(connection, "SELECT OWNER, TEXT FROM " + Catalog + " WHERE KIND = @p0 AND NAME = @p1 AND (@p2 IS NULL OR OWNER = @p2) " +
        "ORDER BY OWNER <> @p3, OWNER", kind, name, owner, connection.Schema))
      using (var reader = command.ExecuteReader())
      {
        foundOwner = null;
        if (!reader.Read())
          return null;
        foundOwner = reader.GetString(0);
        return reader.GetString(1);
      }
    }

    /// <summary>The next value of a sequence: its start, then the last value plus the increment.</summary>
    object NextValue(OracleConnection connection, string owner, string name)
    {
      // The update runs in the connection's transaction, so a rollback returns the sequence to its
      // earlier value. Oracle's sequence numbers are never rolled back.
      if (Sqlite(connection, "UPDATE " + Catalog + " SET SEQ_VALUE = COALESCE(SEQ_VALUE + SEQ_INCREMENT, SEQ_START) WHERE OWNER = @p0 AND NAME = @p1 AND KIND = 'SEQUENCE'",
        owner, name).ExecuteNonQuery() == 0)
        throw new OracleException(2289, "sequence does not exist");
      using (var command = Sqlite(connection, "SELECT SEQ_VALUE FROM " + Catalog + " WHERE OWNER = @p0 AND NAME = @p1 AND KIND = 'SEQUENCE'", owner, name))
        return command.ExecuteScalar();
    }

    /// <summary>
    /// A procedure's or function's parameters, read from its text: (name, direction, type) in
    /// declaration order, and the function's return type (null for a procedure).
    /// </summary>
    static List<Tuple<string, ParameterDirection, string>> Arguments(string text, out string returnType)
    {
      var t = new Tokens(text);
      int i = t.Next(-1);
      while (i < t.End && t.Word(i) != "PROCEDURE" && t.Word(i) != "FUNCTION")
        i = t.Next(i);
      string owner, name;
      i = t.ReadName(t.Next(i), null, out owner, out name);
      var result = new List<Tuple<string, ParameterDirection, string>>();
      if (i < t.End && t[i].Text == "(")
      {
        int close = t.Matching(i);
        foreach (var part in t.Split(i + 1, close))
        {
          int k = part.Key;
          string parameter = Tokens.Name(t[k]);
          bool input = false, output = false;
          for (k = t.Next(k); ; k = t.Next(k))
            if (t.Word(k) == "IN")
              input = true;
            else if (t.Word(k) == "OUT")
              output = true;
            else if (t.Word(k) != "NOCOPY")
              break;
          var direction = output ? (input ? ParameterDirection.InputOutput : ParameterDirection.Output) : ParameterDirection.Input;
          result.Add(Tuple.Create(parameter, direction, t.Word(k)));
        }
        i = t.Next(close);
      }
      returnType = t.Word(i) == "RETURN" ? t.Word(t.Next(i)) : null;
      return result;
    }

    string CallText(OracleCommand command, out string name)
    {
      var t = new Tokens(command.CommandText ?? string.Empty);
      string owner, foundOwner;
      t.ReadName(t.Next(-1), null, out owner, out name);
      return Lookup(command.Connection, "PROCEDURE", owner, name, out foundOwner) ??
        Lookup(command.Connection, "FUNCTION", owner, name, out foundOwner);
    }

    /// <summary>A stored call is not run: the procedure must exist and declare every bound parameter.</summary>
    void CheckCall(OracleCommand command)
    {
      string name, returnType;
      string text = CallText(command, out name);
      if (text == null)
        throw new OracleException(6550, string.Format("PLS-00201: identifier '{0}' must be declared", name));
      var declared = Arguments(text, out returnType);
      // Only parameter names are checked. A declared parameter left unbound, or a value of the
      // wrong type, passes here, where Oracle raises PLS-00306.
      foreach (OracleParameter parameter in command.Parameters)
        if (parameter.Direction != ParameterDirection.ReturnValue &&
          !declared.Any(a => string.Equals(a.Item1, OracleParameterCollection.Bare(parameter.ParameterName), StringComparison.OrdinalIgnoreCase)))
          throw new OracleException(6550, string.Format("PLS-00306: wrong number or types of arguments in call to '{0}'", name));
    }

    internal void DeriveParameters(OracleCommand command)
    {
      string name, returnType;
      string text = CallText(command, out name);
      if (text == null)
        throw new OracleException(4043, string.Format("object {0} does not exist", name));
      var declared = Arguments(text, out returnType);
      command.Parameters.Clear();
      if (returnType != null)
        command.Parameters.Add(new OracleParameter("RESULT", OracleType.DbTypeOf(returnType)) { Direction = ParameterDirection.ReturnValue });
      foreach (var argument in declared)
        command.Parameters.Add(new OracleParameter(argument.Item1, OracleType.DbTypeOf(argument.Item3)) { Direction = argument.Item2 });
    }

    #endregion

    #region Schema

    static string Unquote(string value)
    {
      if (string.IsNullOrEmpty(value))
        return null;
      value = value.Trim();
      return value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2) : value;
    }

    /// <summary>
    /// The schema collections, each restricted by its values in order (null or empty leaves one
    /// open, a quoted value is taken without its quotes, names compare exactly):
    /// Tables [owner, name] Owner, Name; Columns [owner, table, name] Owner, Table, Name,
    /// Position, DataType, Length, Precision, Scale, Nullable (Y/N); Triggers [owner, name]
    /// Owner, Name, Table; Procedures [owner, package, name] Owner, Package, Name; Functions and
    /// Sequences [owner, name] Owner, Name. Every table belongs to the connected user.
    /// </summary>
    internal DataTable GetSchema(OracleConnection connection, string collection, string[] restrictions)
    {
      string[] r = Enumerable.Range(0, 3).Select(i => i < restrictions.Length ? Unquote(restrictions[i]) : null).ToArray();
      Func<int, string, bool> match = (i, value) => r[i] == null || r[i] == value;
      string schema = connection.Schema;
      var table = new DataTable(collection);
      switch (collection.ToUpperInvariant())
      {
        case "TABLES":
          Columns(table, "Owner", "Name");
          foreach (string name in SqliteTables(connection, "table"))
            if (match(0, schema) && match(1, name))
              table.Rows.Add(schema, name);
          break;
        case "COLUMNS":
          Columns(table, "Owner", "Table", "Name", "Position", "DataType", "Length", "Precision", "Scale", "Nullable");
          table.Columns["Position"].DataType = table.Columns["Length"].DataType =
            table.Columns["Precision"].DataType = table.Columns["Scale"].DataType = typeof(int);
          foreach (string name in SqliteTables(connection, "table").Concat(SqliteTables(connection, "view")))
            if (match(0, schema) && match(1, name))
              using (var command = Sqlite(connection, "SELECT cid, name, type, \"notnull\", pk FROM pragma_table_info(@p0)", name))
              using (var reader = command.ExecuteReader())
                while (reader.Read())
                  if (match(2, reader.GetString(1)))
                  {
                    var type = OracleType.Parse(reader.GetString(2), null);
                    bool nullable = reader.GetInt32(3) == 0 && reader.GetInt32(4) == 0;
                    table.Rows.Add(schema, name, reader.GetString(1), reader.GetInt32(0) + 1, type.Base,
                      (object)type.DictionaryLength ?? DBNull.Value, (object)type.Precision ?? DBNull.Value,
                      (object)type.DictionaryScale ?? DBNull.Value, nullable ? "Y" : "N");
                  }
          break;
        case "TRIGGERS":
          Columns(table, "Owner", "Name", "Table");
          foreach (var o in CatalogObjects(connection, "TRIGGER"))
            if (match(0, o[0]) && match(1, o[1]))
              table.Rows.Add(o[0], o[1], o[2]);
          break;
        case "PROCEDURES":
          Columns(table, "Owner", "Package", "Name");
          foreach (var o in CatalogObjects(connection, "PROCEDURE"))
            if (match(0, o[0]) && r[1] == null && match(2, o[1]))
              table.Rows.Add(o[0], null, o[1]);
          break;
        case "FUNCTIONS":
        case "SEQUENCES":
          Columns(table, "Owner", "Name");
          foreach (var o in CatalogObjects(connection, collection.ToUpperInvariant().TrimEnd('S')))
            if (match(0, o[0]) && match(1, o[1]))
              table.Rows.Add(o[0], o[1]);
          break;
        default:
          throw new ArgumentException(string.Format("The Oracle server stand-in has no schema collection {0}.", collection));
      }
      return table;
    }

    static void Columns(DataTable table, params string[] names)
    {
      foreach (string name in names)
        table.Columns.Add(name, typeof(string));
    }

    static List<string> SqliteTables(OracleConnection connection, string type)
    {
      var result = new List<string>();
      using (var command = Sqlite(connection, "SELECT name FROM sqlite_master WHERE type = @p0 AND name NOT LIKE 'sqlite%' AND name <> 'STANDIN$CATALOG' ORDER BY name", type))
      using (var reader = command.ExecuteReader())
        while (reader.Read())
          result.Add(reader.GetString(0));
      return result;
    }

    static List<string[]> CatalogObjects(OracleConnection connection, string kind)
    {
      var result = new List<string[]>();
      using (var command = Sqlite(connection, "SELECT OWNER, NAME, TABLE_NAME FROM " + Catalog + " WHERE KIND = @p0 ORDER BY OWNER, NAME", kind))
      using (var reader = command.ExecuteReader())
        while (reader.Read())
          result.Add(new string[] { reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2) });
      return result;
    }

    #endregion

    #region Pipes and queues

    internal void Send(string pipe, OraclePipeMessage[] message)
    {
      lock (pipes)
      {
        Queue<OraclePipeMessage[]> queue;
        if (!pipes.TryGetValue(pipe, out queue))
          pipes.Add(pipe, queue = new Queue<OraclePipeMessage[]>());
        queue.Enqueue(message);
        Monitor.PulseAll(pipes);
      }
    }

    /// <summary>The next message of the pipe, waiting up to the timeout; null when none came.</summary>
    internal OraclePipeMessage[] Receive(string pipe, int timeoutSeconds)
    {
      DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, timeoutSeconds));
      lock (pipes)
      {
        Queue<OraclePipeMessage[]> queue;
        while (!pipes.TryGetValue(pipe, out queue) || queue.Count == 0)
        {
          TimeSpan left = deadline - DateTime.UtcNow;
          if (left <= TimeSpan.Zero)
            return null;
          Monitor.Wait(pipes, left.TotalMilliseconds > int.MaxValue ? TimeSpan.FromMilliseconds(int.MaxValue) : left);
        }
        return queue.Dequeue();
      }
    }

    /// <summary>Queues a message as its type and stored text (null for a NULL object).</summary>
    internal void Enqueue(string queue, KeyValuePair<OracleObjectType, string> message)
    {
      // A message is visible to Dequeue as soon as it is enqueued and stays after a rollback.
      // Oracle Advanced Queuing, by default, makes enqueue and dequeue part of the transaction.
      lock (queues)
      {
        Queue<KeyValuePair<OracleObjectType, string>> messages;
        if (!queues.TryGetValue(queue, out messages))
          queues.Add(queue, messages = new Queue<KeyValuePair<OracleObjectType, string>>());
        messages.Enqueue(message);
      }
    }

    internal KeyValuePair<OracleObjectType, string>? Dequeue(string queue)
    {
      lock (queues)
      {
        Queue<KeyValuePair<OracleObjectType, string>> messages;
        if (queues.TryGetValue(queue, out messages) && messages.Count > 0)
          return messages.Dequeue();
        return null;
      }
    }

    #endregion
  }

  /// <summary>A token of Oracle SQL: Kind ' ' blank or comment, 'w' word, 'q' quoted name (Text
  /// without quotes), 's' string literal (with quotes), 'n' number, 'p' :parameter (Text without
  /// the colon), 'o' any other character.</summary>
  internal struct Token
  {
    public char Kind;
    public string Text;
  }

  internal sealed class Tokens
  {
    readonly List<Token> items = new List<Token>();
    public int End;

    public Tokens(string text)
    {
      int i = 0;
      while (i < text.Length)
      {
        char c = text[i];
        int start = i;
        char kind;
        if (char.IsWhiteSpace(c))
        {
          while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
          kind = ' ';
        }
        else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
        {
          while (i < text.Length && text[i] != '\n') i++;
          kind = ' ';
        }
        else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
        {
          i = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
          i = i < 0 ? text.Length : i + 2;
          kind = ' ';
        }
        else if (c == '\'' || c == '"')
        {
          for (i++; i < text.Length; i++)
            if (text[i] == c)
            {
              if (i + 1 < text.Length && text[i + 1] == c) i++;
              else break;
            }
          i = Math.Min(i + 1, text.Length);
          kind = c == '\'' ? 's' : 'q';
        }
        else if (char.IsLetter(c) || c == '_')
        {
          while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '$' || text[i] == '#')) i++;
          kind = 'w';
        }
        else if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
        {
          while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
          if (i < text.Length && (text[i] == 'e' || text[i] == 'E') && i + 1 < text.Length && (char.IsDigit(text[i + 1]) || text[i + 1] == '-' || text[i + 1] == '+'))
            for (i += 2; i < text.Length && char.IsDigit(text[i]); i++) { }
          kind = 'n';
        }
        else if (c == ':' && i + 1 < text.Length && (char.IsLetterOrDigit(text[i + 1]) || text[i + 1] == '_'))
        {
          for (i++; i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_' || text[i] == '$' || text[i] == '#'); i++) { }
          items.Add(new Token { Kind = 'p', Text = text.Substring(start + 1, i - start - 1) });
          continue;
        }
        else
        {
          i++;
          kind = 'o';
        }
        string s = text.Substring(start, i - start);
        if (kind == 'q')
          s = s.Substring(1, Math.Max(0, s.Length - 2)).Replace("\"\"", "\"");
        items.Add(new Token { Kind = kind, Text = s });
      }
      End = items.Count;
    }

    public Token this[int index]
    {
      get { return index >= 0 && index < End ? items[index] : new Token { Kind = ' ', Text = string.Empty }; }
    }

    /// <summary>The index of the next token that is not blank (End when none).</summary>
    public int Next(int index)
    {
      for (index++; index < End && items[index].Kind == ' '; index++) { }
      return Math.Min(index, End);
    }

    public int Previous(int index)
    {
      for (index--; index >= 0 && items[index].Kind == ' '; index--) { }
      return index;
    }

    /// <summary>The upper-cased word at index, or an empty string.</summary>
    public string Word(int index)
    {
      return this[index].Kind == 'w' ? this[index].Text.ToUpperInvariant() : string.Empty;
    }

    /// <summary>A name as Oracle keeps it: unquoted upper-cased, quoted as written.</summary>
    public static string Name(Token token)
    {
      return token.Kind == 'q' ? token.Text : token.Text.ToUpperInvariant();
    }

    /// <summary>Reads NAME or OWNER.NAME at index; returns the index after it.</summary>
    public int ReadName(int index, string defaultOwner, out string owner, out string name)
    {
      owner = defaultOwner;
      name = Name(this[index]);
      int dot = Next(index);
      if (this[dot].Text == "." && (this[Next(dot)].Kind == 'w' || this[Next(dot)].Kind == 'q'))
      {
        owner = name;
        index = Next(dot);
        name = Name(this[index]);
      }
      return Next(index);
    }

    public long Number(int index)
    {
      bool negative = this[index].Text == "-";
      long value = long.Parse(this[negative ? Next(index) : index].Text, CultureInfo.InvariantCulture);
      return negative ? -value : value;
    }

    /// <summary>The index of the bracket that closes the one at index.</summary>
    public int Matching(int index)
    {
      int depth = 0;
      for (int i = index; i < End; i++)
      {
        if (items[i].Text == "(" && items[i].Kind == 'o') depth++;
        if (items[i].Text == ")" && items[i].Kind == 'o' && --depth == 0) return i;
      }
      return End;
    }

    /// <summary>The [start, end) ranges between the top-level commas, each starting at a token that is not blank.</summary>
    public List<KeyValuePair<int, int>> Split(int start, int end)
    {
      var result = new List<KeyValuePair<int, int>>();
      int depth = 0, from = start;
      for (int i = start; i <= end; i++)
      {
        if (i == end || (depth == 0 && items[i].Kind == 'o' && items[i].Text == ","))
        {
          int first = items[from].Kind == ' ' ? Next(from) : from;
          if (first < i)
            result.Add(new KeyValuePair<int, int>(first, i));
          from = i + 1;
        }
        else if (items[i].Kind == 'o' && items[i].Text == "(") depth++;
        else if (items[i].Kind == 'o' && items[i].Text == ")") depth--;
      }
      return result;
    }
  }
}
