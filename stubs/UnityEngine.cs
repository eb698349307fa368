/*
 * Stand-in for the Unity engine and its renderer, which are not rebuilt: it draws nothing. It holds
 * only what src/TrainerMod.cs calls, plus the members the example host uses to feed input (marked as
 * the stand-in's own). IMGUI calls react to the current event as a player's click or key would, and
 * on a Repaint event each call records what it drew in GUI.drawn, which the host prints as the screen.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode { None, F8, Return, KeypadEnter, Escape, Backspace, Delete }
public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, KeyDown, Repaint, Used }
public enum CursorLockMode { None, Locked, Confined }
public enum FontStyle { Normal, Bold }
public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
public enum TextureFormat { RGBA32 }

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1, 1);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
}

public struct Matrix4x4
{
    public static Matrix4x4 identity => new();
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Sin(float f) => MathF.Sin(f);
}

public static class Time
{
    /// <summary>
    /// The setter is the stand-in's own: the host advances the time by one frame's length.
    /// </summary>
    public static float unscaledTime { get; set; }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}

public static class Input
{
    /// <summary>
    /// The stand-in's own: the key the host presses in the current frame, None between frames.
    /// </summary>
    public static KeyCode pressed;

    public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == pressed;
}

public sealed class Event
{
    public EventType type;
    public KeyCode keyCode;
    public char character;
    public Vector2 mousePosition;
    /// <summary>
    /// Set by the host before each OnGUI call.
    /// </summary>
    public static Event? current { get; set; }

    public void Use() => type = EventType.Used;
}

/// <summary>
/// The stand-in's own: one control drawn by the last Repaint. On is set for a toggle only.
/// </summary>
public sealed record Drawn(string Kind, Rect Rect, string Text, bool? On, float Alpha);

public static class GUI
{
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static Matrix4x4 matrix { get; set; }
    /// <summary>
    /// The stand-in's own: what the Repaint calls drew, in order. The host clears it before each
    /// Repaint and reads it as the screen.
    /// </summary>
    public static readonly List<Drawn> drawn = new();
    private static Rect? _focus;

    public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content.text, null);
    public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text, null);
    public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, null);

    public static bool Button(Rect position, string text, GUIStyle style)
    {
        Record("Button", position, text, null);
        return Clicked(position);
    }

    public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
    {
        Record("Toggle", position, text, value);
        return Clicked(position) ? !value : value;
    }

    /// <summary>
    /// A click gives this field the keyboard focus; while it has it, each key press is taken: a
    /// character is appended and Backspace drops the last one.
    /// </summary>
    public static string TextField(Rect position, string text, GUIStyle style)
    {
        if (Clicked(position)) _focus = position;
        Event? e = Event.current;
        if (e != null && e.type == EventType.KeyDown && _focus.Equals(position))
        {
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text[..^1]; }
            else if (e.character != '\0') text += e.character;
            e.Use();
        }
        Record("TextField", position, text, null);
        return text;
    }

    private static bool Clicked(Rect position)
    {
        Event? e = Event.current;
        if (e == null || !enabled || e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
        e.Use();
        return true;
    }

    private static void Record(string kind, Rect position, string text, bool? on)
    {
        if (Event.current?.type == EventType.Repaint) drawn.Add(new Drawn(kind, position, text, on, color.a));
    }
}

public sealed class GUIContent
{
    public string text = "";
    public static GUIContent none => new();
}

public sealed class GUIStyleState
{
    public Texture2D? background;
    public Color textColor;
}

public sealed class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap;
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
}

public class Object
{
    /// <summary>
    /// Nothing to free: no engine owns these objects.
    /// </summary>
    public static void Destroy(Object obj) { }
    /// <summary>
    /// No scenes are loaded here, so every object already outlives them.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
}

public sealed class GameObject : Object
{
    public GameObject(string name) { this.name = name; }

    public string name { get; }

    public T AddComponent<T>() where T : Component, new() => new T { gameObject = this };
}

/// <summary>
/// Keeps no pixels: there is no renderer to draw or upload them.
/// </summary>
public sealed class Texture2D : Object
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

    public void SetPixel(int x, int y, Color color) { }
    public void Apply() { }
}

public sealed class AudioClip : Object
{
    private AudioClip(string name, float[] data, int frequency) { this.name = name; Data = data; this.frequency = frequency; }

    public string name { get; }
    public int samples => Data.Length;
    public int frequency { get; }
    internal float[] Data { get; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new(name, new float[lengthSamples * channels], frequency);

    public void SetData(float[] data, int offsetSamples) => Array.Copy(data, 0, Data, offsetSamples, data.Length);
}

/// <summary>
/// Stands in for the sound device: playing a clip writes one line that names it, its length, its
/// frequency and the peak of its samples.
/// </summary>
public sealed class AudioSource : Component
{
    public bool playOnAwake;
    public float volume;

    public void PlayOneShot(AudioClip clip, float volumeScale)
    {
        float peak = 0;
        foreach (float sample in clip.Data) peak = Math.Max(peak, Math.Abs(sample));
        Console.WriteLine($"[sound] {clip.name}: {clip.samples} samples at {clip.frequency} Hz, peak {peak:0.00}");
    }
}
