using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MyMod {
    /// <summary>
    /// A golden gun: a custom gun that fires a few seconds (3 by default) after
    /// the trigger is pulled, and by default one-shot-kills its target.
    ///
    /// The delay works like a wind-up: if the player can no longer use the gun
    /// before the shot goes off, nothing fires.
    /// </summary>
    internal static class GoldenGun {
        internal static CustomItem Item;

        internal static ConfigEntry<float> FireDelaySeconds;
        internal static ConfigEntry<bool> OneShotKill;

        internal static CustomItem Create(ConfigFile config) {
            Item = new CustomItem {
                Id = (ItemType)7700,
                DisplayName = "Golden Gun",
                BaseItem = ItemType.DUELING_PISTOL,
                HeldEquipment = EquipmentType.Gun,
                // The 3D model lives in a folder of its own next to this plugin.
                AssetFolder = "GoldenGunModel",
                FileName = "golden_gun",
                PickupAssetId = 1195855361,
                TintColor = new Color(1.0f, 0.78f, 0.22f, 1f),
                StartingChances = new float[] {
                    0, 2, 4, 6, 8, 0
                },
                DefaultUses = 1,
                UseSoundLabel = "Shot"
            };
            Item.Bind(config);
            FireDelaySeconds = config.Bind(Item.DisplayName, "FireDelaySeconds", 3f,
                "Seconds between pulling the trigger and the golden gun actually firing. Keep aiming during the wind-up or the shot is cancelled.");
            OneShotKill = config.Bind(Item.DisplayName, "OneShotKill", true,
                "If true, a golden gun hit eliminates the player instead of only knocking them down. This runs on the host, so the host's setting is the one that counts.");
            return Item;
        }

        internal static bool IsHolding(PlayerInventory inventory) {
            return CustomItems.IsHolding(inventory, Item);
        }

        [CCommand("giveGoldenGun", "Give yourself a Golden Gun (needs cheats enabled)", false, false)]
        static void GiveGoldenGunCommand() {
            CustomItemRegistration.GiveToLocalPlayer(Item);
        }
    }

    /// <summary>
    /// The delay itself: the game's shooting routine for the golden gun only
    /// starts once the wind-up has passed. The wind-up is cancelled as soon as
    /// the player can no longer use the gun or stops holding it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInventory), "ShootDuelingPistolRoutine")]
    internal static class DelayPistolShotPatch {
        /// <summary>
        /// Kept per inventory, so every player has their own wind-up. A newer wind-up for the same
        /// inventory overwrites the old end time.
        /// </summary>
        static readonly Dictionary<PlayerInventory, float> windUpEndsAt = new Dictionary<PlayerInventory, float>();

        internal static bool IsWindingUp(PlayerInventory inventory) {
            // An entry whose time has passed reads as not winding up, even if it's still stored.
            return windUpEndsAt.TryGetValue(inventory, out float endsAt) && Time.time < endsAt;
        }

        /// <summary>
        /// Only the returned routine is swapped; the game's routine doesn't advance until
        /// DelayedShot steps it. Other items get the game's routine unchanged.
        /// </summary>
        static void Postfix(PlayerInventory __instance, ref IEnumerator __result) {
            if (!GoldenGun.IsHolding(__instance)) {
                return;
            }
            __result = DelayedShot(__instance, __result);
        }

        static IEnumerator DelayedShot(PlayerInventory inventory, IEnumerator originalShot) {
            float delay = GoldenGun.FireDelaySeconds.Value;
            // Time.time is scaled game time, so a slowed or paused game stretches the wind-up.
            float endsAt = Time.time + delay;
            windUpEndsAt[inventory] = endsAt;
            Plugin.Log.LogInfo("Golden gun: firing in " + delay + " seconds...");

            // With a delay of 0 or less, this loop never runs and the shot fires at once.
            while (Time.time < endsAt) {
                yield return null;
                // A destroyed inventory compares equal to null, which ends the routine quietly.
                if (inventory == null) {
                    yield break;
                }
                if (!CanStillShoot(inventory)) {
                    windUpEndsAt.Remove(inventory);
                    Plugin.Log.LogInfo("Golden gun: shot cancelled (stopped aiming, switched item, or can't shoot right now).");
                    yield break;
                }
            }

            windUpEndsAt.Remove(inventory);
            // The stamp is set when the shot actually fires, not when the trigger was pulled.
            inventory.ItemUseTimestamp = Time.timeAsDouble;
            // The tag is set only for the first step of the game's routine. The finally clears it
            // even if that step throws, so no other shot is tagged.
            TagGoldenShotPatch.GoldenShooter = inventory;
            bool hasMore;
            try {
                hasMore = originalShot.MoveNext();
            } finally {
                TagGoldenShotPatch.GoldenShooter = null;
            }
            Plugin.Log.LogInfo("Golden gun: fired!");
            // After the first step, the game's routine is passed through unchanged, starting with
            // the value the first step left.
            if (hasMore) {
                yield return originalShot.Current;
                while (originalShot.MoveNext()) {
                    yield return originalShot.Current;
                }
            }
        }

        /// <summary>
        /// The game's own "can you use what you're holding" check, and the held
        /// item still being the golden gun.
        /// </summary>
        static bool CanStillShoot(PlayerInventory inventory) {
            // A use that's still pending counts as not being able to shoot.
            bool canUse = inventory.CanUseEquippedItem(false, false, out _, out _, out _, out bool waitingForItemToBeUsed);
            return canUse && !waitingForItemToBeUsed && GoldenGun.IsHolding(inventory);
        }
    }

    /// <summary>
    /// The one-shot kill: while the golden gun's shot is taken, the hit that would knock the
    /// target down eliminates them instead. Hits are decided by the host, so only the host's
    /// OneShotKill counts.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.ServerKnockDown))]
    internal static class TagGoldenShotPatch {
        /// <summary>
        /// Set by DelayedShot only while the first step of the game's routine runs.
        /// </summary>
        internal static PlayerInventory GoldenShooter;

        static bool Prefix(PlayerInfo __instance, PlayerInfo attacker) {
            if (GoldenShooter == null || !GoldenGun.OneShotKill.Value || !NetworkServer.active) {
                return true;
            }
            __instance.ServerEliminate(attacker);
            return false;
        }
    }

}
