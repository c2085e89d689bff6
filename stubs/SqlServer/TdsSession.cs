// Part of the SQL Server stand-in (see Program.cs): one client connection spoken to in TDS 7.4,
// as far as System.Data.SqlClient needs with encryption off (MS-TDS is the source).
using System.Net.Sockets;
using System.Text;

public sealed class TdsSession
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TabularResult = 0x04;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const int SpExecuteSql = 10;
    // SQL_Latin1_General_CP1_CI_AS: LCID 1033, case and accent insensitive, sort id 52 (code page 1252).
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private static readonly Encoding VarcharEncoding = Encoding.GetEncoding(1252);

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly string _connectionString;
    private TSqlSession _sql;
    private int _packetSize = 4096;

    public TdsSession(TcpClient client, string connectionString)
    {
        _client = client;
        _stream = client.GetStream();
        _connectionString = connectionString;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] body))
            {
                var output = new TokenWriter();
                try
                {
                    Answer(type, body, output);
                }
                catch (Exception exc) when (!(exc is IOException))
                {
                    // A message that the stand-in can't read fails alone, as an error to the client.
                    output = new TokenWriter();
                    output.Error(exc.Message);
                    output.Done(0xFD, DoneError, 0, 0);
                }

                Send(output.ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            _sql?.Dispose();
            _client.Dispose();
        }
    }

    private void Answer(byte type, byte[] body, TokenWriter output)
    {
        switch (type)
        {
            case PreLogin:
                WritePreLoginResponse(output);
                break;
            case Login7:
                WriteLoginResponse(body, output);
                break;
            case SqlBatch:
                int start = (int)BitConverter.ToUInt32(body, 0);
                WriteResults(Encoding.Unicode.GetString(body, start, body.Length - start), new Dictionary<string, object>(), false, output);
                break;
            case Rpc:
                ExecuteRpc(new TdsReader(body), output);
                break;
            case Attention:
                // Each batch runs to its end before the next message is read, so nothing is left
                // to cancel and the attention is only acknowledged, where SQL Server stops the
                // running request.
                output.Done(0xFD, DoneAttention, 0, 0);
                break;
            default:
                throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported.");
        }
    }

    private bool ReadMessage(out byte type, out byte[] body)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        body = null;
        do
        {
            if (!ReadExactly(header))
            {
                return false;
            }

            type = header[0];
            var data = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(data))
            {
                return false;
            }

            message.Write(data);
        }
        while ((header[1] & 0x01) == 0);

        body = message.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
            {
                return false;
            }
        }

        return true;
    }

    private void Send(byte[] data)
    {
        int chunk = _packetSize - 8;
        byte packetId = 1;
        for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
        {
            int length = Math.Min(chunk, data.Length - offset);
            bool last = offset + length >= data.Length;
            var header = new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
            _stream.Write(header);
            _stream.Write(data, offset, length);
        }
    }

    private static void WritePreLoginResponse(TokenWriter output)
    {
        // VERSION 15.0, ENCRYPTION not supported (so no TLS at all), INSTOPT ok, THREADID, MARS off.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            output.Bytes((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length);
            offset += options[i].Length;
        }

        output.Bytes(0xFF);
        foreach (var option in options)
        {
            output.Bytes(option);
        }
    }

    private void WriteLoginResponse(byte[] login, TokenWriter output)
    {
        _packetSize = Math.Clamp((int)BitConverter.ToUInt32(login, 8), 512, 32767);
        int databaseOffset = BitConverter.ToUInt16(login, 68), databaseLength = BitConverter.ToUInt16(login, 70);
        // The database named in the login is only echoed back in the ENVCHANGE: every connection
        // works on the one SQLite file, and a name that does not exist does not fail the login as
        // it would in SQL Server.
        string database = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
        _sql = new TSqlSession(_connectionString);

        output.EnvChange(1, w => { w.BVarChar(database); w.BVarChar("master"); });
        output.EnvChange(7, w => { w.Bytes((byte)Collation.Length); w.Bytes(Collation); w.Bytes(0); });
        output.EnvChange(4, w => { w.BVarChar(_packetSize.ToString()); w.BVarChar("4096"); });
        output.Token(0xAD, w =>
        {
            w.Bytes(1, 0x74, 0x00, 0x00, 0x04);
            w.BVarChar("SQL Server stand-in");
            w.Bytes(15, 0, 0x07, 0xD0);
        });
        output.Done(0xFD, 0, 0, 0);
    }

    private void ExecuteRpc(TdsReader reader, TokenWriter output)
    {
        reader.Skip((int)reader.UInt32() - 4);
        ushort nameLength = reader.UInt16();
        string procedure = nameLength == 0xFFFF ? null : reader.Unicode(nameLength);
        int procId = nameLength == 0xFFFF ? reader.UInt16() : 0;
        reader.UInt16();
        if (procId != SpExecuteSql && !"sp_executesql".Equals(procedure, StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"Only sp_executesql is supported (procedure {procedure ?? procId.ToString()}).");
        }

        string statement = null;
        var parameters = new Dictionary<string, object>();
        // Reading stops at the separator before a further request in the same message, and that
        // request is not run, while SQL Server runs each request of the batch.
        for (int index = 0; !reader.End && reader.Peek() != 0xFF && reader.Peek() != 0x80; index++)
        {
            string name = reader.Unicode(reader.Byte());
            // The parameter's status flags are skipped, so an output parameter never gets its
            // value sent back, as SQL Server does with a RETURNVALUE token.
            reader.Byte();
            object value = reader.Value();
            // The statement comes first, then the declaration of the parameters, then their values.
            if (index == 0) statement = (string)value;
            else if (index > 1) parameters[name] = value;
        }

        WriteResults(statement, parameters, true, output);
    }

    private void WriteResults(string batch, Dictionary<string, object> parameters, bool inProcedure, TokenWriter output)
    {
        var results = _sql.Execute(batch, parameters, out string error);
        byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
        for (int i = 0; i < results.Count; i++)
        {
            var result = results[i];
            if (result.Columns != null)
            {
                output.ResultSet(result.Columns, result.Rows, Collation);
            }

            ushort status = (ushort)(inProcedure || i < results.Count - 1 || error != null ? DoneMore : 0);
            if (result.RowsAffected >= 0 && (result.Columns != null || result.Command != "CREATE"))
            {
                status |= DoneCount;
            }

            output.Done(done, status, CurrentCommand(result.Command), Math.Max(result.RowsAffected, 0));
        }

        if (error != null)
        {
            output.Error(error);
        }

        if (inProcedure)
        {
            output.Bytes(0x79);
            output.Int32(error == null ? 0 : -6);
            output.Done(0xFE, error == null ? (ushort)0 : DoneError, 0, 0);
        }
        else if (error != null || results.Count == 0)
        {
            output.Done(0xFD, error == null ? (ushort)0 : DoneError, 0, 0);
        }
    }

    private static ushort CurrentCommand(string command) => command switch
    {
        "SELECT" => 0xC1,
        "INSERT" => 0xC3,
        "DELETE" => 0xC4,
        "UPDATE" => 0xC5,
        _ => 0
    };

    /// <summary>Reads the parts of a TDS message body; values of the parameter types that the project sends.</summary>
    private sealed class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data) => _data = data;

        public bool End => _position >= _data.Length;
        public byte Peek() => _data[_position];
        public byte Byte() => _data[_position++];
        public void Skip(int count) => _position += count;
        public ushort UInt16() { _position += 2; return BitConverter.ToUInt16(_data, _position - 2); }
        public uint UInt32() { _position += 4; return BitConverter.ToUInt32(_data, _position - 4); }
        public ulong UInt64() { _position += 8; return BitConverter.ToUInt64(_data, _position - 8); }
        public string Unicode(int characters) => Text(Encoding.Unicode, characters * 2);

        private string Text(Encoding encoding, int bytes)
        {
            _position += bytes;
            return encoding.GetString(_data, _position - bytes, bytes);
        }

        private ulong Unsigned(int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value |= (ulong)Byte() << (8 * i);
            }

            return value;
        }

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    Byte();
                    int length = Byte();
                    return length == 0 ? DBNull.Value : length == 8 ? (long)Unsigned(8) : length == 4 ? (int)Unsigned(4) : length == 2 ? (short)Unsigned(2) : (object)(long)Unsigned(1);
                }
                case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s since midnight
                {
                    Byte();
                    if (Byte() == 0) return DBNull.Value;
                    int days = (int)UInt32();
                    uint ticks = UInt32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                case 0x28: // DATEN: days since 0001-01-01
                    return Byte() == 0 ? DBNull.Value : DateTime.MinValue.AddDays(Unsigned(3)).ToString("yyyy-MM-dd");
                case 0x29: // TIMEN: units of 10^-scale seconds since midnight
                {
                    int scale = Byte();
                    int length = Byte();
                    if (length == 0) return DBNull.Value;
                    long units = (long)Unsigned(length);
                    return new DateTime((long)(units * Math.Pow(10, 7 - scale))).ToString("HH:mm:ss.fff");
                }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                {
                    var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : VarcharEncoding;
                    ushort maxLength = UInt16();
                    // The collation that comes with each character parameter is skipped:
                    // non-Unicode text is always read as code page 1252, where SQL Server uses
                    // that collation's code page.
                    Skip(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = UInt16();
                        return length == 0xFFFF ? DBNull.Value : Text(encoding, length);
                    }

                    // PLP: total length (all ones for NULL), then chunks up to a zero-length one.
                    if (UInt64() == ulong.MaxValue) return DBNull.Value;
                    var text = new StringBuilder();
                    for (uint chunk = UInt32(); chunk != 0; chunk = UInt32())
                    {
                        text.Append(Text(encoding, (int)chunk));
                    }

                    return text.ToString();
                }
                default:
                    throw new NotSupportedException($"TDS parameter type 0x{type:X2} is not supported.");
            }
        }
    }
}

