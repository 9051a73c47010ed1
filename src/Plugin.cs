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
            Config.SettingChanged += (sender, args) => ReloadItems();
        }

        private void Update()
        {
            CustomItemRegistration.Tick();
            CustomItemVisuals.Tick();
        }

        // A changed model, texture, icon or sound setting takes effect at once: the files are read again,
        // the pickups get their new look, the looks in hand are undone (Tick rebuilds them) and the icons
        // are made again.
        private static void ReloadItems()
        {
            foreach (CustomItem item in CustomItems.All)
            {
                item.Model.Reload();
                item.AimSound.Reload();
                item.UseSound.Reload();
                item.Pickup.ApplyLook();
            }
            CustomItemVisuals.ResetAll();
            CustomItemRegistration.ReloadIcons();
        }

        private void OnDestroy()
        {
            CustomItemVisuals.ResetAll();
            harmony?.UnpatchAll(harmony.Id);
        }
    }
}
