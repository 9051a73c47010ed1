using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MyMod;

// One custom item: a new item type that works like one of the game's own items.
internal sealed class CustomItem
{
    // Its id, and the id of the game item it works like.
    public ItemType Id;
    /// <summary>
    /// The game item this one copies; the aim-sound, hand and shot-sound choices below all depend
    /// on it.
    /// </summary>
    public ItemType BaseItem;

    public EquipmentType HeldEquipment;

    public uint PickupAssetId;

    // Optional tint for the item; null keeps the base item's colors.
    public Color? TintColor;

    public ConfigEntry<int> Uses;
    public ConfigEntry<string> ModelFile;
    public ConfigEntry<string> TextureFile;
    public ConfigEntry<string> ModelRotation;
    public ConfigEntry<string> ModelOffset;
    public ConfigEntry<float> ModelScale;
    public ConfigEntry<bool> TintModel;
    public ConfigEntry<string> IconFile;

    // One chance entry per item box tab, in the order of CustomItemBoxes' tabs.
    public ConfigEntry<float>[] ItemBoxChances;

    public ItemData Data;
    public Sprite BaseIcon;
    public CustomItemModel Model;
    public CustomItemPickup Pickup;

    // The optional sounds: the aiming sound and the sound played when the item is used.
    public CustomItemSound AimSound;
    public CustomItemSound UseSound;

    // Whether the base item plays an aim sound.
    public bool HasAimSound => BaseItem is ItemType.DUELING_PISTOL or ItemType.ELEPHANT_GUN or ItemType.HOMING_DUELING_PISTOL or ItemType.PRIMING_TELESCOPIC_SWORD or ItemType.VACUUM_GUN;

    /// <summary>
    /// Key built from the item number, e.g. Id 42 gives "ITEM_42".
    /// </summary>
    public string NameKey => $"ITEM_{(int)Id}";

    public override string ToString() => DisplayName;

    public string DisplayName = "";
    public string AssetFolder = "";   // folder of the item's models and sounds, relative to BepInEx\plugins
    public string FileName = "";      // stem of the item's file names: model, texture, icon and sounds

    // One starting chance (in %) per item box tab, in the order of CustomItemBoxes' tabs. Each becomes
    // the default of a config entry.
    public float[] StartingChances = new float[6];

    // Uses per item; the default of the "Uses" config entry.
    public int DefaultUses = 1;

    // Names the item's used sound's settings in the plugin config.
    public string UseSoundLabel = "Use";

