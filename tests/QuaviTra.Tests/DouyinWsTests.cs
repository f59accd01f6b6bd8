/*
 * Builds base64-encoded push frames and checks that DouyinWs.Drain turns a JSON array of them into
 * timed chat items. Entries that are not usable chats or not base64 are skipped, and input that is
 * not such an array yields nothing.
 */
using NorviLin;

namespace QuaviTra.Tests;

public class DouyinWsTests
{
    private static string Frame(params byte[][] messages) =>
        Convert.ToBase64String(Pb.Vint(2, 1).Concat(Pb.Ld(7, "msg")).Concat(Pb.Ld(8, NorviLinTests.Gzip(messages.SelectMany(m => m).ToArray()))).ToArray());

    [Fact]
    public void Drain_reads_every_usable_chat_of_every_frame()
    {
        var gift = Pb.Ld(1, Pb.Ld(1, "WebcastGiftMessage").Concat(Pb.Ld(2, Pb.Ld(3, "x"))).ToArray());
        var json = "[\"" + Frame(NorviLinTests.Chat("小明", "你好"), gift, NorviLinTests.Chat("\u200B", "看不见")) + "\",\"@@not base64@@\",\"" +
                   Frame(NorviLinTests.Chat("阿花", "来了")) + "\"]";

        var items = DouyinWs.Drain(json);

        Assert.Equal(new[] { "小明：你好", "阿花：来了" }, items.Select(i => i.Content));
        Assert.All(items, i => Assert.Matches(@"^\d\d:\d\d:\d\d$", i.Time));
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("null")]
    [InlineData("{\"a\":1}")]
    [InlineData("not json")]
    public void Drain_of_an_empty_or_odd_queue_is_empty(string json) => Assert.Empty(DouyinWs.Drain(json));
}
