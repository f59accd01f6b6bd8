/*
 * Pulls Douyin group-chat messages out of a browser page by wrapping its WebSocket constructor.
 * The page must be given HookJs first; only sockets created after that and whose URL contains
 * /webcast/im/push are tapped. Those sockets push each binary frame as base64 onto a page-global
 * queue, capped at 4000 entries, with counters in a second global. The host polls DrainJs to take
 * and clear the queue, then hands the JSON to Drain. Drain decodes each frame, ExtractPayload
 * takes field 8 of the frame and gunzips it if needed, and DouyinIm.ParseResponse turns the
 * payload into (Content, Time) pairs.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace QuaviTra;

// 抖音群聊走 WebSocket（/webcast/im/push）。
// 方案：注入一段 JS 包住 WebSocket 构造，把收到的二进制帧存成 base64 队列，
// 轮询取回后用 DouyinIm 的 protobuf 解析。
public static class DouyinWs
{
    // 幂等注入：保留原生 WebSocket 的构造语义与静态成员。
    public const string HookJs =
        "(function(){\n" +
        "  if (window.__teldezaWsHooked) return;\n" +
        "  window.__teldezaWsHooked = 1;\n" +
        "  window.__teldezaWsQ = [];\n" +
        "  window.__teldezaWsInfo = { n: 0, open: 0, frames: 0, drop: 0, url: \"\" };\n" +
        "  var O = window.WebSocket;\n" +
        "  if (!O) return;\n" +
        "  function W(u, p){\n" +
        "    var ws = (p === undefined) ? new O(u) : new O(u, p);\n" +
        "    try {\n" +
        "      if (String(u).indexOf('/webcast/im/push') >= 0) {\n" +
        "        window.__teldezaWsInfo.n++;\n" +
        "        window.__teldezaWsInfo.url = String(u).slice(0, 120);\n" +
        "        ws.addEventListener('open', function(){ window.__teldezaWsInfo.open++; });\n" +
        "        ws.addEventListener('message', function(ev){\n" +
        "          var d = ev.data;\n" +
        "          if (!d || d.byteLength === undefined) return;   // 字符串帧 = 心跳应答，跳过\n" +
        "          if (window.__teldezaWsQ.length >= 4000) { window.__teldezaWsInfo.drop++; return; }\n" +
        "          try {\n" +
        "            var b = new Uint8Array(d), s = '', CH = 0x8000;\n" +
        "            for (var i = 0; i < b.length; i += CH) {\n" +
        "              s += String.fromCharCode.apply(null, b.subarray(i, i + CH));\n" +
        "            }\n" +
        "            window.__teldezaWsQ.push(btoa(s));\n" +
        "            window.__teldezaWsInfo.frames++;\n" +
        "          } catch(e) { window.__teldezaWsInfo.drop++; }\n" +
        "        });\n" +
        "      }\n" +
        "    } catch(e) {}\n" +
        "    return ws;\n" +
        "  }\n" +
        "  W.prototype = O.prototype;\n" +
        "  W.CONNECTING = 0; W.OPEN = 1; W.CLOSING = 2; W.CLOSED = 3;\n" +
        "  window.WebSocket = W;\n" +
        "})()";

    // 取走队列（返回 JSON 数组，元素是 base64 字符串）并清空。
    public const string DrainJs = "(() => { var a = window.__teldezaWsQ || []; window.__teldezaWsQ = []; return JSON.stringify(a); })()";

    // 诊断用：推送连接情况（/webcast/im/push 建了几次、收到几帧、丢了几帧）。
    public const string InfoJs = "(() => JSON.stringify(window.__teldezaWsInfo || {n:0,open:0,frames:0,drop:0,url:''}))()";

    // 把 base64 数组解成消息列表；单帧内多条消息也全部取出。
    public static List<(string Content, string Time)> Drain(string json)
    {
        var res = new List<(string Content, string Time)>();
        // Empty input, "[]" or "null" returns an empty list without any JSON parsing.
        if (string.IsNullOrEmpty(json) || json == "[]" || json == "null") return res;
        // A failure outside the per-frame guards, such as malformed JSON, returns whatever
        // messages were collected up to that point.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return res;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Each bad element is skipped on its own, so one broken frame never discards the
                // rest of the batch. This covers non-strings, empty strings, bad base64, frames
                // without a payload and payloads that fail to parse.
                if (el.ValueKind != JsonValueKind.String) continue;
                var b64 = el.GetString();
                if (string.IsNullOrEmpty(b64)) continue;
                byte[] frame;
                try { frame = Convert.FromBase64String(b64); } catch { continue; }
                var payload = ExtractPayload(frame);
                if (payload == null || payload.Length == 0) continue;
                List<(string Content, string Time)> items;
                // One frame can carry several messages, and all of them are appended in queue
                // order.
                try { items = DouyinIm.ParseResponse(payload).Items; } catch { continue; }
                if (items.Count > 0) res.AddRange(items);
            }
        }
        catch { }
        return res;
    }

    // 从 PushFrame（最小 protobuf 解析）取出 payload(field 8, bytes)。
    // payload 是 gzip 则解压。
    internal static byte[] ExtractPayload(byte[] buf)
    {
        // Stays null if field 8 never appears; if field 8 repeats, the last occurrence wins.
        byte[] payload = null;
        int i = 0;
        while (i < buf.Length)
        {
            // The key is (field << 3) | wire type. Example: key byte 0x42 = 66 gives field 66 >> 3
            // = 8 and wire type 66 & 7 = 2, which is the length-delimited payload.
            if (!ReadVarint(buf, ref i, out var key)) break;
            int field = (int)(key >> 3), wt = (int)(key & 7);
            // Wire type 0 holds a varint value, which is read only to step past it.
            if (wt == 0) { if (!ReadVarint(buf, ref i, out _)) break; continue; }
            if (wt == 2)
            {
                if (!ReadVarint(buf, ref i, out var lLong)) break;
                int l = (int)lLong;
                // A negative length or one running past the buffer end stops the scan and keeps
                // any payload already found.
                if (l < 0 || i + l > buf.Length) break;
                if (field == 8) payload = buf.AsSpan(i, l).ToArray();
                i += l;
                continue;
            }
            // Fixed32 and fixed64 values are skipped by advancing the index. If that moves past
            // the end, the while condition ends the scan.
            if (wt == 5) { i += 4; continue; }
            if (wt == 1) { i += 8; continue; }
            // Wire types 3, 4, 6 and 7 stop the scan.
            break;
        }
        if (payload != null) payload = MaybeGunzip(payload);
        return payload;
    }

    internal static byte[] MaybeGunzip(byte[] b)
    {
        // Gzip is detected by its magic bytes 0x1f 0x8b. Non-gzip input, a failed decompression or
        // empty output all return the input unchanged.
        if (b.Length < 3 || b[0] != 0x1f || b[1] != 0x8b) return b;
        try
        {
            using var ms = new MemoryStream(b);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var dst = new MemoryStream();
            gz.CopyTo(dst);
            var r = dst.ToArray();
            return r.Length > 0 ? r : b;
        }
        catch { return b; }
    }

    private static bool ReadVarint(byte[] b, ref int i, out ulong val)
    {
        // Reads a base-128 varint: each byte adds its low 7 bits, least significant group first,
        // and a set high bit means another byte follows. Example: 0xAC 0x02 gives 0x2C | (0x02 <<
        // 7) = 44 + 256 = 300. Returns false if the buffer ends first or the shift reaches 64
        // bits, with the index left advanced.
        val = 0; int shift = 0;
        while (i < b.Length && shift < 64)
        {
            byte c = b[i++];
            val |= (ulong)(c & 0x7f) << shift;
            if ((c & 0x80) == 0) return true;
            shift += 7;
        }
        return false;
    }
}
