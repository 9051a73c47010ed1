/*
 * Tests run the plugin in a GameFolder and check the text that Run returns and the config file it
 * writes. Each test makes its own folder in a using declaration, so values written with Set apply
 * only to that test. Run can take commands, which are fed to the game in the order given.
 */
using Xunit;

// Jobs 1-3: the plugin's start, the Golden Gun as a game item, the give command.
public class StartTests
{
    [Fact]
    public void StartWritesEverySettingAndRegistersTheItemWithTheConfiguredUses()
    {
        using var game = new GameFolder();
        string output = game.Run();
        Assert.Contains("Golden Gun registered as item 7700 (1 use(s)), a copy of the DUELING_PISTOL.", output);
        string config = File.ReadAllText(game.ConfigPath);
        foreach (string key in new[] { "Uses", "FireDelaySeconds", "OneShotKill", "ModelFile", "TextureFile", "RotationDegrees", "PositionOffset",
                     "Scale", "TintModel", "IconFile", "AheadOfOwnBallPercent", "LeaderPercent", "BehindPercent", "FurtherBehindPercent",
                     "FarBehindPercent", "MobilityBoxesPercent", "AimSoundFile", "AimSoundVolume", "ShotSoundFile", "ShotSoundVolume" })
            Assert.Contains($"\n{key} = ", config);
        // Checks the whole block for one key: description, type, default, then the value.
        Assert.Contains("## How many uses a Golden Gun has. Takes effect the next time the game starts.\n# Setting type: Int32\n# Default value: 1\nUses = 1", config);

        // The same folder is run a second time, so the new value has to be read from the config
        // already written.
        game.Set("Uses", "3");
        Assert.Contains("Golden Gun registered as item 7700 (3 use(s))", game.Run());
    }

    [Fact]
    public void UsesBelowOneRegistersOneUse()
    {
        using var game = new GameFolder();
        // Zero is raised to one use when the item is registered.
        game.Set("Uses", "0");
        Assert.Contains("Golden Gun registered as item 7700 (1 use(s))", game.Run());
    }

    [Fact]
    public void GiveCommandNeedsCheats()
    {
        using var game = new GameFolder();
        // The give and hotbar commands appear both before and after cheats are turned on, so one
        // run covers both cases.
        string output = game.Run("giveGoldenGun", "hotbar", "cheats on", "giveGoldenGun", "hotbar");
        Assert.Contains("Cheats are off in the match rules, so no item is given.", GameFolder.After(output, "giveGoldenGun"));
        Assert.Contains("slot 1: empty", GameFolder.After(output, "hotbar"));
        // Slicing from the cheats command leaves only the second give and hotbar output.
        string given = output[output.IndexOf("> cheats on")..];
        Assert.Contains("Local player got a Golden Gun (1 use(s)) in slot 1.", given);
        Assert.Contains("slot 1: Golden Gun, 1 use(s)", given);
    }
}
