// Stand-in for the Unity engine (UnityEngine): objects in a hierarchy, real vector maths, a sphere
// cast against box colliders and image decoding through StbImageSharp. Nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine;

public enum HideFlags { None = 0, DontSave = 52 }

public class Object
{
    // Every live object, in creation order, for Resources.FindObjectsOfTypeAll.
    internal static readonly List<Object> Live = [];
    bool _destroyed;
    public virtual string name { get; set; }
    public HideFlags hideFlags { get; set; }

    public Object() => Live.Add(this);

    public static implicit operator bool(Object value) => value is not null && !value._destroyed;

    /// <summary>
    /// Destruction takes effect at once here, and a destroyed component stays in its GameObject's
    /// list, so GetComponent can still return it. Unity defers Destroy until the current update
    /// loop ends and then detaches the component.
    /// </summary>
    public static void Destroy(Object value)
    {
        if (!value) return;
        value._destroyed = true;
        Live.Remove(value);
        if (value is not GameObject gameObject) return;
        // A destroyed GameObject takes its components and children with it.
        foreach (var child in gameObject.transform.Children.ToArray()) Destroy(child.gameObject);
        gameObject.transform.SetParent(null, false);
        foreach (var component in gameObject.Components) Destroy(component);
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = [];

    public GameObject(string name)
    {
        this.name = name;
        transform = Attach(new RectTransform());
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    internal bool activeInHierarchy => activeSelf && (transform.Parent is null || transform.Parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component, new() => Attach(new T());
    public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

    T Attach<T>(T component) where T : Component
    {
        component.gameObject = this;
        Components.Add(component);
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    // A component goes by its GameObject's name.
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    /// <summary>
    /// Active state is not checked here. Unity's GetComponentInParent, by default, skips components
    /// on inactive GameObjects.
    /// </summary>
    public T GetComponentInParent<T>() where T : Component
    {
        for (var current = transform; current is not null; current = current.Parent)
            if (current.GetComponent<T>() is { } found) return found;
        return null;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class Transform : Component
{
    internal Transform Parent;
    internal readonly List<Transform> Children = [];
    // Plainest form: position and rotation are world values; the parent only groups objects.
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Parent?.Children.Remove(this);
        Parent = parent;
        parent?.Children.Add(this);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(rotation) * (point - position);
        return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public static Vector2 zero => default;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public override string ToString() => $"({x:F2}, {y:F2})";
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => Dot(this, this);
    public Vector3 normalized => sqrMagnitude > 1e-10f ? this / MathF.Sqrt(sqrMagnitude) : zero;
    internal float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

    public void Normalize() => this = normalized;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
        planeNormal.sqrMagnitude < 1e-10f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / planeNormal.sqrMagnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0, 0, 0, 1);
    internal static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // The rotation whose axes are right, up and forward, read off that basis as a matrix.
        var f = forward.normalized;
        var r = Vector3.Cross(upwards, f).normalized;
        var u = Vector3.Cross(f, r);
        float trace = r.x + u.y + f.z;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1) * 2;
            return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
        }
        if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1 + r.x - u.y - f.z) * 2;
            return new(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        if (u.y > f.z)
        {
            float s = MathF.Sqrt(1 + u.y - r.x - f.z) * 2;
            return new((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        float t = MathF.Sqrt(1 + f.z - r.x - u.y) * 2;
        return new((f.x + r.z) / t, (f.y + u.z) / t, t / 4, (r.y - u.x) / t);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var axis = new Vector3(q.x, q.y, q.z);
        var twice = Vector3.Cross(axis, v) * 2;
        return v + twice * q.w + Vector3.Cross(axis, twice);
    }
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
    public static Color white => new(1, 1, 1);
}

public readonly struct Rect(Vector2 position, Vector2 size)
{
    public bool Contains(Vector2 point) =>
        point.x >= position.x && point.x < position.x + size.x && point.y >= position.y && point.y < position.y + size.y;
}

public readonly struct Ray(Vector3 origin, Vector3 direction)
{
    public Vector3 origin { get; } = origin;
    public Vector3 direction { get; } = direction.normalized;
    public Vector3 GetPoint(float distance) => origin + direction * distance;
}

public readonly struct Plane(Vector3 inNormal, Vector3 inPoint)
{
    readonly Vector3 _normal = inNormal.normalized;
    readonly Vector3 _point = inPoint;

    public bool Raycast(Ray ray, out float enter)
    {
        float along = Vector3.Dot(ray.direction, _normal);
        enter = MathF.Abs(along) < 1e-6f ? 0 : Vector3.Dot(_point - ray.origin, _normal) / along;
        return enter > 0;
    }
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
}

public static class Time
{
    // The host advances it each frame.
    public static float unscaledTime { get; set; }
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Collider : Behaviour { }

/// <summary>
/// Unity's BoxCollider keeps center and size in the collider's local space, scaled and rotated by
/// its transform. This one has neither.
/// </summary>
public sealed class BoxCollider : Collider
{
    // World-space centre and size.
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public float distance { get; internal set; }
}

public sealed class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
}

public static class Physics
{
    /// <summary>
    /// Only enabled BoxColliders on active objects are tested, each as an axis-aligned box, and
    /// queryTriggerInteraction is ignored. Unity casts against every collider shape and rotation.
    /// Growing the box by the radius on every side makes edges and corners square, not rounded, so
    /// near them this reports hits, or earlier distances, where Unity's sphere would pass.
    /// </summary>
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        direction = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (var box in Resources.FindObjectsOfTypeAll<BoxCollider>())
        {
            if (!box.enabled || !box.gameObject.activeInHierarchy || (layerMask & 1 << box.gameObject.layer) == 0) continue;
            // The sphere first touches the box where its centre's path enters the box grown by the
            // radius; a slab test finds that distance.
            var min = box.center - box.size / 2 - Vector3.one * radius;
            var max = box.center + box.size / 2 + Vector3.one * radius;
            float near = 0, far = maxDistance;
            for (int axis = 0; axis < 3 && near <= far; axis++)
            {
                if (MathF.Abs(direction[axis]) < 1e-6f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) far = -1;
                    continue;
                }
                float a = (min[axis] - origin[axis]) / direction[axis], b = (max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            if (near <= far) hits.Add(new RaycastHit { collider = box, distance = near });
        }
        return hits.ToArray();
    }
}

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }

public sealed class Texture2D : Object
{
    /// <summary>
    /// The format and mipChain arguments are ignored, and no pixel data is allocated, unlike Unity.
    /// Only the size is kept.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => (this.width, this.height) = (width, height);
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public static class ImageConversion
{
    /// <summary>
    /// Only the decoded width and height are kept, and markNonReadable is ignored. StbImageSharp
    /// also decodes formats beyond the PNG and JPG that Unity's LoadImage reads.
    /// </summary>
    public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data, bool markNonReadable)
    {
        try
        {
            var image = ImageResult.FromMemory(data.Items, ColorComponents.RedGreenBlueAlpha);
            texture.width = image.Width;
            texture.height = image.Height;
            return true;
        }
        catch (Exception) { return false; }
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}

public sealed class Shader : Object
{
    /// <summary>
    /// Any name gives a new Shader here. Unity's Shader.Find returns null for a shader it does not
    /// know.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public sealed class Material : Object
{
    public Material(Shader shader) { }
    public Color color { get; set; }
}

public sealed class LineRenderer : Behaviour
{
    public Material sharedMaterial { get; set; }
    public int sortingOrder { get; set; }
    public bool useWorldSpace { get; set; }
    public int positionCount { get; set; }
    public float startWidth { get; set; }
    public float endWidth { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    // Drawing the line is the renderer's work, which the stand-in leaves out.
    public void SetPosition(int index, Vector3 position) { }
}

public static class Resources
{
    /// <summary>
    /// The order here is creation order, whereas Unity documents no order for this call.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}
