// Stand-in for UnityEngine's graphics types: meshes, renderers, materials and shaders, textures
// (pixels kept in memory, 8 bits a channel), render textures, sprites and image decoding.
// Own code: the members the plugin and the stand-in game call. Nothing is drawn on a screen.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Float, Range, Texture }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Vector3> normalList = new List<Vector3>();
        private readonly List<Vector2> uvList = new List<Vector2>();
        private readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => positions.Count;
        public int[] triangles => submeshes.SelectMany(s => s).ToArray();

        public int subMeshCount
        {
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { positions.Clear(); positions.AddRange(inVertices); }
        public void SetNormals(List<Vector3> inNormals) { normalList.Clear(); normalList.AddRange(inNormals); }
        /// <summary>
        /// Every UV channel here shares one list, so the channel argument is ignored and each call
        /// replaces the UVs set before. Unity keeps a separate list for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { uvList.Clear(); uvList.AddRange(uvs); }

        /// <summary>
        /// Only the indices are stored here; bounds stay as they were until RecalculateBounds is
        /// called. Unity's SetTriangles recalculates the bounds by default.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (triangles.Count % 3 != 0) throw new ArgumentException("The number of triangle indices must be a multiple of 3.");
            if (triangles.Any(i => i < 0 || i >= positions.Count)) throw new ArgumentException("Mesh.triangles is out of bounds of the vertices.");
            if (indexFormat == IndexFormat.UInt16 && positions.Count > 65536) throw new ArgumentException("Too many vertices for 16-bit indexes.");
            submeshes[submesh] = triangles.ToArray();
        }

        // Each vertex gets the sum of the normals of the triangles it is in, weighted by their area.
        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Count];
            foreach (int[] tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = positions[tris[i]], b = positions[tris[i + 1]], c = positions[tris[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sums[tris[i]] += n;
                    sums[tris[i + 1]] += n;
                    sums[tris[i + 2]] += n;
                }
            SetNormals(sums.Select(n => n.normalized).ToList());
        }

        public void RecalculateBounds()
        {
            if (positions.Count == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 p in positions) b.Encapsulate(p);
            bounds = b;
        }
    }

    public sealed class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] properties;

        /// <summary>
        /// The stub builds a shader from a name and its list of properties. Unity's Shader has no
        /// public constructor; shaders come from Shader.Find or from assets.
        /// </summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        internal bool Has(string property) => properties.Any(p => p.name == property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            values = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
        }

        public bool HasProperty(string property) => shader.Has(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) && v is Color c ? c : Color.black;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_Scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_Offset"] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        // Bottom row first, as Unity's GetPixels hands them out.
        internal Color[] pixels = new Color[0];

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        internal Color Pixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return pixels[y * width + x];
        }

        internal Color Bilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.LerpUnclamped(Pixel(x0, y0), Pixel(x0 + 1, y0), fx);
            Color top = Color.LerpUnclamped(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(bottom, top, fy);
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and the mip chain are ignored. Every texture here holds 8-bit RGBA pixels
        /// with no mip levels, while Unity allocates the format asked for, with mips when mipChain
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return white;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            return Bilinear(u, v);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels: the array must hold one colour per pixel.");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }

        // Each channel is kept between 0 and 1, in steps of 1/255.
        private static Color Store(Color c)
        {
            static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
            return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
        }

        /// <summary>
        /// Apply does nothing here except drop readability when asked. There is no GPU copy, and
        /// updateMipmaps has no effect. In Unity, Apply uploads the pixels and may rebuild the
        /// mips.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        // Copies a rectangle of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this throws. Unity instead reads from the screen.
            RenderTexture from = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = Store(from.pixels[sy * from.width + sx]);
                }
        }

        internal void Load(int newWidth, int newHeight, Color[] colors)
        {
            Resize(newWidth, newHeight);
            SetPixels(colors);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary destroys it at once. Unity keeps
        /// released temporaries in a pool and may hand them out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var texture = new RenderTexture { name = "TempBuffer" };
            texture.Resize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        // Draws the source over the whole destination, sampled bilinearly, as the GPU would; it works on
        // textures that scripts can't read.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // RenderTexture.active is left unchanged here. In Unity, Blit makes dest the active
            // render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.width == dest.width && source.height == dest.height
                        ? source.pixels[y * source.width + x]
                        : source.Bilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static class ImageConversion
    {
        // PNG and JPG only; anything else leaves the texture as it was and returns false.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            if (!png && !jpg) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var colors = new Color[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    // The file's top row becomes the texture's top row, which is the last one.
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    colors[y * image.Width + x] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
                }
            tex.Load(image.Width, image.Height, colors);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is a fraction of the rect; Sprite.pivot gives it back in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        protected virtual Mesh DrawnMesh => null;

        // The world-space box around the drawn mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var result = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(transform.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z)));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Mesh DrawnMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Mesh DrawnMesh => sharedMesh;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}