    // Binds every config entry the custom item uses and creates its sounds, model and pickup.
    public void Bind(ConfigFile config)
    {
        string item = BaseItem.ToString();
        string modelCategory = $"{DisplayName} Model";
        string folder = $"{AssetFolder}/";

        Uses = config.Bind(DisplayName, "Uses",
            DefaultUses, $"How many uses a {DisplayName} has. Takes effect the next time the game starts.");
        ModelFile = config.Bind(modelCategory, "ModelFile",
            folder + FileName + ".obj",
            $"The {DisplayName}'s 3D model, relative to BepInEx\\plugins. The extension doesn't matter: the mod looks for this name as .glb, .gltf and .obj and uses the newest one. If none exists, the {DisplayName} looks like a {(TintColor.HasValue ? "tinted " : "")}{item}.");
        TextureFile = config.Bind(modelCategory, "TextureFile",
            folder + FileName + ".png",
            "Texture (.png or .jpg) for an .obj model, relative to BepInEx\\plugins. Only .obj models use this (a .glb/.gltf brings its own textures). Optional: without it the .obj model is one plain color.");
        ModelRotation = config.Bind(modelCategory, "RotationDegrees",
            "0, 0, 0",
            $"Extra rotation for the model in degrees (x, y, z). The model is lined up with the {item} automatically (longest side along its longest side, second-longest along its second-longest), so this is usually 0, 0, 0. Try 0, 180, 0 if it points backwards, or 0, 0, 180 if it's upside down.");
        ModelOffset = config.Bind(modelCategory, "PositionOffset",
            "0, 0, 0",
            $"Extra position offset for the model (x, y, z), after it's centered on the {item}. Small numbers like 0.02 go a long way.");
        ModelScale = config.Bind(modelCategory, "Scale",
            1f, $"Size multiplier. 1 = the same length as the {item}.");
        TintModel = config.Bind(modelCategory, "TintModel",
            false, "Tint the custom model with the item's color. Off = the model keeps its own colors and textures.");
        IconFile = config.Bind(modelCategory, "IconFile",
            folder + FileName + "_icon.png",
            $"Hotbar icon image (.png or .jpg), relative to BepInEx\\plugins. Best: square, transparent background, 128x128 to 256x256. If the file doesn't exist, the {item}'s icon is used{(TintColor.HasValue ? ", tinted" : "")}.");

        // The item's chance in each item box tab of the match setup odds menu, one entry per tab.
        (string Name, string TabName)[] tabs = new (string, string)[]
        {
            ("AheadOfOwnBallPercent", "the \"ahead of your own ball\" tab (players who ran ahead of their ball)"),
            ("LeaderPercent",          "the first distance tab (\"In the lead\": the leader and players close to them)"),
            ("BehindPercent",          "the second distance tab (behind 50m)"),
            ("FurtherBehindPercent",   "the third distance tab (behind 125m)"),
            ("FarBehindPercent",       "the fourth distance tab (behind 200m)"),
            ("MobilityBoxesPercent",   "the mobility item boxes tab"),
        };
        // The tab order here is the tab index that CustomItemBoxes.Weights reads, so the two lists
        // must stay in step.
        ItemBoxChances = new ConfigEntry<float>[tabs.Length];
        for (int t = 0; t < tabs.Length; t++)
        {
            // A tab with no starting chance gets 0. The range caps each entry at 95%, the same cap
            // Weights uses for all items together.
            ItemBoxChances[t] = config.Bind(
                $"{DisplayName} Item Boxes", tabs[t].Name,
                t < StartingChances.Length ? StartingChances[t] : 0f,
                new ConfigDescription(
                    $"Starting chance (in %) of a {DisplayName} in {tabs[t].TabName}. This is the \"Classic\" value of its slider on that tab of the match setup odds menu; the host can change it there. Takes effect the next time the game starts. Every player should use the same values, so the menus match.",
                    new AcceptableValueRange<float>(0f, 95f)));
        }

        // Min and max distances for the FMOD 3D rolloff. The aim sound fades out by 30 m and the
        // use sound by 120 m.
        AimSound = new CustomItemSound(this, config, "Aim", "when the player starts aiming it", 2f, 30f);
        UseSound = new CustomItemSound(this, config, UseSoundLabel, $"when it's used ({UseSoundLabel.ToLowerInvariant()})", 8f, 120f);

        Model = new(this);
        Pickup = new(this);
    }
}

// The registered custom items.
internal static class CustomItems
{
    private static readonly List<CustomItem> all = new();
    private static readonly Dictionary<ItemType, CustomItem> byId = new();
    internal static IReadOnlyList<CustomItem> All => all;

    internal static void Register(CustomItem item)
    {
        // Ids must be unique: the first item registered keeps the id, and later ones never reach
        // All or the item box pools.
        if (byId.ContainsKey(item.Id))
        {
            Plugin.Log.LogError($"Two custom items use item number {(int)item.Id}; '{item}' is skipped.");
            return;
        }

        all.Add(item);
        byId[item.Id] = item;
    }

    internal static bool TryFind(ItemType id, out CustomItem item) => byId.TryGetValue(id, out item);

    /// <summary>
    /// Is 0 when nothing is registered. AddToItemOrder sizes its lookup from this.
    /// </summary>
    internal static int HighestId
    {
        get { int max = 0; foreach (CustomItem item in all) max = Mathf.Max(max, (int)item.Id); return max; }
    }

    // The item type in the held item's own slot.
    internal static ItemType RealEquippedType(PlayerInventory inventory)
    {
        // A remote player's held index comes from the networked player state.
        int index = inventory.isLocalPlayer ? inventory.EquippedItemIndex : inventory.PlayerInfo.NetworkedEquippedItemIndex;
        // A negative index means nothing is held.
        return index < 0 ? ItemType.NONE : inventory.GetEffectiveSlot(index).itemType;
    }

    internal static bool TryGetHeld(PlayerInventory inventory, out CustomItem item) =>
        TryFind(RealEquippedType(inventory), out item);

    internal static bool IsHolding(PlayerInventory inventory, CustomItem item) =>
        RealEquippedType(inventory) == item.Id;
}

// One of a custom item's sounds, loaded from a sound file in the plugin folder (see FindFile) and
// played through FMOD in place of the game's own sound.
internal sealed class CustomItemSound
{
    private readonly CustomItem item;
    private readonly string label;
    private readonly float minDistance;
    private readonly float maxDistance;
    private FMOD.Sound sound;
    /// <summary>
    /// loaded is true only while sound holds a created FMOD sound. attempted stops a failed load
    /// from being retried on every play.
    /// </summary>
    private bool loaded;
    private bool attempted;
    internal ConfigEntry<string> File = null!;
    internal ConfigEntry<float> VolumeSetting = null!;

