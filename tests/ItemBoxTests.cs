using System.Text.RegularExpressions;
using Xunit;

// Jobs 9-11: the Golden Gun in the item boxes, the match setup odds menu and the pause menu.
public class ItemBoxTests
{
    private static int Given(string output, string command) =>
        int.Parse(Regex.Match(GameFolder.After(output, command), @"Golden Gun: (\d+) \(").Groups[1].Value);

    [Fact]
    public void GoldenGunIsInEveryTabsPoolAtItsChance()
    {
        using var game = new GameFolder();
        string output = game.Run("itembox 4 2000");
        foreach ((int tab, string share) in new[] { (0, "0%"), (1, "2%"), (2, "4%"), (3, "6%"), (4, "8%"), (5, "0%") })
            Assert.Matches($"Loot table tab {tab} [^\n]*: GoldenGun {share},", output);
        int given = Given(output, "itembox 4 2000");
        Assert.InRange(given, 120, 200);   // 8% of 2000 is 160
        Assert.Equal(given, Regex.Matches(output, "Golden Gun: an item box gave one out.").Count);
    }

    [Fact]
    public void ALargeChanceMeetsTheWeightClampInTheDefaultAndTheInUsePool()
    {
        using var game = new GameFolder();
        game.Set("FarBehindPercent", "95");
        string output = game.Run("itembox 4 2000");
        Assert.Matches("Loot table tab 4 [^\n]*: GoldenGun 50%,", output);   // 95% of 100 is 1900, clamped to 100
        Assert.InRange(Given(output, "itembox 4 2000"), 900, 1100);
    }

    [Fact]
    public void OddsMenuHasAGoldenGunRowWhoseChangedChanceShowsInThePauseMenuAndIsSaved()
    {
        using var game = new GameFolder();
        string output = game.Run("odds", "pause", "odds 2 7700 20", "pause");
        Assert.Contains("odds row 'Golden Gun': 0% 2% 4% 6% 8% 0%", GameFolder.After(output, "odds"));
        Assert.Contains("Golden Gun probability: icon 'Golden Gun Icon', marker hidden", GameFolder.After(output, "pause"));
        string changed = GameFolder.After(output[output.IndexOf("> odds 2")..], "pause");
        Assert.Contains("Golden Gun probability: icon 'Golden Gun Icon', marker shown", changed);
        Assert.Contains("<color=#4E9444>20% behind 50m</color>", changed);
        Assert.Contains("<color=#312F2F>2% in the lead</color>", changed);
        Assert.Contains("<color=#96928F>0% ahead of own ball</color>", changed);

        Assert.Contains("odds row 'Golden Gun': 0% 2% 20% 6% 8% 0%", game.Run("odds"));
    }
}