/// <summary>Builds the tokens of a TDS answer, little-endian as TDS sends them.</summary>
public sealed class TokenWriter
{
    private readonly MemoryStream _stream = new MemoryStream();

    public byte[] ToArray() => _stream.ToArray();
    public void Bytes(params byte[] bytes) => _stream.Write(bytes);
    public void UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
    public void Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public void BVarChar(string text) { Bytes((byte)text.Length); Bytes(Encoding.Unicode.GetBytes(text)); }

    /// <summary>A token with a USHORT length before its data.</summary>
    public void Token(byte token, Action<TokenWriter> write)
    {
        var data = new TokenWriter();
        write(data);
        Bytes(token);
        UInt16((int)data._stream.Length);
        Bytes(data.ToArray());
    }

    public void EnvChange(byte type, Action<TokenWriter> write) =>
        Token(0xE3, w => { w.Bytes(type); write(w); });

    public void Done(byte token, ushort status, ushort command, long rows)
    {
        Bytes(token);
        UInt16(status);
        UInt16(command);
        Bytes(BitConverter.GetBytes(rows));
    }

    public void Error(string message) => Token(0xAA, w =>
    {
        // Every error goes out with this one number, state and class whatever caused it, where SQL
        // Server sends the number, state and severity of the actual error.
        w.Int32(50000);
        w.Bytes(1, 16);
        w.UInt16(message.Length);
        w.Bytes(Encoding.Unicode.GetBytes(message));
        w.BVarChar("SqlServer");
        w.BVarChar("");
        w.Int32(1);
    });

