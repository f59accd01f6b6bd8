using NorviLin;

namespace QuaviTra;

// 抖音 IM 响应（im/fetch 的返回，或推送帧里解出的 payload）→ 可展示的弹幕。
// protobuf 由 NorviLin 解析，这里只挑聊天消息。
public static class DouyinIm
{
    public sealed class Parsed
    {
        /// <summary>NorviLin 解出的整个响应（免浏览器模式要里面的 cursor / internal_ext）。</summary>
        public ImFetchResult Fetch = new();
        /// <summary>"昵称：内容" 与本机收到的时间 HH:mm:ss。</summary>
        public List<(string Content, string Time)> Items = new();
    }

    public static Parsed ParseResponse(byte[] payload)
    {
        var res = new Parsed { Fetch = DouyinProto.ParseImFetch(payload) };
        var time = DateTime.Now.ToString("HH:mm:ss");
        foreach (var m in res.Fetch.Messages)
        {
            // 礼物、点赞、进场等其他消息不上报。
            if (m.Method != "WebcastChatMessage") continue;
            var (nick, text) = DouyinProto.ParseChat(m.Payload);
            if (DouyinProto.IsUsableChat(nick, text)) res.Items.Add((nick + "：" + text, time));
        }
        return res;
    }
}
