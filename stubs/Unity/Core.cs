// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms, behaviours,
// time and the frame loop. Frames.Run is the stand-in's own frame driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Imitates the engine's object model. GameObjects join a global list and hold their Transform
/// first, then other components. Frames.Run drives each frame: it advances Time and begins the
/// input frame, calls Start, Update and LateUpdate by reflection through Lifecycle, steps
/// coroutines, and finally destroys whatever Destroy queued. Instantiate copies a whole tree with
/// MemberwiseClone, then rewires every reference into the source tree to point at the copies.
/// </summary>
[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public class Object
{
    private static int nextId;
    private int id = ++nextId;
    private string ownName = "";
    /// <summary>A component's name is its GameObject's.</summary>
    public string name
    {
        get => this is Component c && c.gameObject != null ? c.gameObject.name : ownName;
        set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else ownName = value; }
    }
    public HideFlags hideFlags { get; set; }
    internal bool IsDestroyed { get; private set; }
    private static readonly List<Object> doomed = new();

    public override string ToString() => $"{name} ({GetType().Name})";
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    private static bool Dead(Object o) => o is null || o.IsDestroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    /// <summary>Takes effect at the end of the frame.</summary>
    public static void Destroy(Object o) { if (!Dead(o)) doomed.Add(o); }

    public static void DestroyImmediate(Object o)
    {
        if (Dead(o)) return;
        if (o is GameObject go)
        {
            foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var c in go.Components.ToArray()) DestroyImmediate(c);
            GameObject.All.Remove(go);
            go.transform.Parent?.Children.Remove(go.transform);
        }
        else if (o is Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken) Lifecycle.Call(mb, "OnDestroy");
            c.gameObject.Components.Remove(c);
        }
        o.IsDestroyed = true;
    }

    internal static void DestroyPending()
    {
        var now = doomed.ToArray();
        doomed.Clear();
        foreach (var o in now) DestroyImmediate(o);
    }

    public static void DontDestroyOnLoad(Object o)
    {
        var go = o as GameObject ?? (o as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.Kept = true;
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var copy = Instantiate(original, null);
        var t = (copy as GameObject)?.transform ?? ((Component)(Object)copy).transform;
        t.position = position;
        t.rotation = rotation;
        return copy;
    }

    /// <summary>
    /// Copies the whole GameObject tree of the original with its components and their field values; every
    /// reference into the original tree (also inside arrays and lists) points at its copy.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        var source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var map = new Dictionary<Object, Object>();
        var copy = CloneTree(source, map);
        copy.name = source.name + "(Clone)";
        foreach (var o in map.Values) Remap(o, map);
        copy.transform.SetParent(parent, false);
        Lifecycle.Wake(copy);
        return (T)map[original];
    }

    private static GameObject CloneTree(GameObject g, Dictionary<Object, Object> map)
    {
        var c = new GameObject(g.name) { layer = g.layer, tag = g.tag, hideFlags = g.hideFlags };
        c.activeSelf = g.activeSelf;
        map[g] = c;
        map[g.transform] = c.transform;
        c.transform.localPosition = g.transform.localPosition;
        c.transform.localRotation = g.transform.localRotation;
        c.transform.localScale = g.transform.localScale;
        foreach (var comp in g.Components)
        {
            if (comp is Transform) continue;
            var k = (Component)comp.MemberwiseClone();
            k.id = ++nextId;
            k.gameObject = c;
            if (k is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.routines = null; }
            c.Components.Add(k);
            map[comp] = k;
        }
        foreach (var child in g.transform.Children)
            CloneTree(child.gameObject, map).transform.SetParent(c.transform, false);
        return c;
    }

    private static void Remap(Object o, Dictionary<Object, Object> map)
    {
        if (o is not Component || o is Transform) return;
        for (var t = o.GetType(); t != typeof(Component); t = t.BaseType!)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var v = f.GetValue(o);
                if (v is Object r && map.TryGetValue(r, out var to)) f.SetValue(o, to);
                else if (v is Array a)
                {
                    var copy = (Array)a.Clone();
                    for (var i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                    f.SetValue(o, copy);
                }
                else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType())!;
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                    f.SetValue(o, copy);
                }
            }
    }

}

public sealed class GameObject : Object
{
    /// <summary>Every live GameObject.</summary>
    internal static readonly List<GameObject> All = new();
    /// <summary>Its components, Transform first.</summary>
    internal readonly List<Component> Components = new();
    internal bool Kept;

    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.Parent == null || transform.Parent.gameObject.activeInHierarchy);

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        All.Add(this);
        transform = new Transform();
        Attach(transform);
    }

    private void Attach(Component c)
    {
        c.gameObject = this;
        Components.Add(c);
    }

    public void SetActive(bool value)
    {
        activeSelf = value;
        if (value) Lifecycle.Wake(this);
    }

    public bool CompareTag(string t) => tag == t;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true)!;
        Attach(c);
        if (c is MonoBehaviour mb && activeInHierarchy) Lifecycle.Wake(mb);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in Components) if (c is T t) return t;
        return default;
    }
    public T[] GetComponents<T>() => Components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !g.activeInHierarchy) return;
        found.AddRange(g.GetComponents<T>());
        foreach (var child in g.transform.Children) Collect(child.gameObject, includeInactive, found);
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    /// <summary>
    /// Inactive ancestors are searched too, unlike Unity, which by default skips components on
    /// inactive GameObjects.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.Parent)
            if (t.gameObject.GetComponent<T>() is T found) return found;
        return default;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public string tag { get => gameObject.tag; set => gameObject.tag = value; }
    public bool CompareTag(string t) => gameObject.CompareTag(t);
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public sealed class Coroutine { }

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;
    internal List<IEnumerator> routines;

    /// <summary>Runs the routine to its first yield now, then one step a frame after Update.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // The yielded value is never read, so every yield, including WaitForSeconds or a nested
        // routine, waits exactly one frame. Unity honours those yield instructions instead.
        if (routine.MoveNext()) (routines ??= new()).Add(routine);
        return new Coroutine();
    }
}

