/*
 * Hand-builds protobuf messages with Pb and checks DouyinProto's parsers and frame builders. A
 * gzipped im/fetch body gives messages, cursor and internal ext. A push frame gives its log id,
 * header ext and gunzipped messages. Damaged input yields what was read before the damage instead
 * of an exception. Gzip and Chat are shared with DouyinWsTests.
 */
using System.IO.Compression;
using NorviLin;

namespace QuaviTra.Tests;

public class NorviLinTests
{
    internal static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        // The GZipStream is disposed before ToArray so its final block and trailer are in the
        // buffer; reading earlier would give a truncated stream.
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Message envelope: field 1 holds the method name, and field 2 holds a payload with the user
    /// in field 2 (nickname in its field 3) and the text in field 3.
    /// </summary>
    internal static byte[] Chat(string nick, string text) =>
        Pb.Ld(1, Pb.Ld(1, "WebcastChatMessage").Concat(Pb.Ld(2, Pb.Ld(2, Pb.Ld(3, nick)).Concat(Pb.Ld(3, text)).ToArray())).ToArray());

    [Fact]
    public void ImFetch_gzip_response_gives_messages_cursor_and_ext()
    {
        var body = Chat("小明", "你好").Concat(Pb.Ld(2, "c42")).Concat(Pb.Ld(5, "ext=1")).ToArray();
        var r = DouyinProto.ParseImFetch(Gzip(body));
        Assert.Equal("c42", r.Cursor);
        Assert.Equal("ext=1", r.InternalExt);
        var m = Assert.Single(r.Messages);
        Assert.Equal("WebcastChatMessage", m.Method);
        Assert.Equal(("小明", "你好"), DouyinProto.ParseChat(m.Payload));
    }

    [Fact]
    public void Push_frame_gives_log_id_ext_header_and_gunzipped_messages()
    {
        var header = Pb.Ld(5, Pb.Ld(1, "im-internal_ext").Concat(Pb.Ld(2, "fetch_time:1")).ToArray());
        var frame = Pb.Vint(2, 7777).Concat(header).Concat(Pb.Ld(7, "msg")).Concat(Pb.Ld(8, Gzip(Chat("a", "b").Concat(Chat("c", "d")).ToArray()))).ToArray();

        var pf = DouyinProto.ParsePushFrame(frame);

        Assert.Equal((7777UL, "msg", "fetch_time:1"), (pf.LogId, pf.PayloadType, pf.InternalExt));
        Assert.Equal(new[] { ("a", "b"), ("c", "d") }, pf.Messages.Select(m => DouyinProto.ParseChat(m.Payload)));
    }

    [Fact]
    public void Ack_and_heartbeat_frames_use_the_push_frame_fields()
    {
        var ack = Pb.Fields(DouyinProto.BuildAck(300, "ext"));
        Assert.Equal((2, 300UL), (ack[0].Field, ack[0].Num));
        Assert.Equal("ack", Pb.GetString(DouyinProto.BuildAck(300, "ext"), 7));
        Assert.Equal("ext", Pb.GetString(DouyinProto.BuildAck(300, "ext"), 8));
        // 0x3A is the protobuf key of field 7 with wire type 2, followed by length 2 and the bytes
        // of hb.
        Assert.Equal(new byte[] { 0x3A, 2, (byte)'h', (byte)'b' }, DouyinProto.Heartbeat);
    }

    [Fact]
    public void Truncated_or_broken_input_keeps_what_was_parsed_and_never_throws()
    {
        var good = Pb.Ld(2, "cur");
        // Take(3) keeps the key, the length 3 and only the first byte of ext, so the second field
        // is cut short.
        var cut = good.Concat(Pb.Ld(5, "ext").Take(3)).ToArray();
        Assert.Equal("cur", DouyinProto.ParseImFetch(cut).Cursor);
        Assert.Empty(DouyinProto.ParseImFetch(new byte[] { 0x1F, 0x8B, 1, 2 }).Messages);
        Assert.Empty(Pb.Fields(new byte[] { 0x0B }));
        Assert.Empty(DouyinProto.ParsePushFrame(Pb.Ld(8, new byte[] { 0x1F, 0x8B, 9 })).Messages);
    }

    [Theory]
    [InlineData("小明", "你好", true)]
    [InlineData("小明", "  ", false)]
    [InlineData("\u200B\u200D ", "你好", false)]
    [InlineData("", "你好", false)]
    public void Usable_chat_needs_text_and_a_visible_nickname(string nick, string text, bool usable) =>
        Assert.Equal(usable, DouyinProto.IsUsableChat(nick, text));
}
