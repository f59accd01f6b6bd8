/*
 * Checks how RoomLink turns pasted text into room candidates. Candidates puts a direct live-room
 * id ahead of a short link, even when the short link comes first in the text. Classify names the
 * id kind that a known link encodes, and bare digits are told apart by their length.
 */
namespace QuaviTra.Tests;

public class RoomLinkTests
{
    [Fact]
    public void Share_text_gives_the_live_room_first()
    {
        var c = RoomLink.Candidates("7- 长按复制此条消息，打开抖音搜索，查看TA的更多作品。https://v.douyin.com/iAbCdEf/ 主播正在直播：https://live.douyin.com/36412419020）。");
        Assert.Equal(new RoomCandidate(LinkKind.WebRid, "36412419020"), c[0]);
        Assert.Equal(new RoomCandidate(LinkKind.ShortUrl, "https://v.douyin.com/iAbCdEf/"), c[1]);
    }

    [Theory]
    [InlineData("https://www.douyin.com/user/MS4wLjABAAAAxyz123abc", LinkKind.SecUid, "MS4wLjABAAAAxyz123abc")]
    [InlineData("https://webcast.amemv.com/douyin/webcast/reflow/7312345678901234567?u=1", LinkKind.RoomId, "7312345678901234567")]
    [InlineData("https://live.douyin.com/ab12cd34", LinkKind.WebRid, "ab12cd34")]
    [InlineData("https://www.douyin.com/follow?room=1234567", LinkKind.WebRid, "1234567")]
    public void Classify_names_what_a_link_encodes(string url, LinkKind kind, string value) =>
        Assert.Equal(new RoomCandidate(kind, value), RoomLink.Classify(url));

    /// <summary>
    /// A live page without a room id, the user's own profile, and a numeric path on another host
    /// all give null.
    /// </summary>
    [Theory]
    [InlineData("https://live.douyin.com/ucenter")]
    [InlineData("https://www.douyin.com/user/self")]
    [InlineData("https://example.com/123456789")]
    public void Links_without_a_room_are_not_candidates(string url) => Assert.Null(RoomLink.Classify(url));

    [Theory]
    [InlineData("36412419020", LinkKind.WebRid)]
    [InlineData("7312345678901234567", LinkKind.RoomId)]
    [InlineData("live.douyin.com/36412419020 进入", LinkKind.WebRid)]
    public void Bare_text_is_classified_by_its_digits(string text, LinkKind kind) =>
        Assert.Equal(kind, Assert.Single(RoomLink.Candidates(text)).Kind);

    [Fact]
    public void Too_short_or_too_long_digits_and_empty_text_give_nothing()
    {
        // Five digits and twenty-five digits both fall outside the lengths taken as an id.
        Assert.Empty(RoomLink.Candidates("12345"));
        Assert.Empty(RoomLink.Candidates(new string('1', 25)));
        Assert.Empty(RoomLink.Candidates("  "));
    }
}
