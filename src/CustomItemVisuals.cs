using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MyMod
{
    // Makes the unique guns look different. Two visual-only methods, both of which are purely local to this
    // game (no networking), so everyone else still sees a normal pistol.
    //
    // 1. An inventory icon (MakeIcon).
    // 2. The gun in your hand. If the item has a model (CustomItemModel) or a tint (see the *Tint* fields on
    //    CustomItem) we build a copy of the held gun with the new look and hide the original, so everything on
    //    the original (its firing point, its animations) still works. This loop sorts that out every frame.
    internal static class CustomItemVisuals
    {
        // --- Icons ---------------------------------------------------------------------------------------------

        // The icon a custom item shows in the inventory: its own custom icon if it has one, or else a recolour
        // of the normal pistol icon, or the normal icon itself if it has no tint.
        internal static Sprite MakeIcon(CustomItem item)
        {
            // With no base icon the item gets no custom icon either, so MakeIcon returns null.
            var custom = item.BaseIcon != null ? LoadCustomIcon(item, item.BaseIcon) : null;
            if (custom != null) return custom;

            // Without a tint the base icon is returned as it is, not a copy.
            return item.BaseIcon != null && item.TintColor.HasValue ? MakeTintedIcon(item, item.BaseIcon, item.TintColor.Value) : item.BaseIcon;
        }

        // Reads the original icon's pixels (via a temporary render texture, the trick that lets us read a texture
        // that is flagged unreadable), recolours them towards the tint, and turns them back into a sprite.
        private static Sprite MakeTintedIcon(CustomItem item, Sprite original, Color color)
        {
            // ReadPixels reads from RenderTexture.active, so the current one is saved here and put
            // back in the finally block, whether or not this succeeds.
            var previousRenderTexture = RenderTexture.active;
            RenderTexture temporary = null;

            try
            {
                var source = original.texture;
                var rect = original.textureRect;

                // A pooled texture of the whole atlas, not just the icon, because the sprite's
                // textureRect is given in atlas pixels; it must be released in finally or the pool
                // keeps it.
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;

                var icon = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
                // Copies the icon's rectangle of the active render texture into the new texture at
                // (0, 0), so the result is exactly one icon in size.
                icon.ReadPixels(rect, 0, 0); // the icon's rectangle within its atlas
                var pixels = icon.GetPixels(); // a copy of the pixels, which we then change
                for (var i = 0; i < pixels.Length; i++)
                {
                    var originalPixel = pixels[i];
                    // Perceived brightness from 0 to 1, weighted towards green; pure white gives 1
                    // and black gives 0.
                    var brightness = originalPixel.r * 0.299f + originalPixel.g * 0.587f + originalPixel.b * 0.114f;
                    // The factor runs from 0.25 for black to 1.35 for white, so dark pixels keep a
                    // trace of the tint and bright ones overshoot. The multiply also scales alpha,
                    // which is put back below.
                    var dyed = color * (0.25f + brightness * 1.1f); // keeps the shading, takes the colour
                    // With a gold-like tint (1, 0.8, 0) on a white pixel: dyed (1.35, 1.08, 0),
                    // blended (1.30, 1.07, 0.15). Channels above 1 saturate when stored in the
                    // 8-bit texture.
                    dyed = Color.Lerp(originalPixel, dyed, 0.85f); // mostly the tint, with a little of the original colour coming through
                    // Lerp and the multiply above both change alpha, so the original is copied
                    // back last.
                    dyed.a = originalPixel.a; // keeps the transparency
                    pixels[i] = dyed;
                }
                icon.SetPixels(pixels);
                icon.Apply();
                icon.name = item.DisplayName + " Icon";

                // Same pivot and scale as the original icon, so each slot stays the size it is expected to be.
                var pivot = new Vector2(original.pivot.x / original.rect.width, original.pivot.y / original.rect.height);
                // Sprite.pivot is in pixels, but Sprite.Create takes a 0 to 1 fraction of the
                // rect; a pivot of (32, 32) on a 64 x 64 icon becomes (0.5, 0.5).
                var tinted = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), pivot, original.pixelsPerUnit);
                tinted.name = item.DisplayName + " Icon";
                return tinted;
            }
            catch (Exception exception)
            {
                // The icon is cosmetic, so a failure here only leaves the item with the normal icon.
                Plugin.Log.LogWarning($"{item}: couldn't make the tinted icon, using the {item.BaseItem} icon instead. ({exception.Message})");
                return original;
            }
            finally
            {
                // Runs on the failure path too, so a failed icon never leaves the render target or
                // a pooled texture behind.
                RenderTexture.active = previousRenderTexture;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        // The item's own icon file, or null if there isn't one (the caller falls back to a tinted base icon).
        private static Sprite LoadCustomIcon(CustomItem item, Sprite baseIcon)
        {
            var path = Path.Combine(CustomItemModel.PluginFolder, item.IconFile.Value);
            // An empty file name or a missing file falls back silently; only a file that exists
            // but fails to load is logged.
            if (item.IconFile.Value.Length == 0 || !File.Exists(path)) return null;

            try
            {
                // A default-size texture that LoadImage grows to fit the file.
                var image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage returns false for data it can't decode; the 2 x 2 texture is destroyed
                // so it isn't left behind.
                if (!ImageConversion.LoadImage(image, File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(image);
                    Plugin.Log.LogWarning($"{item}: the icon {path} isn't a PNG or JPG, using the {item.BaseItem} icon.");
                    return null;
                }
                image.name = item.DisplayName + " Custom Icon";
                image.wrapMode = TextureWrapMode.Clamp; // so a transparent edge stays transparent instead of wrapping
                // Scaled like the normal icon, measured in the icon's own units so the two agree.
                var scale = baseIcon.pixelsPerUnit * image.width / Mathf.Max(1, baseIcon.rect.width);

                // The pixels per unit are chosen so the image covers the same width as the base
                // icon: a 64 px base icon at 100 per unit is 0.64 units, and a 256 px image at 100
                // * 256 / 64 = 400 per unit is 0.64 units too. Max(1, ...) keeps a zero-width base
                // from dividing by zero.
                var icon = Sprite.Create(image, new Rect(0, 0, image.width, image.height), 0.5f * Vector2.one, scale);
                icon.name = item.DisplayName + " Custom Icon";
                Plugin.Log.LogInfo($"{item}: using custom icon {Path.GetFileName(path)} ({image.width}x{image.height}).");
                return icon;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"{item}: couldn't load the icon {path} ({exception.Message}), using the {item.BaseItem} icon.");
                return null;
            }
        }

        // --- The model in your hand ----------------------------------------------------------------------------

        // One per held gun, keyed on the gun, so an item can be unequipped and re-equipped without rebuilding.
        // Each one remembers what to undo: the original materials we swapped and the copy we built.
        private sealed class ItemLook
        {
            public CustomItem Item;
            public GameObject Model;
            public MeshRenderer ModelRenderer;
            /// <summary>
            /// The arrays the renderers had before tinting, put back as they were in UndoLook.
            /// </summary>
            public readonly List<(Renderer renderer, Material[] originalMaterials)> Tinted = new();
            public readonly List<Renderer> Hidden = new();
        }

        /// <summary>
        /// A gun stays in here until Tick no longer finds it in a matching hand, then Restore
        /// removes it.
        /// </summary>
        private static readonly Dictionary<Equipment, ItemLook> looks = new();

        // Materials are made once and reused: one tinted copy per (material, tint), and one set of model
        // materials per (item, pistol material), with one material for each part of the model.
        private static readonly Dictionary<(Material material, Color color), Material> tintMaterials = new();
        private static readonly Dictionary<(CustomItem item, Material pistolMaterial), Material[]> modelMaterials = new();

        /// <summary>
        /// Both collections are cleared and refilled every frame instead of being allocated again.
        /// </summary>
        private static readonly Dictionary<Equipment, CustomItem> shouldHaveLook = new();
        private static readonly List<Equipment> toRestore = new();

        /// <summary>
        /// Static and never reset, so the shader warning appears at most once per session.
        /// </summary>
        private static bool loggedShaderInfo;

        // Called once a frame from Plugin: works out which gun (if any) each player has equipped, and gives it
        // the model (and/or tint), hiding the original. Anything that should no longer have it (was unequipped,
        // or the scene was reloaded and the gun recreated since it was built) is undone.
        internal static void Tick()
        {
            shouldHaveLook.Clear();
            CheckPlayer(GameManager.LocalPlayerInfo);
            // A null player list is treated as empty.
            foreach (var player in GameManager.RemotePlayers ?? new()) CheckPlayer(player);

            toRestore.Clear();
            // Collected first and restored after, because Restore removes from looks and a
            // dictionary can't change while being enumerated.
            foreach (var (equipment, look) in looks)
                if (!shouldHaveLook.TryGetValue(equipment, out var item) || item != look.Item)
                    toRestore.Add(equipment);
            foreach (var equipment in toRestore) Restore(equipment);

            // After the pass above, so a gun that just (re)appeared gets its look on the same frame.
            foreach (var (equipment, item) in shouldHaveLook)
            {
                // A look is built only once per gun; later frames only sync visibility.
                if (!looks.TryGetValue(equipment, out var look))
                {
                    look = ApplyLook(equipment, item);
                    looks[equipment] = look;
                }

                // The game can switch the original gun's renderer off; our copy follows that renderer's state.
                if (look.ModelRenderer != null && look.Hidden.Count > 0) look.ModelRenderer.enabled = look.Hidden[0] != null && look.Hidden[0].enabled;
            }
        }

        // Puts everything back, e.g. when the mod is disabled or the plugin reloaded.
        internal static void ResetAll()
        {
            // A copy of the keys, because Restore removes entries from looks.
            foreach (var equipment in new List<Equipment>(looks.Keys)) Restore(equipment);

            foreach (var materials in modelMaterials.Values) // materials are independent (non-.sharedMaterial) copies
                foreach (var material in materials) UnityEngine.Object.Destroy(material);
            modelMaterials.Clear();
        }

        private static void CheckPlayer(PlayerInfo player)
        {
            if (player == null || player.Inventory == null) return;
            // Only a player holding a custom item is checked; both hands are then matched against
            // that one item.
            if (!CustomItems.TryGetHeld(player.Inventory, out var item)) return;

            CheckHand(player.LeftHandEquipmentSwitcher, item);
            CheckHand(player.RightHandEquipmentSwitcher, item);
        }

        private static void CheckHand(EquipmentSwitcher hand, CustomItem item)
        {
            var gun = hand != null ? hand.CurrentEquipment : null;
            // Only the equipment whose type matches the item gets the look; the other hand is left
            // alone.
            if (gun != null && gun.Type == item.HeldEquipment) shouldHaveLook[gun] = item;
        }

        // The equipment's meshes, plain and skinned. Searches the whole tree because the mesh isn't guaranteed
        // to be on the root.
        internal static List<Renderer> GetMeshRenderers(Component equipment)
        {
            var renderers = new List<Renderer>();
            // true includes inactive children, so a part switched off now is still measured and
            // hidden.
            foreach (var renderer in equipment.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    renderers.Add(renderer);
            return renderers;
        }

        // Returns the applied look so the caller can read which renderer is the new model. Remembered so it can
        // be undone. With a custom model the original is hidden, so only a gun without one gets the tint.
        private static ItemLook ApplyLook(Equipment equipment, CustomItem item)
        {
            var look = new ItemLook { Item = item };
            var renderers = GetMeshRenderers(equipment);

            var mesh = item.Model.Mesh;
            // We measure the gun's mesh parts and fit our model to them.
            if (mesh != null && renderers.Count > 0)
            {
                try
                {
                    // Returns straight away, so a gun with a model never also gets the tint.
                    ShowCustomModel(equipment, renderers, item, mesh, look);
                    return look;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogError($"{item}: couldn't show the custom model, using the {item.BaseItem} instead. ({exception})");
                    UndoLook(look); // Put back anything that was changed before it failed.
                    // A fresh look, so the tint fallback starts from the renderers as they were
                    // before the failed attempt.
                    look = new ItemLook { Item = item };
                }
            }

            if (item.TintColor.HasValue)
            {
                var tint = item.TintColor.Value;
                foreach (var renderer in renderers)
                {
                    // The array is kept as it was before swapping, for UndoLook. Null slots stay
                    // null, since GetTintMaterial passes null through.
                    var originals = renderer.sharedMaterials;
                    var tinted = new Material[originals.Length];
                    for (var i = 0; i < originals.Length; i++) tinted[i] = GetTintMaterial(originals[i], tint);

                    look.Tinted.Add((renderer, originals));
                    renderer.sharedMaterials = tinted;
                }
            }

            return look;
        }

        // Hides the original (its parts, and their children such as the gun's firing point) and builds a copy of
        // it with the new mesh. The copy follows the hidden gun's visibility (see Tick), so it isn't shown when
        // the original wouldn't be.
        private static void ShowCustomModel(Equipment equipment, List<Renderer> pistolRenderers, CustomItem item, Mesh model, ItemLook look)
        {
            var (root, renderer) = CreateFittedModel(equipment.transform, pistolRenderers, item, model, "in hand");

            look.Model = root;
            look.ModelRenderer = renderer;
            foreach (var pistolRenderer in pistolRenderers)
            {
                // forceRenderingOff only stops drawing: the objects, their children and scripts
                // keep running, and `enabled` is left untouched, so Tick can still read the game's
                // own on/off state from it.
                pistolRenderer.forceRenderingOff = true;
                look.Hidden.Add(pistolRenderer);
            }
        }

        // The copy of the custom model, sized so it covers the given parts of the pistol, placed relative to the
        // given root, and using copies of the material of the pistol's largest part.
        //
        // Returns the new copy and the renderer it created.
        internal static (GameObject root, MeshRenderer renderer) CreateFittedModel(Transform root, List<Renderer> pistolRenderers, CustomItem item, Mesh model, string where)
        {
            // Measured relative to the root rather than world space, so the fit doesn't vary with where or how
            // the gun points.
            var pistol = MeasureInLocalSpace(root, pistolRenderers);
            // Mesh bounds are in the model's own units, before any transform.
            var modelBounds = model.bounds;

            // The longest two of the model's own sizes, and the same for the pistol.
            var (a, b) = LongestTwoAxes(modelBounds.size);
            // Axis indices 0, 1, 2 for x, y, z; the rotation below maps the model's axes a and b
            // onto the pistol's c and d.
            var (c, d) = LongestTwoAxes(pistol.size);

            // The rotation that turns the model's longest axis onto the pistol's longest, and its second longest
            // onto the pistol's second longest.
            var rotation = Quaternion.LookRotation(AxisVector(c), AxisVector(d)) * Quaternion.Inverse(Quaternion.LookRotation(AxisVector(a), AxisVector(b))) * Quaternion.Euler(CustomItemModel.ParseVector(item.ModelRotation.Value)); // the optional tweak, after (so it turns the model rather than the gun)

            // How big it comes out, with the rotation applied: as long as the pistol along its longest axis,
            // times the item's own scale.
            var rotated = RotatedSize(rotation, modelBounds.size);
            // If the pistol is 0.3 long on axis c and the rotated model is 1.5 along it, the size
            // is 0.2 times ModelScale. The 0.0001 floor keeps a flat or empty model from dividing
            // by zero.
            var size = pistol.size[c] / Mathf.Max(rotated[c], 0.0001f) * item.ModelScale.Value;

            // Centred on the pistol's measured parts, plus the item's own offset.
            var offset = pistol.center - rotation * (modelBounds.center * size) + CustomItemModel.ParseVector(item.ModelOffset.Value);

            // Same layer as the pistol, so the cameras and culling that draw the pistol draw the
            // model too.
            var gun = new GameObject(item.DisplayName + " Model") { layer = pistolRenderers[0].gameObject.layer };
            // false keeps the local values below, which share the root space the pistol was
            // measured in.
            gun.transform.SetParent(root, false);
            // The offset subtracts the model's bounds centre, scaled and rotated as this transform
            // will, so that centre lands on the pistol's centre.
            gun.transform.localPosition = offset;
            gun.transform.localRotation = rotation;
            // Uniform, so the model keeps its proportions; only the longest axis is matched to the
            // pistol.
            gun.transform.localScale = Vector3.one * size;

            gun.AddComponent<MeshFilter>().sharedMesh = model;
            var gunRenderer = gun.AddComponent<MeshRenderer>();
            // Needs at least one pistol renderer, which ApplyLook checks before calling this.
            gunRenderer.sharedMaterials = GetModelMaterials(item, LargestRenderer(pistolRenderers).sharedMaterial);

            Plugin.Log.LogInfo($"{item}: custom model placed {where}. {item.BaseItem} size {pistol.size}, model size {modelBounds.size}, scale {size:0.###}.");
            return (gun, gunRenderer);
        }

        private static void Restore(Equipment equipment)
        {
            if (looks.TryGetValue(equipment, out var look))
            {
                UndoLook(look);
                looks.Remove(equipment);
            }
        }

        // Hides nothing any more (so the original shows again) and destroys the copy.
        private static void UndoLook(ItemLook look)
        {
            foreach (var (renderer, originals) in look.Tinted) if (renderer != null) renderer.sharedMaterials = originals;
            foreach (var renderer in look.Hidden) if (renderer != null) renderer.forceRenderingOff = false;
            // Destroy is deferred to the end of the frame.
            if (look.Model != null) UnityEngine.Object.Destroy(look.Model);
            // The copied materials (modelMaterials) are shared between guns, so those are destroyed in ResetAll.
        }

        // The bounds of the renderers, expressed within `root` (so translation and scale of root no longer
        // matter, only position within it and the meshes' own sizes).
        private static Bounds MeasureInLocalSpace(Transform root, List<Renderer> renderers)
        {
            // A default Bounds sits at the origin, so the first corner starts the box rather than
            // encapsulating the origin.
            var first = true;
            var result = new Bounds();

            foreach (var renderer in renderers)
            {
                Bounds meshBounds;
                if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null)
                    meshBounds = filter.sharedMesh.bounds;
                else if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    meshBounds = skinned.sharedMesh.bounds;
                else continue;

                var min = meshBounds.min;
                var max = meshBounds.max;
                // Bits 0, 1 and 2 of the index choose min or max on x, y and z; corner 5 is
                // (max.x, min.y, max.z).
                for (var corner = 0; corner < 8; corner++)
                {
                    var point = new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z);
                    // All eight corners are transformed, because any rotation between the renderer
                    // and the root means its box is only axis-aligned once in root space.
                    var inRoot = root.InverseTransformPoint(renderer.transform.TransformPoint(point));

                    if (first) { result = new Bounds(inRoot, Vector3.zero); first = false; }
                    else result.Encapsulate(inRoot);
                }
            }

            return result;
        }

        // The largest single renderer by volume. Its material is what the model's materials are copied from.
        private static Renderer LargestRenderer(List<Renderer> renderers)
        {
            var largest = renderers[0];
            // Starting at -1 lets a zero-volume renderer win when all are flat; on ties the first
            // one is kept. An empty list throws on renderers[0].
            var largestVolume = -1f;
            foreach (var renderer in renderers)
            {
                // World-space bounds, so the renderer's scale counts towards its volume.
                var size = renderer.bounds.size;
                var volume = size.x * size.y * size.z;
                if (volume > largestVolume) { largestVolume = volume; largest = renderer; }
            }
            return largest;
        }

        // The two longest of a box's axes, longest first.
        private static (int longest, int second) LongestTwoAxes(Vector3 size)
        {
            // Ties go to x, then y: for a size of (0.1, 0.3, 0.3) the result is longest y, second
            // z.
            var longest = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            var medium = (longest + 1) % 3;
            var shortest = (longest + 2) % 3;
            var second = size[medium] >= size[shortest] ? medium : shortest;
            return (longest, second);
        }

        // A unit vector along an axis: 0 = x, 1 = y, 2 = z.
        private static Vector3 AxisVector(int axis) => axis == 1 ? Vector3.up : axis == 0 ? Vector3.right : Vector3.forward;

        // How big a box of that size becomes once it has been rotated, along each world axis.
        private static Vector3 RotatedSize(Quaternion rotation, Vector3 size)
        {
            // The rotated box's extent on each axis is the sum of its three edges' projections;
            // turning (2, 1, 0.5) a quarter turn about y gives (0.5, 1, 2).
            var x = rotation * new Vector3(size.x, 0, 0);
            var y = rotation * new Vector3(0, size.y, 0);
            var z = rotation * new Vector3(0, 0, size.z);
            return new(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                       Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                       Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        }

        // A tinted copy of a material, built once per (material, colour) pair and kept. The shader is the
        // game's own, so it deals with everything (lightmaps, specular highlights, the rest).
        internal static Material GetTintMaterial(Material original, Color color)
        {
            // Null slots stay null, so a renderer's slot count is unchanged.
            if (original == null) return original;

            if (!tintMaterials.TryGetValue((original, color), out var tinted))
            {
                // The copy keeps the original's shader and all its properties; only the colour
                // ones are changed.
                tinted = new Material(original) { name = original.name + " (Tinted)" };
                TintMaterial(tinted, original, color);
                tintMaterials[(original, color)] = tinted;
            }

            return tinted;
        }

        // Our own copy of the pistol's material for each part of the model, with the part's texture and colour,
        // or with the item's tint if the item tints its model.
        private static Material[] GetModelMaterials(CustomItem item, Material pistolMaterial)
        {
            // Every distinct pistol material gets its own set for the item, built once and kept
            // until ResetAll.
            if (modelMaterials.TryGetValue((item, pistolMaterial), out var materials)) return materials;

            var parts = item.Model.Parts;
            materials = new Material[parts.Count];
            // Filled only for part 0, so each name is listed once.
            var textureSlots = new List<string>(); // for the log: which properties this shader has a spot for
            for (var i = 0; i < parts.Count; i++)
                materials[i] = MakeModelMaterial(item, pistolMaterial, parts[i], i, textureSlots);

            // The shader's property names and kinds, listed in the log.
            var shader = pistolMaterial.shader;
            var properties = new List<string>();
            for (var i = 0; i < shader.GetPropertyCount(); i++) properties.Add($"{shader.GetPropertyName(i)} ({shader.GetPropertyType(i)})");

            Plugin.Log.LogInfo($"{item}: made {materials.Length} model material(s) from '{pistolMaterial.name}' (shader '{shader.name}'), " +
                               $"tint {(item.TintModel.Value && item.TintColor.HasValue ? "on" : "off")}. " +
                               $"Texture slots: {(textureSlots.Count > 0 ? string.Join(", ", textureSlots) : "none found")}. " +
                               $"Shader properties: {string.Join(", ", properties)}");
            modelMaterials[(item, pistolMaterial)] = materials;
            return materials;
        }

        private static Material MakeModelMaterial(CustomItem item, Material pistolMaterial, ModelPart part, int index, List<string> textureSlots)
        {
            var material = new Material(pistolMaterial) { name = $"{item.DisplayName} Model {index}" };

            // Every common texture spot the shader has gets the part's own texture (or white), so a texture is
            // seen whichever map the shader uses as its main one.
            var texture = part.Texture != null ? part.Texture : Texture2D.whiteTexture;
            foreach (var name in new[] { "_BaseMap", "_MainTex", "_BaseColorMap", "_AlbedoMap", "_Albedo" })
            {
                if (material.HasProperty(name))
                {
                    material.SetTexture(name, texture);
                    // The copied material may carry the pistol's tiling and offset, which would
                    // misplace the part's own texture.
                    material.SetTextureScale(name, Vector2.one);
                    material.SetTextureOffset(name, Vector2.zero);
                    if (index == 0) textureSlots.Add(name);
                }
            }

            // When the item tints its model, the tint replaces each part's own colour.
            if (item.TintModel.Value && item.TintColor.HasValue)
            {
                TintMaterial(material, pistolMaterial, item.TintColor.Value);
            }
            else
            {
                foreach (var name in new[] { "_BaseColor", "_Color", "_MainColor", "_Albedo" })
                    if (material.HasProperty(name)) material.SetColor(name, part.Color);
                // Tint multipliers are set to white so only the part's colour shows.
                foreach (var name in new[] { "_Tint", "_TintColor" })
                    if (material.HasProperty(name)) material.SetColor(name, Color.white);
            }

            // 0 turns culling off, so both faces are drawn.
            if (part.DoubleSided && material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0); // off

            return material;
        }

        // Sets the tint on every colour property the shader has, and makes the material a little metallic and
        // smooth. If the shader has none of those colour properties, its properties are logged (once).
        private static void TintMaterial(Material material, Material original, Color color)
        {
            var tinted = false;

            // Every matching property is set, not just the first; one match is enough to count as
            // tinted.
            foreach (var name in new[] { "_BaseColor", "_Color", "_MainColor", "_Tint", "_TintColor", "_Albedo" })
                if (material.HasProperty(name)) { material.SetColor(name, color); tinted = true; }

            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.8f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.7f);

            if (!tinted && !loggedShaderInfo)
            {
                loggedShaderInfo = true;
                var shader = original.shader;
                var properties = new List<string>();
                for (var i = 0; i < shader.GetPropertyCount(); i++) properties.Add($"{shader.GetPropertyName(i)} ({shader.GetPropertyType(i)})");
                Plugin.Log.LogWarning($"Shader '{shader.name}' on material '{original.name}' has no known color property, so the tint may not show. Properties: {string.Join(", ", properties)}");
            }
        }
    }
}
