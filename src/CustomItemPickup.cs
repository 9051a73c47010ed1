using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace MyMod
{
    /// <summary>
    /// What a dropped copy of a custom item looks like: its own model when one exists, else the base
    /// item's pickup tinted. Placement, sizing and tinting come from CustomItemVisuals.
    /// <para>
    /// The pickup is a copy of the base item's pickup with its own network asset id, registered with
    /// the client's prefab table, so a client spawns the custom item's pickup rather than the base one.
    /// </para>
    /// </summary>
    internal sealed class CustomItemPickup
    {
        private readonly CustomItem item;
        private GameObject template;

        // The model child ApplyLook puts on the pickup (null when tinting instead): destroyed and
        // rebuilt on every ApplyLook.
        private GameObject lookObject;

        // The tinted renderers' original materials, so ApplyLook can put the plain ones back.
        private readonly List<(Renderer renderer, Material[] original)> tinted = new List<(Renderer, Material[])>();

        internal CustomItemPickup(CustomItem item) { this.item = item; }

        /// <summary>The pickup to instantiate when the game spawns this item; the base pickup on any failure.</summary>
        internal GameObject CreateTemplate(GameObject basePickup)
        {
            // Built once. Later calls return the same copy and ignore the basePickup passed in.
            if (template != null) return template;
            try
            {
                var holder = new GameObject(item.DisplayName + " Pickup Template");
                holder.SetActive(false);                       // never spawned from here; kept across scene loads
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject copy = UnityEngine.Object.Instantiate(basePickup, holder.transform);   // inactive parent: the copy stays inactive too
                copy.name = item.DisplayName + " (pickup)";
                // Both the item type and the network asset id must be in place, or dropped copies
                // can't be told apart from the base item.
                if (!copy.TryGetComponent(out PhysicalItem physical) || !SetAssetId(copy))
                {
                    Plugin.Log.LogWarning($"{item}: couldn't make its pickup; a dropped {item} will look like a {item.BaseItem}.");
                    // Destroying the holder also destroys the copy under it.
                    UnityEngine.Object.Destroy(holder);
                    return basePickup;
                }
                // Makes picking up this copy yield the custom item rather than the base one.
                physical.itemType = item.Id;
                template = copy;
                // Must come after template is set, because ApplyLook returns early while it's
                // null.
                ApplyLook();
                Plugin.Log.LogInfo($"{item}: made its pickup (network asset id {item.PickupAssetId:X8}).");
                return template;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{item}: couldn't make its pickup ({ex.Message}); a dropped {item} will look like a {item.BaseItem}.");
                return basePickup;
            }
        }

        // The asset id is what the client's prefab table is keyed by; its backing field's name
        // differs between Mirror versions, so each candidate is tried.
        private bool SetAssetId(GameObject copy)
        {
            if (!copy.TryGetComponent(out NetworkIdentity identity)) return false;
            foreach (string candidate in new[] { "_assetId", "assetId", "m_AssetId" })
            {
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(NetworkIdentity), candidate);
                // The first uint-typed candidate found is written, and the rest are skipped.
                if (field != null && field.FieldType == typeof(uint)) { field.SetValue(identity, item.PickupAssetId); break; }
            }
            // The public property is read back, so the result is false when no candidate field
            // took the value.
            return identity.assetId == item.PickupAssetId;
        }

        internal void RegisterWithNetwork()
        {
            // Nothing is registered until CreateTemplate has made the copy.
            if (template == null) return;
            // Skipped when the asset id is already in the client's prefab table.
            var clientPrefabs = AccessTools.Field(typeof(NetworkClient), "prefabs")?.GetValue(null) as System.Collections.IDictionary;
            if (clientPrefabs != null && clientPrefabs.Contains(item.PickupAssetId)) return;
            NetworkClient.RegisterPrefab(template);
            Plugin.Log.LogInfo($"{item}: registered its pickup with the network.");
        }

        /// <summary>
        /// Puts the current model (or else the tint) on the dropped pickup; call after the copy
        /// exists and after a model Reload.
        /// </summary>
        internal void ApplyLook()
        {
            if (template == null) return;
            // DestroyImmediate removes the old model now rather than at frame end, before the
            // template is scanned for renderers below.
            if (lookObject != null) UnityEngine.Object.DestroyImmediate(lookObject);
            lookObject = null;
            // Restores the plain materials from an earlier tint. The null check skips renderers
            // that have since been destroyed.
            foreach ((Renderer r, Material[] materials) in tinted) if (r != null) r.sharedMaterials = materials;
            tinted.Clear();

            List<Renderer> ownModels = CustomItemVisuals.GetMeshRenderers(template.transform);
            // An earlier ApplyLook may have hidden them in favour of a model.
            foreach (Renderer r in ownModels) r.enabled = true;

            // Nothing to fit a model to or to tint without the copy's own renderers.
            if (ownModels.Count == 0) return;
            Mesh model = item.Model.Mesh;
            if (model != null)
            {
                try
                {
                    lookObject = CustomItemVisuals.CreateFittedModel(template.transform, ownModels, item, model, "on the dropped pickup").root;
                    // The copy's own renderers are hidden only once the model exists. If anything
                    // fails, they stay visible.
                    foreach (Renderer r in ownModels) r.enabled = false;
                    return;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{item}: couldn't put the model on the pickup ({ex.Message}).");
                    if (lookObject != null) UnityEngine.Object.DestroyImmediate(lookObject);
                    lookObject = null;
                }
            }

            // The tint is reached only when there is no model or putting the model on failed.
            Color? tint = item.TintColor;
            if (!tint.HasValue) return;
            foreach (Renderer r in ownModels)
            {
                Material[] original = r.sharedMaterials;
                var tintedSet = new Material[original.Length];
                for (int i = 0; i < original.Length; i++)
                    tintedSet[i] = CustomItemVisuals.GetTintMaterial(original[i], tint.Value);
                // The original materials are recorded so the next ApplyLook can restore them.
                tinted.Add((r, original));
                r.sharedMaterials = tintedSet;
            }
        }
    }

    /// <summary>
    /// Registers the custom items' pickups with the network when the client starts.
    /// </summary>
    [HarmonyPatch(typeof(BNetworkManager), nameof(BNetworkManager.OnStartClient))]
    internal static class RegisterCustomPickupsPatch
    {
        static void Postfix()
        {
            foreach (var item in CustomItems.All)
            {
                // Each item is tried on its own, so one failure doesn't stop the others from being
                // registered.
                try { item.Pickup.RegisterWithNetwork(); }
                catch (Exception ex) { Plugin.Log.LogWarning($"{item}: couldn't register its pickup with the network ({ex.Message})."); }
            }
        }
    }
}
