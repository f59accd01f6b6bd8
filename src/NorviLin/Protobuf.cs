/*
 * A schema-less reader and writer for the protobuf wire format. Fields splits a buffer into
 * top-level PbField entries by reading varint keys with TryVarint, and GetBytes and GetString pick
 * a single field from that list. Nested messages are read by calling Fields again on a field's Raw
 * bytes. GunzipIfGzip decompresses only buffers that start with the gzip magic bytes. Varint, Ld
 * and Vint encode keys and values when building outgoing messages.
 */
using System.Text;

namespace NorviLin;

/// <summary>
/// Num holds the value for wire type 0 and Raw holds copied bytes for types 1, 2 and 5, so Raw ==
/// null marks a varint.
/// </summary>
public readonly struct PbField
{
    public readonly int Field;
    public readonly int WireType;
    public readonly ulong Num;        // wire0
    public readonly byte[]? Raw;      // wire1/2/5
    public PbField(int field, int wireType, ulong num, byte[]? raw)
    {
        Field = field; WireType = wireType; Num = num; Raw = raw;
    }
}

public static class Pb
{
    /// <summary>
    /// Reads 7-bit groups, lowest first, and advances i as it goes; 0xAC 0x02 gives 0x2C |
    /// 2&lt;&lt;7 = 300. Returns false if the span ends before a byte without the high bit, or
    /// after ten bytes that all have it set.
    /// </summary>
    public static bool TryVarint(ReadOnlySpan<byte> b, ref int i, out ulong v)
    {
        v = 0; int shift = 0;
        while (i < b.Length && shift < 64)
        {
            byte c = b[i++];
            v |= (ulong)(c & 0x7F) << shift;
            if ((c & 0x80) == 0) return true;
            shift += 7;
        }
        return false;
    }

    /// <summary>解析一级字段（不递归）</summary>
    public static List<PbField> Fields(ReadOnlySpan<byte> b)
    {
        // Parsing stops at the first key or value that is cut short, and at wire types 3, 4, 6 and
        // 7; the fields read up to that point are returned.
        var list = new List<PbField>();
        int i = 0;
        while (i < b.Length)
        {
            if (!TryVarint(b, ref i, out ulong keyv)) break;
            // The low three bits are the wire type and the rest is the field number; key 0x12
            // means field 2, wire type 2.
            int fn = (int)(keyv >> 3), wt = (int)(keyv & 7);
            switch (wt)
            {
                case 0:
                    if (!TryVarint(b, ref i, out ulong n0)) return list;
                    list.Add(new PbField(fn, wt, n0, null));
                    break;
                case 2:
                    if (!TryVarint(b, ref i, out ulong ln)) return list;
                    // The length is checked against the bytes left before slicing, so an oversized
                    // length ends parsing instead of throwing.
                    if (ln > (ulong)(b.Length - i)) return list;
                    // ToArray copies, so Raw stays valid apart from the source span.
                    var raw = b.Slice(i, (int)ln).ToArray();
                    i += (int)ln;
                    list.Add(new PbField(fn, wt, 0, raw));
                    break;
                case 5:
                    if (i + 4 > b.Length) return list;
                    // Fixed-width values are kept as raw bytes without conversion, and Num stays
                    // 0.
                    list.Add(new PbField(fn, wt, 0, b.Slice(i, 4).ToArray()));
                    i += 4;
                    break;
                case 1:
                    if (i + 8 > b.Length) return list;
                    list.Add(new PbField(fn, wt, 0, b.Slice(i, 8).ToArray()));
                    i += 8;
                    break;
                default:
                    return list;     // 未知 wiretype：停止，保住已解析部分
            }
        }
        return list;
    }

    public static byte[]? GetBytes(ReadOnlySpan<byte> b, int field)
    {
        // The first match wins; fixed-width fields also carry Raw, so they can match as well as
        // length-delimited ones.
        foreach (var f in Fields(b)) if (f.Field == field && f.Raw != null) return f.Raw;
        return null;
    }

    public static string? GetString(ReadOnlySpan<byte> b, int field)
    {
        var buf = GetBytes(b, field);
        return buf == null ? null : Encoding.UTF8.GetString(buf);
    }

    public static byte[] GunzipIfGzip(byte[] b)
    {
        // A buffer without the 0x1F 0x8B header, including one shorter than two bytes, is returned
        // as the same array.
        if (b.Length < 2 || b[0] != 0x1F || b[1] != 0x8B) return b;
        // Any decompression failure returns an empty array, which the parsers treat as nothing to
        // read.
        try
        {
            using var ms = new MemoryStream(b);
            using var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            using var outms = new MemoryStream();
            gz.CopyTo(outms);
            return outms.ToArray();
        }
        catch { return Array.Empty<byte>(); }  // 截断 gzip 会抛 IOException
    }

    // ---------------- 编码 ----------------

    public static byte[] Varint(ulong n)
    {
        // 300 encodes as 0xAC 0x02; 0 encodes as a single 0x00 because the do loop always runs
        // once.
        var outl = new List<byte>(10);
        do
        {
            byte bb = (byte)(n & 0x7F);
            n >>= 7;
            outl.Add(n != 0 ? (byte)(bb | 0x80) : bb);
        } while (n != 0);
        return outl.ToArray();
    }

    public static byte[] Ld(int fn, string s) => Ld(fn, Encoding.UTF8.GetBytes(s));
    public static byte[] Ld(int fn, byte[] data)
    {
        var o = new List<byte>();
        // The key is the field number shifted left by 3, with wire type 2; for field 7 that is
        // 0x3A.
        o.AddRange(Varint((ulong)((fn << 3) | 2)));
        o.AddRange(Varint((ulong)data.Length));
        o.AddRange(data);
        return o.ToArray();
    }
    public static byte[] Vint(int fn, ulong n)
    {
        var o = new List<byte>();
        // A wire type 0 key, so field 2 encodes as 0x10.
        o.AddRange(Varint((ulong)((fn << 3) | 0)));
        o.AddRange(Varint(n));
        return o.ToArray();
    }
}
