// Stand-in for the game's own player code (global namespace, as in the game): the game manager, players,
// their inventories, hands and audio. Own code: the members the plugin names, plus what the stand-in
// game needs to call them. The stand-in game is the host, so every hit is decided here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

public static class GameManager
{
    public static ItemCollection AllItems { get; set; }   // null until the item list has been initialized
    public static PlayerInfo LocalPlayerInfo { get; set; }
    public static PlayerInventory LocalPlayerInventory => LocalPlayerInfo != null ? LocalPlayerInfo.Inventory : null;
    public static List<PlayerInfo> RemotePlayers { get; } = new List<PlayerInfo>();
    public static PlayerSpectator LocalPlayerAsSpectator { get; private set; }   // null while not spectating
    public static IEnumerable<PlayerInfo> AllPlayers => RemotePlayers.Prepend(LocalPlayerInfo);

    public static void Spectate(PlayerInfo target)
    {
        LocalPlayerAsSpectator = target != null ? LocalPlayerInfo.GetComponent<PlayerSpectator>() : null;
        if (LocalPlayerAsSpectator != null) LocalPlayerAsSpectator.TargetPlayer = target;
        Hotkeys.Instance.currentMode = target != null ? HotkeyMode.Spectator : HotkeyMode.Off;
        PlayerInfo followed = target != null ? target : LocalPlayerInfo;
        Hotkeys.Instance.ShowSelection(followed, followed.NetworkedEquippedItemIndex);
    }
}

public class PlayerSpectator : MonoBehaviour
{
    public PlayerInfo TargetPlayer;
}

public class PlayerInfo : NetworkBehaviour
{
    public string PlayerName;
    public PlayerInventory Inventory;
    public PlayerAudio PlayerAudio;
    public EquipmentSwitcher LeftHandEquipmentSwitcher;
    public EquipmentSwitcher RightHandEquipmentSwitcher;
    public int NetworkedEquippedItemIndex = -1;
    public bool IsKnockedDown { get; private set; }
    public bool IsEliminated { get; private set; }
    public bool IsStanding => !IsKnockedDown && !IsEliminated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerKnockDown(PlayerInfo attacker)
    {
        IsKnockedDown = true;
        Console.WriteLine($"{PlayerName} is knocked down by {attacker.PlayerName}.");
    }

    public void ServerEliminate(PlayerInfo attacker)
    {
        IsEliminated = true;
        Console.WriteLine($"{PlayerName} is eliminated by {attacker.PlayerName}.");
    }
}

public struct InventorySlot
{
    public ItemType itemType;
    public int remainingUses;

    public InventorySlot(ItemType itemType, int remainingUses)
    {
        this.itemType = itemType;
        this.remainingUses = remainingUses;
    }
}

public class PlayerInventory : NetworkBehaviour
{
    public List<InventorySlot> slots = new List<InventorySlot>();
    public int EquippedItemIndex = -1;   // only the local player's own inventory knows it; others go by the networked index
    public double ItemUseTimestamp;
    public bool localPlayerIsEquipmentForceHidden;
    public bool aimInput;                // the aim button
    public bool IsAimingItem { get; private set; }
    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();

    private int HeldIndex => isLocalPlayer ? EquippedItemIndex : PlayerInfo.NetworkedEquippedItemIndex;
    private string PlayerName => PlayerInfo.PlayerName;

    public InventorySlot GetEffectiveSlot(int index) => slots[index];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemType GetEffectivelyEquippedItem() => HeldIndex < 0 ? ItemType.NONE : GetEffectiveSlot(HeldIndex).itemType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseEquippedItem(bool altUse, bool ignoreCooldown, out bool shouldEatInput, out int equippedIndex,
                                   out InventorySlot equippedSlot, out bool waitingForItemToBeUsed)
    {
        equippedIndex = HeldIndex;
        equippedSlot = equippedIndex < 0 ? default : GetEffectiveSlot(equippedIndex);
        waitingForItemToBeUsed = false;
        shouldEatInput = equippedSlot.itemType != ItemType.NONE;
        return shouldEatInput && IsAimingItem && PlayerInfo.IsStanding;
    }

    // Asks the server for an item: a cheat, which the match rules must allow.
    public static void GiveItemToLocalPlayer(ItemType item) => GameManager.LocalPlayerInventory.CmdGiveItem(item);

    public void CmdGiveItem(ItemType item)
    {
        if (!MatchSetupRules.Instance.cheatsEnabled)
        {
            Console.WriteLine("Cheats are off in the match rules, so no item is given.");
            return;
        }
        ServerAddItem(item);
    }

