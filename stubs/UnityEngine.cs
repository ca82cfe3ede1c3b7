// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.SceneManagement):
// plain objects, components and maths, with no rendering. Engine.RunFrame is the engine's own part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable 660, 661
namespace UnityEngine {
    public class Object {
        private bool destroyed;
        public virtual string name { get; set; }

        // Destroyed objects are false and equal null, as in Unity.
        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null) && !obj.destroyed; }
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(a, b) || (!a && !b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy called immediately,
        /// whereas Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
        internal virtual void OnDestroyed() { destroyed = true; }

        /// <summary>
        /// Unlike Unity, the new GameObject gets none of the original's components or children,
        /// only a fresh Transform.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object {
            // A GameObject clone is a new object of the same name; other objects copy their fields.
            var copy = original is GameObject ? new GameObject(null) : (Object)((Object)original).MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public SceneManagement.Scene scene;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        /// <summary>
        /// Unlike Unity, this sends no OnEnable or OnDisable, and it does not affect children.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            // Unity calls Awake and then OnEnable, and it calls Start before the first Update.
            // This stub only ever calls Awake.
            if (behaviour) { MonoBehaviour.Live.Add(behaviour); behaviour.Send("Awake"); }
            return component;
        }

        internal override void OnDestroyed() {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            base.OnDestroyed();
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = gameObject.components.OfType<T>().ToList();
            foreach (var child in transform.children)
                if (includeInactive || child.gameObject.activeSelf) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override void OnDestroyed() { gameObject.components.Remove(this); base.OnDestroyed(); }
    }

    public class Behaviour : Component {
        /// <summary>
        /// A plain field here. In Unity, setting enabled also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        // Calls a message such as Awake or Update where the script declares it.
        internal void Send(string message) {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (method != null) ((Action)Delegate.CreateDelegate(typeof(Action), this, method))();
        }

        internal override void OnDestroyed() {
            if (enabled) Send("OnDisable");
            Send("OnDestroy");
            Live.Remove(this);
            base.OnDestroyed();
        }
    }

    /// <summary>
    /// The engine's own part: one frame runs Update, then LateUpdate, of every live behaviour.
    /// </summary>
    public static class Engine {
        public static void RunFrame(float deltaTime) {
            Time.deltaTime = deltaTime;
            // Only the behaviour's own object is checked, not its parents, whereas Unity skips
            // behaviours under any inactive parent.
            var live = MonoBehaviour.Live.Where(b => b.enabled && b.gameObject.activeSelf).OrderBy(Order).ToList();
            foreach (var behaviour in live) if (behaviour) behaviour.Send("Update");
            foreach (var behaviour in live) if (behaviour) behaviour.Send("LateUpdate");
        }

        private static int Order(MonoBehaviour behaviour) {
            var order = behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            return order == null ? 0 : order.order;
        }
    }

    public static class Time {
        public static float deltaTime { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        // No parent rotation or scale: a child's position is its parent's plus its own.
        public Vector3 position {
            get { return parent ? parent.position + localPosition : localPosition; }
            set { localPosition = parent ? value - parent.position : value; }
        }
        public Vector3 forward { get { return rotation.forward; } }

        // Keeps the local position, as every caller passes worldPositionStays false.
        public void SetParent(Transform newParent, bool worldPositionStays) {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 right { get { return new Vector2(1, 0); } }
        public static Vector2 up { get { return new Vector2(0, 1); } }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public void Normalize() {
            float length = (float)Math.Sqrt(sqrMagnitude);
            this = length > 1e-5f ? this * (1 / length) : new Vector3();
        }

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    /// <summary>
    /// Keeps only the look direction, which is all that Transform.forward needs.
    /// </summary>
    public struct Quaternion {
        internal Vector3 forward;
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) { return new Quaternion { forward = forward }; }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }

        public static Color Lerp(Color a, Color b, float t) {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color HSVToRGB(float H, float S, float V) {
            float h = Mathf.Repeat(H, 1) * 6, f = h - (int)h;
            float p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            switch ((int)h) {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public override string ToString() { return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp01(float value) { return value < 0 ? 0 : value > 1 ? 1 : value; }
        public static float Repeat(float t, float length) { return t - (float)Math.Floor(t / length) * length; }
    }

    public struct Bounds {
        public Vector3 min, max;
        // Adds half of each amount on each side.
        public void Expand(Vector3 amount) { min = min - amount * .5f; max = max + amount * .5f; }
    }

    public sealed class Mesh : Object {
        private Vector3[] points = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public Color32[] colors32;
        public int[] triangles;
        public Bounds bounds;
        public Vector3[] vertices {
            get { return (Vector3[])points.Clone(); }
            set { SetVertices(value, 0, value.Length, Rendering.MeshUpdateFlags.Default); }
        }

        public void SetVertices(Vector3[] inVertices, int start, int length, Rendering.MeshUpdateFlags flags) {
            points = new Vector3[length];
            Array.Copy(inVertices, start, points, 0, length);
            if (length == 0 || (flags & Rendering.MeshUpdateFlags.DontRecalculateBounds) != 0) return;
            bounds = new Bounds { min = points[0], max = points[0] };
            foreach (var p in points) {
                bounds.min = new Vector3(Math.Min(bounds.min.x, p.x), Math.Min(bounds.min.y, p.y), Math.Min(bounds.min.z, p.z));
                bounds.max = new Vector3(Math.Max(bounds.max.x, p.x), Math.Max(bounds.max.y, p.y), Math.Max(bounds.max.z, p.z));
            }
        }

        // Bounds already follow the vertices.
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { this.triangles = triangles; }
        public void MarkDynamic() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture2D : Object {
        public int width, height;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// No pixels are stored, and Apply uploads nothing, unlike Unity.
        /// </summary>
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion {
        // Reads a PNG's size from its header; nothing is drawn, so no pixels are decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
            if (data.Length < 24 || !data.Take(16).SequenceEqual(signature)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum SpriteMeshType { FullRect = 1 }

    public class Sprite : Object {
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType) {
            // The texture, pivot and other settings are ignored; only the rect is kept.
            return new Sprite { rect = rect };
        }
    }

    public class Shader : Object {
        /// <summary>
        /// A new Shader is always returned, even for a name Unity would not find, where Unity
        /// returns null.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object {
        public Color color;
        public Texture2D mainTexture;
        /// <summary>
        /// The shader is ignored here, whereas Unity keeps it as the material's shader.
        /// </summary>
        public Material(Shader shader) { }
    }

    public class Light : Behaviour {
        public Color color;
    }

    public class Camera : Behaviour {
        /// <summary>
        /// A settable field that stays null until it is set. Unity's Camera.main is read-only and
        /// finds the enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main;
    }

    public class Renderer : Component {
        public bool forceRenderingOff;
        public bool receiveShadows;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component {
        public Mesh sharedMesh;
    }
}

namespace UnityEngine.Rendering {
    [Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name;
    }
}
