using System.Text;
using Xunit;

// Job 12: the Golden Gun's own aim and shot sounds.
public class SoundTests
{
    private static readonly string[] Shot = { "cheats on", "giveGoldenGun", "select 1", "aim", "use", "wait 3.1" };

    // A silent 8 kHz, 16-bit mono WAV.
    private static byte[] Wav(double seconds)
    {
        int bytes = (int)(16000 * seconds);
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + bytes); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(bytes); w.Write(new byte[bytes]);
        return wav.ToArray();
    }

    [Fact]
    public void AimAndShotFilesPlayAtTheHandAndTheBarrelEndInsteadOfTheGamesSounds()
    {
        using var game = new GameFolder();
        game.Write("golden_gun_aim.wav", Wav(0.5));
        game.Write("golden_gun_shot.wav", Wav(1.25));
        game.Set("AimSoundVolume", "2");
        string output = game.Run(Shot);
        Assert.Contains("Golden Gun: loaded aim sound golden_gun_aim.wav (0.5 s).", output);
        Assert.Contains("[FMOD] playing golden_gun_aim.wav at (-0.30, 1.20, 0.40), volume 1.60, distance 2-30 m", GameFolder.After(output, "aim"));
        Assert.Contains("[FMOD] playing golden_gun_shot.wav at (-0.30, 1.23, 0.53), volume 0.80, distance 8-120 m", GameFolder.After(output, "wait 3.1"));
        Assert.DoesNotContain("[FMOD Studio]", output);
    }

    [Fact]
    public void TheNewestOfTheSoundFilesPlays()
    {
        using var game = new GameFolder();
        game.Write("golden_gun_aim.wav", Wav(0.5), minutesAgo: 10);
        game.Write("golden_gun_aim.ogg", "OggS and the rest of an Ogg file");
        Assert.Contains("[FMOD] playing golden_gun_aim.ogg", game.Run(Shot));
    }

    [Fact]
    public void WithoutAFileOrWithOneThatIsNoSoundTheGamesSoundsPlay()
    {
        using var game = new GameFolder();
        string output = game.Run(Shot);
        Assert.Contains("[FMOD Studio] event:/Items/DuelingPistolAim started", GameFolder.After(output, "aim"));
        Assert.Contains("[FMOD Studio] event:/Items/DuelingPistolShot started", GameFolder.After(output, "wait 3.1"));

        game.Write("golden_gun_shot.wav", "just text");
        output = game.Run(Shot);
        Assert.Contains("couldn't read the shot sound golden_gun_shot.wav (ERR_FORMAT), using the game's sound.", output);
        Assert.Contains("[FMOD Studio] event:/Items/DuelingPistolShot started", GameFolder.After(output, "wait 3.1"));
    }
}
