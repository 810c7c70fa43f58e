// Stand-in for Unity's engine (UnityEngine): plain object model, no rendering; the host drives it through StandInEngine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new(); static int next; internal static readonly List<Object> doomed = new();
        readonly int id = ++next; internal bool dead; internal float dieAt = float.MaxValue; string n = "";
        public Object() { live.Add(this); }
        public string name { get => this is Component c && c.go != null ? c.go.name : n; set { if (this is Component c && c.go != null) c.go.name = value; else n = value; } }
        public int GetInstanceID() => id;
        public override bool Equals(object o) => o is Object b && b.id == id;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        public static implicit operator bool(Object exists) => exists is not null && !exists.dead;
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y) || !x && !y;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unlike Unity, the clone's behaviours get only Awake, never OnEnable, and the clone
            // is made active even when the original was inactive, where Unity keeps the original's
            // state.
            var g = original as GameObject ?? (original as Component)?.gameObject; var c = Clone(g, null); c.active = true; c.transform.position = position; c.transform.rotation = rotation;
            foreach (var m in c.GetComponentsInChildren<MonoBehaviour>()) StandInEngine.Call(m, "Awake");
            return original is GameObject ? (T)(Object)c : (T)(Object)c.comps[g.comps.IndexOf((Component)(Object)original)];
        }
        static GameObject Clone(GameObject g, Transform parent)
        {
            var c = new GameObject(g.name + (parent == null ? "(Clone)" : ""), g.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = g.layer, active = g.active }; var t = c.transform;
            t.localPosition = g.transform.localPosition; t.rotation = g.transform.rotation; t.localScale = g.transform.localScale; if (parent != null) t.SetParent(parent, false);
            // Every instance field is copied shallowly, private unserialized ones too, and
            // references into the original hierarchy still point there, whereas Unity copies
            // serialized fields and remaps such references to the clone.
            foreach (var s in g.comps.Skip(1)) { var k = (Component)Activator.CreateInstance(s.GetType(), true); k.go = c; c.comps.Add(k); for (var ty = s.GetType(); ty != typeof(MonoBehaviour) && ty != typeof(Behaviour) && ty != typeof(Component); ty = ty.BaseType) foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(k, f.GetValue(s)); }
            foreach (var k in g.transform.kids.ToList()) if (k) Clone(k.gameObject, t);
            return c;
        }
        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t) { if (!obj) return; obj.dieAt = Math.Min(obj.dieAt, Time.time + t); if (!doomed.Contains(obj)) doomed.Add(obj); }
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().Where(o => o && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        internal virtual void Kill() => dead = true;
    }
    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        internal override void Kill() { if (dead) return; if (this is MonoBehaviour) StandInEngine.Call(this, "OnDestroy"); base.Kill(); go?.comps.Remove(this); }
    }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { internal bool started; }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true); }
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new(); internal Transform t; internal bool active = true;
        public int layer;
        public GameObject(string name, params Type[] components)
        {
            this.name = name; t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform(); t.go = this; comps.Add(t);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        public Transform transform => t;
        public bool activeInHierarchy => active && (t.parent == null || t.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag here; Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponent<T>() is T c && c != null ? c : t.parent != null ? t.parent.gameObject.GetComponentInParent<T>() : default;
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Includes components on inactive children, whereas Unity's overload without arguments
        /// skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => comps.OfType<T>().Concat(t.kids.SelectMany(k => k.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) { var c = (Component)Activator.CreateInstance(componentType, true); c.go = this; comps.Add(c); if (c is MonoBehaviour) StandInEngine.Call(c, "Awake"); return c; }
        internal override void Kill() { if (dead) return; foreach (var k in t.kids.ToList()) k.gameObject.Kill(); foreach (var c in comps.ToList()) c.Kill(); t.parent?.kids.Remove(t); base.Kill(); }
    }
    public class Transform : Component
    {
        internal Transform parent; internal readonly List<Transform> kids = new();
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// Parent rotation and scale are ignored: world position is just the sum of local positions
        /// up the chain, unlike Unity's full transform composition.
        /// </summary>
        public Vector3 position { get => parent == null ? localPosition : parent.position + localPosition; set => localPosition = parent == null ? value : value - parent.position; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// World and local rotation are one value here; in Unity the world rotation includes the
        /// parents' rotations.
        /// </summary>
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform root => parent == null ? this : parent.root;
        /// <summary>
        /// Looks only at direct children by exact name; Unity's Find also follows slash-separated
        /// paths.
        /// </summary>
        public Transform Find(string n) => kids.FirstOrDefault(k => k && k.name == n);
        public void SetParent(Transform parent, bool worldPositionStays = true) { var p = position; this.parent?.kids.Remove(this); this.parent = parent; parent?.kids.Add(this); if (worldPositionStays) position = p; }
    }
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } public Vector2 anchorMax { get; set; } public Vector2 pivot { get; set; } public Vector2 anchoredPosition { get; set; } public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone, unlike Unity, where the anchors and the parent's
        /// rect also shape it.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => MathF.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 1e-5f ? this * (1 / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Angle(Vector3 from, Vector3 to) { var d = from.magnitude * to.magnitude; return d < 1e-15f ? 0 : MathF.Acos(Math.Clamp(Dot(from, to) / d, -1, 1)) * Mathf.Rad2Deg; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = Mathf.Deg2Rad / 2, cx = MathF.Cos(x * r), sx = MathF.Sin(x * r), cy = MathF.Cos(y * r), sy = MathF.Sin(y * r), cz = MathF.Cos(z * r), sz = MathF.Sin(z * r);
            return new(sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz);
        }
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static implicit operator Color32(Color c) => new((byte)Math.Round(Math.Clamp(c.r, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.g, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.b, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.a, 0, 1) * 255));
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
        public Vector2 size => new(width, height);
    }
    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180, Rad2Deg = 180 / PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
    }
    public static class Random
    {
        internal static System.Random rng = new(1);
        public static float value => (float)rng.NextDouble();
    }
    public static class Time { public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f; }
    public enum KeyCode { None = 0, Escape = 27, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift = 304, LeftControl = 306, LeftAlt = 308 }
    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }
    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default", "static_solid", "piece", "terrain", "item", "character", "character_net" };
        /// <summary>
        /// An unknown name registers a new layer here, whereas Unity returns -1.
        /// </summary>
        public static int NameToLayer(string layerName) { if (!names.Contains(layerName)) names.Add(layerName); return names.IndexOf(layerName); }
        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (m, s) => m | 1 << NameToLayer(s));
    }
    public class Collider : Component { public float radius = 0.5f; }
    public struct RaycastHit { public Vector3 point { get; internal set; } public Vector3 normal { get; internal set; } public Collider collider { get; internal set; } }
    public static class Physics
    {
        static IEnumerable<Collider> Hit(int mask) => Object.FindObjectsOfType<Collider>().Where(c => (mask & 1 << c.gameObject.layer) != 0);
        static bool Ground(int mask) => (mask & LayerMask.GetMask("terrain")) != 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var d = direction.normalized; hitInfo = default; var best = float.MaxValue;
            // Terrain is the plane y = 0 and every other collider a sphere of its radius, while
            // Unity tests the real shapes.
            if (Ground(layerMask) && d.y != 0) { var s = -origin.y / d.y; if (s >= 0 && s <= maxDistance) { best = s; hitInfo = new RaycastHit { point = origin + d * s, normal = Vector3.up }; } }
            foreach (var c in Hit(layerMask))
            {
                var o = origin - c.transform.position; float b = Vector3.Dot(o, d), q = Vector3.Dot(o, o) - c.radius * c.radius, disc = b * b - q; if (disc < 0) continue;
                // A ray starting inside a sphere hits it at distance 0 here; Unity's raycasts do
                // not report a collider that contains the origin.
                var s = -b - MathF.Sqrt(disc); if (s < 0) s = q <= 0 ? 0 : -1; if (s < 0 || s > maxDistance || s >= best) continue;
                best = s; var p = origin + d * s; hitInfo = new RaycastHit { point = p, normal = (p - c.transform.position).normalized, collider = c };
            }
            return best < float.MaxValue;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => Ground(layerMask) && position.y <= radius || Hit(layerMask).Any(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius);
    }
    public class Renderer : Component
    {
        internal MaterialPropertyBlock block = new();
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(block.colors);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.colors = new(properties.colors);
    }
    public class Material : Object
    {
        public bool HasProperty(string name) => name is "_Color" or "_EmissionColor"; // the standard shader's
    }
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
    }
    public class Font : Object { }
    public class Sprite : Object { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }
    // The host's handle on the engine: frames, key presses and a full reset between tests.
    public static class StandInEngine
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new();
        internal static void Call(object o, string m)
        {
            var t = o.GetType();
            if (!cache.TryGetValue((t, m), out var f)) { for (var b = t; f == null && b != null && b != typeof(MonoBehaviour); b = b.BaseType) f = b.GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); cache[(t, m)] = f; }
            try { f?.Invoke(o, null); } catch (TargetInvocationException e) { System.Console.Out.WriteLine($"[Error  :Unity] {t.Name}.{m}: {e.InnerException}"); }
        }
        public static void Frame(float dt = 0.02f)
        {
            Time.deltaTime = Time.fixedDeltaTime = dt; Time.time += dt; Object.live.RemoveAll(o => o.dead);
            var all = Object.live.OfType<MonoBehaviour>().ToList();
            // Every behaviour's Update runs before any FixedUpdate, the reverse of Unity, where a
            // frame's FixedUpdate steps come before Update.
            foreach (var m in new[] { "Update", "FixedUpdate" })
                foreach (var c in all) if (c && c.gameObject && c.gameObject.activeInHierarchy) { if (!c.started) { c.started = true; Call(c, "Start"); } if (c) Call(c, m); }
            foreach (var o in Object.doomed.Where(o => o.dieAt <= Time.time).ToList()) { Object.doomed.Remove(o); o.Kill(); }
            Input.down.Clear();
        }
        public static void Press(KeyCode key) => Input.down.Add(key);
        public static void Clear() { foreach (var o in Object.live.ToList()) o.Kill(); Object.live.Clear(); Object.doomed.Clear(); Time.time = 0; Time.deltaTime = Time.fixedDeltaTime = 0.02f; Random.rng = new(1); Input.down.Clear(); }
    }
}