    internal CustomItemSound(CustomItem item, ConfigFile config, string label, string description,
                             float minDistance, float maxDistance)
    {
        this.item = item;
        this.label = label;
        this.minDistance = minDistance;
        this.maxDistance = maxDistance;

        string category = $"{item.DisplayName} Sounds";
        File = config.Bind(category, $"{label}SoundFile",
            $"{item.AssetFolder}/{item.FileName}_{label.ToLowerInvariant()}.wav",
            $"Sound played {description}, relative to BepInEx\\plugins. The extension doesn't matter: the mod looks for this name as .wav, .ogg and .mp3 and uses the newest one. If none exists, the game's normal sound plays.");
        VolumeSetting = config.Bind(category, $"{label}SoundVolume",
            1f,
            new ConfigDescription(
                $"Volume of the {label.ToLowerInvariant()} sound (1 = as loud as the file). It also follows the game's SFX volume.",
                new AcceptableValueRange<float>(0f, 3f)));
    }

    // Plays the sound at a position. Returns false, so the game's own sound plays, when there's no
    // file or loading or playing it failed. volumeMultiplier scales the volume on top of the setting
    // and the game's effects volume.
    internal bool TryPlay(Vector3 position, float volumeMultiplier = 1f)
    {
        if (!EnsureLoaded())
            return false;

        try
        {
            // A paused FMOD channel, positioned in 3D before it starts.
            FMOD.System sys = FMODUnity.RuntimeManager.CoreSystem;
            // Starts paused so the position and rolloff are set before anything is heard.
            FMOD.RESULT result = sys.playSound(sound, default, true, out FMOD.Channel channel);
            if (result != FMOD.RESULT.OK)
            {
                Plugin.Log.LogWarning($"{item}: couldn't play the {label} sound ({result}).");
                return false;
            }

            FMOD.VECTOR pos = new() { x = position.x, y = position.y, z = position.z };
            FMOD.VECTOR vel = new();
            channel.set3DAttributes(ref pos, ref vel);
            channel.set3DMinMaxDistance(minDistance, maxDistance);
            // Volumes multiply, e.g. setting 1.5 × multiplier 0.5 × effects volume 0.8 gives 0.6.
            channel.setVolume(VolumeSetting.Value * volumeMultiplier * Volume.GetEffectsVolume());
            channel.setPaused(false);
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"{item}: couldn't play the {label} sound ({e.Message}).");
            return false;
        }
    }

    // Releases the loaded sound so the next play loads the file again
    internal void Reload()
    {
        // Only a created sound is released. Clearing attempted makes the next TryPlay search for
        // the file and load it again.
        if (loaded)
            sound.release();
        loaded = false;
        attempted = false;
    }

    private bool EnsureLoaded()
    {
        // After the first try, the result is reused until Reload, whether it loaded or not.
        if (attempted)
            return loaded;
        attempted = true;

        string path = FindFile();
        if (path == null)
        {
            Plugin.Log.LogInfo($"{item}: no {label.ToLowerInvariant()} sound file ({System.IO.Path.ChangeExtension(File.Value, null)}.wav/.ogg/.mp3), using the game's sound.");
            return false;
        }

        try
        {
            // CREATESAMPLE loads the whole file into memory. The rolloff runs between the min and
            // max distances set for each channel.
            FMOD.MODE mode = FMOD.MODE.LOOP_OFF | FMOD.MODE._3D | FMOD.MODE.CREATESAMPLE
                             | FMOD.MODE._3D_LINEARSQUAREROLLOFF;
            FMOD.RESULT result = FMODUnity.RuntimeManager.CoreSystem.createSound(path, mode, out sound);
            if (result != FMOD.RESULT.OK)
            {
                Plugin.Log.LogWarning($"{item}: couldn't read the {label.ToLowerInvariant()} sound {System.IO.Path.GetFileName(path)} ({result}), using the game's sound.");
                return false;
            }
            loaded = true;
            sound.getLength(out uint ms, FMOD.TIMEUNIT.MS);
            Plugin.Log.LogInfo($"{item}: loaded {label.ToLowerInvariant()} sound {System.IO.Path.GetFileName(path)} ({ms / 1000f:0.##} s).");
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"{item}: couldn't load the {label.ToLowerInvariant()} sound ({e.Message}), using the game's sound.");
            return false;
        }
    }

    // The sound file to load, or null to play the game's own sound: the settings path with whichever
    // of .wav/.ogg/.mp3 exists
    private static readonly string[] Extensions = new[] { ".wav", ".ogg", ".mp3" };

    private string FindFile()
    {
        // An empty setting turns the custom sound off.
        if (File.Value.Length == 0) return null;
        // The extension is stripped, so ".../x_aim.wav" checks x_aim.wav, x_aim.ogg and x_aim.mp3.
        string basePath = System.IO.Path.Combine(CustomItemModel.PluginFolder, System.IO.Path.ChangeExtension(File.Value, null));
        // The newest sound file wins, so a stale file left with a different extension doesn't take over.
        string best = null;
        System.DateTime bestTime = System.DateTime.MinValue;
        foreach (string extension in Extensions)
        {
            string candidate = basePath + extension;
            if (!System.IO.File.Exists(candidate)) continue;
            var time = System.IO.File.GetLastWriteTimeUtc(candidate);
            // The comparison is strict, so on equal times the earlier extension in Extensions
            // wins.
            if (best == null || time > bestTime) { best = candidate; bestTime = time; }
        }
        return best;
    }
}

