// Stand-in for SQL Server, for the tests and the example: no SQL Server runs on these machines.
// It answers the part of SQL Server's TDS protocol that System.Data.SqlClient uses (prelogin without
// encryption, login, SQL batches and sp_executesql calls) and runs every statement on one in-memory
// SQLite database, sending back the columns, rows, counts and errors that SQLite gives.
// Usage: mono SqlServer.exe <port> [script.sql]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
  /// <summary>
  /// Listens on 127.0.0.1 and runs the statements it gets on its SQLite database.
  /// </summary>
  public class Server
  {
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    /// <summary>
    /// All client connections share this one SQLite connection under a lock, unlike SQL Server,
    /// where each connection has its own session; any per-connection state, such as temporary
    /// tables, is therefore seen by every client.
    /// </summary>
    private readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");

    public static void Main(string[] args)
    {
      int port = new Server(args.Length > 1 ? File.ReadAllText(args[1]) : null).Start(int.Parse(args[0]));
      Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
      Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Opens the database and runs the script, when there is one, to fill it.
    /// </summary>
    public Server(string script)
    {
      database.Open();
      if (script != null)
        using (SqliteCommand command = new SqliteCommand(script, database))
          command.ExecuteNonQuery();
    }

    /// <summary>
    /// Starts listening at the port (0: a free one) and returns the port.
    /// </summary>
    public int Start(int port)
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      new Thread(() => {
        while (true) {
          TcpClient client = listener.AcceptTcpClient();
          new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
      return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void Serve(TcpClient client)
    {
      using (client) {
        Stream stream = client.GetStream();
        try {
          byte type;
          byte[] message;
          while ((message = Receive(stream, out type)) != null) {
            if (type == 0x12)
              Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 12, 0, 0, 0, 0, 0, 2 });
            else if (type == 0x10)
              Send(stream, Bytes(w => {
                string name = "SQLite stand-in";
                // The login packet is never read: every login gets this acknowledgement, whatever
                // user name or password it carries, whereas SQL Server checks the credentials and
                // rejects a wrong login.
                w.Write((byte)0xAD);
                w.Write((short)(10 + 2 * name.Length));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                Text(w, name);
                w.Write(new byte[] { 12, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                w.Write(Collation);
                w.Write((byte)0);
                Done(w, 0xFD, 0, 0, 0);
              }));
            else if (type == 0x01 || type == 0x03)
              Send(stream, Execute(message, type == 0x03));
          }
        }
        catch (IOException) {
        }
      }
    }

    private static byte[] Receive(Stream stream, out byte type)
    {
      MemoryStream message = new MemoryStream();
      byte[] header = new byte[8];
      do {
        if (!Fill(stream, header)) {
          type = 0;
          return null;
        }
        byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
        if (!Fill(stream, data)) {
          type = 0;
          return null;
        }
        message.Write(data, 0, data.Length);
      } while ((header[1] & 1) == 0);
      type = header[0];
      return message.ToArray();
    }

    private static bool Fill(Stream stream, byte[] buffer)
    {
      for (int read = 0, n; read < buffer.Length; read += n)
        if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
          return false;
      return true;
    }

    private static void Send(Stream stream, byte[] message)
    {
      byte id = 1;
      for (int start = 0; ; start += 4088) {
        int length = Math.Min(4088, message.Length - start);
        bool last = start + length == message.Length;
        stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
        stream.Write(message, start, length);
        if (last)
          return;
      }
    }

    private byte[] Execute(byte[] message, bool rpc)
    {
      int position = BitConverter.ToInt32(message, 0);
      string sql;
      List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
      if (!rpc)
        sql = Encoding.Unicode.GetString(message, position, message.Length - position);
      else {
        // sp_executesql by its id and two option bytes, then the statement, its declarations and the values.
        position += 6;
        sql = null;
        for (int index = 0; position < message.Length; index++) {
          string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
          position += 2 + message[position] * 2;
          object value = ReadValue(message, ref position);
          if (index == 0)
            sql = (string)value;
          else if (index > 1)
            parameters.Add(new KeyValuePair<string, object>(name, value));
        }
      }

      MemoryStream reply = new MemoryStream();
      BinaryWriter writer = new BinaryWriter(reply);
      lock (database)
        using (SqliteCommand command = new SqliteCommand(sql, database)) {
          foreach (KeyValuePair<string, object> parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
          try {
            using (SqliteDataReader reader = command.ExecuteReader()) {
              do {
                if (reader.FieldCount > 0)
                  WriteResult(writer, reader, rpc);
              } while (reader.NextResult());
              int changed = reader.RecordsAffected;
              Done(writer, rpc ? 0xFF : 0xFD, (changed >= 0 ? 0x10 : 0) | (rpc ? 1 : 0), 0, Math.Max(changed, 0));
            }
          }
          catch (Exception e) {
            reply.SetLength(0);
            byte[] error = Bytes(w => {
              // Every failure is reported with this same fixed error number and severity, carrying
              // SQLite's message, whereas SQL Server sends the number and severity of the actual
              // error.
              w.Write(50000);
              w.Write(new byte[] { 1, 16 });
              w.Write((short)e.Message.Length);
              w.Write(Encoding.Unicode.GetBytes(e.Message));
              w.Write((short)0);
              w.Write(0);
            });
            writer.Write((byte)0xAA);
            writer.Write((short)error.Length);
            writer.Write(error);
            Done(writer, rpc ? 0xFE : 0xFD, 2, 0, 0);
            return reply.ToArray();
          }
        }
      if (rpc) {
        writer.Write((byte)0x79);
        writer.Write(0);
        Done(writer, 0xFE, 0, 0, 0);
      }
      return reply.ToArray();
    }

    private static object ReadValue(byte[] message, ref int position)
    {
      byte type = message[position++];
      if (type == 0x26) {
        int length = message[position + 1];
        position += 2 + length;
        return length == 0 ? null : length == 4 ? (object)BitConverter.ToInt32(message, position - 4) : BitConverter.ToInt64(message, position - 8);
      }
      // Only the two parameter forms read here are handled, integers of 4 or 8 bytes and Unicode
      // text; any other parameter fails the whole call, whereas SQL Server accepts every parameter
      // type that SqlClient sends.
      if (type != 0xE7)
        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
      int maxLength = BitConverter.ToUInt16(message, position);
      position += 7;
      if (maxLength != 0xFFFF) {
        int length = BitConverter.ToUInt16(message, position);
        position += 2;
        if (length == 0xFFFF)
          return null;
        position += length;
        return Encoding.Unicode.GetString(message, position - length, length);
      }
      // The PLP form: a total length (all ones for null), then chunks, each with its length, up to a 0 length.
      long total = BitConverter.ToInt64(message, position);
      position += 8;
      if (total == -1)
        return null;
      MemoryStream text = new MemoryStream();
      for (int chunk; (chunk = BitConverter.ToInt32(message, position)) != 0; position += 4 + chunk)
        text.Write(message, position + 4, chunk);
      position += 4;
      return Encoding.Unicode.GetString(text.ToArray());
    }

    private static void WriteResult(BinaryWriter writer, SqliteDataReader reader, bool rpc)
    {
      List<object[]> rows = new List<object[]>();
      while (reader.Read()) {
        object[] row = new object[reader.FieldCount];
        reader.GetValues(row);
        rows.Add(row);
      }

      // Each column takes the kind of its first value: integers as int, or bigint when one does not
      // fit, reals as float, anything else as nvarchar.
      writer.Write((byte)0x81);
      writer.Write((short)reader.FieldCount);
      char[] kinds = new char[reader.FieldCount];
      for (int i = 0; i < kinds.Length; i++) {
        kinds[i] = 's';
        foreach (object[] row in rows)
          if (!(row[i] is DBNull)) {
            TypeCode code = Convert.GetTypeCode(row[i]);
            kinds[i] = code >= TypeCode.SByte && code <= TypeCode.UInt64 ? 'i' : code >= TypeCode.Single && code <= TypeCode.Decimal ? 'f' : 's';
            break;
          }
        if (kinds[i] == 'i' && rows.Exists(row => !(row[i] is DBNull) && (int)Convert.ToInt64(row[i]) != Convert.ToInt64(row[i])))
          kinds[i] = 'l';
        writer.Write(0);
        writer.Write((short)1);
        if (kinds[i] == 's') {
          writer.Write(new byte[] { 0xE7, 0x40, 0x1F });
          writer.Write(Collation);
        }
        else
          writer.Write(new byte[] { (byte)(kinds[i] == 'f' ? 0x6D : 0x26), (byte)(kinds[i] == 'i' ? 4 : 8) });
        Text(writer, reader.GetName(i));
      }

      foreach (object[] row in rows) {
        writer.Write((byte)0xD1);
        for (int i = 0; i < row.Length; i++)
          if (row[i] is DBNull)
            writer.Write(kinds[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
          else if (kinds[i] == 's') {
            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
            writer.Write((short)text.Length);
            writer.Write(text);
          }
          else {
            writer.Write((byte)(kinds[i] == 'i' ? 4 : 8));
            if (kinds[i] == 'f')
              writer.Write(Convert.ToDouble(row[i]));
            else if (kinds[i] == 'i')
              writer.Write(Convert.ToInt32(row[i]));
            else
              writer.Write(Convert.ToInt64(row[i]));
          }
      }
      Done(writer, rpc ? 0xFF : 0xFD, 0x11, 0xC1, rows.Count);
    }

    private static void Done(BinaryWriter writer, int token, int status, int command, long rows)
    {
      writer.Write((byte)token);
      writer.Write((short)status);
      writer.Write((short)command);
      writer.Write(rows);
    }

    private static void Text(BinaryWriter writer, string text)
    {
      writer.Write((byte)text.Length);
      writer.Write(Encoding.Unicode.GetBytes(text));
    }

    private static byte[] Bytes(Action<BinaryWriter> write)
    {
      MemoryStream bytes = new MemoryStream();
      write(new BinaryWriter(bytes));
      return bytes.ToArray();
    }
  }
}
