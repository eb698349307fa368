/*
 * One test a job of the mod, then one a group of the rules and error paths those jobs rest on. Each
 * drives the mod through the example's Host, as a player would, and reads the game's save and the
 * screen. The mod, the save and the GUI state are static, so the tests run one at a time.
 */
using Example;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainerMod.Tests;

/// <summary>
/// Each test gets a new instance, so the constructor runs before every test and Dispose after it;
/// the static mod, save and GUI state carry over between tests unless reset here.
/// </summary>
public sealed class JobTests : IDisposable
{
    private const string Sound = "[sound] VolcanoTrainerFeedback: 3675 samples at 44100 Hz, peak 0.36";
    private readonly StringWriter _output = new();
    private readonly Host _host;

    public JobTests()
    {
        // Output must be captured before the Host is created, because the Host constructor calls
        // OnInitializeMelon, whose log lines Load_LogsVersionAuthorAndHint reads.
        Console.SetOut(_output);
        // GameSave.Load is the only code shown that sets these, so without this reset a save
        // loaded by an earlier test would still be there for tests that expect none, such as
        // NoSave_ShowsMessagesAndWritesNothing.
        DataSys.Instan = null; DauSys.Instan = null; NpcSys.Instan = null; ItemSys.Instan = null;
        _host = new Host();
    }

    public void Dispose() => _host.Quit();

    /// <summary>
    /// Each line is a separate Host command, and each key, type, click or wait command runs its own
    /// frames, so a typed text arrives in a later frame than the key before it.
    /// </summary>
    private void Run(params string[] lines) { foreach (string line in lines) _host.Run(line); }
    /// <summary>
    /// GUI.drawn holds only the controls from the last Repaint, so this checks the current screen
    /// by exact text.
    /// </summary>
    private static bool Shows(string text) => GUI.drawn.Any(control => control.Text == text);
    /// <summary>
    /// Splitting on '\n' leaves a trailing '\r' where lines end in "\r\n"; TrimEnd removes it so
    /// the comparison still matches.
    /// </summary>
    private int Sounds => _output.ToString().Split('\n').Count(line => line.TrimEnd() == Sound);
    /// <summary>
    /// The save is read from the test output directory; the F8 frame ends in a Repaint, so the open
    /// panel is already in GUI.drawn.
    /// </summary>
    private void Open() => Run("load " + Path.Combine(AppContext.BaseDirectory, "save.json"), "key F8");

    /// <summary>
    /// Clicks the centre of the control showing that text, in the given row where several share it.
    /// </summary>
    private void Click(string text, string? row = null)
    {
        // With a row, the label whose text is row anchors the search; without one, the first
        // control with the text anywhere is clicked.
        Rect label = row == null ? default : GUI.drawn.First(control => control.Text == row).Rect;
        // A control counts as in the row when it is within 30 px of the label vertically and lies
        // to its right, up to 560 px; for a label at x 100, y 600, a match needs x between 100 and
        // 660 and y between 570 and 630. First throws if nothing matches.
        Rect rect = GUI.drawn.First(control => control.Text == text
            && (row == null || Math.Abs(control.Rect.y - label.y) < 30 && control.Rect.x > label.x && control.Rect.x < label.x + 560)).Rect;
        // Invariant formatting keeps '.' as the decimal point, which Host parses with the
        // invariant culture.
        _host.Run(FormattableString.Invariant($"click {rect.x + rect.width / 2} {rect.y + rect.height / 2}"));
    }

    [Fact]
    public void Load_LogsVersionAuthorAndHint()
    {
        string log = _output.ToString();
        Assert.Contains("[TrainerMod] 火山的女儿修改器 v1.1.0", log);
        Assert.Contains("[TrainerMod] 作者：阿木", log);
        Assert.Contains("[TrainerMod] 已加载，按 F8 打开面板", log);
    }

    [Fact]
    public void Panel_OpensWithFreeCursorAndClosingPutsItBack()
    {
        // Hiding and locking the cursor first lets the test see that opening frees it and that
        // closing restores this earlier state.
        Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked;
        Run("key F8");
        Assert.True(Cursor.visible); Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Shows("火山的女儿修改器"));
        Run("key F8");
        Assert.False(Cursor.visible); Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Empty(GUI.drawn);
        Run("key F8");
        Click("×");
        Assert.Empty(GUI.drawn); Assert.False(Cursor.visible);
        Run("key F8");
        _host.Quit();
        Assert.False(Cursor.visible); Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Stats_ShowEveryRowAndRereadOnRequest()
    {
        Open();
        Assert.Equal(8, GUI.drawn.Count(control => control.Text.StartsWith("当前 ")));
        Assert.True(Shows("当前 1200 · 0~2147483647"));
        Assert.True(Shows("当前 80 · 0~100"));
        // The save changes behind the panel, which keeps showing 1200 until the reread button is
        // clicked; 1200 + 300 gives 1500.
        DataSys.AddCoin(BillType.Other, 300, false, false);
        Click("读取当前值");
        Assert.True(Shows("当前 1500 · 0~2147483647"));
    }

