// The stand-in game's typed commands, one a line, and what the game shows for them. A player's command
// is the local player's, or the remote player's when "remote" comes before it. Any other word runs the
// game console's [CCommand] method of that name. Each command is followed by one frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace StandInGame
{
    internal sealed class GameConsole
    {
        private readonly Scene scene;
        private readonly List<BaseUnityPlugin> plugins;
        private readonly Dictionary<string, MethodInfo> consoleCommands;

        public GameConsole(Scene scene, List<BaseUnityPlugin> plugins)
        {
            this.scene = scene;
            this.plugins = plugins;
            consoleCommands = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return Type.EmptyTypes; } })
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<CCommandAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CCommandAttribute>().Name, StringComparer.OrdinalIgnoreCase);
        }

        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
                if (words.Count == 0) continue;
                Console.WriteLine("> " + line.Trim());
                if (words[0] == "quit") return;
                try { Execute(words); }
                catch (Exception e)
                {
                    Console.WriteLine($"Couldn't run '{line.Trim()}': {(e.InnerException ?? e).Message}");
                }
                Engine.Frame();
            }
        }

        private void Execute(List<string> words)
        {
            PlayerInfo player = scene.Local;
            if (words[0] == "remote" && words.Count > 1)
            {
                player = scene.Remote;
                words.RemoveAt(0);
            }
            PlayerInventory inventory = player.Inventory;
            string Arg(int i) => i < words.Count ? words[i] : throw new ArgumentException($"'{words[0]}' needs more words.");
            switch (words[0])
            {
                case "wait":
                    for (int frames = (int)Math.Round(float.Parse(Arg(1), CultureInfo.InvariantCulture) * Engine.FrameRate); frames > 1; frames--) Engine.Frame();
                    break;
                case "cheats":
                    scene.Rules.cheatsEnabled = Arg(1) == "on";
                    Console.WriteLine($"Cheats are {(scene.Rules.cheatsEnabled ? "on" : "off")}.");
                    break;
                case "give": inventory.CmdGiveItem(Item(Arg(1))); break;
                case "select": inventory.Select(int.Parse(Arg(1)) - 1); break;
                case "aim": inventory.aimInput = true; break;
                case "stopaim": inventory.aimInput = false; break;
                case "use": inventory.UseItem(); break;
                case "pickup": inventory.PickUpNearest(); break;
                case "drop":
                    int before = CourseManager.Instance.pickups.Count;
                    inventory.DropItem();
                    if (CourseManager.Instance.pickups.Count > before) PrintRenderers(CourseManager.Instance.pickups[before].gameObject);
                    break;
                case "hand":
                    PrintHand($"{player.PlayerName}'s left hand", player.LeftHandEquipmentSwitcher);
                    PrintHand($"{player.PlayerName}'s right hand", player.RightHandEquipmentSwitcher);
                    break;
                case "players":
                    foreach (PlayerInfo p in GameManager.AllPlayers)
                        Console.WriteLine($"{p.PlayerName}: {(p.IsEliminated ? "eliminated" : p.IsKnockedDown ? "knocked down" : "standing")}");
                    break;
                case "hotbar": PrintHotbar(); break;
                case "language":
                    if (!LocalizationManager.Strings.ContainsKey(Arg(1))) throw new ArgumentException($"the languages are {string.Join(", ", LocalizationManager.Strings.Keys)}");
                    LocalizationManager.Load(Arg(1));
                    Console.WriteLine($"Language: {Arg(1)}.");
                    break;
                case "spectate": GameManager.Spectate(words.Count > 1 && words[1] == "off" ? null : scene.Remote); break;
                case "itembox": OpenItemBoxes(int.Parse(Arg(1)), words.Count > 2 ? int.Parse(words[2]) : 1); break;
                case "odds":
                    if (words.Count > 1) scene.Rules.SetSpawnChance(int.Parse(Arg(1)), Item(Arg(2)), float.Parse(Arg(3), CultureInfo.InvariantCulture));
                    else PrintOdds();
                    break;
                case "pause":
                    scene.PauseMenu.Open();
                    PrintPauseMenu();
                    break;
                case "config": SetConfig(Arg(1), Arg(2), Arg(3)); break;
                default:
                    if (!consoleCommands.TryGetValue(words[0], out MethodInfo command))
                    {
                        Console.WriteLine($"Unknown command '{words[0]}'.");
                        break;
                    }
                    ParameterInfo[] parameters = command.GetParameters();
                    command.Invoke(null, parameters.Select((p, i) => Convert.ChangeType(Arg(i + 1), p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
                    break;
            }
        }

        // A game item by name or number.
        private static ItemType Item(string text) =>
            Enum.TryParse(text, true, out ItemType item) ? item : throw new ArgumentException($"there is no item '{text}'");

        private static string Name(ItemType item) => GameManager.AllItems.TryGetItemData(item, out ItemData data) ? data.Name : item.ToString();

        private static string Format(Vector3 v) => FormattableString.Invariant($"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})");

        // The equipment the hand holds, and what it has put away.
        private static void PrintHand(string label, EquipmentSwitcher hand)
        {
            Equipment[] equipment = hand.GetComponentsInChildren<Equipment>(true);
            if (equipment.Length == 0) Console.WriteLine($"{label}: nothing");
            foreach (Equipment e in equipment)
            {
                Console.WriteLine($"{label}: {e.name} ({e.Type}){(e == hand.CurrentEquipment ? "" : ", put away")}");
                PrintRenderers(e.gameObject);
            }
        }

        // Each renderer, drawn or hidden, where it sits in its parent, and its materials.
        private static void PrintRenderers(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Transform t = renderer.transform;
                bool drawn = renderer.enabled && !renderer.forceRenderingOff;
                Console.WriteLine($"  {renderer.name}: {(drawn ? "drawn" : "hidden")}, position {Format(t.localPosition)}, rotation {Format(t.localRotation.eulerAngles)}, scale {Format(t.localScale)}");
                foreach (Material material in renderer.sharedMaterials)
                    Console.WriteLine($"    material '{material?.name}' colour {material?.GetColor("_BaseColor")} texture '{material?.GetTexture("_BaseMap")?.name}'");
            }
        }

        private static void PrintHotbar()
        {
            PlayerInventory inventory = GameManager.LocalPlayerInventory;
            Hotkeys hotkeys = Hotkeys.Instance;
            for (int i = 0; i < inventory.slots.Count; i++)
            {
                InventorySlot slot = inventory.slots[i];
                Sprite icon = hotkeys.hotkeyUis[i + 1].icon.sprite;
                string item = !GameManager.AllItems.TryGetItemData(slot.itemType, out ItemData data) ? "empty"
                    : $"{data.LocalizedName.GetLocalizedString()}, {slot.remainingUses} use(s)";
                Console.WriteLine($"slot {i + 1}: {item}" + (icon == null ? "" : $", icon '{icon.name}' {icon.rect.width}x{icon.rect.height}, average {Average(icon)}"));
            }
            if (hotkeys.selectedIndex > 0) Console.WriteLine($"popup: {hotkeys.hotkeyUis[hotkeys.selectedIndex].NameText}");
        }

        // The icon as it is drawn: the average colour of its visible pixels, and its average opacity.
        private static Color Average(Sprite icon)
        {
            Color sum = Color.clear;
            Rect rect = icon.textureRect;
            for (int y = (int)rect.y; y < (int)rect.yMax; y++)
                for (int x = (int)rect.x; x < (int)rect.xMax; x++)
                {
                    // The icon is averaged from the stub texture's pixels field, even though Scene
                    // made the atlas unreadable with Apply; Unity's Texture2D has no such field,
                    // and its GetPixels throws on a texture that is not readable.
                    Color pixel = icon.texture.pixels[y * icon.texture.width + x];
                    sum += new Color(pixel.r * pixel.a, pixel.g * pixel.a, pixel.b * pixel.a, pixel.a);
                }
            return sum.a > 0f ? new Color(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a / (rect.width * rect.height)) : Color.clear;
        }

        private void OpenItemBoxes(int tab, int count)
        {
            MatchSetupRules rules = scene.Rules;
            var tally = new Dictionary<ItemType, int>();
            ItemType item = ItemType.NONE;
            for (int i = 0; i < count; i++)
            {
                item = tab == 5 ? rules.mobilityItemSpawnerSettings.GetRandomItemFor(0, false)
                    : rules.itemSpawnerSettings.GetRandomItemFor(Math.Max(tab - 1, 0), tab == 0);
                tally[item] = tally.GetValueOrDefault(item) + 1;
            }
            if (count == 1)
            {
                Console.WriteLine($"The item box holds a {Name(item)}.");
                GameManager.LocalPlayerInventory.ServerAddItem(item);
                return;
            }
            Console.WriteLine($"{count} item boxes on tab {tab}:");
            foreach (KeyValuePair<ItemType, int> pair in tally.OrderByDescending(p => p.Value))
                Console.WriteLine($"  {Name(pair.Key)}: {pair.Value} ({pair.Value * 100f / count:0.0}%)");
        }

        // Each slider row of the odds menu: its name and the item's chance on tabs 0-5.
        private void PrintOdds()
        {
            MatchSetupRules rules = scene.Rules;
            for (int i = 0; i < rules.itemsParent.childCount; i++)
            {
                // The row's name comes from the stub component's Text property; Unity
                // Localization's LocalizeStringEvent has no such property and hands its string to
                // the OnUpdateString event instead.
                string name = rules.itemsParent.GetChild(i).GetComponentInChildren<LocalizeStringEvent>(true).Text;
                IEnumerable<string> chances = Enumerable.Range(0, 6).Select(tab => FormattableString.Invariant($"{rules.GetChancePercent(tab, rules.itemOrder[i]):0.#}%"));
                Console.WriteLine($"odds row '{name}': {string.Join(" ", chances)}");
            }
        }

        private void PrintPauseMenu()
        {
            PauseMenu menu = scene.PauseMenu;
            Transform list = menu.itemProbabilityTemplate.transform.parent;
            for (int i = 0; i < list.childCount; i++)
            {
                GameObject row = list.GetChild(i).gameObject;
                if (!row.activeSelf) continue;
                Sprite icon = row.transform.GetChild(1).GetComponent<Image>().sprite;
                Console.WriteLine($"{row.name}: icon '{icon?.name}', marker {(row.transform.GetChild(2).gameObject.activeSelf ? "shown" : "hidden")}");
                if (menu.itemProbabilityTooltip.Texts.TryGetValue(row.GetComponent<RectTransform>(), out string tooltip))
                    foreach (string tooltipLine in tooltip.TrimEnd('\n').Split('\n')) Console.WriteLine("  " + tooltipLine);
            }
        }

        // As BepInEx's settings menu does: the entry's value is set, which saves it and raises SettingChanged.
        private void SetConfig(string section, string key, string value)
        {
            foreach (BaseUnityPlugin plugin in plugins)
            {
                if (!plugin.Config.TryGetEntry(section, key, out ConfigEntryBase entry)) continue;
                entry.SetSerializedValue(value);
                Console.WriteLine($"[{section}] {key} = {entry.GetSerializedValue()}");
                return;
            }
            Console.WriteLine($"No plugin has the setting [{section}] {key}.");
        }
    }
}
