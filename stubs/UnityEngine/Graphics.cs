// Stand-in for the engine's rendering types (UnityEngine): renderers, materials with the properties
// set on them, textures that keep their pixels, and the animator the mod keeps as a field. Nothing
// is drawn, and the stand-in has no shaders to find.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }

        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
    }

    /// <summary>
    /// Vertices, triangles and colours as set; nothing is drawn.
    /// </summary>
    public class Mesh : Object
    {
        public UnhollowerBaseLib.Il2CppStructArray<Vector3> vertices { get; set; }
        public UnhollowerBaseLib.Il2CppStructArray<int> triangles { get; set; }
        public UnhollowerBaseLib.Il2CppStructArray<Color32> colors32 { get; set; }

        /// <summary>
        /// This is empty here, while Unity computes the mesh's bounding box from its vertices; this
        /// stub keeps no bounds at all.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The camera tagged MainCamera; the stand-in has none.
        /// </summary>
        public static Camera main => null;
    }

    public class Shader : Object
    {
        /// <summary>
        /// The game's shader of that name; the stand-in has none.
        /// </summary>
        public static Shader Find(string name) { return null; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
        }

        /// <summary>
        /// The shader, render queue and property table are copied, but mainTexture is not, because
        /// it is kept outside the table here. A copy made by Unity keeps the main texture too,
        /// since it is one of the material's properties.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }

        /// <summary>
        /// The engine answers from the shader's properties; here, from those set on the material.
        /// </summary>
        public bool HasProperty(string name) { return properties.ContainsKey(name); }
        public Color GetColor(string name) { return properties.TryGetValue(name, out object value) && value is Color c ? c : default; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetInt(string name, int value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    public class Renderer : Component
    {
        private Material[] own;

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>
        /// The renderer's own copies of its shared materials, made on first use.
        /// </summary>
        public Material[] materials
        {
            get
            {
                // The copies are made once and cached, so every call returns the same array, and a
                // later sharedMaterials assignment is never copied. Unity's getter returns a new
                // array on each call and copies newly assigned shared materials.
                if (own == null)
                {
                    own = new Material[sharedMaterials.Length];
                    for (int i = 0; i < own.Length; i++) own[i] = sharedMaterials[i] ? new Material(sharedMaterials[i]) : null;
                    sharedMaterials = own;
                }
                return own;
            }
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>
    /// Straight lines between its keys.
    /// </summary>
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly int width;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// The array is indexed directly, so an x at or past the width spills into the next row and
        /// an index outside the array throws. Unity clamps or repeats out-of-range coordinates
        /// according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void Apply() { }
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 7,
        Chest = 8,
        UpperChest = 54
    }

    /// <summary>
    /// The stand-in has no avatars, so no animator is humanoid and none has bones to give.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public bool isHuman => false;

        public Transform GetBoneTransform(HumanBodyBones bone) { return null; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
}