    [Fact]
    public void SetOneStat_WritesTargetReportsAndSoundsOnce()
    {
        Open();
        Click("20", "灵感");
        Run("key Delete", "type 4321");
        Click("设置", "灵感");
        Assert.Equal(4321, DauSys.Inspiration());
        Assert.True(Shows("修改成功"));
        Assert.Equal(1, Sounds);
    }

    [Fact]
    public void Lock_RewritesTargetUntilAllUnlocked()
    {
        Open();
        Click("60", "心情");
        Run("key Delete", "type 80");
        Click("锁定", "心情");
        Assert.Equal(80, DauSys.Mood());
        DauSys.AddMood(-30);
        // 0.6 s is 36 frames at 1/60 s each, long enough for the lock to write 80 back over the
        // 50.
        Run("wait 0.6");
        Assert.Equal(80, DauSys.Mood());
        Click("解除全部锁定");
        DauSys.AddMood(-30);
        Run("wait 0.6");
        // With no locks left, the second drop is kept: 80 − 30 = 50.
        Assert.Equal(50, DauSys.Mood());
        Assert.All(GUI.drawn.Where(control => control.Text == "锁定"), control => Assert.False(control.On));
    }

    [Fact]
    public void Pages_SwitchAndApplyWritesThePageWithOneReport()
    {
        Open();
        Click("女儿属性");
        Assert.True(Shows("力量倾向")); Assert.True(Shows("2 / 3"));
        Click("›");
        Assert.True(Shows("当前 70 · 0~2147483647")); Assert.True(Shows("3 / 3"));
        Click("›");
        Assert.True(Shows("金币")); Assert.True(Shows("1 / 3"));
        Click("‹");
        Assert.True(Shows("魅力（基础）"));
        Click("‹");
        Click("10", "力量倾向");
        Run("key Delete", "type 15");
        Click("20", "智慧倾向");
        Run("key Delete", "type 25");
        Click("应用本页");
        // The edited rows change and the rows left alone keep their save values, as the last two
        // entries show.
        Assert.Equal(new[] { 15, 25, 30, 40 }, DauSys.NatureNums());
        Assert.True(Shows("修改成功"));
        Assert.Equal(1, Sounds);
    }

    [Fact]
    public void Switches_WriteAtOnceAndKeepWritingWithPanelClosed()
    {
        Open();
        Click("无限金币（99999）");
        Click("无限行动力（520）");
        Click("无限心情（100）");
        Assert.Equal((99999, 520, 520, 100), (DataSys.Coin(), DataSys.MaxEnergy(), DataSys.energy, DauSys.Mood()));
        Run("key F8");
        // These write to the save directly while the panel is closed, and the switches must undo
        // them within the wait.
        DataSys.AddCoin(BillType.Other, -99, false, false); DataSys.AddEnergy(-100); DauSys.AddMood(-50);
        Run("wait 0.6");
        Assert.Equal((99999, 520, 100), (DataSys.Coin(), DataSys.energy, DauSys.Mood()));
    }

    [Fact]
    public void Favour_ListsRelationsAndSetsFavour()
    {
        Open();
        Click("NPC 好感");
        Assert.True(Shows("琳娜")); Assert.False(Shows("陌生人")); Assert.True(Shows("1 / 2"));
        Click("30", "琳娜");
        // Two Backspaces empty the field showing 30 before the new value is typed.
        Run("key Backspace", "key Backspace", "type 75");
        Click("设置", "琳娜");
        Assert.Equal(75, NpcSys.ReturnFavor("Linna"));
        Assert.True(Shows("修改成功"));
        Click("›");
        Assert.True(Shows("旅人"));
    }

    [Fact]
    public void Items_ListSafeItemsAndAddToBag()
    {
        Open();
        Click("创造模式");
        Assert.True(Shows("当前列表 9 件物品")); Assert.False(Shows("测试钥匙"));
        Click("+1", "木剑");
        Click("+10", "木剑");
        Assert.Contains("bag 1 木剑: 11", GameSave.Text());
        Assert.True(Shows("修改成功"));
    }

    [Fact]
    public void Transparent_DrawsPanelAtReducedAlpha()
    {
        Run("key F8");
        Click("界面透明");
        Assert.True(Shows("不透明界面"));
        // No save is needed: the alpha check covers every control on the screen.
        Assert.All(GUI.drawn, control => Assert.Equal(0.72f, control.Alpha));
    }

    [Fact]
    public void Sound_PlaysTheFeedbackClipOnSuccess()
    {
        Open();
        Click("解除全部锁定");
        Assert.Equal(1, Sounds);
    }

    [Fact]
    public void FieldEditing_FollowsTheKeyRules()
    {
        Open();
        Click("0", "名望");
        // The '-' after a digit is not taken; " |" marks the field that still has the focus.
        Run("type 5-");
        Assert.True(Shows("5 |"));
        Run("key Backspace", "type -7");
        Assert.True(Shows("-7 |"));
        Run("key Delete");
        Assert.True(Shows(" |"));
        // Only the first ten digits are kept.
        Run("type 123456789012");
        Assert.True(Shows("1234567890 |"));
        // Return ends the editing, so the 3 is not added and the focus mark is gone.
        Run("key Return", "type 3");
        Assert.True(Shows("1234567890"));
    }

