using TweakGuard;
using Xunit;

public class KeyCodecTests
{
    [Fact]
    public void NormalizeKeyKeepsTwelveUpperCaseKeyCharacters()
    {
        Assert.Equal("ABCD1234EFGH", KeyCodec.NormalizeKey(" abcd-1234 efgh-99 "));
        Assert.True(KeyCodec.IsCanonicalLength(KeyCodec.NormalizeKey("abcd-1234-efgh")));
        Assert.False(KeyCodec.IsCanonicalLength(KeyCodec.NormalizeKey("abcd-1234")));
    }

    [Fact]
    public void FormatKeyGroupsByFourWithTheLastShorter()
    {
        string separator = App.Text.StringTable.GroupSeparator();
        Assert.Equal("ABCD" + separator + "1234" + separator + "EF", KeyCodec.FormatKey("ABCD1234EF"));
    }
}
