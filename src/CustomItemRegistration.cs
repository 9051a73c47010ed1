using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization;

namespace MyMod
{
    /// <summary>
    /// Clones each custom item's base ItemData (with MemberwiseClone), renumbers it, and registers it
    /// with ItemCollection.allItemData, along with its own icon, pickup and name.
    /// </summary>
    internal static class CustomItemRegistration
    {
        /// <summary>
        /// MemberwiseClone is protected and so is called through reflection. The copy is shallow:
        /// reference fields are shared with the base ItemData until replaced below.
        /// </summary>
        private static readonly System.Reflection.MethodInfo MemberwiseCloneMethod =
            AccessTools.Method(typeof(object), "MemberwiseClone");

        private static bool namesRegistered;
        private static float nextNameAttemptTime;
        private static bool subscribedToLanguageChange;

        /// <summary>Called every frame from Plugin.Update.</summary>
        internal static void Tick()
        {
            ItemCollection items = GameManager.AllItems;   // null until it has been initialized
            if (items != null) EnsureRegistered(items);
            TryRegisterNames();
        }

        /// <summary>Registers every custom item's ItemData copy; safe to call as often as you like.</summary>
        internal static void EnsureRegistered(ItemCollection items)
        {
            foreach (var item in CustomItems.All) EnsureRegistered(items, item);
        }

        private static void EnsureRegistered(ItemCollection items, CustomItem item)
        {
            // The check is by Id. If the game rebuilds allItemData, the existing Data is put back
            // without building a new clone.
            if (items.allItemData.ContainsKey(item.Id)) return;            // already registered (maybe by an earlier pass)
            // The item is left unregistered for now, and the next Tick or Initialize tries again.
            if (!items.TryGetItemData(item.BaseItem, out ItemData baseData)) return;   // the collection doesn't know the base item

            // Data is built once, so re-registration never remakes the icon or the pickup.
            if (item.Data == null)
            {
                var clone = (ItemData)MemberwiseCloneMethod.Invoke(baseData, null);
                clone.Type = item.Id;
                clone.name = null;
                // Zero or negative Uses becomes 1.
                clone.MaxUses = Math.Max(1, item.Uses.Value);   // at least one use
                // The base icon is kept before clone.Icon is replaced.
                item.BaseIcon = baseData.Icon;
                if (baseData.Icon != null) Plugin.Log.LogInfo($"{item}: the {item.BaseItem} icon is {baseData.Icon.rect.width}x{baseData.Icon.rect.height} pixels.");
                clone.Icon = CustomItemVisuals.MakeIcon(item);
                // Falls back to the base item's own prefab if the copy can't be made.
                clone.Prefab = item.Pickup.CreateTemplate(baseData.Prefab);      // own model, else tinted
                clone.Initialize();
                // Assigned only after every step above succeeded. An exception leaves Data null,
                // and the next call starts over.
                item.Data = clone;
            }

            items.allItemData[item.Id] = item.Data;
            Plugin.Log.LogInfo($"{item} registered as item {(int)item.Id} ({item.Data.MaxUses} use(s)), a copy of the {item.BaseItem}.");
        }

        private static void TryRegisterNames()
        {
            // Tried once a second until localization is ready, and again whenever the language
            // changes; item boxes already built then get their names refreshed.
            if (namesRegistered || Time.unscaledTime < nextNameAttemptTime) return;
            // The next attempt time is set before trying, so a failed attempt waits a second
            // rather than retrying every frame.
            nextNameAttemptTime = Time.unscaledTime + 1f;
            try
            {
                if (!subscribedToLanguageChange)
                {
                    // Subscribed only once. A language change clears the flag so the names are
                    // added again on the next attempt.
                    LocalizationManager.LanguageChanged += () => namesRegistered = false;
                    subscribedToLanguageChange = true;
                }
                foreach (var item in CustomItems.All)
                {
                    LocalizationManager.AddStringToAllLocales(StringTable.Items, item.NameKey, item.DisplayName);
                    Plugin.Log.LogInfo($"{item}: name registered ({item.NameKey} = \"{item.DisplayName}\").");
                }
                // Set only after every item was added, so an exception part way through retries
                // all of them.
                namesRegistered = true;
                CustomItemBoxes.RefreshNames();
            }
            catch (Exception)
            {
                // Localization not up far enough yet; try again in a second.
            }
        }

        /// <summary>Regenerates every custom item's icon and redraws the local player's hotbar icons.</summary>
        internal static void ReloadIcons()
        {
            foreach (var item in CustomItems.All)
                if (item.Data != null) item.Data.Icon = CustomItemVisuals.MakeIcon(item);

            // Each hotbar slot keeps its own sprite, so redraw them all.
            PlayerInventory inventory = GameManager.LocalPlayerInventory;
            if (inventory == null) return;
            try { for (int i = 0; i < inventory.slots.Count; i++) Hotkeys.UpdatePlayerInventoryIcon(i); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't refresh the hotbar icons ({ex.Message})."); }
        }

        /// <summary>
        /// Asks the game to give the local player one of the custom item.
        /// </summary>
        internal static void GiveToLocalPlayer(CustomItem item)
        {
            PlayerInventory.GiveItemToLocalPlayer(item.Id);
            Plugin.Log.LogInfo($"Asked the game for a {item} (needs cheats enabled in the match rules).");
        }
    }

    /// <summary>
    /// Registration runs both from Plugin.Update's polling and here, right after the game has
    /// finished loading its own item list - whichever runs first wins, the other finds it done.
    /// </summary>
    [HarmonyPatch(typeof(ItemCollection), nameof(ItemCollection.Initialize))]
    internal static class RegisterAfterItemListLoadsPatch
    {
        static void Postfix(ItemCollection __instance)
        {
            CustomItemRegistration.EnsureRegistered(__instance);
        }
    }
}
