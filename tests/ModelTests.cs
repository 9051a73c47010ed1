using Xunit;

// Jobs 13-16: the Golden Gun's own model files, fitted in hand and on the dropped pickup, reloaded on a change.
public class ModelTests
{
    private static readonly string[] Held = { "cheats on", "giveGoldenGun", "select 1", "hand" };

    // A bar 1 long along x: quads, negative indexes, texture coordinates.
    private const string Bar = "v 0 0 0\nv 1 0 0\nv 1 0.2 0\nv 0 0.2 0\nv 0 0 0.1\nv 1 0 0.1\nv 1 0.2 0.1\nv 0 0.2 0.1\n" +
                               "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 1/1 2/2 3/3 4/4\nf -4/1 -3/2 -2/3 -1/4\nf 1 2 6 5\nf 4 3 7 8\n";

    // Two triangles 2 long along x, each with its own material: a red one with a picture, and a blue one
    // with a golden metal shine. `buffer` says where the binary part is ("" for a .glb's own).
    private static (string json, byte[] binary) TwoParts(Func<byte[], string> buffer)
    {
        float[] floats = { 0, 0, 0, 2, 0, 0, 0, 0.5f, 0, 0, 0, 0.2f, 2, 0, 0.2f, 0, 0.5f, 0.2f, 0, 0, 1, 0, 0, 1 };
        byte[] png = GameFolder.Png(2, 2, 255, 255, 255);
        byte[] binary = floats.SelectMany(BitConverter.GetBytes).Concat(png).ToArray();
        string json = """
            {"asset":{"version":"2.0"},"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0}],
             "meshes":[{"primitives":[{"attributes":{"POSITION":0,"TEXCOORD_0":2},"material":0},{"attributes":{"POSITION":1},"material":1}]}],
             "materials":[{"pbrMetallicRoughness":{"baseColorFactor":[1,0,0,1],"baseColorTexture":{"index":0}}},
              {"pbrMetallicRoughness":{"baseColorFactor":[0,0,1,1]},"extensions":{"KHR_materials_pbrSpecularGlossiness":{"specularFactor":[1,0.8,0.3]}}}],
             "textures":[{"source":0}],"images":[{"bufferView":3,"mimeType":"image/png"}],
             "buffers":[{BUFFER"byteLength":LENGTH}],
             "bufferViews":[{"buffer":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":36},{"buffer":0,"byteOffset":72,"byteLength":24},
              {"buffer":0,"byteOffset":96,"byteLength":PNG}],
             "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"},{"bufferView":1,"componentType":5126,"count":3,"type":"VEC3"},
              {"bufferView":2,"componentType":5126,"count":3,"type":"VEC2"}]}
            """;
        return (json.Replace("BUFFER", buffer(binary)).Replace("LENGTH", binary.Length.ToString()).Replace("PNG", png.Length.ToString()), binary);
    }

    // The bar turned along the pistol, its length (1) scaled to the pistol's (0.25), centred on it.
    private const string Fitted = ", -0.025, 0.125), rotation (0, 270, 0), scale (0.25, 0.25, 0.25)";

    private static void AssertTwoParts(string output)
    {
        string hand = GameFolder.After(output, "hand");
        Assert.Contains("DuelingPistol(Clone): hidden", hand);
        Assert.Contains("Golden Gun Model: drawn", hand);
        Assert.Contains("material 'Golden Gun Model 0' colour RGBA(1.000, 0.000, 0.000, 1.000) texture 'Golden Gun Texture 0'", hand);
        Assert.Contains("material 'Golden Gun Model 1' colour RGBA(0.000, 0.000, 1.000, 1.000) texture 'CustomItemMetalTexture'", hand);
        Assert.Contains("1 part(s) use a colored metal shine", output);
    }

    [Fact]
    public void ObjModelIsFittedToThePistolInHandWithItsTexture()
    {
        using var game = new GameFolder();
        game.Write("golden_gun.obj", Bar);
        game.Write("golden_gun.png", GameFolder.Png(4, 4, 200, 30, 30));
        string output = game.Run(Held.Concat(new[] { "remote give 7700", "remote select 1", "remote hand" }).ToArray());
        Assert.Contains("loaded model golden_gun.obj (16 vertices, 8 triangles, 1 part(s), 1 with a texture", output);
        string hand = GameFolder.After(output, "hand");
        Assert.Contains("DuelingPistol(Clone): hidden", hand);
        Assert.Contains(Fitted, hand);
        Assert.Contains("texture 'Golden Gun Texture'", hand);
        Assert.Contains(Fitted, GameFolder.After(output, "remote hand"));
    }

