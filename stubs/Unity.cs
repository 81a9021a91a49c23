// Stand-in for the Unity engine: the members that the mod, the example and the tests call, done plainly.
// Transforms carry a translation only, so a matrix is one too, and keep their local position when
// parented; physics knows box colliders only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Object
{
    bool destroyed;

    public virtual string name { get; set; }

    // As in Unity, a destroyed object equals null.
    public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Unlike Unity, which destroys at the end of the frame, this stub destroys at once, so the
    /// target compares equal to null right after the call.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target == null) return;
        if (target is GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in gameObject.components.ToArray()) Destroy(component);
            gameObject.transform.SetParent(null, false);
            gameObject.transform.destroyed = true;
        }
        else if (target is Component component)
        {
            component.gameObject.components.Remove(component);
            (component as MonoBehaviour)?.Send("OnDestroy");
        }
        target.destroyed = true;
    }

    // Copies the hierarchy with its components; the copy's root is named "<name>(Clone)" and every
    // part keeps its local position.
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
        var copy = Copy(original, parent);
        copy.name = original.name + "(Clone)";
        foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(false)) behaviour.Send("Awake");
        return copy;
    }

    static GameObject Copy(GameObject original, Transform parent)
    {
        var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.SetParent(parent, false);
        foreach (var component in original.components) copy.Add((Component)component.MemberwiseClone());
        foreach (Transform child in original.transform) Copy(child.gameObject, copy.transform);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;

    /// <summary>
    /// Only the flag changes here, while Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    // Adding a component runs its Awake, as Unity does.
    public T AddComponent<T>() where T : Component, new()
    {
        var component = Add(new T());
        (component as MonoBehaviour)?.Send("Awake");
        return component;
    }

    internal T Add<T>(T component) where T : Component
    {
        component.gameObject = this;
        components.Add(component);
        if (component is BoxCollider box) Physics.colliders.Add(box);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    // The object and its descendants, depth first; inactive ones are skipped unless asked for.
    public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !activeSelf ? new T[0] :
        components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class MonoBehaviour : Component
{
    // Unity calls the messages Awake and OnDestroy by name, whether they are public or not.
    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Vector3 position => parent == null ? localPosition : parent.position + localPosition;
    /// <summary>
    /// Always straight up in this stub, since transforms have no rotation, while in Unity it
    /// follows the rotation.
    /// </summary>
    public Vector3 up => new Vector3(0, 1, 0);
    public Matrix4x4 localToWorldMatrix => new Matrix4x4 { translation = position };
    public Matrix4x4 worldToLocalMatrix => new Matrix4x4 { translation = -position };

    public Vector3 TransformPoint(Vector3 point) => point + position;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;

    /// <summary>
    /// worldPositionStays is ignored, so the local position is kept either way, while Unity with
    /// true changes it to keep the world position.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }

    public bool IsChildOf(Transform other)
    {
        for (var at = this; at != null; at = at.parent)
            if (at == other) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => children.GetEnumerator();
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Bounds
{
    public Vector3 center, extents;

    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);

    public Vector3 size => extents * 2;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.min);
        Encapsulate(bounds.max);
    }

    public void Encapsulate(Vector3 point)
    {
        var low = Vector3.Min(min, point);
        extents = (Vector3.Max(max, point) - low) * 0.5f;
        center = low + extents;
    }
}

public struct Matrix4x4
{
    internal Vector3 translation;

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { translation = a.translation + b.translation };
    public Vector3 MultiplyPoint3x4(Vector3 point) => point + translation;
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

    public static Color white => new Color(1, 1, 1, 1);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
}

public class Mesh : Object
{
    public Bounds bounds { get; set; }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class MeshRenderer : Component
{
}

public class Collider : Component
{
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; }
}

public enum QueryTriggerInteraction { Ignore }

public struct RaycastHit
{
    public Vector3 point;
    public Collider collider;
}

public static class Physics
{
    public const int AllLayers = -1;
    internal static readonly List<BoxCollider> colliders = new();

    // Every live box collider on the given layers that the ray enters within the distance.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        colliders.RemoveAll(box => box == null);
        var hits = new List<RaycastHit>();
        foreach (var box in colliders)
        {
            if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
            var min = box.transform.TransformPoint(box.center - box.size * 0.5f);
            var max = box.transform.TransformPoint(box.center + box.size * 0.5f);
            // The ray is clipped to the box one axis at a time, and hits when something is left. Along an
            // axis it does not move, the division gives infinities that keep the ray whole or empty it.
            var near = 0f;
            var far = maxDistance;
            for (var axis = 0; axis < 3; axis++)
            {
                var enter = (min[axis] - origin[axis]) / direction[axis];
                var exit = (max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(enter, exit));
                far = Math.Min(far, Math.Max(enter, exit));
            }
            if (near <= far) hits.Add(new RaycastHit { point = origin + direction * near, collider = box });
        }
        return hits.ToArray();
    }
}

public class Shader : Object
{
    static readonly Dictionary<string, int> ids = new();
    internal readonly HashSet<int> properties;

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        this.properties = properties.Select(PropertyToID).ToHashSet();
    }

    public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
}

public class Material : Object
{
    readonly Dictionary<int, object> values = new();
    readonly HashSet<string> keywords = new();

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source) : this(source.shader)
    {
        values = new(source.values);
        keywords = new(source.keywords);
    }

    public Shader shader { get; }

    public bool HasProperty(int id) => shader.properties.Contains(id);
    public void SetColor(int id, Color value) => values[id] = value;
    public void SetFloat(int id, float value) => values[id] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}

public static class SystemInfo
{
    // A process started with -nographics has no graphics device, as Unity's players do.
    public static GraphicsDeviceType graphicsDeviceType { get; set; } =
        Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
}
