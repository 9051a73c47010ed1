using HarmonyLib;

namespace MyMod
{
    /// <summary>
    /// A custom item is its base item underneath (CustomItemRegistration clones the base item's
    /// ItemData), so the equipped item is reported as the base item and everything the game keys
    /// off it treats a held custom item as its base item.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.GetEffectivelyEquippedItem))]
    internal static class DisguiseAsBaseItemPatch
    {
        static void Postfix(ref ItemType __result)
        {
            // Any caller of GetEffectivelyEquippedItem sees the base item's type instead of the
            // custom id.
            if (CustomItems.TryFind(__result, out CustomItem item)) __result = item.BaseItem;
        }
    }

    /// <summary>
    /// Retargets the slot CanUseEquippedItem was given from a custom item to its base item.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.CanUseEquippedItem))]
    internal static class UseAsBaseItemPatch
    {
        static void Postfix(ref InventorySlot equippedSlot)
        {
            // Runs after CanUseEquippedItem and rewrites the caller's slot through the ref
            // parameter.
            if (CustomItems.TryFind(equippedSlot.itemType, out CustomItem item)) equippedSlot.itemType = item.BaseItem;
        }
    }

    /// <summary>
    /// The hotbar's item-name popup shows a held custom item's own name rather than its base item's,
    /// both for the player's own hotbar and while spectating.
    /// </summary>
    [HarmonyPatch(typeof(Hotkeys), "SelectInternal")]
    internal static class CustomItemHotbarNamePatch
    {
        static void Postfix(Hotkeys __instance)
        {
            // Only the Off and Spectator modes are handled.
            if (__instance.currentMode != HotkeyMode.Off && __instance.currentMode != HotkeyMode.Spectator) return;
            int index = __instance.selectedIndex;
            // Slot 0 and out-of-range indexes are left with the game's own name.
            if (index <= 0 || index >= __instance.hotkeyUis.Length) return;

            // While spectating, the name comes from the watched player's inventory. It is null
            // when there is no target.
            PlayerInventory inventory = __instance.currentMode == HotkeyMode.Spectator
                ? GameManager.LocalPlayerAsSpectator?.TargetPlayer?.Inventory
                : GameManager.LocalPlayerInventory;
            if (inventory == null || !CustomItems.TryGetHeld(inventory, out CustomItem item)) return;
            if (item.Data == null) return;   // not registered yet
            __instance.hotkeyUis[index].SetName(item.Data.LocalizedName);
        }
    }

    /// <summary>
    /// ItemData.Name reads as the custom item's DisplayName.
    /// </summary>
    [HarmonyPatch(typeof(ItemData), nameof(ItemData.Name), MethodType.Getter)]
    internal static class CustomItemNamePatch
    {
        static void Postfix(ItemData __instance, ref string __result)
        {
            // This applies to any ItemData whose Type is a custom id, including the clones made at
            // registration.
            if (CustomItems.TryFind(__instance.Type, out CustomItem item)) __result = item.DisplayName;
        }
    }

    /// <summary>
    /// A pickup spawned for a custom item keeps the custom item's type, whatever ServerSpawnItem
    /// made of it.
    /// </summary>
    [HarmonyPatch(typeof(CourseManager), nameof(CourseManager.ServerSpawnItem), new System.Type[]
    {
        typeof(ItemType), typeof(int), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion),
        typeof(UnityEngine.Vector3), typeof(UnityEngine.Vector3), typeof(PlayerInventory), typeof(ItemUseId), typeof(bool)
    })]
    internal static class KeepDroppedCustomItemPatch
    {
        static void Postfix(ItemType item, PhysicalItem __result)
        {
            // Puts back the requested custom type on whatever pickup the spawn produced. __result
            // is null when nothing was spawned.
            if (__result != null && CustomItems.TryFind(item, out _)) __result.itemType = item;
        }
    }
}
