using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MyMod
{
    /// <summary>
    /// A custom item's own 3D model, loaded from the file sitting next to the plugin:
    /// <c>&lt;model file&gt;.glb</c>, <c>.gltf</c> or <c>.obj</c>, whichever was written last.
    /// </summary>
    internal sealed class CustomItemModel
    {
        private readonly CustomItem item;
        /// <summary>
        /// Set once the first load has been tried, whether it worked or not, so a missing or broken
        /// file isn't re-read on every access. Only Reload clears it.
        /// </summary>
        private bool attempted;
        private Mesh mesh;
        private List<ModelPart> parts = new List<ModelPart>();
        private static readonly char[] Whitespace = { ' ', '\t' };
        internal CustomItemModel(CustomItem item) { this.item = item; }

        /// <summary>Null when there's no model file or it couldn't be read.</summary>
        internal Mesh Mesh { get { EnsureLoaded(); return mesh; } }
        internal List<ModelPart> Parts { get { EnsureLoaded(); return parts; } }

        /// <summary>
        /// Frees the current mesh and textures; the next Mesh or Parts access reads the file from
        /// disk again.
        /// </summary>
        internal void Reload()
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            // Several parts can share one Texture2D, and the set makes sure each one is destroyed
            // only once.
            var destroyed = new HashSet<Texture2D>();
            foreach (ModelPart p in parts)
                if (p.Texture != null && destroyed.Add(p.Texture)) UnityEngine.Object.Destroy(p.Texture);
            mesh = null;
            parts = new List<ModelPart>();
            attempted = false;
        }

        internal static string PluginFolder
        {
            // GetDirectoryName can return null, which becomes an empty string so callers still get
            // a string to combine with.
            get { return Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ""; }
        }

        private void EnsureLoaded()
        {
            // The flag is set before loading, so a file that throws is tried once rather than on
            // every Mesh or Parts read.
            if (attempted) return;
            attempted = true;

            string file = FindModelFile();
            if (file == null)
            {
                Plugin.Log.LogInfo(string.Format("{0}: no custom model ({1}.glb/.gltf/.obj) in {2}, using the {3}{4}.",
                    item, Path.ChangeExtension(item.ModelFile.Value, null), PluginFolder,
                    item.TintColor.HasValue ? "tinted " : "", item.BaseItem));
                return;
            }

            try
            {
                // Lower-cased so that ".OBJ" also takes the .obj path.
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".obj")
                {
                    mesh = LoadObj(file);
                    // An .obj always gives exactly one part, which matches the single submesh that
                    // LoadObj builds.
                    parts = new List<ModelPart> { new ModelPart { Texture = LoadObjTexture() } };
                }
                else
                {
                    // Anything that isn't .obj, meaning .glb or .gltf, goes to GltfLoader, which
                    // also fills in the parts.
                    mesh = GltfLoader.Load(file, item.ToString(), out parts);
                }
                int withTexture = 0;
                foreach (ModelPart p in parts) if (p.Texture != null) withTexture++;
                Plugin.Log.LogInfo(string.Format("{0}: loaded model {1} ({2} vertices, {3} triangles, ",
                    item, Path.GetFileName(file), mesh.vertexCount, mesh.triangles.Length/3) +
                    string.Format("{0} part(s), {1} with a texture, size {2}).", parts.Count, withTexture, mesh.bounds.size));
            }
            catch (Exception ex)
            {
                // Nothing half-loaded is kept: a mesh already built is destroyed and Mesh reads as
                // null, so callers fall back to the base item's look or the tint.
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
                mesh = null;
                parts = new List<ModelPart>();
                Plugin.Log.LogError(string.Format("{0}: couldn't read the model file {1}: {2}", item, file, ex.Message));
            }
        }

        // A .obj has no materials section of its own: one flat texture (TextureFile in the config,
        // next to the .obj) covers the whole mesh, or none at all for a plain flat-colored item.
        private Texture2D LoadObjTexture()
        {
            string path = Path.Combine(PluginFolder, item.TextureFile.Value);
            if (item.TextureFile.Value.Length == 0 || !File.Exists(path))
            {
                Plugin.Log.LogInfo(string.Format("{0}: no texture file for the .obj model, it will be one plain color.", item));
                return null;
            }
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // image it reads. Mipmaps are on.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
            {
                texture.name = item.DisplayName + " Texture";
                return texture;
            }
            // A texture that failed to decode is destroyed rather than kept as a blank.
            UnityEngine.Object.Destroy(texture);
            Plugin.Log.LogWarning(string.Format("{0}: couldn't read the texture {1}; the model will be one plain color.", item, path));
            return null;
        }

        // Deliberately only v/vt/vn/f, one mesh per file (material libraries, groups, smoothing
        // and anything else is just skipped).
        //
        // Every coordinate gets its X flipped - the .obj's right-handed frame to Unity's
        // left-handed one - and the face winding has to be flipped the same way to stay consistent with the mesh.
        private static Mesh LoadObj(string path)
        {
            // The raw lists hold the file's own pools. The lists below hold one entry per unique
            // corner, indexed by the mesh.
            var rawPositions = new List<Vector3>();
            var rawUvs = new List<Vector2>();
            var rawNormals = new List<Vector3>();
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // True as soon as any corner names a normal. Corners without one then get a zero
            // normal instead of a computed one.
            bool hasNormals = false;

            // Unique (position, uv, normal) corners in the .obj's own grammar -> index in the Mesh.
            var corners = new Dictionary<(int v, int t, int n), int>();

            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Trim plus the empty-line check guarantees that parts[0] exists. A short "v" or
                // "vn" line throws, and the whole model is rejected.
                string[] parts = line.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        // For example "v 1 2 3" becomes (-1, 2, 3).
                        rawPositions.Add(new Vector3(-ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                        break;
                    case "vt":
                        // "vt u v" is all a flat texture needs; the second component (v) is optional.
                        rawUvs.Add(new Vector2(ParseFloat(parts[1]), parts.Length > 2 ? ParseFloat(parts[2]) : 0f));
                        break;
                    case "vn":
                        rawNormals.Add(new Vector3(-ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                        break;
                    case "f":
                    {
                        var cornerIndexes = new List<int>();   // the face's corners, then fan-split below
                        for (int i = 1; i < parts.Length; i++)
                        {
                            // Accepted corner forms are "v", "v/t", "v//n" and "v/t/n". An empty
                            // piece counts as absent (-1).
                            string[] pieces = parts[i].Split('/');
                            // A relative index counts back from the entries read so far, not from
                            // the end of the file.
                            int v = ResolveIndex(pieces[0], rawPositions.Count);
                            int t = pieces.Length > 1 && pieces[1].Length > 0 ? ResolveIndex(pieces[1], rawUvs.Count) : -1;
                            int n = pieces.Length > 2 && pieces[2].Length > 0 ? ResolveIndex(pieces[2], rawNormals.Count) : -1;
                            if (n >= 0) hasNormals = true;

                            // The same corner triple reuses one vertex. The same position with a
                            // different uv or normal becomes a separate vertex, which keeps seams
                            // sharp.
                            if (!corners.TryGetValue((v, t, n), out int index))
                            {
                                index = positions.Count;
                                corners[(v, t, n)] = index;
                                positions.Add(rawPositions[v]);
                                uvs.Add(t >= 0 ? rawUvs[t] : Vector2.zero);
                                normals.Add(n >= 0 ? rawNormals[n] : Vector3.zero);
                            }
                            cornerIndexes.Add(index);
                        }
                        // Fan triangulation: reversed winding, for the same X-flip reason as everything else.
                        for (int i = 1; i + 1 < cornerIndexes.Count; i++)
                        {
                            triangles.Add(cornerIndexes[0]);
                            triangles.Add(cornerIndexes[i + 1]);
                            triangles.Add(cornerIndexes[i]);
                        }
                        break;
                    }
                }
            }
            // This is thrown inside EnsureLoaded's try, so a face-less file simply means there is
            // no model.
            if (triangles.Count == 0) throw new InvalidDataException("the file has no faces");

            // No materials in an .obj at all (those live in an .mtl this deliberately never reads):
            // everything is one submesh, and the flat TextureFile texture covers the whole thing.
            return BuildMesh(positions, uvs, normals, new List<List<int>> { triangles }, hasNormals);
        }

        /// <summary>
        /// The model file next to the plugin: whichever of the .glb, .gltf and .obj was written last.
        /// </summary>
        private string FindModelFile()
        {
            string folder = PluginFolder;
            // The configured extension is dropped, so "hat.obj" in the config still finds hat.glb
            // or hat.gltf.
            string baseName = Path.ChangeExtension(item.ModelFile.Value, null);
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string extension in new[] { ".glb", ".gltf", ".obj" })
            {
                string path = Path.Combine(folder, baseName + extension);
                if (!File.Exists(path)) continue;
                DateTime time = File.GetLastWriteTimeUtc(path);
                // Strictly newer wins, so on equal times the order .glb, .gltf, .obj decides.
                if (best == null || time > bestTime)
                {
                    best = path;
                    bestTime = time;
                }
            }
            return best;
        }

        /// <summary>
        /// Builds the mesh: one submesh per list of triangle indexes, all sharing the same vertex buffer.
        /// </summary>
        internal static Mesh BuildMesh(List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals,
                                       List<List<int>> submeshes, bool hasNormals)
        {
            var m = new Mesh { name = "CustomItemModel" };
            // 16-bit indexes stop at 65535. Above 65000 vertices the mesh switches to 32-bit
            // indexes.
            if (positions.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;   // Detailed meshes need it
            m.SetVertices(positions);
            m.SetUVs(0, uvs);
            // Set before SetTriangles, which needs submesh i to exist already.
            m.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++) m.SetTriangles(submeshes[i], i);
            // Normals from the file are used if any corner had one. Otherwise they are computed
            // from the triangles.
            if (hasNormals) m.SetNormals(normals); else m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // One index of an "f" corner (vertex, uv or normal), 1-based in the file.
        private static int ResolveIndex(string text, int count)
        {
            int i = int.Parse(text, CultureInfo.InvariantCulture);
            // For example, with 10 entries read, "3" gives 2 and "-1" gives 9. "0" gives 10, which
            // is out of range, and the lookup throws.
            return i > 0 ? i - 1 : count + i;   // .obj allows negative (relative) indexes
        }

        // InvariantCulture/runtime-independent: localized decimal separators (comma vs dot) would
        // otherwise misread every coordinate on a European system.
        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // Wrong or missing numbers land as 0, never an exception.
        internal static Vector3 ParseVector(string text)
        {
            // For example "1.5, x" gives (1.5, 0, 0).
            string[] parts = text.Split(',');
            return new Vector3(N(0), N(1), N(2));
            float N(int i)
            {
                return i < parts.Length && float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
            }
        }
    }
}