// Starts the aim sound for everyone when a player starts aiming a custom item whose base item has one.
[HarmonyPatch(typeof(PlayerInventory), "UpdateIsAimingItem")]
internal static class CustomItemAimSoundStartPatch
{
    private static void Postfix(PlayerInventory __instance, bool __result)
    {
        // Skips when the original call returned false, when the player isn't aiming, or when the
        // local player's equipment is hidden.
        if (!__result || !__instance.IsAimingItem || __instance.localPlayerIsEquipmentForceHidden)
            return;
        if (!CustomItems.TryGetHeld(__instance, out CustomItem item) || !item.HasAimSound)
            return;
        __instance.PlayerInfo.PlayerAudio.PlayItemAimForAllClients(item.Id);
    }
}

// Plays a custom item's aim sound at the hand holding it; without one, the base item's aim sound plays.
[HarmonyPatch(typeof(PlayerAudio), "PlayItemAimInternal")]
internal static class CustomItemAimSoundPatch
{
    /// <summary>
    /// item is passed by ref so a custom id can be swapped for its base item before the original
    /// runs.
    /// </summary>
    private static bool Prefix(PlayerAudio __instance, ref ItemType item)
    {
        if (!CustomItems.TryFind(item, out CustomItem custom))
            return true;

        try
        {
            PlayerInfo player = __instance.playerInfo;
            // The sound plays at the left hand for a dueling pistol base and at the right hand for
            // every other base.
            EquipmentSwitcher hand = custom.BaseItem == ItemType.DUELING_PISTOL ? player.LeftHandEquipmentSwitcher : player.RightHandEquipmentSwitcher;
            if (custom.AimSound.TryPlay(hand.transform.position, __instance.GetSmokeBombInvisibleAttenuatedVolume()))
            {
                // Stops a game aim sound that is still playing, so it doesn't overlap the custom
                // one.
                if (__instance.itemAimInstance.isValid())
                    __instance.itemAimInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                return false;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"{custom}: aim sound failed ({e.Message}).");
        }

        // With no custom sound, or if it failed, the original runs with the base item, so the base
        // item's aim sound plays.
        item = custom.BaseItem;
        return true;
    }
}

// Plays a held custom item's use sound at the barrel end instead of the game's shot sound.
[HarmonyPatch(typeof(PlayerAudio), "PlayPistolShotInternal")]
internal static class CustomItemShotSoundPatch
{
    private static bool Prefix(PlayerAudio __instance)
    {
        try
        {
            PlayerInventory inventory = __instance.playerInfo != null ? __instance.playerInfo.Inventory : null;
            // Only custom items built on the dueling pistol replace the shot sound. Any other held
            // item keeps the game's sound.
            if (inventory == null || !CustomItems.TryGetHeld(inventory, out CustomItem item) || item.BaseItem != ItemType.DUELING_PISTOL)
                return true;
            if (item.UseSound.TryPlay(inventory.GetDuelingPistolBarrelEndPosition(), __instance.GetSmokeBombInvisibleAttenuatedVolume()))
                return false;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Custom shot sound failed ({e.Message}).");
        }
        // Any failure falls through to the game's own shot sound.
        return true;
    }
}