public class Transform : Component, IEnumerable
{
    internal Transform Parent;
    internal readonly List<Transform> Children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    internal Transform() { }

    public Transform parent { get => Parent; set => SetParent(value); }
    public Transform root => Parent == null ? this : Parent.root;
    public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 pos = position, scale = lossyScale;
        var rot = rotation;
        Parent?.Children.Remove(this);
        Parent = p;
        p?.Children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        var ps = p != null ? p.lossyScale : Vector3.one;
        localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
    }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            t = t.Children.Find(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public Vector3 position
    {
        get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
        set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => Parent == null ? localRotation : Parent.rotation * localRotation;
        set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
    }
    public Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

    public Vector3 TransformPoint(Vector3 p)
    {
        var local = localPosition + localRotation * Vector3.Scale(localScale, p);
        return Parent == null ? local : Parent.TransformPoint(local);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var inParent = Parent == null ? p : Parent.InverseTransformPoint(p);
        return Unscale(Quaternion.Inverse(localRotation) * (inParent - localPosition));
    }
    private Vector3 Unscale(Vector3 v) => new(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        time += dt;
        unscaledTime += dt;
        deltaTime = unscaledDeltaTime = dt;
        frameCount++;
    }
}

/// <summary>Calls a behaviour's Awake, Start, Update, LateUpdate and OnDestroy by name, as the engine does.</summary>
internal static class Lifecycle
{
    private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

    internal static void Call(MonoBehaviour mb, string name)
    {
        var key = (mb.GetType(), name);
        if (!methods.TryGetValue(key, out var m))
        {
            for (var t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType!)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = m;
        }
        if (m == null) return;
        try { m.Invoke(mb, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine($"{mb.GetType().Name}.{name}: {e.InnerException}"); }
    }

    /// <summary>
    /// Only Awake runs here. Unlike Unity, no OnEnable follows it, and SetActive(false) calls no
    /// OnDisable, because Lifecycle only ever calls Awake, Start, Update, LateUpdate and OnDestroy.
    /// </summary>
    internal static void Wake(MonoBehaviour mb)
    {
        if (mb.awoken) return;
        mb.awoken = true;
        Call(mb, "Awake");
    }

    /// <summary>Wakes every behaviour in the tree that is now active and has not woken yet.</summary>
    internal static void Wake(GameObject go)
    {
        if (!go.activeInHierarchy) return;
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>()) Wake(mb);
    }
}

/// <summary>The stand-in's frame driver: the host moves time only through Run.</summary>
public static class Frames
{
    public static void Run(float dt)
    {
        Time.Advance(dt);
        Input.BeginFrame();
        var live = new List<MonoBehaviour>();
        foreach (var go in GameObject.All.ToArray())
            if (go.activeInHierarchy)
                foreach (var c in go.Components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled) live.Add(mb);
        foreach (var mb in live)
            if (!mb.started && Runs(mb)) { mb.started = true; Lifecycle.Call(mb, "Start"); }
        foreach (var mb in live) if (Runs(mb)) Lifecycle.Call(mb, "Update");
        // A routine on an inactive GameObject is only paused and resumes when the object becomes
        // active again, while Unity stops it for good on deactivation. Disabling just the
        // behaviour keeps it stepping, as in Unity.
        foreach (var mb in live)
            if (mb.routines != null && !mb.IsDestroyed && mb.gameObject.activeInHierarchy)
                foreach (var r in mb.routines.ToArray())
                    if (!r.MoveNext()) mb.routines.Remove(r);
        foreach (var mb in live) if (Runs(mb)) Lifecycle.Call(mb, "LateUpdate");
        Object.DestroyPending();
    }

    /// <summary>Runs frames of dt until the given seconds have passed.</summary>
    public static void RunFor(float seconds, float dt = 1f / 60f)
    {
        for (var t = 0f; t < seconds - 1e-4f; t += dt) Run(dt);
    }

    private static bool Runs(MonoBehaviour mb) => !mb.IsDestroyed && mb.enabled && mb.gameObject.activeInHierarchy;

    /// <summary>Destroys every object that was not kept with DontDestroyOnLoad, as loading a scene does.</summary>
    public static void UnloadScene()
    {
        foreach (var go in GameObject.All.ToArray())
            if (go.transform.Parent == null && !go.Kept) Object.DestroyImmediate(go);
    }
}
