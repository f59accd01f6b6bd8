/*
 * Checks that Dpapi.Protect output decrypts back to the same text, and that a blob with one
 * flipped bit or non-base64 input yields an empty string.
 */
namespace QuaviTra.Tests;

public class DpapiTests
{
    [Fact]
    public void Protect_round_trips_and_a_tampered_blob_gives_nothing()
    {
        var enc = Dpapi.Protect("密码 pw-123");
        Assert.NotEqual("", enc);
        Assert.Equal("密码 pw-123", Dpapi.Unprotect(enc));

        var blob = Convert.FromBase64String(enc);
        blob[blob.Length - 1] ^= 1;
        Assert.Equal("", Dpapi.Unprotect(Convert.ToBase64String(blob)));
        Assert.Equal("", Dpapi.Unprotect("not base64!"));
    }
}
