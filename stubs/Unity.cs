// Stands in for the Unity engine: objects, messages, a frame loop, time, settings, and drawing
// that is recorded instead of rendered.
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    // Destroyed objects compare equal to null, as the plugin's checks expect.
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a ? a : null, b ? b : null);
    public static bool operator !=(Object a, Object b) => !(a == b);

    // Takes effect at the end of the frame, as in Unity.
    public static void Destroy(Object obj) => Engine.destroying.Add((GameObject)obj);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
}

public class Behaviour : Component
{
    public bool isActiveAndEnabled => this && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    internal Transform parent;

    /// <summary>
    /// worldPositionStays is ignored; unlike Unity, nothing here has a position to keep.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = [];
    internal readonly List<Component> components = [];
    readonly string name;
    bool active = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        all.Add(this);
    }

    public Transform transform { get; }
    public bool activeInHierarchy => this && active && (transform.parent?.gameObject.activeInHierarchy ?? true);

    public void SetActive(bool value) => active = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        Engine.Send(component, "Awake");
        return component;
    }

    public static GameObject Find(string name) => all.Find(obj => obj.name == name && obj.activeInHierarchy);
}

// The frame loop, stepped by the host part.
public static class Engine
{
    internal static readonly List<GameObject> destroying = [];

    public static void Step()
    {
        var live = GameObject.all.SelectMany(obj => obj.components).ToList();
        // Only LateUpdate and OnGUI go out each frame; Unity also sends Start and Update.
        live.ForEach(component => Send(component, "LateUpdate"));
        foreach (var type in new[] { EventType.Layout, EventType.Repaint })
        {
            Event.current.type = type;
            live.ForEach(component => Send(component, "OnGUI"));
        }
        foreach (var player in live.OfType<Video.VideoPlayer>().Where(player => player.isActiveAndEnabled))
            player.Advance();

        foreach (var obj in destroying)
        {
            obj.components.ForEach(part => Send(part, "OnDestroy", true));
            obj.components.ForEach(part => part.destroyed = true);
            obj.destroyed = true;
        }
        destroying.Clear();
        GameObject.all.RemoveAll(obj => !obj);
        Time.frameCount++;
        // About 60 frames a second.
        Thread.Sleep(16);
    }

    // Sent only to live components on active objects.
    internal static void Send(Component component, string message, bool always = false)
    {
        // Only non-public instance methods are found, so a public Awake or OnGUI is never called,
        // unlike Unity, which calls them either way.
        if (always || (component && component.gameObject.activeInHierarchy))
            component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }
}

public static class Time
{
    static readonly Stopwatch clock = Stopwatch.StartNew();

    public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    public static int frameCount { get; internal set; }
}

public static class SystemInfo
{
    // Settable, so the host part can start with -nographics.
    public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
}

public static class PlayerPrefs
{
    /// <summary>
    /// Values live only in memory for the process, where Unity saves them between runs.
    /// </summary>
    static readonly Dictionary<string, float> floats = [];

    public static float GetFloat(string key, float defaultValue) => floats.GetValueOrDefault(key, defaultValue);
    public static void SetFloat(string key, float value) => floats[key] = value;
}

public enum EventType
{
    Layout,
    Repaint
}

public sealed class Event
{
    public static readonly Event current = new();
    public EventType type;
}

public record struct Rect(float x, float y, float width, float height)
{
    public (float x, float y) center
    {
        readonly get => (x + width / 2, y + height / 2);
        set => (x, y) = (value.x - width / 2, value.y - height / 2);
    }
}

// A draw call and the state it was made in.
public record struct Draw(Rect rect, Texture texture, bool sRGBWrite, int depth);

public static class Graphics
{
    public static readonly List<Draw> drawn = [];

    public static void DrawTexture(Rect screenRect, Texture texture) =>
        drawn.Add(new Draw(screenRect, texture, GL.sRGBWrite, GUI.depth));
}

public static class GUI
{
    public static int depth;

    /// <summary>
    /// This records the draw in every event, where Unity's GUI.DrawTexture draws only during
    /// Repaint.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) => Graphics.DrawTexture(position, image);
}

public static class GL
{
    public static bool sRGBWrite = true;
}

public static class Screen
{
    /// <summary>
    /// Fixed, settable sizes, where Unity's Screen reports the window and lets neither be set.
    /// </summary>
    public static int width = 1920;
    public static int height = 1200;
}

public class Texture(int width, int height) : Object
{
    public readonly int width = width;
    public readonly int height = height;

    public override string ToString() => $"{width}x{height}";
}

public sealed class Texture2D() : Texture(4, 4)
{
    public static readonly Texture2D blackTexture = new();
}
