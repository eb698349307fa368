/*
 * Stand-in for MelonLoader, the mod loader that hosts TrainerMod inside the game. It holds only what
 * src/TrainerMod.cs and the example host call: the assembly-level MelonInfo that names the mod, the
 * MelonMod base with its four callbacks, and a logger that writes one line per message to standard
 * output.
 */
using System;
using System.Reflection;

namespace MelonLoader;

/// <summary>
/// Names the mod type of an assembly; the host reads it to find and create the mod.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        Type = type; Name = name; Version = version; Author = author;
    }

    public Type Type { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        MelonInfoAttribute? info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
        LoggerInstance = new ModLogger(info?.Name ?? GetType().Name);
    }

    public ModLogger LoggerInstance { get; }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnDeinitializeMelon() { }
}

/// <summary>
/// Writes each message as one line, prefixed with the mod's name and, for warnings and errors, the
/// level.
/// </summary>
public sealed class ModLogger
{
    private readonly string _name;

    public ModLogger(string name) { _name = name; }

    public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
    public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
    public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
}
