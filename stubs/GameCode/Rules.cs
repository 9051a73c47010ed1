// Stand-in for the game's own match rules code (global namespace, as in the game): item box pools, the
// match setup odds menu with its saved odds, and the network manager. Own code: the members the plugin
// names, plus what the stand-in game needs to call them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Localization.Components;

public class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    public static T Instance { get; private set; }

    protected void Awake() => Instance = (T)this;
}

public class BNetworkManager : NetworkManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient() => Console.WriteLine("Network client started.");
}

public class ItemPool : ScriptableObject
{
    public struct ItemSpawnChance
    {
        public ItemType item;
        public float spawnChanceWeight;
    }

    public ItemSpawnChance[] spawnChances = new ItemSpawnChance[0];
    private float totalWeight;

    public IEnumerable<ItemSpawnChance> SpawnChances => spawnChances;
    public float TotalSpawnChanceWeight => totalWeight;
    public void UpdateTotalWeight() => totalWeight = spawnChances.Sum(c => c.spawnChanceWeight);
    public bool ContainsItemType(ItemType item) => Array.Exists(spawnChances, c => c.item == item);
    public float GetSpawnChanceWeight(ItemType item) => spawnChances.FirstOrDefault(c => c.item == item).spawnChanceWeight;

    public void SetSpawnChanceWeight(ItemType item, float weight)
    {
        spawnChances[Array.FindIndex(spawnChances, c => c.item == item)].spawnChanceWeight = weight;
        UpdateTotalWeight();
    }

    public ItemType GetRandomItem(System.Random random)
    {
        float pick = (float)random.NextDouble() * totalWeight;
        foreach (ItemSpawnChance chance in spawnChances)
        {
            if (pick < chance.spawnChanceWeight) return chance.item;
            pick -= chance.spawnChanceWeight;
        }
        return spawnChances.LastOrDefault(c => c.spawnChanceWeight > 0f).item;
    }

    public ItemPool Copy() => new ItemPool { name = name, spawnChances = (ItemSpawnChance[])spawnChances.Clone(), totalWeight = totalWeight };
}

public class DistanceItemPool
{
    public float minDistance;
    public ItemPool pool;
}

// Each pool has its defaults and the pool in use, a separate copy that the odds menu changes.
public class ItemSpawnerSettings : ScriptableObject
{
    private static readonly System.Random random = new System.Random(1);
    public ItemPool AheadOfBallItemPoolDefaults;
    public ItemPool AheadOfBallItemPool;
    public List<DistanceItemPool> ItemPoolsDefaults = new List<DistanceItemPool>();
    public List<DistanceItemPool> ItemPools = new List<DistanceItemPool>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemType GetRandomItemFor(int distanceIndex, bool aheadOfOwnBall) =>
        (aheadOfOwnBall ? AheadOfBallItemPool : ItemPools[distanceIndex].pool).GetRandomItem(random);
}

// Tabs (pools): 0 ahead of own ball, 1-4 the distance pools, 5 the mobility item boxes.
public class MatchSetupRules : SingletonNetworkBehaviour<MatchSetupRules>
{
    public bool cheatsEnabled;
    public ItemSpawnerSettings itemSpawnerSettings;
    public ItemSpawnerSettings mobilityItemSpawnerSettings;
    public ItemType[] itemOrder;
    public int[] itemOrderLookup;                  // item number - 1 -> place in itemOrder, -1 when not listed
    public Transform itemsParent;
    public GameObject sliderRowTemplate;           // a row: "Name" and "Controls/Slider"
    public List<GameObject> spawnChanceSliders = new List<GameObject>();
    public string savePath;

    public void Load()
    {
        Deserialize();
        Initialize();
    }

    public ItemPool GetPool(int tab, bool defaults)
    {
        ItemSpawnerSettings settings = tab == 5 ? mobilityItemSpawnerSettings : itemSpawnerSettings;
        if (tab == 0) return defaults ? settings.AheadOfBallItemPoolDefaults : settings.AheadOfBallItemPool;
        return (defaults ? settings.ItemPoolsDefaults : settings.ItemPools)[tab == 5 ? 0 : tab - 1].pool;
    }

    public string GetPoolLocString(DistanceItemPool pool) => pool.minDistance <= 0f ? "In the lead" : $"Behind {pool.minDistance:0}m";
    public bool IsSpawnChanceDefault(int pool, ItemType item) => GetWeight(pool, item) == GetPool(pool, true).GetSpawnChanceWeight(item);
    public float GetItemPoolTotalWeight(int pool) => GetPool(pool, false).TotalSpawnChanceWeight;
    public float GetWeight(int pool, ItemType item) => GetPool(pool, false).GetSpawnChanceWeight(item);

    // The item's share of the pool in use, in %.
    public float GetChancePercent(int pool, ItemType item)
    {
        float total = GetItemPoolTotalWeight(pool);
        return total > 0f ? GetWeight(pool, item) / total * 100f : 0f;
    }

    public float GetDefaultItemFactor(int pool, ItemType item)
    {
        ItemPool defaults = GetPool(pool, true);
        return defaults.TotalSpawnChanceWeight > 0f ? defaults.GetSpawnChanceWeight(item) / defaults.TotalSpawnChanceWeight : 0f;
    }

    // Reads the odds an earlier match saved into the pools in use; an item a pool doesn't hold is passed over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Deserialize()
    {
        if (!File.Exists(savePath)) return;
        foreach (string line in File.ReadAllLines(savePath))
        {
            string[] parts = line.Split(' ');
            ItemPool pool = GetPool(int.Parse(parts[0]), false);
            var item = (ItemType)int.Parse(parts[1]);
            if (pool.ContainsItemType(item)) pool.SetSpawnChanceWeight(item, float.Parse(parts[2], CultureInfo.InvariantCulture));
        }
    }

    private void Serialize()
    {
        var lines = new List<string>();
        for (int tab = 0; tab <= 5; tab++)
            foreach (ItemPool.ItemSpawnChance chance in GetPool(tab, false).SpawnChances)
                lines.Add(FormattableString.Invariant($"{tab} {(int)chance.item} {chance.spawnChanceWeight}"));
        File.WriteAllLines(savePath, lines);
    }

    // Builds the odds menu: a slider row for each item in itemOrder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        foreach (ItemType item in itemOrder)
        {
            GameObject row = Instantiate(sliderRowTemplate, itemsParent);
            row.name = $"{item} odds";
            row.SetActive(true);
            var label = row.GetComponentInChildren<LocalizeStringEvent>(true);
            label.StringReference = GameManager.AllItems.TryGetItemData(item, out ItemData data) ? data.LocalizedName : null;
            label.RefreshString();
            spawnChanceSliders.Add(row.transform.Find("Controls/Slider").gameObject);
        }
    }

    // The host moves an item's slider on a tab: the item gets that share of the tab's pool in use.
    public void SetSpawnChance(int tab, ItemType item, float percent)
    {
        int number = (int)item;
        int slider = number >= 1 && number <= itemOrderLookup.Length ? itemOrderLookup[number - 1] : -1;
        ItemPool pool = GetPool(tab, false);
        if (slider < 0 || slider >= spawnChanceSliders.Count || !pool.ContainsItemType(item))
        {
            Console.WriteLine($"The odds menu has no slider for item {item} on tab {tab}.");
            return;
        }
        percent = Mathf.Clamp(percent, 0f, 99f);
        pool.SetSpawnChanceWeight(item, percent * (pool.TotalSpawnChanceWeight - pool.GetSpawnChanceWeight(item)) / (100f - percent));
        Serialize();
    }
}