    // Puts the item in the first free slot with its full uses, or with the uses given.
    public bool ServerAddItem(ItemType item, int uses = 0)
    {
        if (!GameManager.AllItems.TryGetItemData(item, out ItemData data))
        {
            Console.WriteLine($"The game has no item {item}.");
            return false;
        }
        int free = slots.FindIndex(s => s.itemType == ItemType.NONE);
        if (free < 0)
        {
            Console.WriteLine($"{PlayerName}'s hotbar is full.");
            return false;
        }
        slots[free] = new InventorySlot(item, uses > 0 ? uses : data.MaxUses);
        SlotChanged(free);
        Console.WriteLine($"{PlayerName} got a {data.Name} ({slots[free].remainingUses} use(s)) in slot {free + 1}.");
        return true;
    }

    // The hotbar selection: a slot, or -1 for nothing. The hands then hold what the player effectively holds.
    public void Select(int index)
    {
        if (index >= slots.Count)
        {
            Console.WriteLine($"There is no slot {index + 1}.");
            return;
        }
        if (isLocalPlayer) EquippedItemIndex = index;
        PlayerInfo.NetworkedEquippedItemIndex = index;
        RefreshEquipment();
        Hotkeys.Instance.ShowSelection(PlayerInfo, index);
    }

    private void RefreshEquipment()
    {
        ItemType held = GetEffectivelyEquippedItem();
        ItemData data = held != ItemType.NONE && GameManager.AllItems.TryGetItemData(held, out ItemData d) ? d : null;
        PlayerInfo.LeftHandEquipmentSwitcher.SetEquipment(data != null && data.HeldInLeftHand ? data.EquipmentPrefab : null);
        PlayerInfo.RightHandEquipmentSwitcher.SetEquipment(data != null && !data.HeldInLeftHand ? data.EquipmentPrefab : null);
    }

    private void SlotChanged(int index)
    {
        if (index == HeldIndex) RefreshEquipment();
        if (isLocalPlayer) Hotkeys.UpdatePlayerInventoryIcon(index);
    }

    private void Update() => UpdateIsAimingItem();

    // Follows the aim button; returns whether the player started or stopped aiming. The game's aim sound
    // starts only for the held slot's own item, when it is one of the items with an aim sound.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateIsAimingItem()
    {
        ItemType held = GetEffectivelyEquippedItem();
        bool aiming = aimInput && PlayerInfo.IsStanding && held != ItemType.NONE && Enum.IsDefined(held);
        if (aiming == IsAimingItem) return false;
        IsAimingItem = aiming;
        Console.WriteLine(aiming ? $"{PlayerName} aims." : $"{PlayerName} stops aiming.");
        ItemType own = HeldIndex < 0 ? ItemType.NONE : GetEffectiveSlot(HeldIndex).itemType;
        if (aiming && PlayerAudio.HasAimSound(own)) PlayerInfo.PlayerAudio.PlayItemAimForAllClients(own);
        if (!aiming) PlayerInfo.PlayerAudio.StopItemAim();
        return true;
    }

    public void UseItem()
    {
        if (!CanUseEquippedItem(false, false, out _, out _, out InventorySlot slot, out _))
        {
            Console.WriteLine($"{PlayerName} can't use an item now.");
            return;
        }
        ItemUseTimestamp = Time.timeAsDouble;
        switch (slot.itemType)
        {
            case ItemType.DUELING_PISTOL:
            case ItemType.HOMING_DUELING_PISTOL:
                StartCoroutine(ShootDuelingPistolRoutine());
                break;
            case ItemType t when Enum.IsDefined(t):
                Console.WriteLine($"{PlayerName} uses the {t}.");
                UseUpEquippedItem();
                break;
            default:
                Console.WriteLine($"{PlayerName} can't use item {slot.itemType}: the game doesn't know it.");
                break;
        }
    }

    // The first step takes the shot; the later ones are the recoil.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator ShootDuelingPistolRoutine()
    {
        PlayerInfo.PlayerAudio.PlayPistolShotForAllClients();
        PlayerInfo target = GameManager.AllPlayers.FirstOrDefault(p => p != PlayerInfo && !p.IsEliminated);
        Console.WriteLine($"{PlayerName} shoots the dueling pistol{(target != null ? " at " + target.PlayerName : "")}.");
        if (target != null) target.ServerKnockDown(PlayerInfo);
        UseUpEquippedItem();
        for (int i = 0; i < 10; i++) yield return null;
    }

    private void UseUpEquippedItem()
    {
        int index = HeldIndex;
        InventorySlot slot = slots[index];
        slot.remainingUses--;
        slots[index] = slot.remainingUses > 0 ? slot : default;
        SlotChanged(index);
    }

