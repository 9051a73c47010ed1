using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace MyMod
{
    /// <summary>
    /// The plugin BepInEx loads: registers the custom items and applies the assembly's Harmony patches.
    /// </summary>
    [BepInPlugin(Guid, "MyMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.mymod.customitems";

        internal static ManualLogSource Log;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            CustomItems.Register(GoldenGun.Create(Config));
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"MyMod loaded: {CustomItems.All.Count} custom item(s), patches applied.");
        }

        private void Update()
        {
            CustomItemRegistration.Tick();
            CustomItemVisuals.Tick();
        }

        private void OnDestroy()
        {
            CustomItemVisuals.ResetAll();
            harmony?.UnpatchAll(harmony.Id);
        }
    }
}
