using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// Jobs 7-8: the Golden Gun's name in every language, the hotbar and while spectating; its icon.
public class NameIconTests
{
    [Fact]
    public void NameShowsInTheHotbarAndPopupInEveryLanguageAndWhileSpectating()
    {
        using var game = new GameFolder();
        string output = game.Run("cheats on", "giveGoldenGun", "select 1", "hotbar", "language de", "wait 1.5", "select 1", "hotbar",
            "give DUELING_PISTOL", "select 2", "remote give 7700", "remote select 1", "spectate", "hotbar");
        Assert.Contains("slot 1: Golden Gun, 1 use(s)", GameFolder.After(output, "hotbar"));
        Assert.Contains("popup: Golden Gun", GameFolder.After(output, "hotbar"));
        string german = GameFolder.After(output[output.IndexOf("> wait 1.5")..], "hotbar");
        Assert.Contains("slot 1: Golden Gun", german);
        Assert.Contains("popup: Golden Gun", german);
        Assert.Contains("popup: Golden Gun", GameFolder.After(output[output.IndexOf("> spectate")..], "hotbar"));
    }

    // The icon of slot 1: its name, width, height and average colour.
    private static (string name, int width, int height, float[] rgb) Icon(string output)
    {
        Match m = Regex.Match(output, @"slot 1: [^\n]*icon '([^']*)' (\d+)x(\d+), average RGBA\(([\d.]+), ([\d.]+), ([\d.]+)");
        Assert.True(m.Success, output);
        float F(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return (m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), new[] { F(4), F(5), F(6) });
    }

    [Fact]
    public void IconIsTheTintedDuelingPistolIconOrTheIconFile()
    {
        using var game = new GameFolder();
        var tinted = Icon(game.Run("cheats on", "giveGoldenGun", "hotbar"));
        Assert.Equal(("Golden Gun Icon", 64, 64), (tinted.name, tinted.width, tinted.height));
        Assert.True(tinted.rgb[0] > tinted.rgb[1] && tinted.rgb[1] > tinted.rgb[2] + 0.3f, "not gold");

        game.Write("golden_gun_icon.png", GameFolder.Png(256, 256, 10, 200, 30));
        var own = Icon(game.Run("cheats on", "giveGoldenGun", "hotbar"));
        Assert.Equal(("Golden Gun Custom Icon", 256, 256), (own.name, own.width, own.height));
        Assert.InRange(own.rgb[1], 0.77f, 0.8f);   // 200 / 255
    }

    [Fact]
    public void IconFileThatIsNoPictureIsLoggedAndTheTintedIconKept()
    {
        using var game = new GameFolder();
        game.Write("golden_gun_icon.png", "not a picture");
        string output = game.Run("cheats on", "giveGoldenGun", "hotbar");
        Assert.Contains("isn't a PNG or JPG, using the DUELING_PISTOL icon.", output);
        Assert.Equal("Golden Gun Icon", Icon(output).name);
    }
}
