/*
 * Decodes protobuf replies and push frames, which may be gzip-compressed, into ImMessage lists,
 * and builds the heartbeat and ack frames sent back. ParseImFetch handles one fetch reply and
 * ParsePushFrame handles one socket frame. Both pass each field-1 entry to ParseMessage, which
 * yields a method name plus a payload that is still encoded. A chat payload can then go through
 * ParseChat and IsUsableChat. The log id and internal ext taken from a push frame are the values
 * BuildAck puts into the ack. All field walking is done by Pb, so malformed input gives partial or
 * empty results.
 */
using System.Text;

namespace NorviLin;

/// <summary>
/// A method name paired with the payload bytes, which are left encoded for callers to decode.
/// </summary>
public readonly struct ImMessage
{
    public readonly string Method;
    public readonly byte[] Payload;
    public ImMessage(string method, byte[] payload) { Method = method; Payload = payload; }
}

public sealed class ImFetchResult
{
    public int StatusCode;
    public string Cursor = "";
    public string InternalExt = "";
    public string WssBase = "";
    public List<ImMessage> Messages = new();
    /// <summary>
    /// Raw keeps the bytes exactly as received, before any gunzip.
    /// </summary>
    public byte[] Raw = Array.Empty<byte>();
}

public sealed class PushFrame
{
    public ulong LogId;
    public string PayloadType = "";
    public string InternalExt = "";
    public byte[] Payload = Array.Empty<byte>();   // gunzip 后的 body
    public List<ImMessage> Messages = new();
}

public static class DouyinProto
{
    /// <summary>
    /// Field 7 holding the text "hb": key byte 0x3A (7&lt;&lt;3|2), length 0x02, then the two
    /// letters.
    /// </summary>
    public static readonly byte[] Heartbeat = Pb.Ld(7, "hb");

    public static ImFetchResult ParseImFetch(byte[] raw)
    {
        var res = new ImFetchResult { Raw = raw };
        // A failed gunzip gives an empty body, so the result then keeps only Raw and default
        // values.
        var body = Pb.GunzipIfGzip(raw);
        if (body.Length == 0) return res;
        foreach (var f in Pb.Fields(body))
        {
            switch (f.Field)
            {
                // The when guards skip varint entries that use these field numbers.
                case 1 when f.Raw != null:
                    if (ParseMessage(f.Raw) is { } m) res.Messages.Add(m);
                    break;
                case 2 when f.Raw != null: res.Cursor = Encoding.UTF8.GetString(f.Raw); break;
                case 5 when f.Raw != null: res.InternalExt = Encoding.UTF8.GetString(f.Raw); break;
                case 10: case 14:   // pushServer / wsUrlList[]：只保留第一条 wss:// 地址
                    if (f.Raw != null && res.WssBase.Length == 0)   // 取首条
                    {
                        string u = Encoding.UTF8.GetString(f.Raw);
                        if (u.StartsWith("wss://", StringComparison.Ordinal)) res.WssBase = u;
                    }
                    break;
                // 3 lastTime、4 internalCursor：忽略
            }
        }
        return res;
    }

    /// <summary>
    /// Returns null unless both field 1 (method) and field 2 (payload) are present as bytes; a
    /// repeated field keeps its last value.
    /// </summary>
    private static ImMessage? ParseMessage(byte[] buf)
    {
        string? m = null; byte[]? p = null;
        foreach (var f in Pb.Fields(buf))
        {
            if (f.Field == 1 && f.Raw != null) m = Encoding.UTF8.GetString(f.Raw);
            else if (f.Field == 2 && f.Raw != null) p = f.Raw;
        }
        return m == null || p == null ? null : new ImMessage(m, p);
    }

    /// <summary>
    /// The frame itself is read without gunzip; only the field-8 payload is decompressed, and its
    /// field-1 entries become Messages.
    /// </summary>
    public static PushFrame ParsePushFrame(byte[] raw)
    {
        var pf = new PushFrame();
        byte[]? body = null;
        foreach (var f in Pb.Fields(raw))
        {
            // Raw == null selects the varint form of field 2.
            if (f.Field == 2 && f.Raw == null) pf.LogId = f.Num;                  // wire0 varint
            else if (f.Field == 5 && f.Raw != null)                               // headersList
            {
                // Each header entry holds a key in field 1 and a value in field 2; only the
                // im-internal_ext value is kept, and a later matching header overwrites an earlier
                // one.
                if (Pb.GetString(f.Raw, 1) == "im-internal_ext") pf.InternalExt = Pb.GetString(f.Raw, 2) ?? "";
            }
            else if (f.Field == 7 && f.Raw != null) pf.PayloadType = Encoding.UTF8.GetString(f.Raw);
            else if (f.Field == 8 && f.Raw != null) body = f.Raw;                 // payload bytes
        }
        if (body == null) return pf;
        var decoded = Pb.GunzipIfGzip(body);
        // Stored before the empty check, so a failed gunzip leaves both Payload and Messages
        // empty.
        pf.Payload = decoded;
        if (decoded.Length == 0) return pf;
        foreach (var f in Pb.Fields(decoded))
        {
            if (f.Field == 1 && f.Raw != null)
                if (ParseMessage(f.Raw) is { } m) pf.Messages.Add(m);
        }
        return pf;
    }

    /// <summary>
    /// Uses the same layout that ParsePushFrame reads: varint log id in field 2, "ack" as the type
    /// in field 7, and the internal ext as the field-8 payload; logId 5 starts with 0x10 0x05.
    /// </summary>
    public static byte[] BuildAck(ulong logId, string internalExt)
    {
        var o = new List<byte>();
        o.AddRange(Pb.Vint(2, logId));
        o.AddRange(Pb.Ld(7, "ack"));
        o.AddRange(Pb.Ld(8, internalExt));
        return o.ToArray();
    }

    public static (string nick, string text) ParseChat(byte[] body)
    {
        // 字段：common(1) / user(2) / content(3)；昵称取 user 里的 field 3
        string nick = "";
        string text = "";
        foreach (var f in Pb.Fields(body))
        {
            // The nick comes from field 3 inside the user sub-message, not from the top level; a
            // missing user or content leaves an empty string.
            if (f.Field == 2 && f.Raw != null) nick = Pb.GetString(f.Raw, 3) ?? "";
            else if (f.Field == 3 && f.Raw != null) text = Encoding.UTF8.GetString(f.Raw);
        }
        return (nick, text);
    }

    /// <summary>可展示的弹幕：内容非空，且昵称含有空白和零宽字符以外的可见字符。</summary>
    public static bool IsUsableChat(string nick, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        foreach (char c in nick)
            if (!char.IsWhiteSpace(c) && c != '\u200B' && c != '\u200C' && c != '\u200D' && c != '\u034F' && c != '\u0489') return true;
        return false;
    }
}
