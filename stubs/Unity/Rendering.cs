// Stand-in for the Unity engine (UnityEngine): rendering, camera, animation and audio as plain data; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using P = UnityEngine.Rendering.ShaderPropertyType;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        // Coordinates are clamped to the edge.
        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        /// <summary>
        /// Apply does nothing in this stub, while Unity uploads the pixel changes to the GPU; here
        /// SetPixel writes straight into the array.
        /// </summary>
        public void Apply() { }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        private Vector2[] uvs = Array.Empty<Vector2>();
        private int[] tris = Array.Empty<int>();

        /// <summary>Setting the vertices recalculates the bounds.</summary>
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex normal is the normalized sum of its triangles' unit face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], f = Vector3.Cross(verts[tris[i + 1]] - a, verts[tris[i + 2]] - a).normalized;
                for (int k = 0; k < 3; k++) n[tris[i + k]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new();
        private readonly (string name, P type)[] props;

        internal Shader(string name, params (string, P)[] props)
        {
            this.name = name;
            this.props = props;
        }

        /// <summary>One shader per name, made on first use; lit for names with "Lit" or "Standard".</summary>
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s)) return s;
            // Unity's Shader.Find gives null for a shader it does not have; this stub never does,
            // and makes a shader for any name with a fixed property list.
            s = name.Contains("Lit") || name.Contains("Standard")
                ? new Shader(name, ("_BaseMap", P.Texture), ("_BaseColor", P.Color), ("_MainTex", P.Texture), ("_Color", P.Color),
                    ("_Metallic", P.Float), ("_Smoothness", P.Float), ("_Glossiness", P.Float), ("_EmissionColor", P.Color))
                : new Shader(name, ("_MainTex", P.Texture), ("_Color", P.Color));
            return found[name] = s;
        }

        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].name;
        public P GetPropertyType(int i) => props[i].type;
        public int FindPropertyIndex(string name) => Array.FindIndex(props, p => p.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new();

        public Shader shader { get; set; }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new(source.values);
        }

        private bool Declares(string p) => shader != null && shader.FindPropertyIndex(p) >= 0;
        private string MainTex => Declares("_BaseMap") ? "_BaseMap" : "_MainTex";
        private string MainColor => Declares("_BaseColor") ? "_BaseColor" : "_Color";
        // An unset property reads as its type's default.
        private T Get<T>(string p) => values.TryGetValue(p, out var v) && v is T t ? t : default;

        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        /// <summary>
        /// Unlike Unity, which answers from the shader alone, HasProperty here is also true for a
        /// name that was only set on this material.
        /// </summary>
        public bool HasProperty(string name) => Declares(name) || values.ContainsKey(name);

        /// <summary>The shader's texture properties.</summary>
        public string[] GetTexturePropertyNames()
        {
            var l = new List<string>();
            for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyType(i) == P.Texture) l.Add(shader.GetPropertyName(i));
            return l.ToArray();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh in Unity makes and assigns a copy of the shared mesh; here it is the shared
        /// mesh itself, so changes reach every user.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Reading material in Unity makes and assigns a copy of the shared material; here it
        /// returns the shared one, so a change shows on every renderer that uses it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        internal virtual Mesh SourceMesh
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null ? f.sharedMesh : null;
            }
        }

        /// <summary>World box around the mesh bounds' corners; empty at the position without a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var m = SourceMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 lo = m.bounds.min, hi = m.bounds.max;
                var b = new Bounds(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }

        /// <summary>Enabled, active, and its bounds centre in the view of a camera that renders its layer.</summary>
        public bool isVisible
        {
            get
            {
                // Unity tests the whole bounds against each camera's frustum and counts the Scene
                // view camera too; here only the centre point and the game cameras count.
                if (!enabled || !gameObject.activeInHierarchy) return false;
                var c = bounds.center;
                foreach (var cam in Camera.allCameras)
                {
                    if ((cam.cullingMask & (1 << gameObject.layer)) == 0) continue;
                    var v = cam.WorldToViewportPoint(c);
                    if (v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f) return true;
                }
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh SourceMesh => sharedMesh;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the size of the camera's actual
        /// target.
        /// </summary>
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        public float aspect => (float)pixelWidth / pixelHeight;

        private static IEnumerable<Camera> Live()
        {
            foreach (var go in GameObject.All)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is Camera cam && cam.enabled) yield return cam;
        }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Live()) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera[] allCameras => new List<Camera>(Live()).ToArray();

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Perspective projection: x, y 0..1 across the view, z the depth along the camera's forward.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = TanHalf;
            return new Vector3(0.5f + 0.5f * l.x / (l.z * t * aspect), 0.5f + 0.5f * l.y / (l.z * t), l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    /// <summary>Plays one clip at a time; a clip counts as playing until its length has passed.</summary>
    public class Animation : Behaviour
    {
        private readonly List<(string name, AnimationClip clip)> clips = new();
        private string playing;
        private float start;

        private AnimationClip Clip(string name) => clips.Find(c => c.name == name).clip;

        public void AddClip(AnimationClip clip, string newName)
        {
            clips.RemoveAll(c => c.name == newName);
            clips.Add((newName, clip));
        }

        public bool Play(string animation)
        {
            if (Clip(animation) == null) return false;
            playing = animation;
            start = Time.time;
            return true;
        }

        public bool IsPlaying(string name) => name != null && playing == name && Time.time - start < Clip(name).length;
    }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Stand-in only, as nothing is heard: each sound played.</summary>
        public static readonly List<(AudioClip clip, Vector3 position, float volume)> Played = new();

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) => Played.Add((clip, position, volume));
    }
}
