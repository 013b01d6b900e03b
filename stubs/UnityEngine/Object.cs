/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * MonoBehaviour, Transform, RectTransform) with no native engine behind it. Objects live in one
 * list; a destroyed object counts as false and equals null, as in Unity. Engine is the stand-in's
 * own hook: Step runs one frame (Time, then Start and Update on live, active behaviours by
 * reflection, then what was destroyed goes), Press holds a key down for the next frame, and Reset
 * clears the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    private static int lastId;
    private int id = ++lastId;
    internal bool destroyed;

    public virtual string name { get; set; }
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => id;

    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => id;
    public override string ToString() => name;

    /// <summary>
    /// Does nothing in this stub; Unity keeps the target alive through scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    // As in Unity, the object goes at the end of the frame.
    public static void Destroy(Object obj)
    {
        if (obj && !Engine.doomed.Contains(obj)) Engine.doomed.Add(obj);
    }

    internal static void DestroyNow(Object obj)
    {
        if (!obj) return;
        // Child GameObjects stay alive and no OnDestroy is called here, whereas Unity destroys the
        // children too and calls OnDestroy on each behaviour.
        if (obj is GameObject go)
        {
            foreach (var c in go.components.ToList()) DestroyNow(c);
            GameObject.all.Remove(go);
        }
        else if (obj is Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) mb.Call("OnDisable");
            c.gameObject.components.Remove(c);
        }
        obj.destroyed = true;
    }

    // Clones the GameObject and each of its components, then wakes them as AddComponent does.
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var src = original as GameObject;
        // Unlike Unity, only this GameObject is cloned, without its children, the rotation is
        // ignored, and the original must be a GameObject.
        var go = new GameObject(src.name + "(Clone)");
        go.transform.position = position;
        foreach (var c in src.components.Where(c => c is not Transform))
        {
            var copy = (Component)c.MemberwiseClone();
            ((Object)copy).id = ++lastId;
            if (copy is MonoBehaviour mb) mb.started = false;
            go.Attach(copy);
        }
        return go as T;
    }

    public static T[] FindObjectsOfType<T>() where T : Object
        => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
}

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    public bool activeSelf { get; private set; } = true;
    public Transform transform { get; }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        all.Add(this);
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
    }

    public GameObject gameObject => this;
    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    internal Component Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour mb)
        {
            mb.Call("Awake");
            if (activeInHierarchy) mb.Call("OnEnable");
        }
        return c;
    }

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        // Only this object's behaviours are told, even under an inactive parent; Unity also tells
        // children whose activeInHierarchy changes and skips those whose parent stays inactive.
        foreach (var mb in components.OfType<MonoBehaviour>().ToList()) mb.Call(value ? "OnEnable" : "OnDisable");
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
    internal bool started;

    internal void Call(string method)
        => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public class Transform : Component
{
    private Vector3 local;
    public Transform parent { get; private set; }
    public Vector3 forward { get; set; } = new(0f, 0f, 1f);

    public virtual Vector3 localPosition { get => local; set => local = value; }

    public Vector3 position
    {
        // Parent rotation and scale are not applied, unlike Unity: a world position is the plain
        // sum of the local positions up the parents.
        get => parent ? parent.position + localPosition : localPosition;
        set => localPosition = parent ? value - parent.position : value;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        var world = position;
        parent = p;
        if (worldPositionStays) position = world;
    }

    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

// Anchors are taken as a point (anchorMin), so a rect is never stretched.
public class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot = new(0.5f, 0.5f), sizeDelta, anchoredPosition;

    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    public override Vector3 localPosition
    {
        get
        {
            if (parent is not RectTransform p) return anchoredPosition;
            var r = p.rect;
            return new Vector3(r.xMin + r.width * anchorMin.x + anchoredPosition.x, r.yMin + r.height * anchorMin.y + anchoredPosition.y, 0f);
        }
        set => anchoredPosition = value; // only a root canvas is placed this way
    }

    public void GetWorldCorners(Vector3[] corners)
    {
        var p = position;
        var r = rect;
        corners[0] = p + new Vector3(r.xMin, r.yMin, 0f);
        corners[1] = p + new Vector3(r.xMin, r.yMax, 0f);
        corners[2] = p + new Vector3(r.xMax, r.yMax, 0f);
        corners[3] = p + new Vector3(r.xMax, r.yMin, 0f);
    }
}

public static class Engine
{
    private static readonly HashSet<KeyCode> next = new();
    internal static readonly List<Object> doomed = new();

    public static void Press(KeyCode key) => next.Add(key);

    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Input.down = new HashSet<KeyCode>(next);
        next.Clear();
        var live = Object.FindObjectsOfType<MonoBehaviour>();
        StartNew(live);
        foreach (var mb in live.Where(m => m)) mb.Call("Update");
        // What this frame made starts before the next one, as Start always runs before the first Update.
        StartNew(Object.FindObjectsOfType<MonoBehaviour>());
        foreach (var obj in doomed.ToList()) Object.DestroyNow(obj);
        doomed.Clear();
    }

    private static void StartNew(MonoBehaviour[] behaviours)
    {
        foreach (var mb in behaviours.Where(m => m && !m.started))
        {
            mb.started = true;
            mb.Call("Start");
        }
    }

    public static void Reset()
    {
        foreach (var go in GameObject.all.ToList()) Object.DestroyNow(go);
        doomed.Clear();
        Time.time = 0f;
        next.Clear();
    }
}
