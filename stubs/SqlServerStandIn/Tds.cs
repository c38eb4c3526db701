// Stands in for the production SQL Server: the TDS 7.x wire format (packets, tokens, value encodings)
// that System.Data.SqlClient speaks, without TLS.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

static class PacketType
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
}

/// <summary>One client message: all packets up to the one with the end-of-message bit.</summary>
sealed class TdsMessage
{
    public byte Type;
    public bool ResetConnection;
    public byte[] Data = Array.Empty<byte>();
}

/// <summary>Reads whole messages from the socket.</summary>
sealed class TdsReader
{
    readonly Stream _s;
    public TdsReader(Stream s) { _s = s; }

    public TdsMessage? Read()
    {
        var msg = new TdsMessage();
        var body = new MemoryStream();
        var header = new byte[8];
        bool first = true;
        while (true)
        {
            if (!ReadExact(header, 8)) return null;
            int len = (header[2] << 8) | header[3];
            if (len < 8) return null;
            var payload = new byte[len - 8];
            if (!ReadExact(payload, payload.Length)) return null;
            if (first)
            {
                msg.Type = header[0];
                msg.ResetConnection = (header[1] & 0x18) != 0;
                first = false;
            }
            body.Write(payload);
            if ((header[1] & 0x01) != 0) break;
        }
        msg.Data = body.ToArray();
        return msg;
    }

