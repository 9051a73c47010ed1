using Xunit;

// Jobs 4-6: the Golden Gun in hand is the dueling pistol underneath, its wind-up shot and its one-shot kill.
public class HandTests
{
    private static readonly string[] Aimed = { "cheats on", "giveGoldenGun", "select 1", "aim", "use" };

    [Fact]
    public void HeldGoldenGunIsTheDuelingPistolAndStaysAGoldenGunWhenDropped()
    {
        using var game = new GameFolder();
        string output = game.Run("cheats on", "giveGoldenGun", "select 1", "hand", "drop", "hotbar", "pickup", "hotbar");
        Assert.Contains("Local player's left hand: DuelingPistol(Clone) (Gun)", GameFolder.After(output, "hand"));
        Assert.Contains("Local player dropped a pickup of item 7700 (1 use(s))", GameFolder.After(output, "drop"));
        Assert.Contains("Local player got a Golden Gun (1 use(s)) in slot 1.", GameFolder.After(output, "pickup"));
    }

    [Fact]
    public void ShotFiresAfterTheWindUpAndEliminates()
    {
        using var game = new GameFolder();
        string output = game.Run(Aimed.Concat(new[] { "wait 2", "players", "wait 1.5", "players", "hotbar" }).ToArray());
        Assert.Contains("Golden gun: firing in 3 seconds...", GameFolder.After(output, "use"));
        Assert.DoesNotContain("fired!", output[..output.IndexOf("> players")]);
        Assert.Contains("Remote player: standing", GameFolder.After(output, "players"));
        string fired = GameFolder.After(output, "wait 1.5");
        Assert.Contains("Remote player is eliminated by Local player.", fired);
        Assert.Contains("Golden gun: fired!", fired);
        Assert.Contains("slot 1: empty", GameFolder.After(output, "hotbar"));
    }

    [Fact]
    public void StoppingToAimDuringTheWindUpCancelsTheShotAndKeepsTheUse()
    {
        using var game = new GameFolder();
        string output = game.Run(Aimed.Concat(new[] { "wait 1", "stopaim", "wait 3", "players", "hotbar" }).ToArray());
        Assert.Contains("Golden gun: shot cancelled", GameFolder.After(output, "stopaim"));
        Assert.Contains("Remote player: standing", GameFolder.After(output, "players"));
        Assert.Contains("slot 1: Golden Gun, 1 use(s)", GameFolder.After(output, "hotbar"));
    }

    [Theory]
    [InlineData("true", "Remote player: eliminated")]
    [InlineData("false", "Remote player: knocked down")]
    public void WithNoDelayTheShotFiresAtOnceAndOneShotKillDecidesTheHit(string oneShotKill, string target)
    {
        using var game = new GameFolder();
        game.Set("FireDelaySeconds", "0");
        game.Set("OneShotKill", oneShotKill);
        string output = game.Run(Aimed.Append("players").ToArray());
        Assert.Contains("Golden gun: fired!", GameFolder.After(output, "use"));
        Assert.Contains(target, GameFolder.After(output, "players"));
    }

    [Fact]
    public void APlainDuelingPistolFiresAtOnceAndKnocksDown()
    {
        using var game = new GameFolder();
        string output = game.Run("cheats on", "give DUELING_PISTOL", "select 1", "aim", "use", "players");
        Assert.DoesNotContain("Golden gun", output);
        Assert.Contains("Remote player is knocked down by Local player.", GameFolder.After(output, "use"));
    }
}
