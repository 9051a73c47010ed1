using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace MyMod {
    /// <summary>
    /// Reads a 3D model file that's on disk (a .glb or .gltf, made in Blender or similar)
    /// and builds a mesh from it at run time.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// Two kinds of file, which are really the same file: a .glb holds one JSON part and its
    /// binary data inside itself, a .gltf is the same JSON written out as text with the binary
    /// data in .bin files and any pictures (.png) in their own files beside it. Everything after
    /// that first step is the same for both, because it's about reading what the file says rather
    /// than about the file's layout.
    /// </para>
    ///
    /// <para>
    /// Only the parts of glTF that make sense for an item in hand are read: where each piece is
    /// positioned, its triangles, its picture, and any colored metal shine. Skinning and
    /// animation are ignored.
    /// </para>
    ///
    /// <para>
    /// One mesh comes out of it, with one submesh per material.
    /// </para>
    /// </remarks>
    internal static class GltfLoader {
        /// <summary>
        /// Builds a mesh from a .glb or .gltf file.
        ///
        /// Each material the file uses becomes its own submesh; `parts` describes each one
        /// (its color, its picture and whether it's double sided), in submesh order.
        /// </summary>
        internal static Mesh Load(string path, string label, out List<ModelPart> parts) {
            // One Reader holds everything for a single load, so nothing carries over from one call
            // to the next.
            Reader r = new Reader();
            r.Folder = Path.GetDirectoryName(path) ?? "";
            r.Label = label;
            byte[] all = File.ReadAllBytes(path);
            byte[] binary = null;

            // Only the first four bytes decide the kind of file: a .glb's magic means binary parts
            // follow, and anything else is treated as JSON text.
            if (all.Length >= 12 && BitConverter.ToUInt32(all, 0) == 0x46546C67) { // "glTF"
                // The 12 byte header (magic, version, length), then the parts:
                // 4 byte length, 4 byte type, then the data.
                string json = null;
                int at = 12;
                while (at + 8 <= all.Length) {
                    int length = BitConverter.ToInt32(all, at);
                    uint type = BitConverter.ToUInt32(all, at + 4);
                    // If a file has two parts of the same type, the later one replaces the earlier
                    // one.
                    if (type == 0x4E4F534A) { // "JSON"
                        json = System.Text.Encoding.UTF8.GetString(all, at + 8, length);
                    } else if (type == 0x004E4942) { // "BIN\0"
                        binary = new byte[length];
                        Buffer.BlockCopy(all, at + 8, binary, 0, length);
                    }
                    // Parts of any other type are stepped over by their stated length, so unknown
                    // parts don't stop the reading.
                    at += 8 + length;
                }
                if (json == null) {
                    throw new InvalidDataException("the .glb file has no JSON part");
                }
                r.Root = JObject.Parse(json);
            } else {
                // A file that is neither a .glb nor valid JSON fails here with the JSON parser's
                // exception.
                r.Root = JObject.Parse(System.Text.Encoding.UTF8.GetString(all));
            }

            // Compressed geometry is a thing glTF files use to be small, but
            // decompressing it is more work than reading it. Say so rather than
            // silently building nothing.
            JArray required = r.Root["extensionsRequired"] as JArray;
            if (required != null) {
                foreach (JToken name in required) {
                    string extension = name.ToString();
                    // Only these two are refused; any other required extension is read past as if
                    // it weren't there.
                    if (extension == "KHR_draco_mesh_compression" || extension == "EXT_meshopt_compression") {
                        // Exporting with compression switched off gives a file this can read.
                        throw new InvalidDataException("the model is compressed (" + extension + "). Open it in Blender and export it again with compression turned off.");
                    }
                }
            }

            // This has to come before the node walk, because accessors look up r.Buffers by the
            // same index as the file's `buffers` array.
            LoadBuffers(r, binary);

            // Each root starts from identity, and transforms build up from parent to child.
            foreach (int node in RootNodes(r)) {
                AddNode(r, node, Matrix4x4.identity);
            }
            // This is checked after the whole walk, so a file with only lines or points gets this
            // error rather than an empty mesh.
            if (r.TotalTriangles == 0) {
                throw new InvalidDataException("the file has no triangle meshes");
            }
            if (r.SkippedPrimitives > 0) {
                Plugin.Log.LogWarning(label + ": skipped " + r.SkippedPrimitives + " part(s) of the model that aren't made of triangles.");
            }
            if (r.MetalParts > 0) {
                Plugin.Log.LogInfo(label + ": " + r.MetalParts + " part(s) use a colored metal shine; baked it into their textures so the game's shader shows it.");
            }
            // The parts share picture textures from the file's list; free the ones
            // that ended up nothing but inputs to a baked shine texture.
            HashSet<Texture2D> kept = new HashSet<Texture2D>();
            // Baked shine textures are kept through their parts. They're never in ImageCache, so
            // they are never freed here.
            foreach (ModelPart part in r.Parts) {
                if (part.Texture != null) {
                    kept.Add(part.Texture);
                }
            }
            foreach (Texture2D image in r.ImageCache.Values) {
                if (image != null && !kept.Contains(image)) {
                    UnityEngine.Object.Destroy(image);
                }
            }
            parts = r.Parts;
            // Normals are passed as present only if every primitive had them. Otherwise the zero
            // placeholders only keep the lists the same length.
            return CustomItemModel.BuildMesh(r.Positions, r.Uvs, r.Normals, r.Submeshes, !r.MissingNormals);
        }

        /// <summary>
        /// Reads the file's binary data pieces: the .glb's own binary part, or
        /// the files and embedded data a .gltf lists in its `buffers` array.
        /// </summary>
        static void LoadBuffers(Reader r, byte[] glbBinary) {
            JArray buffers = r.Root["buffers"] as JArray;
            if (buffers == null) {
                return;
            }
            foreach (JToken buffer in buffers) {
                string uri = buffer["uri"]?.ToString();
                // A buffer with no uri takes the .glb's binary part. Added in order, so the list's
                // indices match the file's.
                if (uri == null) {
                    // A .glb's own binary part.
                    r.Buffers.Add(glbBinary ?? throw new InvalidDataException("a buffer is missing its data"));
                    continue;
                }
                r.Buffers.Add(ReadUri(r, uri));
            }
        }

        /// <summary>
        /// A `data:` URL (the file's contents carried in the JSON as base64) or the
        /// name of a file sitting in the model's own folder. Exporters may write
        /// file names with percent-escapes, so those are decoded before the file
        /// is looked up.
        /// </summary>
        static byte[] ReadUri(Reader r, string uri) {
            if (uri.StartsWith("data:", StringComparison.Ordinal)) {
                // Everything after the first comma is base64. The media type before it is ignored.
                int comma = uri.IndexOf(',');
                return Convert.FromBase64String(uri.Substring(comma + 1));
            }
            // Percent-escapes are decoded first, so "my%20gun.bin" finds "my gun.bin".
            string file = Path.Combine(r.Folder, Uri.UnescapeDataString(uri));
            if (!File.Exists(file)) {
                throw new FileNotFoundException("the model needs the file '" + uri + "' next to it");
            }
            return File.ReadAllBytes(file);
        }

        /// <summary>The root nodes of the chosen scene, or every node that nothing else points at.</summary>
        static IEnumerable<int> RootNodes(Reader r) {
            JArray scenes = r.Root["scenes"] as JArray;
            // Without a `scene` the first scene is used. An index past the end falls through to
            // the unreferenced-node search below.
            int sceneIndex = GetInt(r.Root, "scene", 0);
            if (scenes != null && sceneIndex < scenes.Count) {
                JArray roots = scenes[sceneIndex]["nodes"] as JArray;
                if (roots != null) {
                    foreach (JToken node in roots) {
                        yield return node.ToObject<int>();
                    }
                    yield break;
                }
            }
            JToken nodesToken = r.Root["nodes"];
            if (!(nodesToken is JArray nodes)) {
                yield break;
            }
            // Any node listed as someone's child isn't a root. Example: node 0 has children [1, 2]
            // and node 3 has none, so the roots are 0 and 3.
            HashSet<int> children = new HashSet<int>();
            foreach (JToken node in nodes) {
                if (node["children"] is JArray kids) {
                    foreach (JToken child in kids) {
                        children.Add(child.ToObject<int>());
                    }
                }
            }
            for (int i = 0; i < nodes.Count; i++) {
                if (!children.Contains(i)) {
                    yield return i;
                }
            }
        }

        static void AddNode(Reader r, int nodeIndex, Matrix4x4 parent) {
            JArray nodes = r.Root["nodes"] as JArray;
            // A child index outside the node list is skipped rather than thrown on.
            if (nodes == null || nodeIndex < 0 || nodeIndex >= nodes.Count) {
                return;
            }
            JToken node = nodes[nodeIndex];
            // Parent on the left, so the node's own transform applies first and the parent's
            // after.
            Matrix4x4 world = parent * LocalMatrix(node);
            int meshIndex = GetInt(node, "mesh", -1);
            if (meshIndex >= 0) {
                AddMesh(r, meshIndex, world);
            }
            if (node["children"] is JArray children) {
                foreach (JToken child in children) {
                    AddNode(r, child.ToObject<int>(), world);
                }
            }
        }

        static Matrix4x4 LocalMatrix(JToken node) {
            JArray matrix = node["matrix"] as JArray;
            float M(int i) {
                return matrix[i].ToObject<float>();
            }
            // glTF stores the 16 numbers column by column, and this Unity constructor takes
            // columns, so they map straight across. Any other count falls back to translation,
            // rotation and scale.
            if (matrix != null && matrix.Count == 16) {
                return new Matrix4x4(
                    new Vector4(M(0), M(1), M(2), M(3)),
                    new Vector4(M(4), M(5), M(6), M(7)),
                    new Vector4(M(8), M(9), M(10), M(11)),
                    new Vector4(M(12), M(13), M(14), M(15)));
            }
            JArray t = node["translation"] as JArray;
            Vector3 translation = t != null ? new Vector3(t[0].ToObject<float>(), t[1].ToObject<float>(), t[2].ToObject<float>()) : Vector3.zero;
            JArray r = node["rotation"] as JArray;
            // glTF writes rotation as x, y, z, w, the same order the Quaternion constructor takes.
            Quaternion rotation = r != null ? new Quaternion(r[0].ToObject<float>(), r[1].ToObject<float>(), r[2].ToObject<float>(), r[3].ToObject<float>()) : Quaternion.identity;
            JArray s = node["scale"] as JArray;
            Vector3 scale = s != null ? new Vector3(s[0].ToObject<float>(), s[1].ToObject<float>(), s[2].ToObject<float>()) : Vector3.one;
            return Matrix4x4.TRS(translation, rotation, scale);
        }

        static void AddMesh(Reader r, int meshIndex, Matrix4x4 world) {
            JArray meshes = r.Root["meshes"] as JArray;
            if (meshes == null || meshIndex >= meshes.Count) {
                return;
            }
            JArray primitives = meshes[meshIndex]["primitives"] as JArray;
            if (primitives == null) {
                return;
            }
            // The inverse transpose keeps normals perpendicular under uneven scale. They're
            // renormalized after transforming.
            Matrix4x4 normalMatrix = world.inverse.transpose;
            // A node that is already mirrored (negative determinant) is turned back by the x flip,
            // so its faces keep their order.
            bool flipWinding = world.determinant > 0; // the x flip below mirrors the mesh, so an unmirrored node needs its faces turned around
            foreach (JToken primitive in primitives) {
                // A missing mode means triangles (4). Every other mode is skipped, including
                // strips and fans.
                int mode = GetInt(primitive, "mode", 4);
                JToken attributes = primitive["attributes"];
                int position = GetInt(attributes, "POSITION", -1);
                if (mode != 4 || position < 0) {
                    r.SkippedPrimitives++; // lines, points, or no shape
                    continue;
                }

                // All primitives share one vertex list, so this primitive's indices are shifted by
                // the vertices already added.
                int firstVertex = r.Positions.Count;
                double[] p = ReadAccessor(r, position, out int size);
                // The count comes from positions. Normals and UVs are read at the same element
                // index, 3 and 2 numbers apart.
                int count = p.Length / size;
                int normal = GetInt(attributes, "NORMAL", -1);
                double[] n = normal >= 0 ? ReadAccessor(r, normal, out _) : null;
                int texCoord = GetInt(attributes, "TEXCOORD_0", -1);
                double[] uv = texCoord >= 0 ? ReadAccessor(r, texCoord, out _) : null;
                if (n == null) {
                    r.MissingNormals = true;
                }
                for (int i = 0; i < count; i++) {
                    Vector3 point = world.MultiplyPoint3x4(new Vector3((float)p[i * 3], (float)p[i * 3 + 1], (float)p[i * 3 + 2]));
                    // glTF is right-handed and Unity left-handed. Negating x converts positions,
                    // and the normals below get the same treatment.
                    r.Positions.Add(new Vector3(-point.x, point.y, point.z));
                    if (n != null) {
                        Vector3 normalDir = normalMatrix.MultiplyVector(new Vector3((float)n[i * 3], (float)n[i * 3 + 1], (float)n[i * 3 + 2])).normalized;
                        r.Normals.Add(new Vector3(-normalDir.x, normalDir.y, normalDir.z));
                    } else {
                        r.Normals.Add(Vector3.zero);
                    }
                    // glTF counts V from the top of the picture and Unity from the bottom, so 0.25
                    // becomes 0.75.
                    r.Uvs.Add(uv != null ? new Vector2((float)uv[i * 2], 1f - (float)uv[i * 2 + 1]) : Vector2.zero);
                }

                // A primitive with no material uses key -1, which gets a default part.
                List<int> part = r.Submeshes[GetPart(r, GetInt(primitive, "material", -1))];
                int indices = GetInt(primitive, "indices", -1);
                double[] tris = indices >= 0 ? ReadAccessor(r, indices, out _) : null;
                // Without indices, vertices are taken in order in threes: 9 vertices make 3
                // triangles. A leftover 1 or 2 is dropped by the loop test.
                int triCount = tris != null ? tris.Length : count;
                for (int i = 0; i + 2 < triCount; i += 3) {
                    int a = firstVertex + (tris != null ? (int)tris[i] : i);
                    int b = firstVertex + (tris != null ? (int)tris[i + 1] : i + 1);
                    int c = firstVertex + (tris != null ? (int)tris[i + 2] : i + 2);
                    part.Add(a);
                    // Swapping b and c reverses the triangle's winding.
                    part.Add(flipWinding ? c : b);
                    part.Add(flipWinding ? b : c);
                    r.TotalTriangles++;
                }
            }
        }

        /// <summary>
        /// Reads an accessor's values as plain numbers, whatever format they're stored
        /// in. `components` says how many numbers one element has (1, 2, 3, 4 or 16).
        /// </summary>
        static double[] ReadAccessor(Reader r, int accessorIndex, out int components) {
            JArray accessors = r.Root["accessors"] as JArray;
            if (accessors == null || accessorIndex >= accessors.Count) {
                throw new InvalidDataException("the model points at data that isn't there");
            }
            JToken accessor = accessors[accessorIndex];
            int count = GetInt(accessor, "count", 0);
            string type = accessor["type"]?.ToString();
            components = type switch {
                "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16,
                _ => throw new InvalidDataException("the model uses a data type we can't read")
            };
            int componentType = GetInt(accessor, "componentType", 5126);
            bool normalized = accessor["normalized"]?.ToObject<bool>() ?? false;
            // One slot per number: 10 VEC3 elements give 30 values. A count of 0 gives an empty
            // array.
            double[] result = new double[count * components];
            int viewIndex = GetInt(accessor, "bufferView", -1);
            if (viewIndex < 0 || !(r.Root["bufferViews"] is JArray views)) {
                return result; // an all-zero accessor, which is legal
            }
            JToken view = views[viewIndex];
            byte[] data = r.Buffers[GetInt(view, "buffer", 0)];
            // The accessor's offset is measured from the start of its view, so the two add.
            int offset = GetInt(view, "byteOffset", 0) + GetInt(accessor, "byteOffset", 0);
            int size = componentType switch { 5120 => 1, 5121 => 1, 5122 => 2, 5123 => 2, 5125 => 4, 5126 => 4, _ => 0 };
            if (size == 0) {
                throw new InvalidDataException("the model uses a number type we can't read");
            }
            int stride = GetInt(view, "byteStride", 0);
            // No stride means tightly packed: VEC3 floats sit 12 bytes apart.
            if (stride <= 0) {
                stride = size * components;
            }
            for (int i = 0; i < count; i++) {
                for (int c = 0; c < components; c++) {
                    // Example: VEC3 floats, packed, offset 0. Element 2, component 1 is at 2 * 12
                    // + 1 * 4 = 28.
                    int at = offset + i * stride + c * size;
                    result[i * components + c] = componentType switch {
                        5126 => BitConverter.ToSingle(data, at),
                        5125 => BitConverter.ToUInt32(data, at),
                        5123 => normalized ? BitConverter.ToUInt16(data, at) / 65535.0 : BitConverter.ToUInt16(data, at),
                        5122 => normalized ? Math.Max(BitConverter.ToInt16(data, at) / 32767.0, -1.0) : BitConverter.ToInt16(data, at),
                        5121 => normalized ? data[at] / 255.0 : data[at],
                        _ => normalized ? Math.Max((sbyte)data[at] / 127.0, -1.0) : (sbyte)data[at]
                    };
                }
            }
            return result;
        }

        /// <summary>One part per material; the model's material slots key the same way.</summary>
        static int GetPart(Reader r, int materialIndex) {
            // A material used by several meshes shares one submesh. Parts and Submeshes always
            // grow together, so their indices line up.
            if (r.MaterialToPart.TryGetValue(materialIndex, out int part)) {
                return part;
            }
            part = r.Parts.Count;
            r.MaterialToPart[materialIndex] = part;
            r.Submeshes.Add(new List<int>());
            r.Parts.Add(ReadMaterial(r, materialIndex));
            return part;
        }

        static ModelPart ReadMaterial(Reader r, int materialIndex) {
            ModelPart part = new ModelPart();
            // No material, or an index outside the list, gives a default ModelPart.
            if (materialIndex < 0 || !(r.Root["materials"] is JArray materials) || materialIndex >= materials.Count) {
                return part;
            }
            JToken material = materials[materialIndex];
            // The picture and tint: the standard one, or the older
            // KHR_materials_pbrSpecularGlossiness one.
            JToken pbr = material["pbrMetallicRoughness"];
            JToken specGloss = material["extensions"]?["KHR_materials_pbrSpecularGlossiness"];
            // When a material has both, the standard pbrMetallicRoughness values win.
            JToken baseColorTexture = pbr?["baseColorTexture"] ?? specGloss?["diffuseTexture"];
            JArray factor = pbr?["baseColorFactor"] as JArray ?? specGloss?["diffuseFactor"] as JArray;
            if (factor != null && factor.Count >= 3) {
                // With only three values, alpha defaults to 1.
                part.Color = new Color(factor[0].ToObject<float>(), factor[1].ToObject<float>(), factor[2].ToObject<float>(), factor.Count > 3 ? factor[3].ToObject<float>() : 1f);
            }
            part.Texture = LoadTexture(r, GetInt(baseColorTexture, "index", -1));
            part.DoubleSided = material["doubleSided"]?.ToObject<bool>() ?? false;
            JArray specular = specGloss?["specularFactor"] as JArray;
            if (specular != null && specular.Count >= 3) {
                // A colored metal shine: a specular color clearly off the gray
                // axis. The game's shader can't show it, so it's baked into the
                // part's texture instead.
                Color spec = new Color(specular[0].ToObject<float>(), specular[1].ToObject<float>(), specular[2].ToObject<float>(), 1f);
                float max = Mathf.Max(spec.r, Mathf.Max(spec.g, spec.b));
                float min = Mathf.Min(spec.r, Mathf.Min(spec.g, spec.b));
                // Example: (1, 0.8, 0.3) gives (1 - 0.3) / 1 = 0.7, which counts as a shine. Gray
                // (0.5, 0.5, 0.5) gives 0 and doesn't. A max at or under 0.05 is treated as no
                // shine.
                bool shine = max > 0.05f && (max - min) / max > 0.3f;
                if (shine) {
                    // specGloss can't be null here, since `specular` came from it.
                    Texture2D shineMap = LoadTexture(r, GetInt(specGloss["specularGlossinessTexture"], "index", -1));
                    part.Texture = BakeMetal(r, part.Texture, shineMap, spec);
                    r.MetalParts++;
                }
            }
            return part;
        }

        /// <summary>
        /// One picture containing a part's tinted shine, sized to its picture (or
        /// to the shine map when there's no picture): the shine color, scaled by
        /// the shine map, is added onto the picture. Where both are missing, a
        /// small texture of the pure color comes out instead.
        /// </summary>
        static Texture2D BakeMetal(Reader r, Texture2D baseTexture, Texture2D shineMap, Color shine) {
            (Texture2D, Texture2D, Color) key = (baseTexture, shineMap, shine);
            // Parts with the same picture, shine map and color share one baked texture. Color is
            // compared by value.
            if (r.MetalCache.TryGetValue(key, out Texture2D found)) {
                return found;
            }
            // With neither a picture nor a shine map, the result is 4 by 4.
            int width = baseTexture != null ? baseTexture.width : shineMap != null ? shineMap.width : 4;
            int height = baseTexture != null ? baseTexture.height : shineMap != null ? shineMap.height : 4;
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    // Bilinear, because the shine map may be a different size
                    // than the picture.
                    float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
                    Color basePixel = baseTexture != null ? baseTexture.GetPixelBilinear(u, v) : Color.white;
                    Color shinePixel = shineMap != null ? shineMap.GetPixelBilinear(u, v) : Color.white;
                    // The sum can overshoot past 1, so it's clamped.
                    pixels[y * width + x] = new Color(
                        Mathf.Min(1f, basePixel.r + shine.r * shinePixel.r),
                        Mathf.Min(1f, basePixel.g + shine.g * shinePixel.g),
                        Mathf.Min(1f, basePixel.b + shine.b * shinePixel.b),
                        basePixel.a);
                }
            }
            Texture2D image = new Texture2D(width, height, TextureFormat.RGBA32, true)
                { name = "CustomItemMetalTexture" };
            image.SetPixels(pixels);
            // Apply uploads the pixels and fills the mip levels this texture was made with.
            image.Apply();
            r.MetalCache[key] = image;
            return image;
        }

        static Texture2D LoadTexture(Reader r, int textureIndex) {
            JArray textures = r.Root["textures"] as JArray;
            if (textureIndex < 0 || textures == null || textureIndex >= textures.Count) {
                return null;
            }
            int source = GetInt(textures[textureIndex], "source", -1);
            if (source < 0) {
                return null;
            }
            // This is keyed by image, so two textures naming the same image share one Texture2D. A
            // failed image is stored as null and not tried again.
            if (r.ImageCache.TryGetValue(source, out Texture2D cached)) {
                return cached;
            }
            Texture2D texture = LoadImage(r, source);
            r.ImageCache[source] = texture;
            return texture;
        }

        static Texture2D LoadImage(Reader r, int imageIndex) {
            try {
                if (!(r.Root["images"] is JArray images) || imageIndex >= images.Count) {
                    return null;
                }
                JToken image = images[imageIndex];
                byte[] encoded;
                int viewIndex = GetInt(image, "bufferView", -1);
                if (viewIndex >= 0 && r.Root["bufferViews"] is JArray views) {
                    JToken view = views[viewIndex];
                    byte[] data = r.Buffers[GetInt(view, "buffer", 0)];
                    encoded = new byte[GetInt(view, "byteLength", 0)];
                    Buffer.BlockCopy(data, GetInt(view, "byteOffset", 0), encoded, 0, encoded.Length);
                } else {
                    string uri = image["uri"]?.ToString();
                    if (uri == null) {
                        return null;
                    }
                    encoded = ReadUri(r, uri);
                }
                // The 2 by 2 size is replaced by the image's own size when LoadImage succeeds.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!texture.LoadImage(encoded)) {
                    UnityEngine.Object.Destroy(texture);
                    Plugin.Log.LogWarning(r.Label + ": image " + imageIndex + " in the model isn't a PNG or JPG, so it's skipped.");
                    return null;
                }
                texture.name = r.Label + " Texture " + imageIndex;
                return texture;
            }
            catch (Exception e) {
                // A picture we can't read isn't worth losing the whole model over.
                Plugin.Log.LogWarning(r.Label + ": couldn't read image " + imageIndex + " in the model (" + e.Message + ").");
                return null;
            }
        }
        static int GetInt(JToken obj, string key, int fallback) {
            JToken value = obj?[key];
            // Floats are accepted too, so 1.0 reads as 1. Strings, null or a missing key give the
            // fallback.
            return value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
                ? value.ToObject<int>()
                : fallback;
        }
        /// <summary>
        /// All the state for one load. Positions, Uvs and Normals always have one entry per vertex.
        /// </summary>
        sealed class Reader {
            public JObject Root;
            public readonly List<Vector3> Positions = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<List<int>> Submeshes = new List<List<int>>();
            public readonly List<ModelPart> Parts = new List<ModelPart>();
            public readonly Dictionary<int, int> MaterialToPart = new Dictionary<int, int>();
            public readonly Dictionary<int, Texture2D> ImageCache = new Dictionary<int, Texture2D>();
            public readonly List<byte[]> Buffers = new List<byte[]>();
            public readonly Dictionary<(Texture2D, Texture2D, Color), Texture2D> MetalCache = new Dictionary<(Texture2D, Texture2D, Color), Texture2D>();
            public string Folder = "";
            public string Label = "";
            public bool MissingNormals;
            public int SkippedPrimitives;
            public int TotalTriangles;
            public int MetalParts;
        }
    }
}