    [Fact]
    public void NewerGlbTakesOverWithItsPartsColoursAndPicture()
    {
        using var game = new GameFolder();
        game.Write("golden_gun.obj", Bar, minutesAgo: 10);
        var (json, binary) = TwoParts(_ => "");
        game.Write("golden_gun.glb", GameFolder.Glb(json, binary));
        AssertTwoParts(game.Run(Held));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GltfReadsItsBinFileOrItsDataUri(bool dataUri)
    {
        using var game = new GameFolder();
        game.Write("golden_gun.glb", GameFolder.Glb("{}", new byte[4]), minutesAgo: 10);
        var (json, binary) = TwoParts(b => dataUri ? $"\"uri\":\"data:application/octet-stream;base64,{Convert.ToBase64String(b)}\"," : "\"uri\":\"golden_gun.bin\",");
        game.Write("golden_gun.bin", binary);
        game.Write("golden_gun.gltf", json);
        AssertTwoParts(game.Run(Held));
    }

    [Theory]
    [InlineData("golden_gun.glb", "the model is compressed (KHR_draco_mesh_compression)")]
    [InlineData("golden_gun.obj", "couldn't read the model file")]
    public void ModelThatCantBeReadIsLoggedAndThePistolTinted(string file, string message)
    {
        using var game = new GameFolder();
        if (file.EndsWith(".glb")) game.Write(file, GameFolder.Glb("{\"extensionsRequired\":[\"KHR_draco_mesh_compression\"]}", new byte[4]));
        else game.Write(file, "v 0 0 0\nv 1 0 0\nv 0 1 0\n");
        string output = game.Run(Held);
        Assert.Contains(message, output);
        Assert.Contains("DuelingPistol(Clone): drawn", GameFolder.After(output, "hand"));
        Assert.Contains("material 'DuelingPistol (Tinted)' colour RGBA(1.000, 0.780, 0.220, 1.000)", GameFolder.After(output, "hand"));
    }

    [Fact]
    public void DroppedPickupCarriesTheModelUnderItsOwnAssetId()
    {
        using var game = new GameFolder();
        game.Write("golden_gun.obj", Bar);
        string output = game.Run("cheats on", "giveGoldenGun", "select 1", "drop");
        Assert.Contains("Golden Gun: made its pickup (network asset id 47474E01).", output);
        Assert.Contains("Golden Gun: registered its pickup with the network.", output);
        string drop = GameFolder.After(output, "drop");
        Assert.Contains("[Mirror] client: spawned 'Golden Gun (pickup)(Clone)' from the prefab for asset id 47474E01.", drop);
        Assert.Contains("Model: hidden", drop);
        Assert.Contains("Golden Gun Model: drawn", drop);
    }

    [Fact]
    public void ScaleChangeTakesEffectWithoutARestartAndPuttingTheGunAwayShowsThePlainPistol()
    {
        using var game = new GameFolder();
        game.Write("golden_gun.obj", Bar);
        string output = game.Run("cheats on", "giveGoldenGun", "select 1", "config \"Golden Gun Model\" Scale 2", "hand", "config \"Golden Gun Model\" Scale 1", "hand");
        Assert.Contains("Golden Gun Model: drawn, position (0.025, -0.05, 0.25), rotation (0, 270, 0), scale (0.5, 0.5, 0.5)", GameFolder.After(output, "hand"));
        // Back to 1: the old model is gone before the look is rebuilt, so the pistol alone is measured again.
        Assert.Contains(Fitted, GameFolder.After(output[output.IndexOf("> config \"Golden Gun Model\" Scale 1")..], "hand"));
        string putAway = game.Run("cheats on", "giveGoldenGun", "select 1", "select 0", "hand");
        Assert.Contains("DuelingPistol(Clone) (Gun), put away\n  DuelingPistol(Clone): drawn", GameFolder.After(putAway, "hand"));
        Assert.DoesNotContain("Golden Gun Model", GameFolder.After(putAway, "hand"));
    }
}
