// Stand-in for the Unity engine's rendering (UnityEngine core rendering, UnityEngine.Rendering, ImageConversionModule):
// renderers, meshes, materials, shaders, textures, lights and cameras only hold their state; images are really decoded.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        /// <summary>The named shader, one object per name (the stand-in has every shader the game ships).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader here, even one that does not exist. The engine's
            // Shader.Find returns null for an unknown name.
            if (!byName.TryGetValue(name, out Shader shader) || shader == null)
                byName[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>Holds the shader, keywords and the values set on it; HasProperty tells whether a value is held.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public int renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            foreach (string keyword in source.keywords) keywords.Add(keyword);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// This is true only once a value has been set under that name. The engine answers from the
        /// properties the shader declares, whether or not a value was set.
        /// </summary>
        public bool HasProperty(string name) => name != null && values.ContainsKey(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object value) && value is Color c ? c : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object value) ? value as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public partial class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    /// <summary>Pixels held bottom row first, as the engine stores them.</summary>
    public partial class Texture2D : Texture
    {
        private Color[] pixels;
        private int w, h;

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; } = 1;
        public bool isReadable { get; private set; } = true;

        public override int width { get => w; set => throw new NotSupportedException("Texture2D.width cannot be set"); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D.height cannot be set"); }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Allocate(width, height);
        }

        private void Allocate(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and no mipmaps are built here. The only effect is that
        /// makeNoLongerReadable blocks later SetPixels calls.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>Replaces size and pixels with a decoded image (rows given top first) as RGBA32.</summary>
        internal void Load(int width, int height, byte[] rgbaTopDown, bool markNonReadable)
        {
            format = TextureFormat.RGBA32;
            Allocate(width, height);
            for (int row = 0; row < height; row++)
            {
                int source = (height - 1 - row) * width * 4;
                for (int x = 0; x < width; x++, source += 4)
                    pixels[row * width + x] = new Color32(rgbaTopDown[source], rgbaTopDown[source + 1], rgbaTopDown[source + 2], rgbaTopDown[source + 3]);
            }
            isReadable = !markNonReadable;
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes (StbImageSharp) into the texture, resizing it; false for data that is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new NullReferenceException("ImageConversion.LoadImage: texture is null");
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try
            {
                // StbImageSharp also accepts formats such as BMP, TGA and GIF. Some byte arrays
                // the engine's LoadImage would reject therefore load here.
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return false;
            }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Load(image.Width, image.Height, image.Data, markNonReadable);
            return true;
        }
    }

    /// <summary>Vertex data and its bounds.</summary>
    public partial class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color[] colorArray = new Color[0];
        private int[] triangleArray = new int[0];

        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                if (normalArray.Length != 0 && normalArray.Length != vertexArray.Length) normalArray = new Vector3[0];
                if (tangentArray.Length != 0 && tangentArray.Length != vertexArray.Length) tangentArray = new Vector4[0];
            }
        }

        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = value == null ? new Vector2[0] : (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = value == null ? new Color[0] : (Color[])value.Clone(); }

        public int[] triangles
        {
            get => (int[])triangleArray.Clone();
            set
            {
                int[] list = value ?? new int[0];
                if (list.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                foreach (int index in list)
                    if (index < 0 || index >= vertexArray.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                triangleArray = (int[])list.Clone();
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            vertexArray = new Vector3[0]; normalArray = new Vector3[0]; tangentArray = new Vector4[0];
            uvArray = new Vector2[0]; colorArray = new Color[0]; triangleArray = new int[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangleArray.Length; i += 3)
            {
                int a = triangleArray[i], b = triangleArray[i + 1], c = triangleArray[i + 2];
                Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                result[a] += face; result[b] += face; result[c] += face;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normalArray = result;
        }

        internal void CopyFrom(Mesh source)
        {
            vertexArray = source.vertices; normalArray = source.normals; tangentArray = source.tangents;
            uvArray = source.uv; colorArray = source.colors; triangleArray = source.triangles;
            bounds = source.bounds;
        }
    }

    public partial class Renderer : Component
    {
        private bool isEnabled = true;
        private Material[] list = new Material[0];

        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        /// <summary>World-space box around the mesh this renderer draws (a point at the position without one).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 min = local.min, max = local.max;
                var box = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    box.Encapsulate(transform.TransformPoint(new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
                return box;
            }
        }

        /// <summary>
        /// Only MeshRenderer and SkinnedMeshRenderer override this, so line, trail and particle
        /// renderers report a zero-size box at their position. The engine bounds the geometry they
        /// draw.
        /// </summary>
        protected virtual Mesh DrawnMesh() => null;

        public Material sharedMaterial
        {
            get => list.Length > 0 ? list[0] : null;
            set { var copy = list.Length == 0 ? new Material[1] : (Material[])list.Clone(); copy[0] = value; list = copy; }
        }

        public Material[] sharedMaterials { get => (Material[])list.Clone(); set => list = value == null ? new Material[0] : (Material[])value.Clone(); }
    }

    public partial class MeshRenderer : Renderer
    {
        protected override Mesh DrawnMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public partial class MeshFilter : Component
    {
        private Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        protected override Mesh DrawnMesh() => sharedMesh;

        /// <summary>A snapshot of the mesh in its rest pose (no bones are animated here).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// useScale is ignored here.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public float startWidth = 1f, endWidth = 1f;
        public bool useWorldSpace = true;

        public int positionCount
        {
            get => points.Length;
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds!");
            points[index] = position;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public void Clear() { }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float aspect = 16f / 9f;
    }

    public static partial class RenderSettings
    {
        public static Color ambientLight = Color.gray;
    }

    /// <summary>Colour keys and alpha keys, evaluated by linear blending between keys.</summary>
    public partial class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(colors, time, k => k.time, k => k.color, Color.Lerp, Color.white);
            c.a = Sample(alphas, time, k => k.time, k => k.alpha, Mathf.Lerp, 1f);
            return c;
        }

        private T2 Sample<T, T2>(T[] keys, float time, Func<T, float> at, Func<T, T2> value, Func<T2, T2, float, T2> lerp, T2 none)
        {
            if (keys.Length == 0) return none;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > at(keys[i])) continue;
                // PerceptualBlend falls through to the same linear blend as Blend, unlike the
                // engine, which blends in a perceptual colour space.
                if (mode == GradientMode.Fixed) return value(keys[i]);
                float span = at(keys[i]) - at(keys[i - 1]);
                return lerp(value(keys[i - 1]), value(keys[i]), span > 0f ? (time - at(keys[i - 1])) / span : 1f);
            }
            return value(keys[keys.Length - 1]);
        }
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
