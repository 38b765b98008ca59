// Stand-in of the Oracle client library: database pipes and queues. Their messages are held in
// memory by the server stand-in of the connection's data file (OracleServer).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Devart.Data.Oracle
{
  /// <summary>A named pipe: a message sent is received once by a receiver of the same pipe name.</summary>
  public class OraclePipe
  {
    public OraclePipe()
    {
      // DBMS_PIPE's own default wait: 1000 days.
      ReceiveTimeout = 86400000;
    }

    public OracleConnection Connection { get; set; }
    public string PipeName { get; set; }

    /// <summary>Seconds that Receive waits for a message.</summary>
    public int ReceiveTimeout { get; set; }

    /// <summary>Seconds that Send may wait; a pipe here never fills, so Send does not wait.</summary>
    public int SendTimeout { get; set; }

    OracleServer Server()
    {
      if (Connection == null)
        throw new InvalidOperationException("The pipe has no connection.");
      Connection.CheckOpen();
      return Connection.Server;
    }

    public void Send(OraclePipeMessage message)
    {
      Send(new OraclePipeMessageCollection { message });
    }

    /// <summary>Sends the items as one message.</summary>
    public void Send(OraclePipeMessageCollection messages)
    {
      if (messages.Contains(null))
        throw new ArgumentNullException("messages");
      Server().Send(PipeName, messages.Select(m => new OraclePipeMessage(m.Value, m.Type)).ToArray());
    }

    /// <summary>The next message of the pipe, or null when none came within ReceiveTimeout.</summary>
    public OraclePipeMessageCollection Receive()
    {
      var items = Server().Receive(PipeName, ReceiveTimeout);
      if (items == null)
        return null;
      var result = new OraclePipeMessageCollection();
      foreach (var item in items)
        result.Add(item);
      return result;
    }
  }

  public class OraclePipeMessage
  {
    public OraclePipeMessage(object value, OracleDbType type)
    {
      Value = value;
      Type = type;
    }

    public object Value { get; private set; }
    public OracleDbType Type { get; private set; }
  }

  public class OraclePipeMessageCollection : Collection<OraclePipeMessage>
  {
  }

  /// <summary>A named queue of object messages, created on first use; FIFO.</summary>
  public class OracleQueue
  {
    readonly string name;
    readonly OracleConnection connection;

    public OracleQueue(string queueName, OracleConnection connection)
    {
      this.connection = connection;
      // NAME and SCOTT.NAME name the same queue of user SCOTT.
      var t = new Tokens(queueName);
      string owner, bare;
      t.ReadName(t.Next(-1), connection.Schema, out owner, out bare);
      name = owner + "." + bare;
    }

    OracleServer Server()
    {
      connection.CheckOpen();
      return connection.Server;
    }

    /// <summary>Enqueues the message as its stored text, as a server would keep it.</summary>
    public void Enqueue(OracleObject payload)
    {
      Server().Enqueue(name, new KeyValuePair<OracleObjectType, string>(payload.Type, OracleObjectText.Write(payload)));
    }

    public OracleQueueMessage Dequeue()
    {
      var message = Server().Dequeue(name);
      if (message == null)
        throw new OracleException(25228, string.Format("timeout or end-of-fetch during message dequeue from {0}: no message is available", name));
      string text = message.Value.Value;
      return new OracleQueueMessage(text == null ? new OracleObject(message.Value.Key) : OracleObjectText.Parse(text, connection));
    }
  }

  public class OracleQueueMessage
  {
    internal OracleQueueMessage(OracleObject payload)
    {
      ObjectPayload = payload;
    }

    public OracleObject ObjectPayload { get; private set; }
  }
}
