// Stand-in for the game's own interface code (global namespace, as in the game): localization, the
// hotbar and the pause menu's item probabilities. Own code: the members the plugin names, plus what the
// stand-in game needs to call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public enum StringTable { Items }

public static class LocalizationManager
{
    // The game's own strings: language -> "Table/KEY" -> text.
    public static readonly Dictionary<string, Dictionary<string, string>> Strings = new Dictionary<string, Dictionary<string, string>>();
    private static Dictionary<string, Dictionary<string, string>> loaded;   // null until the first load
    public static string Language { get; private set; }
    public static event Action LanguageChanged;

    // Loads the tables afresh, so strings added while running are gone, and shows every string anew.
    public static void Load(string language)
    {
        loaded = Strings.ToDictionary(l => l.Key, l => new Dictionary<string, string>(l.Value));
        Language = language;
        foreach (LocalizeStringEvent text in UnityEngine.Object.FindObjectsOfType<LocalizeStringEvent>()) text.RefreshString();
        LanguageChanged?.Invoke();
    }

    public static void AddStringToAllLocales(StringTable table, string key, string value)
    {
        if (loaded == null) throw new InvalidOperationException("The localization hasn't loaded yet.");
        foreach (Dictionary<string, string> strings in loaded.Values) strings[$"{table}/{key}"] = value;
    }

    public static string GetString(string table, string key) =>
        loaded != null && loaded[Language].TryGetValue($"{table}/{key}", out string text) ? text : $"No translation found for '{key}' in {table}";
}

public enum HotkeyMode { Off, Spectator }

public class HotkeyUi : MonoBehaviour
{
    public Image icon;
    public string NameText { get; private set; } = "";   // the name popup shown when this hotkey is selected

    public void SetName(LocalizedString itemName) => NameText = itemName != null ? itemName.GetLocalizedString() : "";
}

// hotkeyUis[0] is the empty-handed hotkey; hotkeyUis[i + 1] shows inventory slot i.
public class Hotkeys : MonoBehaviour
{
    public static Hotkeys Instance { get; private set; }
    public HotkeyUi[] hotkeyUis;
    public HotkeyMode currentMode;
    public int selectedIndex;

    private void Awake() => Instance = this;

    private PlayerInventory Followed => currentMode == HotkeyMode.Spectator
        ? GameManager.LocalPlayerAsSpectator != null && GameManager.LocalPlayerAsSpectator.TargetPlayer != null ? GameManager.LocalPlayerAsSpectator.TargetPlayer.Inventory : null
        : GameManager.LocalPlayerInventory;

    // A selection of the player the hotbar follows (its own player, or the one spectated) shows on it.
    public void ShowSelection(PlayerInfo player, int slotIndex)
    {
        if (player.Inventory == Followed) SelectInternal(slotIndex + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SelectInternal(int index)
    {
        selectedIndex = index;
        PlayerInventory inventory = Followed;
        if (index <= 0 || index >= hotkeyUis.Length || inventory == null) return;
        ItemType held = inventory.GetEffectivelyEquippedItem();
        hotkeyUis[index].SetName(GameManager.AllItems.TryGetItemData(held, out ItemData data) ? data.LocalizedName : null);
    }

    public static void UpdatePlayerInventoryIcon(int index)
    {
        InventorySlot slot = GameManager.LocalPlayerInventory.slots[index];
        Instance.hotkeyUis[index + 1].icon.sprite = GameManager.AllItems.TryGetItemData(slot.itemType, out ItemData data) ? data.Icon : null;
    }
}

public class Tooltip : MonoBehaviour
{
    public readonly Dictionary<RectTransform, string> Texts = new Dictionary<RectTransform, string>();

    public void RegisterTooltip(RectTransform target, string text, Sprite icon) => Texts[target] = text;
}

// The item rows are copies of itemProbabilityTemplate; its children are the name, the icon and the
// marker shown when an item's odds differ from the defaults.
public class PauseMenu : MonoBehaviour
{
    public GameObject itemProbabilityTemplate;
    public GameObject[] allItemProbabilities = new GameObject[0];
    public string[] itemPoolLocStrings;
    public Tooltip itemProbabilityTooltip;

    // The menu starts inactive, so Awake runs when it is first opened.
    public void Open()
    {
        gameObject.SetActive(true);
        UpdateItemProbabilites();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        var rows = new List<GameObject>();
        foreach (ItemData item in GameManager.AllItems.items)
        {
            GameObject row = Instantiate(itemProbabilityTemplate, itemProbabilityTemplate.transform.parent);
            row.name = $"{item.Name} probability";
            row.SetActive(true);
            var label = row.transform.GetChild(0).GetComponent<LocalizeStringEvent>();
            label.StringReference = item.LocalizedName;
            label.RefreshString();
            row.transform.GetChild(1).GetComponent<Image>().sprite = item.Icon;
            rows.Add(row);
        }
        allItemProbabilities = rows.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemProbabilites()
    {
        MatchSetupRules rules = MatchSetupRules.Instance;
        List<ItemData> items = GameManager.AllItems.items;
        for (int i = 0; i < items.Count; i++)
        {
            string tooltip = items[i].LocalizedName.GetLocalizedString() + "\n";
            bool changed = false;
            foreach (int pool in new[] { 1, 2, 3, 4, 5, 0 })
            {
                changed |= !rules.IsSpawnChanceDefault(pool, items[i].Type);
                tooltip += $"{rules.GetChancePercent(pool, items[i].Type):0}% {itemPoolLocStrings[pool]}\n";
            }
            itemProbabilityTooltip.RegisterTooltip(allItemProbabilities[i].GetComponent<RectTransform>(), tooltip, items[i].Icon);
            allItemProbabilities[i].transform.GetChild(2).gameObject.SetActive(changed);
        }
    }
}