    public Vector3 GetDuelingPistolBarrelEndPosition()
    {
        Equipment pistol = PlayerInfo.LeftHandEquipmentSwitcher.CurrentEquipment;
        Transform barrelEnd = pistol != null ? pistol.transform.Find("Barrel end") : null;
        return barrelEnd != null ? barrelEnd.position : PlayerInfo.LeftHandEquipmentSwitcher.transform.position;
    }

    public void DropItem()
    {
        int index = HeldIndex;
        if (index < 0 || slots[index].itemType == ItemType.NONE)
        {
            Console.WriteLine($"{PlayerName} holds nothing to drop.");
            return;
        }
        InventorySlot slot = slots[index];
        PhysicalItem pickup = CourseManager.Instance.ServerSpawnItem(slot.itemType, slot.remainingUses, transform.TransformPoint(Vector3.forward),
            Quaternion.identity, Vector3.zero, Vector3.zero, this, default, false);
        if (pickup == null) return;
        slots[index] = default;
        SlotChanged(index);
        Console.WriteLine($"{PlayerName} dropped a pickup of item {pickup.itemType} ({pickup.remainingUses} use(s)) at {pickup.transform.position}.");
    }

    public void PickUpNearest()
    {
        List<PhysicalItem> pickups = CourseManager.Instance.pickups;
        PhysicalItem nearest = pickups.OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (nearest == null)
        {
            Console.WriteLine("There is nothing to pick up.");
            return;
        }
        if (!ServerAddItem(nearest.itemType, nearest.remainingUses)) return;
        pickups.Remove(nearest);
        Destroy(nearest.gameObject);
        if (CourseManager.Instance.clientCopies.Remove(nearest, out GameObject copy) && copy != null) Destroy(copy);
    }
}

public class Equipment : MonoBehaviour
{
    public EquipmentType Type;
}

// A hand keeps the equipment it has held, put away (inactive) until it is held again.
public class EquipmentSwitcher : MonoBehaviour
{
    private readonly Dictionary<GameObject, Equipment> kept = new Dictionary<GameObject, Equipment>();
    public Equipment CurrentEquipment { get; private set; }

    public void SetEquipment(GameObject prefab)
    {
        if (CurrentEquipment != null) CurrentEquipment.gameObject.SetActive(false);
        CurrentEquipment = null;
        if (prefab == null) return;
        if (!kept.TryGetValue(prefab, out Equipment equipment)) kept[prefab] = equipment = Instantiate(prefab, transform).GetComponent<Equipment>();
        equipment.gameObject.SetActive(true);
        CurrentEquipment = equipment;
    }
}

public static class Volume
{
    public static float EffectsVolume = 0.8f;
    public static float GetEffectsVolume() => EffectsVolume;
}

public class PlayerAudio : MonoBehaviour
{
    public PlayerInfo playerInfo;
    public EventInstance itemAimInstance;

    private static string AimEvent(ItemType item) => item switch
    {
        ItemType.DUELING_PISTOL => "event:/Items/DuelingPistolAim",
        ItemType.HOMING_DUELING_PISTOL => "event:/Items/HomingDuelingPistolAim",
        ItemType.ELEPHANT_GUN => "event:/Items/ElephantGunAim",
        ItemType.PRIMING_TELESCOPIC_SWORD => "event:/Items/TelescopicSwordPrime",
        ItemType.VACUUM_GUN => "event:/Items/VacuumGunAim",
        _ => null,
    };

    public static bool HasAimSound(ItemType item) => AimEvent(item) != null;

    public float GetSmokeBombInvisibleAttenuatedVolume() => 1f;

    // Over the network every client runs PlayItemAimInternal on this player's audio; the host is the only client here.
    public void PlayItemAimForAllClients(ItemType item) => PlayItemAimInternal(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayItemAimInternal(ItemType item)
    {
        string path = AimEvent(item);
        if (path == null) return;
        StopItemAim();
        itemAimInstance = RuntimeManager.CreateInstance(path);
        itemAimInstance.start();
    }

    public void StopItemAim()
    {
        if (!itemAimInstance.isValid()) return;
        itemAimInstance.stop(STOP_MODE.ALLOWFADEOUT);
        itemAimInstance.release();
    }

    public void PlayPistolShotForAllClients() => PlayPistolShotInternal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayPistolShotInternal()
    {
        EventInstance shot = RuntimeManager.CreateInstance("event:/Items/DuelingPistolShot");
        shot.start();
        shot.release();
    }
}
