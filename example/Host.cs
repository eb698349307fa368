/*
 * Runs the mod as MelonLoader and the game would: OnInitializeMelon on start, then frames of
 * OnUpdate and OnGUI driven by one command a line, and OnDeinitializeMelon on quit. After each
 * frame a Repaint refreshes GUI.drawn, which the screen command prints.
 */
using MelonLoader;
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Example;

public sealed class Host
{
    private const string Usage = "usage: load <file> | key <KeyCode> | type <text> | click <x> <y> | wait <seconds> | screen | state | quit";
    private readonly MelonMod _mod;

    /// <summary>
    /// Finds the mod as MelonLoader does, through the MelonInfo of the mod's assembly.
    /// </summary>
    public Host()
    {
        MelonInfoAttribute info = Assembly.Load("TrainerMod").GetCustomAttribute<MelonInfoAttribute>()!;
        _mod = (MelonMod)Activator.CreateInstance(info.Type)!;
        _mod.OnInitializeMelon();
    }

    /// <summary>
    /// Runs one command line; false once the command is quit.
    /// </summary>
    public bool Run(string line)
    {
        string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string argument = parts.Length > 1 ? parts[1] : "";
        string[] point = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (parts.Length > 0 ? parts[0] : "")
        {
            case "quit": return false;
            case "load" when argument != "": Load(argument); break;
            case "key" when Enum.TryParse(argument, out KeyCode key): Frame(key, new Event { type = EventType.KeyDown, keyCode = key }); break;
            case "type" when argument != "": Frame(KeyCode.None, Array.ConvertAll(argument.ToCharArray(), c => new Event { type = EventType.KeyDown, character = c })); break;
            case "click" when point.Length == 2 && float.TryParse(point[0], CultureInfo.InvariantCulture, out float x) && float.TryParse(point[1], CultureInfo.InvariantCulture, out float y):
                Frame(KeyCode.None, new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) }, new Event { type = EventType.MouseUp, mousePosition = new Vector2(x, y) });
                break;
            case "wait" when float.TryParse(argument, CultureInfo.InvariantCulture, out float seconds):
                for (int i = 0; i < seconds * 60; i++) Frame(KeyCode.None);
                break;
            case "screen": foreach (Drawn control in GUI.drawn) Console.WriteLine(Describe(control)); break;
            case "state": Console.WriteLine(GameSave.Text()); break;
            default: Console.WriteLine(Usage); break;
        }
        return true;
    }

    public void Quit() => _mod.OnDeinitializeMelon();

    private static void Load(string file)
    {
        try { GameSave.Load(file); }
        catch (Exception ex) { Console.WriteLine("cannot load " + file + ": " + ex.Message); }
    }

    /// <summary>
    /// One frame: the time moves on by 1/60 s, OnUpdate runs with the key held for this frame, then
    /// OnGUI gets each event in turn and a last Repaint.
    /// </summary>
    private void Frame(KeyCode key, params Event[] events)
    {
        Time.unscaledTime += 1f / 60;
        Input.pressed = key;
        // MelonLoader logs an exception from a callback and keeps running the game.
        try { _mod.OnUpdate(); }
        catch (Exception ex) { _mod.LoggerInstance.Error("OnUpdate: " + ex.Message); }
        Input.pressed = KeyCode.None;
        foreach (Event e in events)
        {
            Event.current = e;
            _mod.OnGUI();
        }
        GUI.drawn.Clear();
        Event.current = new Event { type = EventType.Repaint };
        _mod.OnGUI();
    }

    private static string Describe(Drawn control)
    {
        string text = $"{control.Kind} {control.Rect.x},{control.Rect.y} {control.Rect.width}x{control.Rect.height}";
        if (control.On != null) text += control.On.Value ? " on" : " off";
        if (control.Alpha != 1) text += $" alpha {control.Alpha:0.00}";
        return text + " " + control.Text.Replace("\n", "\\n");
    }
}