    [Fact]
    public void Bounds_RefuseOutOfRangeTargetsAndWriteNothing()
    {
        Open();
        Click("60", "心情");
        Run("key Delete", "type 150");
        Click("设置", "心情");
        Assert.True(Shows("数值超出实际范围"));
        Click("80", "行动力");
        // 101 is above the save's energy cap of 100, so it is refused like the mood value of 150.
        Run("key Delete", "type 101");
        Click("设置", "行动力");
        Assert.Equal((60, 80), (DauSys.Mood(), DataSys.energy));
        Assert.Equal(0, Sounds);
    }

    [Fact]
    public void NoSave_ShowsMessagesAndWritesNothing()
    {
        Run("key F8");
        Assert.True(Shows("请先载入一个游戏存档"));
        Assert.Equal(8, GUI.drawn.Count(control => control.Text == "未载入存档"));
        Click("应用本页");
        Assert.True(Shows("没有可应用的数值"));
        Click("设置", "金币");
        Assert.True(Shows("修改失败"));
        Click("NPC 好感");
        Assert.True(Shows("暂无已识别关系，请先进入游戏存档。"));
        Click("创造模式");
        Assert.True(Shows("当前未载入物品配置或存档。"));
        Assert.Equal(0, Sounds);
    }

    [Fact]
    public void Lock_IsUndoneWhenTheTargetCannotBeWritten()
    {
        Open();
        Click("60", "心情");
        Run("key Delete", "type 150");
        Click("锁定", "心情");
        // The mood row's lock toggle is drawn at y 607; picking it by position avoids matching the
        // same toggle text in other rows.
        Assert.False(GUI.drawn.First(control => control.Text == "锁定" && control.Rect.y == 607).On);
        Assert.True(Shows("数值超出实际范围"));
        // The field still has the focus and still shows the refused 150; an empty target must not
        // lock either.
        Click("150 |", "心情");
        Run("key Delete");
        Click("锁定", "心情");
        Assert.False(GUI.drawn.First(control => control.Text == "锁定" && control.Rect.y == 607).On);
        Assert.Equal(60, DauSys.Mood());
    }

    [Fact]
    public void Favour_CappedOrNegativeTargetGivesNoSuccess()
    {
        Open();
        Click("NPC 好感");
        Click("30", "琳娜");
        Run("key Backspace", "key Backspace", "type 150");
        Click("设置", "琳娜");
        // AddFavor clamps favour to 0–100, so the save holds 100 rather than the target, and
        // neither write is reported as a success.
        Assert.Equal(100, NpcSys.ReturnFavor("Linna"));
        Click("100", "琳娜");
        Run("key Backspace", "key Backspace", "key Backspace", "type -5");
        Click("设置", "琳娜");
        Assert.Equal(100, NpcSys.ReturnFavor("Linna"));
        Assert.False(Shows("修改成功"));
        Assert.Equal(0, Sounds);
    }

    [Fact]
    public void InfiniteEnergyOff_RestoresCapturedCapAndEnergy()
    {
        Open();
        Click("无限行动力（520）");
        Click("无限行动力（520）");
        // Turning the switch off puts back the cap of 100 and the energy of 80 that were there
        // when it was turned on.
        Assert.Equal((100, 80), (DataSys.MaxEnergy(), DataSys.energy));
    }

    [Fact]
    public void TurnChange_RereadsRowsAndDropsTyping()
    {
        Open();
        Click("1200", "金币");
        Run("key Delete", "type 5");
        string next = Path.Combine(Path.GetTempPath(), "trainer-next-turn.json");
        // The Replace strings must match save.json's text exactly; otherwise the copy keeps turn
        // 12 and coin 1200.
        File.WriteAllText(next, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "save.json"))
            .Replace("\"turn\": 12", "\"turn\": 13").Replace("\"coin\": 1200", "\"coin\": 3000"));
        // Half a second of frames lets the mod see the new turn, reread the rows and drop the
        // typed 5, while the field keeps the focus.
        Run("load " + next, "wait 0.5");
        Assert.True(Shows("当前 3000 · 0~2147483647"));
        Assert.True(Shows("3000 |"));
    }

    [Fact]
    public void FullRelease_CancelKeepsListAndConfirmWidensIt()
    {
        Open();
        Click("创造模式");
        Click("创造模式完全解放模式 [谨慎使用]");
        Assert.True(Shows("开启创造模式完全解放模式"));
        // 木剑's "+1" lies under the modal's text: the click reaches neither.
        Click("+1", "木剑");
        Assert.DoesNotContain("木剑:", GameSave.Text());
        Click("取消");
        Assert.False(Shows("开启创造模式完全解放模式")); Assert.True(Shows("当前列表 9 件物品"));
        Click("创造模式完全解放模式 [谨慎使用]");
        Click("确定开启");
        Assert.True(Shows("当前列表 12 件物品")); Assert.True(Shows("完全解放模式已开启"));
    }
}
