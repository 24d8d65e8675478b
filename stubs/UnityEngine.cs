// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): the object model, maths, time, input,
// textures and renderers the plug-in calls, plus Engine, the host's frame loop (not Unity API).
// Rendering, physics and audio are left out; IMGUI is in UnityEngine.IMGUI.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only Off and On exist here. Unity's ShadowCastingMode also has TwoSided and ShadowsOnly, so
    /// code that uses those will not compile against this stub.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    /// <summary>The host's frame loop. Not Unity API.</summary>
    public static class Engine
    {
        static readonly List<KeyCode> pendingKeys = new();
        internal static readonly List<string> pendingClicks = new(), clicks = new(), recording = new();
        static List<string> screen = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        public static IReadOnlyList<string> ScreenLines => screen;
        public static void PressKey(KeyCode key) => pendingKeys.Add(key);
        public static void Click(string label) => pendingClicks.Add(label);

        /// <summary>
        /// Unlike Unity, a frame here never sends Start or OnEnable, only Update, LateUpdate and
        /// OnGUI. OnGUI runs once per frame here, not once per IMGUI event such as Layout and
        /// Repaint.
        /// </summary>
        public static void Step(float deltaSeconds)
        {
            Time.now += deltaSeconds;
            Time.frameCount++;
            Input.down.UnionWith(pendingKeys); pendingKeys.Clear();
            clicks.AddRange(pendingClicks); pendingClicks.Clear();
            var live = Object.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var name in new[] { "Update", "LateUpdate" })
                foreach (var b in live) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, name);
            recording.Clear();
            foreach (var b in live)
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                Send(b, "OnGUI");
            }
            screen = new List<string>(recording);
            Input.down.Clear(); clicks.Clear();
        }

        public static void Reset()
        {
            foreach (var g in Object.objects.Where(g => g.transform.parent is null).ToList()) Object.Destroy(g);
            Object.objects.Clear();
            pendingKeys.Clear(); pendingClicks.Clear(); clicks.Clear(); recording.Clear(); screen = new();
            Input.down.Clear(); GUI.skin = new GUISkin();
            Time.now = 0; Time.frameCount = 0; Random.rng = new System.Random(1);
        }

        // Calls a Unity message (private or public, no parameters) by name; exceptions are logged, as Unity does.
        internal static void Send(Component c, string name)
        {
            var key = (c.GetType(), name);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class Object
    {
        internal static readonly List<GameObject> objects = new();
        static int nextId;
        int id = ++nextId;
        string objectName = "";
        internal bool destroyed, dying;
        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => (o is null || o is Object) && this == (Object)o;
        public override int GetHashCode() => id;
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        internal Object Copy() { var o = (Object)MemberwiseClone(); o.id = ++nextId; return o; }

        /// <summary>
        /// Destroy acts at once here: it runs OnDisable and OnDestroy and detaches the object
        /// within the call. Unity defers destruction to the end of the current frame. So a
        /// component destroyed during Update is already gone for later code in the same frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed || o.dying) return;
            o.dying = true;
            if (o is GameObject g)
            {
                foreach (var c in g.components.ToList()) Destroy(c);
                foreach (var t in g.transform.children.ToList()) Destroy(t.gameObject);
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour b && b.awoken)
                {
                    if (b.enabled && b.gameObject.activeInHierarchy) Engine.Send(b, "OnDisable");
                    Engine.Send(b, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g) return (T)(Object)Spawn(g, null, null);
            if (original is Component c) return (T)(Object)Spawn(c.gameObject, null, null).components[c.gameObject.components.IndexOf(c)];
            var copy = original.Copy(); copy.name = original.name + "(Clone)"; copy.dying = false;
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var g = original as GameObject ?? ((Component)(Object)original).gameObject;
            var clone = Spawn(g, position, rotation);
            return original is GameObject ? (T)(Object)clone : (T)(Object)clone.components[g.components.IndexOf((Component)(Object)original)];
        }

        static GameObject Spawn(GameObject original, Vector3? position, Quaternion? rotation)
        {
            var clone = CloneTree(original, null);
            clone.name = original.name + "(Clone)";
            if (position.HasValue) { clone.transform.localPosition = position.Value; clone.transform.localRotation = rotation.Value; }
            GameObject.Wake(clone);
            return clone;
        }

        static GameObject CloneTree(GameObject original, Transform parent)
        {
            var clone = new GameObject(original.name, null) { activeSelf = original.activeSelf };
            foreach (var c in original.components)
            {
                var k = (Component)c.Copy();
                k.gameObject = clone; k.awoken = false; k.dying = false;
                if (k is Transform t) { t.children = new(); t.parent = parent; parent?.children.Add(t); clone.transform = t; }
                clone.components.Add(k);
            }
            foreach (var child in original.transform.children) CloneTree(child.gameObject, clone.transform);
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var g in objects)
            {
                if (!g.activeInHierarchy) continue;
                if (g is T self) found.Add(self);
                foreach (var c in g.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; internal set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, null) { transform = new Transform { gameObject = this }; components.Add(transform); }
        internal GameObject(string name, object _) { this.name = name; objects.Add(this); }

        /// <summary>
        /// Toggling only sets the flag and runs Awake where it has not run yet. Unity also sends
        /// OnEnable and OnDisable to the affected behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; Wake(this); }

        // Runs Awake once on each not yet awoken component of an object that is active in the hierarchy, then on its children.
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.components.ToList()) if (!c.awoken && !c.destroyed) { c.awoken = true; Engine.Send(c, "Awake"); }
            foreach (var t in g.transform.children.ToList()) Wake(t.gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// Unity sends OnEnable right after Awake to an added behaviour; here only Awake runs. Wake
        /// also awakens any other not yet awoken components on the object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the Transform's place, as in Unity.
                var old = transform;
                t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
                t.parent = old.parent; t.children = old.children;
                if (t.parent != null) t.parent.children[t.parent.children.IndexOf(old)] = t;
                foreach (var child in t.children) child.parent = t;
                components[0] = transform = t; old.destroyed = true;
                return t;
            }
            components.Add(c);
            Wake(this);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public T GetComponentInParent<T>() => GetComponent<T>() is T t && t is Object o && o ? t : transform.parent is null ? default : transform.parent.gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.components.OfType<T>());
            foreach (var t in g.transform.children) Collect(t.gameObject, found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Transform parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        // No rotation or scale maths: a child sits at its parent's position plus its local position.
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) is null) return null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        /// <summary>Corners clockwise from bottom left, the rectangle centred on the position.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            Vector3 p = position; float w = sizeDelta.x / 2f, h = sizeDelta.y / 2f;
            fourCorners[0] = new Vector3(p.x - w, p.y - h, p.z); fourCorners[1] = new Vector3(p.x - w, p.y + h, p.z);
            fourCorners[2] = new Vector3(p.x + w, p.y + h, p.z); fourCorners[3] = new Vector3(p.x + w, p.y - h, p.z);
        }
    }

    public static class RectTransformUtility
    {
        // Only screen-space overlay canvases are modelled: world units are pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public class Camera : Behaviour { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode { get; set; } public Camera worldCamera { get; set; } }

    /// <summary>
    /// No physics runs in this stub, so velocity and gravity never move anything. Setting position
    /// writes the transform at once, whereas Unity applies a Rigidbody position change at the next
    /// physics step.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this * (1f / m) : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public override string ToString() => ToString("F2");
        public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        /// <summary>Degrees, applied z, then x, then y (Unity's order).</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = MathF.PI / 360f, sx = MathF.Sin(x * r), cx = MathF.Cos(x * r), sy = MathF.Sin(y * r), cy = MathF.Cos(y * r), sz = MathF.Sin(z * r), cz = MathF.Cos(z * r);
            return new Quaternion(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        /// <summary>
        /// The generator is seeded with 1 and reseeded by Engine.Reset, so runs repeat exactly;
        /// Unity seeds differently on each start. Range here can never return maxInclusive because
        /// NextDouble stays below 1, unlike Unity's float Range, which includes the maximum.
        /// </summary>
        internal static System.Random rng = new System.Random(1);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Time
    {
        internal static double now;
        public static float unscaledTime => (float)now;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// This is settable here. In Unity, isBatchMode is read-only and reports how the player was
    /// launched.
    /// </summary>
    public static class Application { public static bool isBatchMode { get; set; } }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080; Unity reports the actual window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors go to the console exactly like plain logs, with no severity mark,
        /// while Unity records each level separately.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < 16; i++) white.pixels[i] = Color.white;
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply() { } // uploads to the GPU in Unity
    }

    public static class ImageConversion
    {
        /// <summary>Takes a PNG's size from its IHDR chunk; pixel data is not decoded. Other data gives false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Resize(Read(16), Read(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object { }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> builtIn = new();
        /// <summary>The built-in shaders the plug-in asks for; each has a _Color property.</summary>
        public static Shader Find(string name)
        {
            if (!new[] { "Sprites/Default", "Unlit/Color", "Standard", "Diffuse" }.Contains(name)) return null;
            if (!builtIn.TryGetValue(name, out var s) || !s) builtIn[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; private set; }
        public Color color { get; set; } = Color.white;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
        public bool HasProperty(string name) => shader && name == "_Color";
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateNormals() { } // renderer data, left out
        public void RecalculateBounds() { } // renderer data, left out
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class AssetBundle : Object
    {
        /// <summary>A missing file gives null. This stand-in cannot read bundle contents, so an existing file gives an empty bundle.</summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}
