namespace WelsaNo.Tests;

/// <summary>The strings as the history window formats them; these fail too when the resources are not embedded as WelsaNo.Strings.</summary>
public sealed class LangTests
{
    [Fact]
    public void CapturesCountsOneAndMany()
    {
        Assert.Equal("1 capture", Lang.Captures(1));
        Assert.Equal("3 captures", Lang.Captures(3));
    }

    [Fact]
    public void EachFormattedStringTakesItsCallersArguments()
    {
        Assert.Contains(Lang.AppName, string.Format(Strings.History_Title, Lang.AppName));
        Assert.Contains("C:\\shot.png", string.Format(Strings.History_Saved, "C:\\shot.png"));
        Assert.Contains("7", string.Format(Strings.History_ClearedMany, 7));
        Assert.Equal("2 captures · 3 MB used · keeps the newest 100", string.Format(Strings.History_Status, Lang.Captures(2), 3, 100));
    }
}
