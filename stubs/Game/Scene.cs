// The stand-in game's scene: the item list with its icons, pickups and equipment, the players, the
// hotbar, the match rules with their item pools and odds menu, the pause menu and the network.
// Own code: what a match of the game holds, built as the game's scene file would.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace StandInGame
{
    internal sealed class Scene
    {
        private static readonly (ItemType type, string english, string german, Color color, int uses, bool left, EquipmentType equipment)[] Items =
        {
            (ItemType.DUELING_PISTOL, "Dueling Pistol", "Duellpistole", new Color(0.45f, 0.45f, 0.5f), 1, true, EquipmentType.Gun),
            (ItemType.ELEPHANT_GUN, "Elephant Gun", "Elefantengewehr", new Color(0.5f, 0.3f, 0.15f), 1, false, EquipmentType.Rifle),
            (ItemType.HOMING_DUELING_PISTOL, "Homing Dueling Pistol", "Zielsuchende Duellpistole", new Color(0.3f, 0.35f, 0.7f), 1, true, EquipmentType.Gun),
            (ItemType.PRIMING_TELESCOPIC_SWORD, "Telescopic Sword", "Teleskopschwert", new Color(0.75f, 0.75f, 0.8f), 3, false, EquipmentType.Sword),
            (ItemType.VACUUM_GUN, "Vacuum Gun", "Staubsaugerkanone", new Color(0.2f, 0.6f, 0.3f), 2, false, EquipmentType.Vacuum),
        };

        // Weights of DUELING_PISTOL, ELEPHANT_GUN, HOMING_DUELING_PISTOL, PRIMING_TELESCOPIC_SWORD, VACUUM_GUN per pool.
        private static readonly (string name, float minDistance, float[] weights)[] Pools =
        {
            ("Ahead of own ball pool", 0f, new[] { 30f, 20f, 10f, 40f, 0f }),
            ("In the lead pool", 0f, new[] { 40f, 10f, 0f, 50f, 0f }),
            ("Behind 50m pool", 50f, new[] { 30f, 20f, 10f, 40f, 0f }),
            ("Behind 125m pool", 125f, new[] { 25f, 25f, 25f, 25f, 0f }),
            ("Behind 200m pool", 200f, new[] { 20f, 30f, 40f, 10f, 0f }),
            ("Mobility pool", 0f, new[] { 0f, 0f, 0f, 30f, 70f }),
        };

        public ItemCollection ItemList;
        public PlayerInfo Local, Remote;
        public MatchSetupRules Rules;
        public PauseMenu PauseMenu;
        public BNetworkManager Network;

        public static Scene Build(string gameFolder)
        {
            var scene = new Scene();
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            // The stub builds a shader directly from a name and a list of properties; Unity's
            // Shader has no public constructor, and shaders come from shader assets, for example
            // through Shader.Find.
            var shader = new Shader("Game/Lit", ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture),
                ("_Metallic", ShaderPropertyType.Range), ("_Smoothness", ShaderPropertyType.Range), ("_CullMode", ShaderPropertyType.Float));
            Mesh gunShape = Box(new Vector3(0.04f, 0.1f, 0.25f));

            // The icons are cut from one atlas that scripts can't read.
            var atlas = new Texture2D(256, 128) { name = "ItemIconAtlas" };
            var atlasPixels = new Color[256 * 128];
            scene.ItemList = new ItemCollection { name = "AllItems" };
            var network = new GameObject("Network manager");
            scene.Network = network.AddComponent<BNetworkManager>();
            LocalizationManager.Strings["en"] = new Dictionary<string, string>();
            LocalizationManager.Strings["de"] = new Dictionary<string, string>();
            for (int i = 0; i < Items.Length; i++)
            {
                var (type, english, german, color, uses, left, equipmentType) = Items[i];
                string id = english.Replace(" ", "");
                string key = $"Items/ITEM_{(int)type}";
                LocalizationManager.Strings["en"][key] = english;
                LocalizationManager.Strings["de"][key] = german;
                var icon = new Rect(i % 4 * 64, i / 4 * 64, 64, 64);
                DrawIcon(atlasPixels, 256, icon, color);
                var material = new Material(shader) { name = id };
                material.SetColor("_BaseColor", color);
                material.SetTexture("_BaseMap", Texture2D.whiteTexture);

                GameObject equipment = Part(id, prefabs.transform, gunShape, material);
                equipment.AddComponent<Equipment>().Type = equipmentType;
                Transform barrelEnd = new GameObject("Barrel end").transform;
                barrelEnd.SetParent(equipment.transform, false);
                barrelEnd.localPosition = new Vector3(0f, 0.03f, 0.13f);

                var pickup = new GameObject(id + " pickup");
                pickup.transform.SetParent(prefabs.transform, false);
                pickup.AddComponent<PhysicalItem>().itemType = type;
                // The asset id is set by hand so that the pickup prefabs in spawnPrefabs can be
                // told apart; each id is 0x1000 plus the item number, so DUELING_PISTOL gets
                // 0x1001.
                pickup.AddComponent<NetworkIdentity>().assetId = 0x1000u + (uint)type;
                Part("Model", pickup.transform, gunShape, material).transform.localScale = Vector3.one * 1.5f;
                scene.Network.spawnPrefabs.Add(pickup);

                Sprite sprite = Sprite.Create(atlas, icon, new Vector2(0.5f, 0.5f), 100f);
                sprite.name = id + "Icon";
                scene.ItemList.items.Add(new ItemData
                {
                    name = id, Type = type, MaxUses = uses, Prefab = pickup, EquipmentPrefab = equipment, HeldInLeftHand = left, Icon = sprite,
                });
            }
            atlas.SetPixels(atlasPixels);
            atlas.Apply(false, true);

            new GameObject("Course").AddComponent<CourseManager>();
            var hotbar = new GameObject("Hotbar").AddComponent<Hotkeys>();
            hotbar.hotkeyUis = Enumerable.Range(0, 5).Select(i =>
            {
                var hotkey = new GameObject($"Hotkey {i}", typeof(RectTransform), typeof(Image));
                hotkey.transform.SetParent(hotbar.transform, false);
                HotkeyUi ui = hotkey.AddComponent<HotkeyUi>();
                ui.icon = hotkey.GetComponent<Image>();
                return ui;
            }).ToArray();
            scene.Local = Player("Local player", Vector3.zero, 0f, true);
            scene.Remote = Player("Remote player", new Vector3(0f, 0f, 10f), 180f, false);
            GameManager.LocalPlayerInfo = scene.Local;
            GameManager.RemotePlayers.Add(scene.Remote);
            scene.Rules = BuildRules(Path.Combine(gameFolder, "match_odds.txt"), prefabs.transform);
            scene.PauseMenu = BuildPauseMenu();
            return scene;
        }

        private static PlayerInfo Player(string name, Vector3 position, float facing, bool local)
        {
            var player = new GameObject(name);
            player.transform.localPosition = position;
            player.transform.localRotation = Quaternion.Euler(0f, facing, 0f);
            PlayerInfo info = player.AddComponent<PlayerInfo>();
            info.PlayerName = name;
            info.Inventory = player.AddComponent<PlayerInventory>();
            info.Inventory.isLocalPlayer = local;
            info.Inventory.slots.AddRange(new InventorySlot[4]);
            info.PlayerAudio = player.AddComponent<PlayerAudio>();
            info.PlayerAudio.playerInfo = info;
            player.AddComponent<PlayerSpectator>();
            info.LeftHandEquipmentSwitcher = Hand("Left hand", player.transform, new Vector3(-0.3f, 1.2f, 0.4f));
            info.RightHandEquipmentSwitcher = Hand("Right hand", player.transform, new Vector3(0.3f, 1.2f, 0.4f));
            return info;
        }

        private static EquipmentSwitcher Hand(string name, Transform player, Vector3 position)
        {
            var hand = new GameObject(name);
            hand.transform.SetParent(player, false);
            hand.transform.localPosition = position;
            return hand.AddComponent<EquipmentSwitcher>();
        }

        private static MatchSetupRules BuildRules(string savePath, Transform prefabs)
        {
            ItemPool Pool(int i)
            {
                var pool = new ItemPool
                {
                    name = Pools[i].name,
                    spawnChances = Items.Select((item, n) => new ItemPool.ItemSpawnChance { item = item.type, spawnChanceWeight = Pools[i].weights[n] }).ToArray(),
                };
                pool.UpdateTotalWeight();
                return pool;
            }
            DistanceItemPool Distance(int i, bool defaults) => new DistanceItemPool { minDistance = Pools[i].minDistance, pool = defaults ? Pool(i) : null };
            var settings = new ItemSpawnerSettings { AheadOfBallItemPoolDefaults = Pool(0) };
            settings.AheadOfBallItemPool = settings.AheadOfBallItemPoolDefaults.Copy();
            var mobility = new ItemSpawnerSettings();
            for (int i = 1; i <= 5; i++)
            {
                DistanceItemPool defaults = Distance(i, true), inUse = Distance(i, false);
                inUse.pool = defaults.pool.Copy();
                (i < 5 ? settings : mobility).ItemPoolsDefaults.Add(defaults);
                (i < 5 ? settings : mobility).ItemPools.Add(inUse);
            }

            var menu = new GameObject("Match setup rules");
            MatchSetupRules rules = menu.AddComponent<MatchSetupRules>();
            rules.itemSpawnerSettings = settings;
            rules.mobilityItemSpawnerSettings = mobility;
            rules.savePath = savePath;
            rules.itemOrder = Items.Select(i => i.type).ToArray();
            rules.itemOrderLookup = rules.itemOrder.Select((_, i) => i).ToArray();
            rules.itemsParent = new GameObject("Items", typeof(RectTransform)).transform;
            rules.itemsParent.SetParent(menu.transform, false);
            GameObject row = Row("Item odds row", prefabs, "Name");
            var controls = new GameObject("Controls", typeof(RectTransform));
            controls.transform.SetParent(row.transform, false);
            new GameObject("Slider", typeof(RectTransform)).transform.SetParent(controls.transform, false);
            rules.sliderRowTemplate = row;
            return rules;
        }

        private static PauseMenu BuildPauseMenu()
        {
            var root = new GameObject("Pause menu");
            root.SetActive(false);
            PauseMenu menu = root.AddComponent<PauseMenu>();
            menu.itemProbabilityTooltip = root.AddComponent<Tooltip>();
            menu.itemPoolLocStrings = new[] { "ahead of own ball", "in the lead", "behind 50m", "behind 125m", "behind 200m", "mobility item boxes" };
            var list = new GameObject("Item probabilities", typeof(RectTransform));
            list.transform.SetParent(root.transform, false);
            menu.itemProbabilityTemplate = Row("Item probability", list.transform, "Name", "Icon", "Changed");
            menu.itemProbabilityTemplate.transform.GetChild(1).gameObject.AddComponent<Image>();
            menu.itemProbabilityTemplate.transform.GetChild(2).gameObject.SetActive(false);
            return menu;
        }

        // An inactive interface row whose first child shows a localized name.
        private static GameObject Row(string name, Transform parent, params string[] children)
        {
            var row = new GameObject(name, typeof(RectTransform));
            row.SetActive(false);
            row.transform.SetParent(parent, false);
            foreach (string child in children) new GameObject(child, typeof(RectTransform)).transform.SetParent(row.transform, false);
            row.transform.GetChild(0).gameObject.AddComponent<LocalizeStringEvent>();
            return row;
        }

        private static GameObject Part(string name, Transform parent, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part;
        }

        private static Mesh Box(Vector3 size)
        {
            var corners = new List<Vector3>();
            for (int c = 0; c < 8; c++)
                corners.Add(Vector3.Scale(size, new Vector3((c & 1) - 0.5f, ((c >> 1) & 1) - 0.5f, ((c >> 2) & 1) - 0.5f)));
            var mesh = new Mesh { name = "Box" };
            mesh.SetVertices(corners);
            mesh.SetUVs(0, corners.Select(c => new Vector2(c.x / size.x + 0.5f, c.z / size.z + 0.5f)).ToList());
            mesh.SetTriangles(new List<int> { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A pistol shape in the item's colour, lighter at the top, on a clear background.
        private static void DrawIcon(Color[] pixels, int atlasWidth, Rect icon, Color color)
        {
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    bool barrel = y >= 36 && y < 46 && x >= 6 && x < 58, grip = y >= 14 && y < 36 && x >= 10 && x < 22;
                    if (barrel || grip)
                        pixels[((int)icon.y + y) * atlasWidth + (int)icon.x + x] = Color.Lerp(color, Color.white, y / 128f);
                }
        }
    }
}
