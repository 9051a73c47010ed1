// Stand-in for the game's own item code (global namespace, as in the game): item types, item data and
// the item list, pickups on the course and the console command attribute. Own code: the members the
// plugin names, plus what the stand-in game needs to call them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.Localization;

public enum ItemType
{
    NONE = 0,
    DUELING_PISTOL = 1,
    ELEPHANT_GUN = 2,
    HOMING_DUELING_PISTOL = 3,
    PRIMING_TELESCOPIC_SWORD = 4,
    VACUUM_GUN = 5,
}

public enum EquipmentType { Gun, Rifle, Sword, Vacuum }

public struct ItemUseId { }

// Marks a static method as a command of the game's console.
[AttributeUsage(AttributeTargets.Method)]
public class CCommandAttribute : Attribute
{
    public CCommandAttribute(string name, string description = "", bool cheat = false, bool serverOnly = false) => Name = name;

    public string Name { get; }
}

public class ItemData : ScriptableObject
{
    public ItemType Type;
    public int MaxUses = 1;
    public Sprite Icon;
    public GameObject Prefab;            // the pickup lying on the course
    public GameObject EquipmentPrefab;   // what a hand holds
    public bool HeldInLeftHand;
    public LocalizedString LocalizedName { get; private set; }

    public string Name { [MethodImpl(MethodImplOptions.NoInlining)] get => Type.ToString(); }

    public void Initialize() => LocalizedName = new LocalizedString(nameof(StringTable.Items), $"ITEM_{(int)Type}");
}

public class ItemCollection : ScriptableObject
{
    public List<ItemData> items = new List<ItemData>();
    public Dictionary<ItemType, ItemData> allItemData = new Dictionary<ItemType, ItemData>();

    // Called by the game once its item list has loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        foreach (ItemData item in items)
        {
            item.Initialize();
            allItemData[item.Type] = item;
        }
        GameManager.AllItems = this;
    }

    public bool TryGetItemData(ItemType type, out ItemData data) => allItemData.TryGetValue(type, out data);
}

public class PhysicalItem : NetworkBehaviour
{
    public ItemType itemType;
    public int remainingUses;
}

public class CourseManager : MonoBehaviour
{
    public static CourseManager Instance { get; private set; }
    public readonly List<PhysicalItem> pickups = new List<PhysicalItem>();
    public readonly Dictionary<PhysicalItem, GameObject> clientCopies = new Dictionary<PhysicalItem, GameObject>();

    private void Awake() => Instance = this;

    // The host spawns the item's pickup on the course; the clients spawn theirs from the asset id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PhysicalItem ServerSpawnItem(ItemType item, int remainingUses, Vector3 position, Quaternion rotation, Vector3 velocity,
                                        Vector3 angularVelocity, PlayerInventory droppedBy, ItemUseId itemUseId, bool isThrown)
    {
        if (!GameManager.AllItems.TryGetItemData(item, out ItemData data) || data.Prefab == null) return null;
        GameObject pickup = Instantiate(data.Prefab, transform);
        pickup.transform.position = position;
        pickup.transform.rotation = rotation;
        var physical = pickup.GetComponent<PhysicalItem>();
        physical.remainingUses = remainingUses;
        pickups.Add(physical);
        clientCopies[physical] = NetworkServer.Spawn(pickup);
        return physical;
    }
}
