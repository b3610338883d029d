// Stand-in for Unity's built-in components and assets the mod touches: colliders and physics,
// renderers, materials, shaders, textures, sprites, lights, line and particle systems, audio,
// asset bundles, input, system info, layers, JSON and the debug log. Plain data holders with the
// engine's simple behaviour; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>The nearest point of the collider's bounds to the position.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            // Clamps to the axis-aligned bounds, so for a rotated box or a capsule the point can
            // differ from Unity's, which lies on the collider's actual shape.
            return Vector3.Min(Vector3.Max(position, b.min), b.max);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Rotation is ignored here, while Unity's bounds for a rotated box enclose the turned box
        /// and come out larger.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// These bounds always lie along Y and ignore the transform's scale, while Unity's follow
        /// the capsule's direction axis and the scale.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            // Pairs are kept in the order given, so un-ignoring (a, b) leaves an earlier (b, a) in
            // place, while Unity treats the pair as unordered.
            if (ignore) Ignored.Add((a, b)); else Ignored.Remove((a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b)) || Ignored.Contains((b, a));
    }

    public static class LayerMask
    {
        private static readonly List<string> Layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "smoke" };
        public static int NameToLayer(string layerName) => Layers.IndexOf(layerName);
    }

    public class Shader : Object
    {
        private static readonly string[] Available = { "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default", "Standard" };
        public static Shader Find(string name) => Array.IndexOf(Available, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; m_colors["_Color"] = Color.white; m_colors["_EmissionColor"] = Color.black; }
        /// <summary>
        /// Only colors are copied, so keywords and renderQueue start fresh, while Unity's copy
        /// takes them too.
        /// </summary>
        public Material(Material source) : this(source.shader) { foreach (var pair in source.m_colors) m_colors[pair.Key] = pair.Value; }
        public Shader shader { get; set; }
        public Color color { get => m_colors["_Color"]; set => m_colors["_Color"] = value; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Any color ever set counts, whatever the shader, while in Unity this depends on the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(string property) => m_colors.ContainsKey(property);
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void SetColor(string property, Color value) => m_colors[property] = value;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color value) ? value : Color.clear;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class Renderer : Component
    {
        private Material[] m_sharedMaterials = new Material[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Material sharedMaterial
        {
            get => m_sharedMaterials.Length > 0 ? m_sharedMaterials[0] : null;
            set => m_sharedMaterials = value == null ? new Material[0] : new[] { value };
        }
        public Material[] sharedMaterials { get => m_sharedMaterials; set => m_sharedMaterials = value ?? new Material[0]; }
        /// <summary>Like the engine, the first access makes instance copies of the materials.</summary>
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_sharedMaterials.Length; i++)
                {
                    if (m_sharedMaterials[i] != null && !m_sharedMaterials[i].name.EndsWith(" (Instance)"))
                        m_sharedMaterials[i] = new Material(m_sharedMaterials[i]) { name = m_sharedMaterials[i].name + " (Instance)" };
                }
                // Returns the internal array, so writes into it change the renderer, while Unity
                // hands back a copy that must be assigned back.
                return m_sharedMaterials;
            }
        }
        public Material material
        {
            get
            {
                if (m_sharedMaterials.Length == 0) m_sharedMaterials = new[] { new Material(Shader.Find("Standard")) };
                return materials[0];
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; } = new Mesh();
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }
    }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour
    {
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        private Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
        public int width { get; private set; }
        public int height { get; private set; }
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();
        public Color GetPixel(int x, int y) => m_pixels[y * width + x];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class Font : Object
    {
    }

    /// <summary>No asset bundle format is read here: a stream that is not one gives null.</summary>
    public class AssetBundle : Object
    {
        /// <summary>
        /// Every stream gives null here, so every bundle load fails.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
    }

    public static class SystemInfo
    {
        /// <summary>The host sets this; a headless run reports Null.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static int s_frame = -1;
        /// <summary>The host presses a key; it counts as pressed down during the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            Pressed.Add(key);
            s_frame = Time.frameCount + 1;
        }
        public static bool GetKeyDown(KeyCode key)
        {
            if (s_frame < Time.frameCount) Pressed.Clear();
            return s_frame == Time.frameCount && Pressed.Contains(key);
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Uses System.Text.Json, which skips private [SerializeField] fields and includes public
        /// properties, the reverse of Unity's JsonUtility.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
