/*
 * Stand-in for the game's own classes, which are not rebuilt: it holds one save in memory. Only the
 * members that src/TrainerMod.cs calls are here, plus GameSave, the stand-in's own, which loads a
 * save from a small JSON file and prints it. Every static call goes through Instan, so with no save
 * loaded it throws, as it does in the game. The mod uses energy and patient as fields; here they
 * are properties, so that they too reach the save only through Instan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

public enum BillType { Other }

public sealed class Person
{
    public string enName = "";
    public string chName = "";
    public int favor;
    public int relationLevel;
}

public sealed class Item
{
    public int index;
    public string chName = "";
    public int openTurn;
    public string source = "";
}

public sealed class DataConfig
{
    public Item[] items = Array.Empty<Item>();
}

/// <summary>
/// The stand-in's own: the values of one save, as its JSON file holds them.
/// </summary>
public sealed class SaveData
{
    public int turn, coin, energy, maxEnergy, mood, motivation, inspiration, patient, fame, lover, darkness;
    public int[] nature = new int[4];
    public int[] inAttri = new int[3];
    public Person[] npcs = Array.Empty<Person>();
    public Person? tempNpc;
    public Item[] items = Array.Empty<Item>();
    public Dictionary<int, int> bag = new();
}

public sealed class DataSys
{
    public static DataSys? Instan;
    public static int energy { get => Instan!.save.energy; set => Instan!.save.energy = value; }
    internal SaveData save = new();
    public DataConfig dataCfg = new();

    public static int Turn() => Instan!.save.turn;
    public static int Coin() => Instan!.save.coin;
    public static int MaxEnergy() => Instan!.save.maxEnergy;
    public static void AddCoin(BillType type, int delta, bool notify, bool record) => Instan!.save.coin += delta;
    public static void AddEnergy(int delta) => energy = Math.Clamp(energy + delta, 0, Math.Max(0, Instan!.save.maxEnergy));
    public void SetMaxEnergy(int value) => save.maxEnergy = value;
}

public sealed class DauSys
{
    public static DauSys? Instan;
    public static int patient { get => Instan!.save.patient; set => Instan!.save.patient = value; }
    internal SaveData save = new();

    public static int Mood() => Instan!.save.mood;
    public static int Motivation() => Instan!.save.motivation;
    public static int Inspiration() => Instan!.save.inspiration;
    public static int Fame() => Instan!.save.fame;
    public static int Lover() => Instan!.save.lover;
    public static int Darkness() => Instan!.save.darkness;
    public static int[] NatureNums() => Instan!.save.nature;
    public static int[] InAttriNums() => Instan!.save.inAttri;
    public static void AddMood(int delta) => Instan!.save.mood = Math.Clamp(Instan.save.mood + delta, 0, 100);
    public static void AddMotivation(int delta) => Instan!.save.motivation += delta;
    public static void AddInspiration(int delta) => Instan!.save.inspiration += delta;
    public static void AddFame(int delta, bool notify) => Instan!.save.fame += delta;
    public static void AddLover(int delta) => Instan!.save.lover += delta;
    public static void AddDarkness(int delta) => Instan!.save.darkness += delta;
    public static void AddNature(int index, int delta, bool notify) => Instan!.save.nature[index] += delta;
    public static void AddInAttri(int index, int delta, bool notify) => Instan!.save.inAttri[index] += delta;
}

public sealed class NpcSys
{
    public static NpcSys? Instan;
    internal SaveData save = new();

    public static string[] npcNames => Instan!.save.npcs.Select(npc => npc.enName).ToArray();
    public static Person? tempNpc => Instan!.save.tempNpc;

    /// <summary>
    /// Finds a listed NPC or the temporary one by its English name; null for an unknown key.
    /// </summary>
    public static Person? GetNpc(string key) =>
        Instan!.save.npcs.Append(Instan.save.tempNpc).FirstOrDefault(npc => npc?.enName == key);
    public static int ReturnFavor(string key) => GetNpc(key)!.favor;
    public static void AddFavor(string key, int delta)
    {
        Person npc = GetNpc(key)!;
        npc.favor = Math.Clamp(npc.favor + delta, 0, 100);
    }
}

public sealed class ItemSys
{
    public static ItemSys? Instan;
    internal SaveData save = new();

    public static void AddItem(int index, int amount, bool notify, bool record) =>
        Instan!.save.bag[index] = Instan.save.bag.GetValueOrDefault(index) + amount;
}

/// <summary>
/// The stand-in's own: loads a save, replacing the current one, and prints the loaded one.
/// </summary>
public static class GameSave
{
    public static void Load(string path)
    {
        SaveData save = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true })!;
        DataSys.Instan = new DataSys { save = save, dataCfg = new DataConfig { items = save.items } };
        DauSys.Instan = new DauSys { save = save };
        NpcSys.Instan = new NpcSys { save = save };
        ItemSys.Instan = new ItemSys { save = save };
    }

    public static string Text()
    {
        if (DataSys.Instan == null) return "no save loaded";
        SaveData s = DataSys.Instan.save;
        var text = new StringBuilder();
        text.AppendLine($"turn {s.turn}  coin {s.coin}  energy {s.energy}/{s.maxEnergy}  mood {s.mood}  motivation {s.motivation}");
        text.AppendLine($"inspiration {s.inspiration}  patient {s.patient}  fame {s.fame}  lover {s.lover}  darkness {s.darkness}");
        text.AppendLine($"nature {string.Join(",", s.nature)}  inAttri {string.Join(",", s.inAttri)}");
        foreach (Person npc in s.tempNpc == null ? s.npcs : s.npcs.Append(s.tempNpc))
            text.AppendLine($"npc {npc.enName} {npc.chName}: favor {npc.favor}, relation {npc.relationLevel}");
        foreach (KeyValuePair<int, int> slot in s.bag)
            text.AppendLine($"bag {slot.Key} {s.items.FirstOrDefault(item => item.index == slot.Key)?.chName}: {slot.Value}");
        return text.ToString().TrimEnd();
    }
}
