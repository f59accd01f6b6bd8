using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuaviTra;

/// <summary>
/// Extracts + classifies douyin room links for the "paste any host" input.
/// Pure, no network — the caller resolves a ShortUrl itself.
/// </summary>
public static class RoomLink
{
    /// <summary>
    /// The match stops at whitespace or a CJK ideograph, so a link glued to Chinese text ends where
    /// the text begins.
    /// </summary>
    static readonly Regex UrlRx = new(@"https?://[^\s\u4e00-\u9fff]+", RegexOptions.Compiled);
    /// <summary>
    /// Only matches at the start or after whitespace or CJK punctuation, so a host inside a longer
    /// URL already picked up by Urls is not scanned twice.
    /// </summary>
    static readonly Regex BareLiveRx = new(@"(?:^|[\s，。、；])live\.douyin\.com/([\w\-]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly char[] TailTrim =
        ['，', '。', ',', '.', ';', '；', '!', '！', '?', '？', '、', '：', ':', ')', '）', ']', '】', '}', '》', '」', '』', '"', '\'', '“', '”', '‘', '’', '…', '~'];

    /// <summary>Pull clean http(s) URLs out of a pasted block (CJK-trimmed, trailing punct cut, deduped).</summary>
    public static List<string> Urls(string raw)
    {
        var outl = new List<string>();
        if (string.IsNullOrWhiteSpace(raw)) return outl;
        foreach (Match m in UrlRx.Matches(raw))
        {
            // Trailing punctuation, closing brackets and quotes are cut, so "…/123）。" yields
            // "…/123".
            var u = m.Value.TrimEnd(TailTrim);
            // Fragments shorter than 12 characters are dropped; duplicates are compared
            // case-insensitively and the first spelling wins.
            if (u.Length >= 12 && !outl.Contains(u, StringComparer.OrdinalIgnoreCase))
                outl.Add(u);
        }
        return outl;
    }

    /// <summary>Which room parameter, if any, a single URL encodes.</summary>
    public static RoomCandidate? Classify(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var live = LiveRidRx.Match(url);
        if (live.Success)
        {
            var rid = live.Groups[1].Value;
            // A 6–14 digit path segment is taken as a webrid before the reserved-word check.
            if (IsDigits(rid, 6, 14)) return new(LinkKind.WebRid, rid);
            if (NotRid.Contains(rid, StringComparer.OrdinalIgnoreCase)) return null;
            // A mixed segment counts only when it has at least 6 characters and at least one
            // digit, which rules out plain words such as "ucenter".
            if (rid.Length >= 6 && rid.Any(char.IsDigit))
                return new(LinkKind.WebRid, rid);
        }
        var reflow = ReflowRx.Match(url);
        if (reflow.Success) return new(LinkKind.RoomId, reflow.Groups[1].Value);
        var usr = UserRx.Match(url);
        // "self" names the signed-in user's own page, not a room owner, so it gives no candidate.
        if (usr.Success && !usr.Groups[1].Value.Equals("self", StringComparison.OrdinalIgnoreCase))
            return new(LinkKind.SecUid, usr.Groups[1].Value);
        foreach (var host in ShortHosts)
            if (url.Contains(host, StringComparison.OrdinalIgnoreCase))
                return new(LinkKind.ShortUrl, url);
        // Last resort: the first 6–14 digit run anywhere in a douyin.com URL; a longer run fails
        // IsDigits and the next run is tried.
        if (url.Contains("douyin.com", StringComparison.OrdinalIgnoreCase))
            foreach (Match m in DigitsRx.Matches(url))
                if (IsDigits(m.Groups[1].Value, 6, 14)) return new(LinkKind.WebRid, m.Groups[1].Value);
        return null;
    }

    static readonly Regex LiveRidRx = new(@"live\.douyin\.com/([\w\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex ReflowRx = new(@"reflow/(\d{6,})", RegexOptions.Compiled);
    static readonly Regex UserRx = new(@"(?:www\.|m\.)?(?:douyin|iesdouyin)\.com/(?:share/)?user/([\w\-]{10,})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex DigitsRx = new(@"(\d{6,})", RegexOptions.Compiled);
    static readonly string[] ShortHosts = ["v.douyin.com"];
    static readonly string[] NotRid = ["ucenter", "download", "self", "user", "follow", "search", "category", "index", "home"];

    /// <summary>
    /// All plausible room candidates from free text, best first.
    /// live.douyin.com/&lt;rid&gt; → webrid; reflow/&lt;id&gt; → roomId; short url → resolve;
    /// bare digits → webrid; long digits → roomId.
    /// </summary>
    public static List<RoomCandidate> Candidates(string raw)
    {
        var outp = new List<RoomCandidate>();
        if (string.IsNullOrWhiteSpace(raw)) return outp;
        var text = raw.Trim();

        void Add(RoomCandidate? c)
        {
            if (c == null) return;
            // Kind and Value together identify a candidate, so the same value may appear once as
            // WebRid and once as RoomId.
            if (outp.Any(x => x.Kind == c.Kind && x.Value == c.Value)) return;
            outp.Add(c);
        }

        foreach (var url in Urls(text)) Add(Classify(url));

        // 裸 webcast/host/路径 粘贴(无 http 前缀,如 "live.douyin.com/36412419020 进入"):先扫 live URL。
        foreach (Match m in BareLiveRx.Matches(text))
        {
            var rid = m.Groups[1].Value;
            if (IsDigits(rid, 6, 14)) Add(new(LinkKind.WebRid, rid));
            else if (rid.Length >= 6 && rid.Any(char.IsDigit) && !NotRid.Contains(rid, StringComparer.OrdinalIgnoreCase))
                Add(new(LinkKind.WebRid, rid));
        }
        // 纯数字:6-14 位 = webrid;15+ = roomId。
        // A whole paste of only digits: 6–14 characters is a webrid, 15–24 a roomId, and 25 or
        // more is ignored.
        if (text.Length >= 6 && IsDigits(text, 6, 24))
        {
            if (text.Length >= 15) Add(new(LinkKind.RoomId, text));
            else Add(new(LinkKind.WebRid, text));
        }

        // best kind 优先:webrid > roomId > shortUrl > secUid
        var order = new Dictionary<LinkKind, int>
        {
            [LinkKind.WebRid] = 0,
            [LinkKind.RoomId] = 1,
            [LinkKind.ShortUrl] = 2,
            [LinkKind.SecUid] = 3,
        };
        // OrderBy is stable, so candidates of the same kind keep their discovery order.
        return outp.OrderBy(x => order[x.Kind]).ToList();
    }

    static bool IsDigits(string s, int min, int max)
    {
        if (s.Length < min || s.Length > max) return false;
        // Only ASCII 0–9 count; char.IsDigit would also accept other Unicode digits.
        foreach (var c in s) if (c < '0' || c > '9') return false;
        return true;
    }
}

/// <summary>What flavor of room parameter a pasted string encodes; the caller resolves ShortUrl.</summary>
public enum LinkKind { WebRid, RoomId, SecUid, ShortUrl }

public sealed record RoomCandidate(LinkKind Kind, string Value);