    bool ReadExact(byte[] buf, int n)
    {
        int off = 0;
        while (off < n)
        {
            int r = _s.Read(buf, off, n - off);
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }
}

/// <summary>Cursor over a message body, little-endian as TDS is.</summary>
sealed class ByteCursor
{
    public readonly byte[] B;
    public int Pos;
    public ByteCursor(byte[] b, int pos = 0) { B = b; Pos = pos; }
    public bool End => Pos >= B.Length;
    public byte U8() => B[Pos++];
    public ushort U16() { var v = (ushort)(B[Pos] | (B[Pos + 1] << 8)); Pos += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(B, Pos); Pos += 4; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(B, Pos); Pos += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(B, Pos); Pos += 8; return v; }
    public ulong U64() { var v = BitConverter.ToUInt64(B, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(B, Pos, r, 0, n); Pos += n; return r; }
    public string Utf16(int chars) { var s = Encoding.Unicode.GetString(B, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Utf16(U8());
    public string UsVarChar() => Utf16(U16());

    /// <summary>Skips ALL_HEADERS and returns the transaction descriptor if one was sent.</summary>
    public long SkipAllHeaders()
    {
        long descriptor = 0;
        int start = Pos;
        int total = I32();
        while (Pos < start + total)
        {
            int hlen = I32();
            int hstart = Pos - 4;
            ushort htype = U16();
            if (htype == 2) descriptor = I64();
            Pos = hstart + hlen;
        }
        Pos = start + total;
        return descriptor;
    }
}

/// <summary>Type information of a parameter or TVP column, as the client describes it.</summary>
sealed class TypeInfo
{
    public byte Type;
    public int MaxLen;
    public byte Precision, Scale;
    public bool Plp;
    public string? TvpTypeName;
    public List<(string Name, TypeInfo Type)>? TvpColumns;

    public static TypeInfo Read(ByteCursor c)
    {
        var t = new TypeInfo { Type = c.U8() };
        switch (t.Type)
        {
            case 0x1F: t.MaxLen = 0; break;
            case 0x30: case 0x32: t.MaxLen = 1; break;
            case 0x34: t.MaxLen = 2; break;
            case 0x38: case 0x3A: case 0x3B: case 0x7A: t.MaxLen = 4; break;
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: t.MaxLen = 8; break;
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x2F: case 0x27: case 0x2D: case 0x25:
                t.MaxLen = c.U8(); break;
            case 0x37: case 0x3F: case 0x6A: case 0x6C:
                t.MaxLen = c.U8(); t.Precision = c.U8(); t.Scale = c.U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: t.Scale = c.U8(); break;
            case 0xA5: case 0xAD:
                t.MaxLen = c.U16(); t.Plp = t.MaxLen == 0xFFFF; break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                t.MaxLen = c.U16(); t.Plp = t.MaxLen == 0xFFFF; c.Bytes(5); break;
            case 0xF3:
                {
                    c.BVarChar();
                    string schema = c.BVarChar();
                    string name = c.BVarChar();
                    t.TvpTypeName = name;
                    t.TvpColumns = new List<(string, TypeInfo)>();
                    ushort count = c.U16();
                    if (count != 0xFFFF)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            c.U32(); c.U16();
                            var ct = Read(c);
                            string cn = c.BVarChar();
                            t.TvpColumns.Add((cn, ct));
                        }
                    }
                    while (true)
                    {
                        byte tok = c.U8();
                        if (tok == 0x00) break;
                        if (tok == 0x10) { int n = c.U16(); for (int i = 0; i < n; i++) c.U16(); }
                        else if (tok == 0x11) { int n = c.U16(); for (int i = 0; i < n; i++) { c.U16(); c.U8(); } }
                        else throw new InvalidDataException("TVP token " + tok);
                    }
                    break;
                }
            default:
                throw new NotSupportedException($"parameter type 0x{t.Type:X2}");
        }
        return t;
    }

    /// <summary>Reads one value of this type; TVPs come back as a list of rows.</summary>
    public object? ReadValue(ByteCursor c)
    {
        switch (Type)
        {
            case 0x1F: return null;
            case 0x30: return (int)c.U8();
            case 0x32: return c.U8() != 0;
            case 0x34: return (int)(short)c.U16();
            case 0x38: return c.I32();
            case 0x7F: return c.I64();
            case 0x3B: { var v = BitConverter.ToSingle(c.B, c.Pos); c.Pos += 4; return (double)v; }
            case 0x3E: { var v = BitConverter.ToDouble(c.B, c.Pos); c.Pos += 8; return v; }
            case 0x3D: return DateTimeFromTds(c.I32(), c.U32());
            case 0x3A: { int days = c.U16(); int mins = c.U16(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); }
            case 0x3C: { long hi = c.I32(); uint lo = c.U32(); return ((hi << 32) | lo) / 10000m; }
            case 0x7A: return c.I32() / 10000m;
        }
        if (Type == 0xF3)
        {
            var rows = new List<object?[]>();
            while (true)
            {
                byte tok = c.U8();
                if (tok == 0x00) break;
                var row = new object?[TvpColumns!.Count];
                for (int i = 0; i < row.Length; i++) row[i] = TvpColumns[i].Type.ReadValue(c);
                rows.Add(row);
            }
            return rows;
        }
        if (Plp)
        {
            ulong total = c.U64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                uint chunk = c.U32();
                if (chunk == 0) break;
                ms.Write(c.B, c.Pos, (int)chunk);
                c.Pos += (int)chunk;
            }
            return Decode(ms.ToArray());
        }
        int len;
        if (Type == 0xA5 || Type == 0xAD || Type == 0xA7 || Type == 0xAF || Type == 0xE7 || Type == 0xEF)
        {
            len = c.U16();
            if (len == 0xFFFF) return null;
        }
        else
        {
            len = c.U8();
            if (len == 0) return null;
        }
        var b = c.Bytes(len);
        var bc = new ByteCursor(b);
        switch (Type)
        {
            case 0x26: return len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x68: return b[0] != 0;
            case 0x6D: return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x6E: return len == 4 ? BitConverter.ToInt32(b) / 10000m : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
            case 0x6F: return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)) : DateTimeFromTds(bc.I32(), bc.U32());
            case 0x37: case 0x3F: case 0x6A: case 0x6C:
                {
                    var mag = new byte[len];
                    Array.Copy(b, 1, mag, 0, len - 1);
                    var bi = new BigInteger(mag);
                    if (b[0] == 0) bi = -bi;
                    return (decimal)bi / (decimal)BigInteger.Pow(10, Scale);
                }
            case 0x28: return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
            case 0x2A:
                {
                    int tl = len - 3;
                    var tb = new byte[8]; Array.Copy(b, 0, tb, 0, tl);
                    long ticks = BitConverter.ToInt64(tb) * (long)Math.Pow(10, 7 - Scale);
                    int days = b[tl] | (b[tl + 1] << 8) | (b[tl + 2] << 16);
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                }
            case 0x24: return new Guid(b);
            default: return Decode(b);
        }
    }

    object Decode(byte[] b)
    {
        if (Type == 0xE7 || Type == 0xEF) return Encoding.Unicode.GetString(b);
        if (Type == 0xA7 || Type == 0xAF || Type == 0x27 || Type == 0x2F) return Encoding.Latin1.GetString(b);
        return b;
    }

    public static DateTime DateTimeFromTds(int days, uint ticks300) =>
        new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks300 * (10_000_000.0 / 300)));
}

