// Stand-in for Unity's UnityEngine (with UnityEngine.UI, UnityEngine.SceneManagement,
// UnityEngine.Events and UnityEngine.Rendering): only the members the mod and the game stand-in
// call. Objects live in one registry; PlayerLoop runs the frames (Awake, Start, Update,
// LateUpdate, OnDestroy) as Unity's player loop would. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cube }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay }

    // Unity's key codes; the protocol's KeyBindings carry these numbers.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        internal static int NextId;
        private int _id;
        internal bool Destroyed;

        public Object()
        {
            _id = ++NextId;
            All.Add(this);
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        // Unity's null: a destroyed object compares equal to null.
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction is immediate here: the object reads as null and a MonoBehaviour gets
        /// OnDestroy at once, where Unity delays both until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (Alive(o)) o.Remove();
        }

        internal virtual void Remove()
        {
            Destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// Marks the root of whatever object is given as kept; Unity keeps only root objects and
        /// warns when given a child.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.Root().Kept = true;
        }

        /// <summary>
        /// A shallow field copy with a new id: a cloned GameObject shares its component list and
        /// transform with the original and no Awake is sent, whereas Unity copies the whole
        /// hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._id = ++NextId;
            All.Add(copy);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }

        internal override void Remove()
        {
            if (this is MonoBehaviour) PlayerLoop.Send(this, "OnDestroy");
            base.Remove();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Kept;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // UI parts sit on a RectTransform, as in Unity.
            if (type == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type))
                ToRect();
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Awake is sent at once even on an inactive object, and no OnEnable follows, here, in
            // SetActive or on setting enabled, unlike Unity, which waits for activation and then
            // calls OnEnable.
            if (component is MonoBehaviour) PlayerLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Adds a plain MeshRenderer and Collider; Unity also adds a MeshFilter and a
        /// shape-specific collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        internal GameObject Root()
        {
            var t = transform;
            while (t.parent != null) t = t.parent;
            return t.gameObject;
        }

        internal override void Remove()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.Remove();
            foreach (var component in Components.ToArray()) component.Remove();
            transform.SetParent(null, false);
            base.Remove();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is Transform t) transform = t;
        }

        private void ToRect()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rect = new RectTransform();
            Components.Remove(old);
            Attach(rect);
            rect.SetParent(old.parent, false);
            foreach (var child in old.Children.ToArray()) child.SetParent(rect, false);
            old.SetParent(null, false);
            Destroy(old);
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Quaternion _localRotation = Quaternion.identity;
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A root gives 0 here and SetSiblingIndex leaves a root alone; Unity orders roots within
        /// their scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public Vector3 position
        {
            // Ignores localScale at every level; Unity's world position also scales by the
            // parent's scale.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles { set => _localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        /// <summary>
        /// Keeps only the world position when asked; local rotation and scale stay as they are, so
        /// world rotation follows the new parent, unlike Unity, which keeps all three.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;

        public void Normalize()
        {
            float length = Mathf.Sqrt(sqrMagnitude);
            if (length > 1e-5f) { x /= length; y /= length; }
            else { x = 0f; y = 0f; }
        }

        public static Vector2 operator -(Vector2 v) => new Vector2(-v.x, -v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.x, -v.y, -v.z);
        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Unity's order: Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad / 2f;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Vector3 eulerAngles
        {
            get
            {
                float sinX = Math.Clamp(2f * (w * x - y * z), -1f, 1f);
                float ex = (float)Math.Asin(sinX);
                float ey = (float)Math.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y));
                float ez = (float)Math.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(float radians)
        {
            float d = radians * Mathf.Rad2Deg % 360f;
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.017453292f;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int i) => Math.Abs(i);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);

        /// <summary>
        /// Differs from Unity at a gap of exactly 180 degrees: a = 0, b = 180, t = 0.5 gives ((180
        /// % 360 + 540) % 360) - 180 = -180, so -90, where Unity turns the positive way to 90.
        /// </summary>
        public static float LerpAngle(float a, float b, float t)
        {
            float delta = ((b - a) % 360f + 540f) % 360f - 180f;
            return a + delta * Clamp01(t);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            frameCount++;
        }
    }

    // The keys pressed this frame; the host presses each for one frame.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static string inputString { get; internal set; } = "";
        /// <summary>
        /// Both read the one-frame set, so GetKey is true only in the frame of the press, not while
        /// a key is held as in Unity.
        /// </summary>
        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    // Unity's global generator: xorshift128 seeded through splitmix.
    public static class Random
    {
        public struct State
        {
            internal uint S0, S1, S2, S3;
        }

        public static State state { get; set; } = Seeded(Environment.TickCount);
        public static void InitState(int seed) => state = Seeded(seed);
        /// <summary>
        /// The top 24 bits scaled by 2^-24 give [0, 1), never 1; Unity's Random.value can return 1.
        /// </summary>
        public static float value => (Next() >> 8) * (1f / 16777216f);
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));

        private static uint Next()
        {
            var s = state;
            uint t = s.S0 ^ (s.S0 << 11);
            s.S0 = s.S1; s.S1 = s.S2; s.S2 = s.S3;
            s.S3 = s.S3 ^ (s.S3 >> 19) ^ t ^ (t >> 8);
            state = s;
            return s.S3;
        }

        private static State Seeded(int seed)
        {
            ulong x = (ulong)(uint)seed;
            uint Mix()
            {
                ulong z = x += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return (uint)(z ^ (z >> 31)) | 1u;
            }
            return new State { S0 = Mix(), S1 = Mix(), S2 = Mix(), S3 = Mix() };
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string here; Unity returns the player's configured version.
        /// </summary>
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the window's current size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Camera : Behaviour
    {
        private const float FieldOfView = 60f;

        /// <summary>
        /// Takes the first enabled camera on an active object in registry order; Unity picks an
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        // Screen pixels from the bottom left; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            // The field of view is fixed at 60 degrees vertical, not the camera's own setting as
            // in Unity, so focal = 540 / tan(30°) ≈ 935.3 px; a point 10 ahead and 1 to the right
            // lands at x ≈ 960 + 0.1 × 935.3 ≈ 1053.5, y = 540, z = 10.
            float focal = Screen.height / 2f / (float)Math.Tan(FieldOfView * Mathf.Deg2Rad / 2f);
            float depth = Math.Abs(local.z) < 1e-4f ? 1e-4f : local.z;
            return new Vector3(Screen.width / 2f + local.x / depth * focal, Screen.height / 2f + local.y / depth * focal, local.z);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new Shader, even for an unknown name; Unity returns null when no shader
        /// matches.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Shader shader;
        public Color color;

        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Copies only the shader; Unity's copy constructor also copies colours, values and
        /// keywords.
        /// </summary>
        public Material(Material source) { shader = source?.shader; }
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetColor(string property, Color value) => _values[property] = value;
        public void SetFloat(string property, float value) => _values[property] = value;
    }

    public sealed class Texture2D : Object
    {
        private readonly Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] pixels) => Array.Copy(pixels, _pixels, Math.Min(pixels.Length, _pixels.Length));
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// Rect and pivot are dropped; Unity builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Collider : Component { }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    // Nothing is rendered, so a capture is a blank one-pixel placeholder image.
    public static class ScreenCapture
    {
        private const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        /// <summary>
        /// Writes the file at once; Unity captures at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string path) => File.WriteAllBytes(path, Convert.FromBase64String(BlankPng));
    }

    // Unity's player loop: Awake on AddComponent, Start before a component's first Update,
    // then Update and LateUpdate on every live component, a scene load at the end of the frame.
    internal static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception is logged and the frame goes on.
                Console.WriteLine($"[Error  :     Unity] {type.Name}.{message}: {e.InnerException}");
            }
        }

        internal static void Frame(float seconds)
        {
            Time.Advance(seconds);
            var live = Object.All.OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in live)
            {
                if (!Runs(behaviour)) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }
                if (Runs(behaviour)) Send(behaviour, "Update");
            }
            foreach (var behaviour in live)
                if (behaviour.Started && Runs(behaviour)) Send(behaviour, "LateUpdate");
            SceneManagement.SceneManager.FinishLoad();
            Input.Pressed.Clear();
            Input.inputString = "";
        }

        private static bool Runs(MonoBehaviour b) => !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy;

        // A fresh process: every object gone, ids counted from the start again.
        internal static void Reset()
        {
            foreach (var go in Object.All.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.Destroy(go);
            Object.All.Clear();
            Object.NextId = 0;
            Input.Pressed.Clear();
            Time.timeScale = 1f;
            SceneManagement.SceneManager.Reset();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.Events
{
    // The stand-in world registers no listeners, so an invoke reaches no one.
    public sealed class UnityEvent
    {
        public void Invoke() { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite;
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public float matchWidthOrHeight;
        public Vector2 referenceResolution;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static string _pending;

        // What a scene holds: the host hands in the game's scene contents.
        internal static Action<string> Contents;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        // Loads at the end of the frame, as Unity does.
        public static void LoadScene(string name) => _pending = name;

        internal static void FinishLoad()
        {
            if (_pending == null) return;
            var name = _pending;
            _pending = null;
            foreach (var go in Object.All.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToArray())
                Object.Destroy(go);
            _active = new Scene { name = name };
            Contents?.Invoke(name);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            _active = default;
            _pending = null;
            sceneLoaded = null;
        }
    }
}
