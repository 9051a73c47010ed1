/*
 * Adds the registered custom items to the game's item box pools, the match setup odds menu and the
 * pause menu's probability list, using Harmony patches on the game's own methods.
 * MatchSetupRules.Deserialize and Initialize both call AddToItemPools, which is safe to repeat
 * because a pool that already holds a custom item is skipped. Initialize also extends the odds
 * menu's item order before the menu is built, then finds the new slider rows afterwards.
 * PauseMenu.Awake adds one row per item, and each UpdateItemProbabilites call refills those rows.
 * The two dictionaries keep the UI objects between these calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MyMod;

// Adds the custom items to the item box pools, the match setup odds menu and the pause menu's
// item probability list. Tabs: 0 is "ahead of own ball", 1-4 the distance tabs, 5 the mobility boxes.
internal static class CustomItemBoxes
{
    /// <summary>
    /// Name label of each custom item's slider row. It is cleared and rebuilt by FindSliderRows,
    /// and labels whose objects were destroyed compare equal to null, so RefreshNames skips them.
    /// </summary>
    private static readonly Dictionary<CustomItem, LocalizeStringEvent> sliderRowNames = new();
    /// <summary>
    /// Pause menu row per item. AddPauseMenuRows skips an item whose stored row still exists, so
    /// repeated calls add no duplicates, while a destroyed row is replaced.
    /// </summary>
    private static readonly Dictionary<CustomItem, GameObject> pauseMenuRows = new();

    internal static void AddToItemPools(MatchSetupRules rules)
    {
        bool added = false;
        ItemSpawnerSettings settings = rules.itemSpawnerSettings;
        added |= AddToPool(0, settings.AheadOfBallItemPoolDefaults, settings.AheadOfBallItemPool);
        // Tabs 1-4 are the first four distance pools. Each default pool is paired by index with
        // its in-use pool, and null is passed when there is no in-use pool, so only the default
        // pool changes.
        for (int i = 0; i < settings.ItemPoolsDefaults.Count && i < 4; i++)
            added |= AddToPool(i + 1, settings.ItemPoolsDefaults[i].pool, i < settings.ItemPools.Count ? settings.ItemPools[i].pool : null);

        ItemSpawnerSettings mobility = rules.mobilityItemSpawnerSettings;
        // Only the first mobility pool is used, and it becomes tab 5.
        if (mobility != null && mobility.ItemPoolsDefaults.Count > 0)
            added |= AddToPool(5, mobility.ItemPoolsDefaults[0].pool, mobility.ItemPools.Count > 0 ? mobility.ItemPools[0].pool : null);

        // The tables are logged only when this call changed a pool, so a later call that finds
        // every pool filled logs nothing.
        if (added)
            LogLootTables(rules);
    }

    // Adds the custom items to a tab's default pool with the configured chances, and to its pool in
    // use with the same weights. A pool that already holds a custom item is left alone.
    private static bool AddToPool(int tab, ItemPool defaultPool, ItemPool inUsePool)
    {
        bool added = false;
        if (defaultPool != null && !ContainsAnyCustomItem(defaultPool))
        {
            // The weights come from the default pool's total before the insert, because Weights
            // solves for shares of the pool as it will be after the insert.
            ItemPool.ItemSpawnChance[] weights = Weights(defaultPool, tab);
            Insert(defaultPool, weights);
            added = true;
        }

        // The in-use pool is skipped when it is the same object as the default pool.
        if (defaultPool != null && inUsePool != null && inUsePool != defaultPool && !ContainsAnyCustomItem(inUsePool))
        {
            // The weights are read back from the default pool after its insert, so the pool in use
            // starts with the same rounded weights.
            var copied = new List<ItemPool.ItemSpawnChance>();
            foreach (CustomItem item in CustomItems.All)
                copied.Add(new ItemPool.ItemSpawnChance { item = item.Id, spawnChanceWeight = defaultPool.GetSpawnChanceWeight(item.Id) });
            Insert(inUsePool, copied.ToArray());
            added = true;
        }
        return added;
    }

    private static bool ContainsAnyCustomItem(ItemPool pool)
    {
        foreach (CustomItem item in CustomItems.All)
            if (pool.ContainsItemType(item.Id))
                return true;
        return false;
    }

    // The weights that give each custom item its configured share of the pool once they're added.
    // The shares together are capped at 95%.
    private static ItemPool.ItemSpawnChance[] Weights(ItemPool pool, int tab)
    {
        IReadOnlyList<CustomItem> items = CustomItems.All;
        float[] shares = new float[items.Count];
        float total = 0f;
        for (int i = 0; i < items.Count; i++)
        {
            // The configured percent is clamped to 0-95 and turned into a fraction, so 20 becomes
            // 0.2.
            shares[i] = Mathf.Clamp(items[i].ItemBoxChances[tab].Value, 0f, 95f) / 100f;
            total += shares[i];
        }
        // When the shares add up to more than 95%, they are scaled down together. For example, 60%
        // and 60% (total 1.2) each become 0.475, and the total becomes 0.95.
        if (total > 0.95f)
        {
            for (int i = 0; i < shares.Length; i++)
                shares[i] *= 0.95f / total;
            total = 0.95f;
        }

        float poolWeight = pool.TotalSpawnChanceWeight;
        var weights = new ItemPool.ItemSpawnChance[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            // Solves w / (poolWeight + sum of all w) = share. For example, a pool weight of 100
            // and a single item at 20% gives 0.2 * 100 / 0.8 = 25, and 25 / 125 is 20%. A pool
            // with zero weight gives zero weights.
            float weight = shares[i] * poolWeight / (1f - total);
            weights[i] = new ItemPool.ItemSpawnChance
            {
                item = items[i].Id,
                spawnChanceWeight = Mathf.Clamp(Mathf.Round(weight * 10f) / 10f, 0f, 100f),
            };
        }
        return weights;
    }

    // Puts the custom items in front of the pool's own entries.
    private static void Insert(ItemPool pool, ItemPool.ItemSpawnChance[] ours)
    {
        // The result has the same order as CustomItems.All, and it is placed in front of the
        // pool's existing entries.
        ItemPool.ItemSpawnChance[] existing = pool.spawnChances;
        var combined = new ItemPool.ItemSpawnChance[ours.Length + existing.Length];
        Array.Copy(ours, 0, combined, 0, ours.Length);
        Array.Copy(existing, 0, combined, ours.Length, existing.Length);
        pool.spawnChances = combined;
        // The stored total has to be recomputed, because Weights, GetSpawnChanceWeight and the log
        // all read the total after an insert.
        pool.UpdateTotalWeight();
    }

    private static void LogLootTables(MatchSetupRules rules)
    {
        for (int tab = 0; tab <= 5; tab++)
        {
            ItemPool pool;
            string tabName;
            // A missing mobility pool or a missing distance pool throws here, and that tab is then
            // left out of the log.
            try
            {
                pool = tab switch
                {
                    0 => rules.itemSpawnerSettings.AheadOfBallItemPoolDefaults,
                    5 => rules.mobilityItemSpawnerSettings.ItemPoolsDefaults[0].pool,
                    _ => rules.itemSpawnerSettings.ItemPoolsDefaults[tab - 1].pool,
                };
                tabName = tab switch
                {
                    0 => "ahead of own ball",
                    5 => "mobility item boxes",
                    _ => rules.GetPoolLocString(rules.itemSpawnerSettings.ItemPoolsDefaults[tab - 1]),
                };
            }
            catch (Exception)
            {
                continue;
            }
            if (pool == null)
                continue;

            float total = pool.TotalSpawnChanceWeight;
            var entries = new List<string>();
            foreach (ItemPool.ItemSpawnChance chance in pool.SpawnChances)
            {
                // Custom items are logged by display name with spaces removed, and game items by
                // enum name.
                string name = CustomItems.TryFind(chance.item, out CustomItem custom)
                    ? custom.DisplayName.Replace(" ", "")
                    : chance.item.ToString();
                // Each entry's share of the tab's total weight, or 0% when the total is 0.
                entries.Add($"{name} {(total > 0f ? chance.spawnChanceWeight / total * 100f : 0f):0.#}%");
            }
            Plugin.Log.LogInfo($"Loot table tab {tab} '{tabName}' ({pool.name}): {string.Join(", ", entries)}");
        }
    }

    // Appends the custom items to the odds menu's item order and rebuilds the lookup from item
    // number (minus one) to place in that order, -1 for items not listed.
    internal static void AddToItemOrder(MatchSetupRules rules)
    {
        foreach (CustomItem item in CustomItems.All)
        {
            // An item is appended only when it is absent, so repeated Initialize calls keep one
            // entry per item.
            if (Array.IndexOf(rules.itemOrder, item.Id) < 0)
            {
                ItemType[] order = rules.itemOrder;
                Array.Resize(ref order, order.Length + 1);
                order[order.Length - 1] = item.Id;
                rules.itemOrder = order;
            }
        }

        // The lookup is at least HighestId long, so item number n fits at index n-1, and it is
        // never shorter than the game's lookup. For example, custom item 40 with a 30-long lookup
        // gives a 40-long array, and lookup[39] holds item 40's place in the order.
        int size = Math.Max(CustomItems.HighestId, rules.itemOrderLookup?.Length ?? 0);
        int[] lookup = new int[size];
        for (int i = 0; i < lookup.Length; i++)
            lookup[i] = -1;
        for (int i = 0; i < rules.itemOrder.Length; i++)
        {
            // Item values below 1 and values past the array are skipped.
            int index = (int)rules.itemOrder[i] - 1;
            if (index >= 0 && index < lookup.Length)
                lookup[index] = i;
        }
        rules.itemOrderLookup = lookup;
    }

    // Finds the name label of each custom item's slider row so it can be refreshed.
    internal static void FindSliderRows(MatchSetupRules rules)
    {
        sliderRowNames.Clear();
        foreach (CustomItem item in CustomItems.All)
        {
            // A slider's index in spawnChanceSliders is taken to match the item's place in
            // itemOrder. Items without a slider at that place are skipped.
            int index = Array.IndexOf(rules.itemOrder, item.Id);
            if (index < 0 || index >= rules.spawnChanceSliders.Count)
                continue;

            Transform row = rules.spawnChanceSliders[index].transform;
            // Climbs to the ancestor that is a direct child of itemsParent, which is the whole
            // row, so the name label is found beside the slider.
            while (row.parent != null && row.parent != rules.itemsParent)
                row = row.parent;
            // The search includes inactive children.
            LocalizeStringEvent name = row.GetComponentInChildren<LocalizeStringEvent>(true);
            if (name != null)
                sliderRowNames[item] = name;
            Plugin.Log.LogInfo($"{item}: added a slider to the match setup odds menu.");
        }
        RefreshNames();
    }

    internal static void RefreshNames()
    {
        foreach (LocalizeStringEvent name in sliderRowNames.Values)
            if (name != null)
                name.RefreshString();
    }

    // Adds a row for each custom item to the pause menu's item probability list, after its last row.
    internal static void AddPauseMenuRows(PauseMenu menu)
    {
        foreach (CustomItem item in CustomItems.All)
        {
            if (pauseMenuRows.TryGetValue(item, out GameObject existing) && existing != null)
                continue;
            // Items with no Data yet get no row now. Since nothing is stored for them, a later
            // call tries again.
            if (item.Data is null)
                continue;

            GameObject[] rows = menu.allItemProbabilities;
            // The row is cloned from the menu's template under the same parent. Child 1 of a row
            // holds the icon image.
            GameObject row = Object.Instantiate(menu.itemProbabilityTemplate, menu.itemProbabilityTemplate.transform.parent);
            row.name = $"{item.DisplayName} probability";
            row.SetActive(true);
            row.transform.GetChild(1).GetComponent<Image>().sprite = item.Data.Icon;
            // Placed after the last listed row, not at the end of the parent.
            if (rows.Length != 0)
                row.transform.SetSiblingIndex(rows[rows.Length - 1].transform.GetSiblingIndex() + 1);
            // Appended to allItemProbabilities, the menu's list of item probability rows.
            Array.Resize(ref rows, rows.Length + 1);
            rows[rows.Length - 1] = row;
            menu.allItemProbabilities = rows;
            pauseMenuRows[item] = row;
        }
    }

    // Fills in each custom item's row: its icon, and a tooltip with its chance in every tab (grey when
    // unchanged, red when below the default, green when above). The row's marker shows when any
    // chance was changed.
    internal static void UpdatePauseMenuRows(PauseMenu menu)
    {
        MatchSetupRules rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
        if (rules == null || menu.itemPoolLocStrings == null)
            return;

        foreach (KeyValuePair<CustomItem, GameObject> pair in pauseMenuRows)
        {
            CustomItem item = pair.Key;
            GameObject row = pair.Value;
            if (row == null || item.Data is null)
                continue;

            row.transform.GetChild(1).GetComponent<Image>().sprite = item.Data.Icon;
            bool allDefault = true;
            string tooltip = $"<color=#b05d39>{item.Data.LocalizedName.GetLocalizedString()}</color>\n";
            // Tooltip lines follow this order: distance tabs 1-4, then mobility (5), then ahead of
            // own ball (0).
            foreach (int pool in new[] { 1, 2, 3, 4, 5, 0 })
            {
                bool isDefault = rules.IsSpawnChanceDefault(pool, item.Id);
                allDefault &= isDefault;
                float total = rules.GetItemPoolTotalWeight(pool);
                float percent = total > 0f ? rules.GetWeight(pool, item.Id) / total * 100f : 0f;
                // An unchanged chance is dark when above zero and pale at zero. A changed chance
                // is red when the default share (the factor times 100) is above the current
                // percent, and green otherwise.
                string color = isDefault
                    ? (percent > 0f ? "#312F2F" : "#96928F")
                    : (rules.GetDefaultItemFactor(pool, item.Id) * 100f > percent ? "#DB4654" : "#4E9444");
                tooltip += $"<color={color}>{percent:0}% {menu.itemPoolLocStrings[pool]}</color>\n";
            }
            menu.itemProbabilityTooltip.RegisterTooltip(row.GetComponent<RectTransform>(), tooltip, null);
            // Child 2 is the row's marker, which shows when any tab differs from its default.
            row.transform.GetChild(2).gameObject.SetActive(!allDefault);
        }
    }
}

// The custom items have to be in the pools before the saved odds are read into them.
[HarmonyPatch(typeof(MatchSetupRules), "Deserialize")]
internal static class CustomItemsBeforeSavedOddsPatch
{
    private static void Prefix(MatchSetupRules __instance)
    {
        try
        {
            CustomItemBoxes.AddToItemPools(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't add the custom items to the item box odds before loading the saved odds ({e.Message}).");
        }
    }
}

/// <summary>
/// The prefix puts the items in the pools and the item order before the menu builds its sliders.
/// The postfix then finds the rows that were built for them.
/// </summary>
[HarmonyPatch(typeof(MatchSetupRules), "Initialize")]
internal static class CustomItemOddsMenuPatch
{
    private static void Prefix(MatchSetupRules __instance)
    {
        try
        {
            CustomItemBoxes.AddToItemPools(__instance);
            CustomItemBoxes.AddToItemOrder(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't add the custom items to the item box odds ({e.Message}).");
        }
    }

    private static void Postfix(MatchSetupRules __instance)
    {
        try
        {
            CustomItemBoxes.FindSliderRows(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't find the custom items' odds sliders ({e.Message}).");
        }
    }
}

/// <summary>
/// Adds the custom items' rows once the pause menu wakes, before the menu's probability updates
/// fill them in.
/// </summary>
[HarmonyPatch(typeof(PauseMenu), "Awake")]
internal static class CustomItemPauseMenuRowsPatch
{
    private static void Postfix(PauseMenu __instance)
    {
        try
        {
            CustomItemBoxes.AddPauseMenuRows(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't add the custom items to the pause menu ({e.Message}).");
        }
    }
}

/// <summary>
/// Refreshes the custom rows each time the game updates its own item probability rows.
/// </summary>
[HarmonyPatch(typeof(PauseMenu), "UpdateItemProbabilites")]
internal static class CustomItemPauseMenuOddsPatch
{
    private static void Postfix(PauseMenu __instance)
    {
        try
        {
            CustomItemBoxes.UpdatePauseMenuRows(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't show the custom items' odds in the pause menu ({e.Message}).");
        }
    }
}

[HarmonyPatch(typeof(ItemSpawnerSettings), "GetRandomItemFor")]
internal static class CustomItemBoxLogPatch
{
    /// <summary>
    /// Logs each time the spawner's random pick is a custom item.
    /// </summary>
    private static void Postfix(ItemType __result)
    {
        if (CustomItems.TryFind(__result, out CustomItem item))
            Plugin.Log.LogInfo($"{item}: an item box gave one out.");
    }
}