/// <summary>Builds the server's reply (a token stream) and sends it as packets.</summary>
sealed class TdsWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream _buf = new();
    public int PacketSize = 4096;

    public void U8(byte v) => _buf.WriteByte(v);
    public void U16(int v) { _buf.WriteByte((byte)v); _buf.WriteByte((byte)(v >> 8)); }
    public void I32(int v) => _buf.Write(BitConverter.GetBytes(v));
    public void U32(uint v) => _buf.Write(BitConverter.GetBytes(v));
    public void I64(long v) => _buf.Write(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => _buf.Write(b);
    public void BVarChar(string s) { U8((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public long Length => _buf.Length;

    public void Done(byte token, ushort status, ushort curCmd, long rows)
    {
        U8(token); U16(status); U16(curCmd); I64(rows);
    }

    public void Error(int number, string message, byte cls = 16, byte state = 1)
    {
        var text = Encoding.Unicode.GetBytes(message);
        var server = Encoding.Unicode.GetBytes("STANDIN");
        U8(0xAA);
        U16(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4);
        I32(number); U8(state); U8(cls);
        U16(message.Length); Bytes(text);
        // The server name is always STANDIN, the procedure name is empty and the line number is
        // always 1. SQL Server fills in its own server name and the line within the batch where
        // the error arose.
        U8((byte)"STANDIN".Length); Bytes(server);
        U8(0);
        I32(1);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        U8(0xE3);
        U16(1 + newValue.Length + oldValue.Length);
        U8(type); Bytes(newValue); Bytes(oldValue);
    }

    public static byte[] BVarCharBytes(string s)
    {
        var b = new byte[1 + s.Length * 2];
        b[0] = (byte)s.Length;
        Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
        return b;
    }

    public static byte[] BVarByte(byte[] v)
    {
        var b = new byte[1 + v.Length];
        b[0] = (byte)v.Length;
        v.CopyTo(b, 1);
        return b;
    }

    /// <summary>Sends everything written so far as one reply message and clears the buffer.</summary>
    public void Flush(Stream s)
    {
        var data = _buf.ToArray();
        _buf.SetLength(0);
        int max = Math.Max(512, PacketSize) - 8;
        int off = 0;
        byte id = 1;
        var outBuf = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - off);
            bool last = off + n >= data.Length;
            outBuf.WriteByte(PacketType.Reply);
            outBuf.WriteByte((byte)(last ? 1 : 0));
            outBuf.WriteByte((byte)((n + 8) >> 8));
            outBuf.WriteByte((byte)(n + 8));
            outBuf.WriteByte(0); outBuf.WriteByte(0x33);
            outBuf.WriteByte(id++); outBuf.WriteByte(0);
            outBuf.Write(data, off, n);
            off += n;
        } while (off < data.Length);
        var o = outBuf.ToArray();
        s.Write(o, 0, o.Length);
        s.Flush();
    }
}