    /// <summary>
    /// COLMETADATA and the ROWs. SQLite values give the column types: integers as BIGINT, reals as
    /// FLOAT, anything else (or a mix) as NVARCHAR(MAX).
    /// </summary>
    public void ResultSet(List<string> columns, List<object[]> rows, byte[] collation)
    {
        var types = new Type[columns.Count];
        for (int c = 0; c < columns.Count; c++)
        {
            var kinds = rows.Select(r => r[c]).Where(v => v != DBNull.Value).Select(v => v.GetType()).Distinct().ToList();
            types[c] = kinds.Count == 1 && (kinds[0] == typeof(long) || kinds[0] == typeof(double)) ? kinds[0] : typeof(string);
        }

        Bytes(0x81);
        UInt16(columns.Count);
        for (int c = 0; c < columns.Count; c++)
        {
            Int32(0);
            UInt16(0x0001);
            if (types[c] == typeof(long)) Bytes(0x26, 8);
            else if (types[c] == typeof(double)) Bytes(0x6D, 8);
            else { Bytes(0xE7, 0xFF, 0xFF); Bytes(collation); }
            BVarChar(columns[c]);
        }

        foreach (var row in rows)
        {
            Bytes(0xD1);
            for (int c = 0; c < columns.Count; c++)
            {
                object value = row[c];
                if (types[c] != typeof(string))
                {
                    Bytes(value == DBNull.Value ? (byte)0 : (byte)8);
                    if (value != DBNull.Value) Bytes(types[c] == typeof(long) ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes((double)value));
                }
                else if (value == DBNull.Value)
                {
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                }
                else
                {
                    // A SQLite blob goes out as base64 text in this NVARCHAR(MAX) column, where
                    // SQL Server would send binary data.
                    var text = Encoding.Unicode.GetBytes(value is byte[] blob ? Convert.ToBase64String(blob) : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    Bytes(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0) { Int32(text.Length); Bytes(text); }
                    Int32(0);
                }
            }
        }
    }
}
