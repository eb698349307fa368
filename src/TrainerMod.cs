/*
 * Shows an F8-toggled IMGUI overlay with four tabs: resource and stat entries, NPC favour, and an
 * item list that adds catalogue items to the inventory. Each stat is an Entry that holds read,
 * write and bounds delegates. Its write helpers turn an absolute target into a delta against the
 * live value and pass that delta to the game's Add calls. OnUpdate does its throttled work every
 * half second: it rereads values when the turn changes, rewrites locked targets while the panel is
 * open, and forces the three top-up values whether or not the panel is open. OnGUI draws the
 * panel, then consumes typed digits and any leftover mouse events so other IMGUI handlers in the
 * same frame ignore them.
 */
using MelonLoader;
using System;
using UnityEngine;
[assembly: MelonInfo(typeof(VolcanoPrincessTrainer.TrainerMod), "TrainerMod", "1.1.0", "阿木")]

namespace VolcanoPrincessTrainer;

public sealed class TrainerMod : MelonMod
{
    /// <summary>
    /// Inclusive range that TryWrite checks before any write, so both Min and Max are accepted
    /// targets.
    /// </summary>
    private sealed class Limit
    {
        public Limit(int min, int max) { Min = min; Max = max; }
        public int Min { get; }
        public int Max { get; }
    }

    /// <summary>
    /// One editable stat. Bounds is a delegate rather than a fixed range, so limits that depend on
    /// the save, such as the energy cap, are recomputed on every read and write. Current, Minimum
    /// and Maximum are display snapshots, and Available is false when the last read threw.
    /// </summary>
    private sealed class Entry
    {
        public Entry(string label, Func<int> read, Func<int, bool> write, Func<Limit> bounds)
        {
            Label = label; Read = read; Write = write; Bounds = bounds;
        }

        public string Label { get; }
        public Func<int> Read { get; }
        public Func<int, bool> Write { get; }
        public Func<Limit> Bounds { get; }
        /// <summary>
        /// While set and the panel is open, OnUpdate rewrites the parsed Target every half second
        /// without reporting.
        /// </summary>
        public bool Locked { get; set; }
        /// <summary>
        /// Typed text, not yet parsed. It is filled by ReadCurrentValues and edited key by key in
        /// HandleNumericInput.
        /// </summary>
        public string Target { get; set; } = "0";
        public int Current { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public bool Available { get; set; }
    }

    /// <summary>
    /// One NPC row. Key is the name passed to the favour calls, and Name is only displayed.
    /// </summary>
    private sealed class FavoriteEntry
    {
        public string Key = "";
        public string Name = "";
        public string Target = "0";
        public int Current;
        public bool Available;
    }

    /// <summary>
    /// A catalogue item paired with the Safe flag computed in RefreshCreativeItems; unsafe items
    /// appear only in full mode.
    /// </summary>
    private sealed class CreativeItem
    {
        public Item Data;
        public bool Safe;
    }

    /// <summary>
    /// Filled once by BuildEntries and shown eight at a time, in two columns of four.
    /// </summary>
    private Entry[] _entries = Array.Empty<Entry>();
    private FavoriteEntry[] _favorites = Array.Empty<FavoriteEntry>();
    private CreativeItem[] _creativeItems = Array.Empty<CreativeItem>();
    /// <summary>
    /// Status line that every tab draws in its footer and that most actions overwrite.
    /// </summary>
    private string _message = "按 F8 打开面板";
    private bool _visible;
    private bool _transparent;
    private bool _readWarningShown;
    private bool _guiWarningShown;
    /// <summary>
    /// Cursor state saved by OpenPanel and put back by ClosePanel.
    /// </summary>
    private bool _cursorVisible;
    private CursorLockMode _cursorLock;
    /// <summary>
    /// Tab index; 0 and 1 are both tabs of the entry list and follow _entryPage, whose third page
    /// keeps tab 1.
    /// </summary>
    private int _tabIndex;
    private int _entryPage;
    private int _favoritePage;
    private int _creativePage;
    /// <summary>
    /// Widens the item filter to include unsafe items. Only the confirm modal sets it, and nothing
    /// here sets it back to false.
    /// </summary>
    private bool _creativeFull;
    private bool _confirmFullRelease;
    private bool _infiniteCoin;
    private bool _infiniteEnergy;
    private bool _infiniteMood;
    /// <summary>
    /// Energy and cap captured when infinite energy is switched on, restored when it is switched
    /// off; _savedEnergyState says whether the capture succeeded.
    /// </summary>
    private int _savedMaxEnergy;
    private int _savedEnergy;
    private bool _savedEnergyState;
    /// <summary>
    /// Last turn seen, so a turn change triggers a full reread; _hasTurn false forces the next
    /// check to reread.
    /// </summary>
    private int _lastTurn;
    private bool _hasTurn;
    /// <summary>
    /// Entry currently receiving keystrokes; null means no field is being edited.
    /// </summary>
    private Entry? _editingEntry;
    /// <summary>
    /// Unscaled-time deadline for the next throttled pass in OnUpdate.
    /// </summary>
    private float _nextLockUpdate;

    /// <summary>
    /// Built lazily by EnsureStyles at the start of each OnGUI pass; the drawing code dereferences
    /// them with ! on that basis.
    /// </summary>
    private GUIStyle? _panel;
    private GUIStyle? _header;
    private GUIStyle? _row;
    private GUIStyle? _title;
    private GUIStyle? _text;
    private GUIStyle? _muted;
    private GUIStyle? _notice;
    private GUIStyle? _button;
    private GUIStyle? _accent;
    private GUIStyle? _field;
    private GUIStyle? _tab;
    private GUIStyle? _activeTab;
    private GUIStyle? _lock;
    private GUIStyle? _onBadge;
    private GUIStyle? _offBadge;
    private GUIStyle? _wrapText;
    private GUIStyle? _modalTitle;

    /// <summary>
    /// Created on first success sound and destroyed in OnDeinitializeMelon.
    /// </summary>
    private AudioClip? _feedbackClip;
    private AudioSource? _feedbackSource;

    /// <summary>
    /// The entry delegates only reach game data when invoked, so building them here does not need a
    /// loaded save.
    /// </summary>
    public override void OnInitializeMelon()
    {
        BuildEntries();
        LoggerInstance.Msg("火山的女儿修改器 v1.1.0");
        LoggerInstance.Msg("作者：阿木  网站：https://zendania.net");
        LoggerInstance.Msg("已加载，按 F8 打开面板");
    }

    public override void OnUpdate()
    {
        // The hotkey is checked before the throttle so a press is never skipped.
        if (Input.GetKeyDown(KeyCode.F8))
        {
            if (_visible) ClosePanel(); else OpenPanel();
        }
        // Unscaled time keeps the half-second cadence running when the game's time scale is zero.
        if (Time.unscaledTime < _nextLockUpdate) return;
        _nextLockUpdate = Time.unscaledTime + 0.5f;
        if (_visible)
        {
            try
            {
                // A new turn can change every stat, so all values are reread. If Turn throws
                // because no save is loaded, clearing _hasTurn makes the next successful call
                // reread too.
                int turn = DataSys.Turn();
                if (!_hasTurn || turn != _lastTurn)
                {
                    _lastTurn = turn;
                    _hasTurn = true;
                    ReadCurrentValues();
                }
            }
            catch { _hasTurn = false; }
            // Locks are rewritten silently so the message and sound do not fire every half second;
            // a target that does not parse is skipped.
            foreach (Entry entry in _entries)
                if (entry.Locked && TryParse(entry, out int value)) TryWrite(entry, value, false);
        }

        // Top-ups run even when the panel is closed, and the cap is written before the current
        // energy, in the same order ToggleInfiniteEnergy uses. With no save loaded each one throws
        // and is skipped until a save is loaded.
        if (_infiniteCoin) try { WriteCoin(99999); } catch { }
        if (_infiniteEnergy) try { WriteMaxEnergy(520); WriteEnergy(520); } catch { }
        if (_infiniteMood) try { WriteMood(100); } catch { }
    }

    /// <summary>
    /// IMGUI colour, matrix and enabled state are static and shared, so they are reset before
    /// drawing and again in finally, leaving no tint behind.
    /// </summary>
    public override void OnGUI()
    {
        if (!_visible) return;
        try
        {
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;
            EnsureStyles();
            DrawPanel();
            // Runs after drawing so the buttons get first use of each event and only unused key
            // presses are treated as typing.
            HandleNumericInput();
            ConsumeMouse();
        }
        catch (Exception ex)
        {
            GUI.color = Color.white;
            // Logged once per session; without the flag a persistent error would be logged on
            // every GUI event.
            if (!_guiWarningShown)
            {
                LoggerInstance.Error("面板绘制失败：" + ex.Message);
                _guiWarningShown = true;
            }
        }
        finally
        {
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.enabled = true;
            GUI.matrix = Matrix4x4.identity;
        }
    }

    /// <summary>
    /// Closing first restores the cursor snapshot before the audio objects are destroyed.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        ClosePanel();
        if (_feedbackSource != null) UnityEngine.Object.Destroy(_feedbackSource.gameObject);
        if (_feedbackClip != null) UnityEngine.Object.Destroy(_feedbackClip);
    }

    private void BuildEntries()
    {
        // Seventeen slots: ten single stats, four tendencies and three base attributes.
        Entry[] entries = new Entry[17];
        int next = 0;
        entries[next++]=new Entry("金币",()=>ReadCoin(),target=>WriteCoin(target),()=>new Limit(0,int.MaxValue));
        // The upper bound is the live energy cap, so it changes with the cap entry below it.
        entries[next++]=new Entry("行动力",()=>ReadEnergy(),target=>WriteEnergy(target),()=>new Limit(0,Mathf.Max(0,DataSys.MaxEnergy())));
        entries[next++]=new Entry("行动力上限",()=>ReadMaxEnergy(),target=>WriteMaxEnergy(target),()=>new Limit(0,999999));
        entries[next++]=new Entry("心情",()=>ReadMood(),target=>WriteMood(target),()=>new Limit(0,100));
        entries[next++]=new Entry("动力",()=>DauSys.Motivation(),target=>WriteMotivation(target),()=>new Limit(0,int.MaxValue));
        entries[next++]=new Entry("灵感",()=>DauSys.Inspiration(),target=>WriteInspiration(target),()=>new Limit(0,int.MaxValue));
        // A field rather than an Add call, so it is assigned directly through WriteDirect, which
        // always reports success.
        entries[next++]=new Entry("耐心",()=>DauSys.patient,target=>WriteDirect(()=>DauSys.patient=target),()=>new Limit(0,int.MaxValue));
        entries[next++]=new Entry("名望",()=>DauSys.Fame(),target=>WriteFame(target),()=>new Limit(0,int.MaxValue));
        entries[next++]=new Entry("恋爱值",()=>DauSys.Lover(),target=>WriteLover(target),()=>new Limit(0,int.MaxValue));
        entries[next++]=new Entry("黑暗值",()=>DauSys.Darkness(),target=>WriteDarkness(target),()=>new Limit(0,int.MaxValue));
        string[] natures = { "力量倾向", "智慧倾向", "情感倾向", "幻想倾向" };
        for (int i = 0; i < natures.Length; i++)
        {
            // A per-iteration copy is needed because a for loop shares one i across every lambda;
            // capturing i would leave every entry reading index 4, which is out of range.
            int index = i;
            entries[next++]=new Entry(natures[i],()=>ReadNature(index),target=>WriteNature(index,target),()=>new Limit(0,int.MaxValue));
        }
        string[] attributes = { "力量（基础）", "头脑（基础）", "魅力（基础）" };
        for (int i = 0; i < attributes.Length; i++)
        {
            int index = i;
            entries[next++]=new Entry(attributes[i],()=>ReadInAttri(index),target=>WriteInAttri(index,target),()=>new Limit(0,int.MaxValue));
        }
        _entries = entries;
    }

    /// <summary>
    /// The cursor is captured before it is forced visible and unlocked. The favour and item lists
    /// are refreshed here as well because ReadCurrentValues skips them when no save is loaded.
    /// </summary>
    private void OpenPanel()
    {
        _cursorVisible = Cursor.visible;
        _cursorLock = Cursor.lockState;
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        _visible = true;
        _tabIndex = 0;
        _entryPage = 0;
        ReadCurrentValues();
        RefreshFavorites();
        RefreshCreativeItems();
    }

    /// <summary>
    /// The guard stops a second close, such as the one in OnDeinitializeMelon, from restoring a
    /// stale cursor snapshot.
    /// </summary>
    private void ClosePanel()
    {
        if (!_visible) return;
        _visible = false;
        _editingEntry = null;
        Cursor.visible = _cursorVisible;
        Cursor.lockState = _cursorLock;
    }

    /// <summary>
    /// Entry fields are drawn as buttons, so their text is edited here from raw key events. Enter
    /// or Escape ends editing, Backspace drops the last character, Delete clears the field, and
    /// digits append.
    /// </summary>
    private void HandleNumericInput()
    {
        if (_editingEntry == null || Event.current == null || Event.current.type != EventType.KeyDown) return;
        Event e = Event.current;
        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape)
        {
            _editingEntry = null;
            e.Use();
        }
        else if (e.keyCode == KeyCode.Backspace)
        {
            if (_editingEntry.Target.Length > 0) _editingEntry.Target = _editingEntry.Target[..^1];
            e.Use();
        }
        else if (e.keyCode == KeyCode.Delete)
        {
            _editingEntry.Target = string.Empty;
            e.Use();
        }
        else
        {
            char character = e.character;
            // A minus sign is accepted only as the first character. A lone "-" still fails
            // int.TryParse later, so nothing is written.
            if (character >= '0' && character <= '9' || (character == '-' && _editingEntry.Target.Length == 0))
            {
                // Replaces the placeholder zero, so typing 5 into "0" gives "5" rather than "05".
                if (_editingEntry.Target == "0") _editingEntry.Target = string.Empty;
                // Ten characters fit "2147483647". Longer input is refused, and values above int
                // range still fail parsing.
                if (_editingEntry.Target.Length < 10) _editingEntry.Target += character;
                e.Use();
            }
        }
    }

    private void DrawPanel()
    {
        // The panel is at most 1180 by 900 with a 12-pixel margin, centred. On 1920 by 1080 that
        // is left 370 and top 90.
        float width = Mathf.Min(1180f, Screen.width - 24f), height = Mathf.Min(900f, Screen.height - 24f);
        float left = (Screen.width - width) * 0.5f, top = (Screen.height - height) * 0.5f;
        // The alpha applies to everything drawn after it, which makes the whole panel
        // semi-transparent in transparent mode.
        GUI.color = new Color(1, 1, 1, _transparent ? 0.72f : 1f);
        // A full-screen box behind the panel covers the game view while the panel is open.
        GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none, _row!);
        GUI.Box(new Rect(left, top, width, height), GUIContent.none, _panel!);
        GUI.Box(new Rect(left, top, width, 94), GUIContent.none, _header!);
        GUI.Label(new Rect(left + 30, top + 12, width - 330, 40), "火山的女儿修改器", _title!);
        GUI.Label(new Rect(left + 32, top + 54, width - 350, 28), "Volcano Princess  ·  v1.1.0  ·  阿木  ·  https://zendania.net  ·  F8 关闭", _muted!);
        if (GUI.Button(new Rect(left + width - 220, top + 23, 140, 42), _transparent ? "不透明界面" : "界面透明", _button!)) _transparent = !_transparent;
        if (GUI.Button(new Rect(left + width - 68, top + 23, 42, 42), "×", _button!)) ClosePanel();

        // Four equal tabs. At width 1180, tabWidth is 276, each button is 268 wide and they start
        // 276 apart.
        float tabTop = top + 114, tabWidth = (width - 76) / 4, gap = tabWidth + 8;
        // Both entry tabs set _entryPage along with _tabIndex, so the pager and ApplyPage act on the
        // same eight rows.
        if (GUI.Button(new Rect(left + 28, tabTop, tabWidth - 8, 46), "基础资源", _tabIndex == 0 ? _activeTab! : _tab!)) { _tabIndex = 0; _entryPage = 0; }
        if (GUI.Button(new Rect(left + 28 + gap, tabTop, tabWidth - 8, 46), "女儿属性", _tabIndex == 1 ? _activeTab! : _tab!)) { _tabIndex = 1; _entryPage = 1; }
        if (GUI.Button(new Rect(left + 28 + gap * 2, tabTop, tabWidth - 8, 46), "NPC 好感", _tabIndex == 2 ? _activeTab! : _tab!)) _tabIndex = 2;
        if (GUI.Button(new Rect(left + 28 + gap * 3, tabTop, tabWidth - 8, 46), "创造模式", _tabIndex == 3 ? _activeTab! : _tab!)) _tabIndex = 3;

        float actionTop = tabTop + 56;
        if (_tabIndex < 2)
        {
            if (GUI.Button(new Rect(left + 28, actionTop, 160, 46), "应用本页", _accent!)) ApplyPage();
            if (GUI.Button(new Rect(left + 198, actionTop, 160, 46), "读取当前值", _button!)) ReadCurrentValues();
            if (GUI.Button(new Rect(left + 368, actionTop, 160, 46), "解除全部锁定", _button!)) UnlockAll();
        }
        else if (_tabIndex == 2)
        {
            if (GUI.Button(new Rect(left + 28, actionTop, 160, 46), "读取当前值", _button!)) RefreshFavorites();
        }
        float switchTop = tabTop + 112;
        DrawGlobalSwitches(left + 28, switchTop, width - 56);
        float contentTop = switchTop + 52;
        // The NPC and item tabs draw their own bodies and footers and return before the entry
        // grid.
        if (_tabIndex == 2)
        {
            DrawFavorites(left, top, width, contentTop, height);
            DrawFooter(left, top, width, height, "关系数据来自当前存档，未载入存档时不会写入。");
            return;
        }
        if (_tabIndex == 3)
        {
            DrawCreative(left, top, width, contentTop, height);
            return;
        }

        int pageSize = 8;
        int firstIndex = _entryPage * pageSize;
        int visibleCount = Mathf.Min(pageSize, _entries.Length - firstIndex);
        float rowWidth = (width - 76) * 0.5f;
        for (int offset = 0; offset < visibleCount; offset++)
        {
            // Offsets 0 to 3 fill the left column and 4 to 7 the right. Offset 5 lands in column
            // 1, row 1.
            int column=offset/4, rowIndex=offset%4;
            DrawEntry(_entries[firstIndex+offset], left+28+column*(rowWidth+20), contentTop+rowIndex*76, rowWidth);
        }
        float bottomY=top+height-108;
        GUI.Label(new Rect(left + 206, bottomY + 5, width - 234, 30), _message, _text!);
        GUI.Label(new Rect(left + 28, top + height - 64, width - 56, 52), "数值会直接写入当前存档；部分原生页面会在下一次界面刷新时显示。\n请谨慎修改，多存档，以避免坏档。", _notice!);
        int pageCount=(_entries.Length+pageSize-1)/pageSize;
        // Wraps around: from page 0, (0 + 3 - 1) % 3 gives page 2, the last. It also moves the
        // highlighted tab; page 2 keeps the second tab.
        if (GUI.Button(new Rect(left+28,bottomY,42,38),"‹",_button!)) { _entryPage=(_entryPage+pageCount-1)%pageCount; _tabIndex=Mathf.Min(_entryPage,1); }
        GUI.Label(new Rect(left+80,bottomY+5,90,28),(_entryPage+1)+" / "+pageCount,_text!);
        if (GUI.Button(new Rect(left+142,bottomY,42,38),"›",_button!)) { _entryPage=(_entryPage+1)%pageCount; _tabIndex=Mathf.Min(_entryPage,1); }
    }

    private void DrawGlobalSwitches(float x, float y, float availableWidth)
    {
        GUI.Label(new Rect(x, y + 7, 96, 34), "常驻功能", _text!);
        // 108 pixels are reserved for the caption, and the rest is split into three switches with
        // 12-pixel gaps.
        float gap = 12, switchWidth = (availableWidth - 108 - gap * 2) / 3;
        DrawGlobalSwitch(x + 108, y, switchWidth, "无限金币（99999）", _infiniteCoin, 0);
        DrawGlobalSwitch(x + 108 + switchWidth + gap, y, switchWidth, "无限行动力（520）", _infiniteEnergy, 1);
        DrawGlobalSwitch(x + 108 + (switchWidth + gap) * 2, y, switchWidth, "无限心情（100）", _infiniteMood, 2);
    }

    /// <summary>
    /// The flag is passed by value and compared with the Toggle result, so the matching Toggle
    /// method runs once per click. Kind 0 is coin, 1 is energy, and anything else is mood.
    /// </summary>
    private void DrawGlobalSwitch(float x, float y, float width, string label, bool currentValue, int kind)
    {
        float badgeWidth = 42;
        bool requested=GUI.Toggle(new Rect(x,y,width-badgeWidth-8,42),currentValue,label,_lock!);
        GUI.Box(new Rect(x+width-badgeWidth,y+9,badgeWidth,24),requested?"ON":"OFF",requested?_onBadge!:_offBadge!);
        if (requested==currentValue) return;
        if (kind==0) ToggleInfiniteCoin(requested);
        else if (kind==1) ToggleInfiniteEnergy(requested);
        else ToggleInfiniteMood(requested);
    }

    /// <summary>
    /// Places the status and notice lines where the entry pages draw them.
    /// </summary>
    private void DrawFooter(float left, float top, float width, float height, string notice)
    {
        float y=top+height-108;
        GUI.Label(new Rect(left + 206, y + 5, width - 234, 30), _message, _text!);
        GUI.Label(new Rect(left + 28, top + height - 64, width - 56, 52), notice + "\n请谨慎修改，多存档，以避免坏档。", _notice!);
    }

    private void DrawFavorites(float left, float top, float width, float bodyTop, float height)
    {
        const int perPage = 8;
        // Ceiling division with a floor of one. For example, 13 favourites give 2 pages, the
        // second showing 5. The pager never divides by zero and shows "1 / 1" when the list is
        // empty.
        int pages = Mathf.Max(1, (_favorites.Length + perPage - 1) / perPage);
        // Keeps the page valid after a refresh shrinks the list.
        _favoritePage = Mathf.Clamp(_favoritePage, 0, pages - 1);
        int first = _favoritePage * perPage;
        int visible = Mathf.Min(perPage, _favorites.Length - first);
        if (_favorites.Length == 0)
            GUI.Label(new Rect(left + 28, bodyTop + 20, width - 56, 40), "暂无已识别关系，请先进入游戏存档。", _text!);

        for (int offset = 0; offset < visible; offset++)
        {
            FavoriteEntry entry = _favorites[first + offset];
            int column = offset / 4, rowIndex = offset % 4;
            float rowWidth = (width - 76) * 0.5f;
            float x = left + 28 + column * (rowWidth + 20), y = bodyTop + rowIndex * 76;
            GUI.Box(new Rect(x, y, rowWidth, 62), GUIContent.none, _row!);
            GUI.Label(new Rect(x + 14, y + 7, rowWidth - 240, 24), entry.Name, _text!);
            GUI.Label(new Rect(x + 14, y + 34, rowWidth - 240, 20), entry.Available ? "当前 " + entry.Current : "未载入存档", _muted!);
            float fieldLeft = x + rowWidth - 222;
            // A real text field, unlike the entry rows, so any text can be typed; non-numeric text
            // fails parsing and nothing is written.
            entry.Target = GUI.TextField(new Rect(fieldLeft, y + 11, 142, 38), entry.Target, _field!);
            // Success is reported only when WriteFavor reads the target back.
            if (GUI.Button(new Rect(fieldLeft + 150, y + 11, 64, 38), "设置", _accent!)
                && int.TryParse(entry.Target, out int target) && WriteFavor(entry, target)) ReportSuccess();
        }

        float pageTop = top + height - 108;
        if (GUI.Button(new Rect(left + 28, pageTop, 42, 38), "‹", _button!)) _favoritePage = (_favoritePage + pages - 1) % pages;
        GUI.Label(new Rect(left + 80, pageTop + 5, 90, 28), (_favoritePage + 1) + " / " + pages, _text!);
        if (GUI.Button(new Rect(left + 142, pageTop, 42, 38), "›", _button!)) _favoritePage = (_favoritePage + 1) % pages;
    }

    private void DrawCreative(float left, float top, float width, float bodyTop, float height)
    {
        float x=left+24, contentWidth=width-48;
        // While the confirmation is open the controls beneath it are disabled, so a click inside it
        // reaches only its own buttons.
        GUI.enabled=!_confirmFullRelease;
        string modeText=_creativeFull?"完全解放模式已开启":"创造模式";
        GUI.Label(new Rect(x,bodyTop,contentWidth-330,38),modeText+"  ·  请多存档！",_text!);
        // Clicking only opens the confirmation while full mode is off; once on, the button does
        // nothing.
        if (GUI.Button(new Rect(x+contentWidth-300,bodyTop,300,38),_creativeFull?"完全解放模式已开启":"创造模式完全解放模式 [谨慎使用]",_creativeFull?_activeTab!:_accent!) && !_creativeFull)
            _confirmFullRelease=true;
        GUI.Label(new Rect(x,bodyTop+48,contentWidth,24),ItemSummary(),_muted!);

        const int perPage=8;
        // Same paging rule as the favour list, with rows 68 pixels apart instead of 76.
        int pageCount=Mathf.Max(1,(_creativeItems.Length+perPage-1)/perPage);
        _creativePage=Mathf.Clamp(_creativePage,0,pageCount-1);
        int first=_creativePage*perPage;
        int visible=Mathf.Min(perPage,_creativeItems.Length-first);
        float listTop=bodyTop+82;
        for (int offset=0;offset<visible;offset++)
        {
            CreativeItem item=_creativeItems[first+offset];
            int column=offset/4,row=offset%4;
            float cellWidth=(width-76)*0.5f,cellX=left+28+column*(cellWidth+20),y=listTop+row*68;
            GUI.Box(new Rect(cellX,y,cellWidth,58),GUIContent.none,_row!);
            GUI.Label(new Rect(cellX+14,y+6,cellWidth-158,25),item.Data.chName,_text!);
            GUI.Label(new Rect(cellX+14,y+32,cellWidth-158,18),item.Safe?"普通物品":"完全解放物品",_muted!);
            if (GUI.Button(new Rect(cellX+cellWidth-128,y+10,58,36),"+1",_accent!)) AddCreativeItem(item,1);
            if (GUI.Button(new Rect(cellX+cellWidth-64,y+10,52,36),"+10",_accent!)) AddCreativeItem(item,10);
        }
        if (_creativeItems.Length==0)
            GUI.Label(new Rect(x,listTop+16,contentWidth,40),"当前未载入物品配置或存档。",_text!);

        float pageTop=top+height-108;
        if (GUI.Button(new Rect(left+28,pageTop,42,38),"‹",_button!)) _creativePage=(_creativePage+pageCount-1)%pageCount;
        GUI.Label(new Rect(left+80,pageTop+5,90,28),(_creativePage+1)+" / "+pageCount,_text!);
        if (GUI.Button(new Rect(left+142,pageTop,42,38),"›",_button!)) _creativePage=(_creativePage+1)%pageCount;
        GUI.Label(new Rect(left+206,pageTop+5,width-234,30),_message,_text!);
        GUI.Label(new Rect(left+28,top+height-64,width-56,52),"创造模式直接调用当前游戏物品接口。\n请谨慎使用，多存档，以避免坏档。",_notice!);

        // Drawn last so the modal and its dark backdrop sit over the list.
        if (_confirmFullRelease)
            DrawFullReleaseConfirm(left,top,width);
    }

    /// <summary>
    /// Summary line for the item tab, based only on how many items passed the filter.
    /// </summary>
    private string ItemSummary()
    {
        if (_creativeItems.Length==0)
            return "请先载入一个游戏存档";
        return "当前列表 "+_creativeItems.Length+" 件物品";
    }

    /// <summary>
    /// Dims the screen with a tinted box and centres a fixed 278-pixel-high modal. Confirming turns
    /// on full mode and rebuilds the list so unsafe items appear; cancelling only hides the modal.
    /// </summary>
    private void DrawFullReleaseConfirm(float left,float top,float width)
    {
        GUI.color=new Color(0,0,0,0.72f);
        GUI.Box(new Rect(0,0,Screen.width,Screen.height),GUIContent.none,_row!);
        GUI.color=Color.white;
        GUI.enabled=true;
        float modalWidth=Mathf.Min(760,width-80),modalHeight=278;
        float modalLeft=(Screen.width-modalWidth)*0.5f,modalTop=(Screen.height-modalHeight)*0.5f;
        GUI.Box(new Rect(modalLeft,modalTop,modalWidth,modalHeight),GUIContent.none,_panel!);
        GUI.Label(new Rect(modalLeft+28,modalTop+22,modalWidth-56,38),"开启创造模式完全解放模式",_modalTitle!);
        GUI.Label(new Rect(modalLeft+30,modalTop+76,modalWidth-60,104),
            "开启完全解放模式后，可以获得游戏中的全部配置物品，但其中可能包含内部物品、调试物品或剧情专用物品，可能导致物品栏、存档或剧情状态异常。\n\n确定要继续吗？",_wrapText!);
        float buttonTop=modalTop+modalHeight-58;
        if (GUI.Button(new Rect(modalLeft+modalWidth-270,buttonTop,112,40),"确定开启",_accent!))
        {
            _creativeFull=true;
            _confirmFullRelease=false;
            RefreshCreativeItems();
            ReportSuccess();
        }
        if (GUI.Button(new Rect(modalLeft+modalWidth-142,buttonTop,112,40),"取消",_button!))
            _confirmFullRelease=false;
    }

    private void DrawEntry(Entry entry, float x, float y, float width)
    {
        GUI.Box(new Rect(x, y, width, 62), GUIContent.none, _row!);
        GUI.Label(new Rect(x + 14, y + 7, 180, 24), entry.Label, _text!);
        string state = entry.Available ? $"当前 {entry.Current} · {entry.Minimum}~{entry.Maximum}" : "未载入存档";
        GUI.Label(new Rect(x + 14, y + 34, width - 315, 20), state, _muted!);

        float fieldLeft = x + width - 292, controlTop = y + 11;
        // Appends a caret marker to the field being edited so the user can see where keystrokes
        // go.
        string typed = ReferenceEquals(_editingEntry, entry) ? entry.Target + " |" : entry.Target;
        if (GUI.Button(new Rect(fieldLeft, controlTop, 138, 38), typed, _field!)) _editingEntry = entry;
        // Parses the typed text and writes with reporting on, so out-of-range or failed writes
        // show a message.
        if (GUI.Button(new Rect(fieldLeft + 146, controlTop, 62, 38), "设置", _accent!) && TryParse(entry, out int value)) TryWrite(entry, value, true);
        bool requested = GUI.Toggle(new Rect(fieldLeft + 214, controlTop, 76, 38), entry.Locked, "锁定", _lock!);
        if (requested != entry.Locked)
        {
            // Turning a lock on writes immediately and undoes the lock if parsing or the write
            // fails, so a target that cannot be written is never left locked. Turning it off only
            // clears the flag.
            entry.Locked = requested;
            if (requested)
            {
                if (!TryParse(entry, out int target) || !TryWrite(entry, target, true)) entry.Locked = false;
            }
        }
    }

    /// <summary>
    /// Writes every parseable target on the current entry page silently, then reports once, so one
    /// sound plays for the whole page.
    /// </summary>
    private void ApplyPage()
    {
        int firstIndex = _entryPage * 8;
        int visibleCount = Mathf.Min(8, _entries.Length - firstIndex);
        bool changed=false;
        for (int offset=0; offset<visibleCount; offset++)
        {
            Entry entry=_entries[firstIndex+offset];
            if (TryParse(entry,out int target) && TryWrite(entry,target,false)) changed=true;
        }
        if (changed) ReportSuccess(); else _message="没有可应用的数值";
    }

    private void UnlockAll()
    {
        foreach (Entry entry in _entries) entry.Locked = false;
        // Energy goes through its toggle so the captured values are restored; coin and mood only
        // stop being topped up and keep their current values.
        if (_infiniteEnergy) ToggleInfiniteEnergy(false);
        _infiniteCoin=false; _infiniteMood=false;
        ReportSuccess();
    }

    /// <summary>
    /// Rereads every entry's bounds and value and overwrites Target with the live value, which
    /// discards any unapplied typing.
    /// </summary>
    private void ReadCurrentValues()
    {
        // Both game singletons must exist; otherwise every entry is marked unavailable and the
        // favour and item lists are left untouched.
        if (DataSys.Instan == null || DauSys.Instan == null)
        {
            foreach (Entry entry in _entries) entry.Available=false;
            _message="请先载入一个游戏存档";
            _hasTurn=false;
            return;
        }
        bool anyRead=false;
        foreach (Entry entry in _entries)
        {
            // Each entry has its own try block, so one failing read marks only that row
            // unavailable.
            try
            {
                Limit bounds=entry.Bounds();
                entry.Minimum=bounds.Min; entry.Maximum=bounds.Max;
                entry.Current=entry.Read();
                entry.Target=entry.Current.ToString();
                entry.Available=true;
                anyRead=true;
            }
            catch { entry.Available=false; }
        }
        RefreshFavorites();
        RefreshCreativeItems();
        if (anyRead)
        {
            try { _lastTurn=DataSys.Turn(); _hasTurn=true; } catch { _hasTurn=false; }
            _message="已读取当前值";
            _readWarningShown=false;
        }
        else
        {
            _message="请先载入一个游戏存档";
            // Warns once per stretch of failed reads; the next successful read clears the flag.
            if (!_readWarningShown) { LoggerInstance.Warning("当前没有可读取的游戏数据"); _readWarningShown=true; }
        }
    }

    /// <summary>
    /// Rechecks bounds, writes, then reads back. Mood 150 is rejected against 0 to 100. Any
    /// exception is logged and returns false, so callers in the update loop keep running.
    /// </summary>
    private bool TryWrite(Entry entry, int target, bool report)
    {
        try
        {
            Limit limit=entry.Bounds();
            if (target<limit.Min || target>limit.Max) { if (report) _message="数值超出实际范围"; return false; }
            int previous=entry.Read();
            if (!entry.Write(target)) { if (report) _message="修改失败"; return false; }
            entry.Current=entry.Read();
            entry.Available=true;
            if (report) ReportSuccess();
            // True when the value moved or already equalled the target. This does not check that
            // the read-back equals the target. For example, current 50 and target 80: if the
            // read-back is still 50, the result is false.
            return entry.Current!=previous || target==previous;
        }
        catch (Exception ex)
        {
            if (report) _message="修改失败";
            LoggerInstance.Error("数值修改失败："+ex.Message);
            return false;
        }
    }

    private static bool TryParse(Entry entry, out int value)=> int.TryParse(entry.Target, out value);
    /// <summary>
    /// Wraps a plain assignment so it fits the Write delegate shape; it cannot report failure.
    /// </summary>
    private static bool WriteDirect(Action action)
    {
        action();
        return true;
    }
    private void ReportSuccess()
    {
        _message="修改成功";
        PlayFeedbackSound();
    }

    /// <summary>
    /// The tone is built once and reused: 3675 samples at 44100 Hz is about 83 ms of an 880 Hz
    /// sine. It fades linearly from full to zero and peaks at 0.36.
    /// </summary>
    private void PlayFeedbackSound()
    {
        try
        {
            if (_feedbackClip == null)
            {
                const int length=3675;
                _feedbackClip=AudioClip.Create("VolcanoTrainerFeedback",length,1,44100,false);
                float[] samples=new float[length];
                for(int i=0;i<length;i++)
                {
                    float envelope=1.0f-i/(float)length;
                    samples[i]=Mathf.Sin(2*Mathf.PI*880f*i/44100.0f)*envelope*0.36f;
                }
                _feedbackClip.SetData(samples,0);
            }
            if (_feedbackSource == null)
            {
                GameObject source=new("VolcanoTrainerFeedbackAudio");
                // Keeps the audio object across scene loads so the cached source stays valid.
                UnityEngine.Object.DontDestroyOnLoad(source);
                _feedbackSource=source.AddComponent<AudioSource>();
                _feedbackSource.playOnAwake=false;
                _feedbackSource.volume=1;
            }
            _feedbackSource.PlayOneShot(_feedbackClip,1);
        }
        catch
        {
            // Audio feedback is optional and must never affect the trainer.
        }
    }

    /// <summary>
    /// Switching on writes at once and reports; switching off leaves the coin value as it is.
    /// </summary>
    private void ToggleInfiniteCoin(bool enabled)
    {
        _infiniteCoin=enabled;
        if (enabled) { WriteCoin(99999); ReportSuccess(); }
    }

    private void ToggleInfiniteEnergy(bool enabled)
    {
        // Captures only on an off-to-on change, so enabling again while already on does not
        // replace the original values with 520.
        if (enabled && !_infiniteEnergy)
        {
            try
            {
                _savedMaxEnergy=DataSys.MaxEnergy();
                _savedEnergy=DataSys.energy;
                _savedEnergyState=true;
            }
            catch { _savedEnergyState=false; }
        }
        _infiniteEnergy=enabled;
        if (enabled) { WriteMaxEnergy(520); WriteEnergy(520); ReportSuccess(); }
        else if (_savedEnergyState)
        {
            WriteMaxEnergy(_savedMaxEnergy);
            int restored=_savedEnergy;
            if (restored>_savedMaxEnergy) restored=_savedMaxEnergy;
            WriteEnergy(restored);
        }
    }

    /// <summary>
    /// Same pattern as coin: an immediate write on enable, and nothing restored on disable.
    /// </summary>
    private void ToggleInfiniteMood(bool enabled)
    {
        _infiniteMood=enabled;
        if (enabled) { WriteMood(100); ReportSuccess(); }
    }

    /// <summary>
    /// Collects up to 256 NPCs that have a non-empty key, exist, and have either nonzero favour or
    /// nonzero relation level. The display name falls back to the key. Any exception leaves an
    /// empty list.
    /// </summary>
    private void RefreshFavorites()
    {
        try
        {
            var results=new FavoriteEntry[256];
            int count=0;
            string[] names=NpcSys.Instan==null?null:NpcSys.npcNames;
            if (names!=null)
            {
                for(int i=0;i<names.Length && count<results.Length;i++)
                {
                    string key=names[i];
                    if (string.IsNullOrEmpty(key)) continue;
                    Person npc=NpcSys.GetNpc(key);
                    if (npc==null || (npc.favor==0 && npc.relationLevel==0)) continue;
                    var favorite=new FavoriteEntry { Key=key,Name=string.IsNullOrEmpty(npc.chName)?key:npc.chName,
                        Current=NpcSys.ReturnFavor(key),Available=true };
                    favorite.Target=favorite.Current.ToString();
                    results[count++]=favorite;
                }
            }
            // The temporary NPC is appended only if no listed row already has its display name,
            // and it is keyed by its English name rather than from the name list.
            Person temp=NpcSys.Instan==null?null:NpcSys.tempNpc;
            if (temp!=null && !string.IsNullOrEmpty(temp.chName) && count<results.Length)
            {
                bool exists=false;
                for(int i=0;i<count;i++) exists|=results[i].Name==temp.chName;
                if (!exists) results[count++]=new FavoriteEntry{Key=temp.enName,Name=temp.chName,Current=temp.favor,Available=true,Target=temp.favor.ToString()};
            }
            // Trims the fixed buffer to the rows filled and returns to the first page.
            _favorites=new FavoriteEntry[count];
            Array.Copy(results,_favorites,count);
            _favoritePage=0;
        }
        catch { _favorites=Array.Empty<FavoriteEntry>(); }
    }

    /// <summary>
    /// Sets favour by delta: current 30 with target 100 adds 70. Negative targets and unloaded rows
    /// are refused. It returns true only if the read-back equals the target, so a capped result
    /// counts as failure.
    /// </summary>
    private static bool WriteFavor(FavoriteEntry entry, int target)
    {
        if (!entry.Available || target<0) return false;
        int current=NpcSys.ReturnFavor(entry.Key);
        NpcSys.AddFavor(entry.Key,target-current);
        entry.Current=NpcSys.ReturnFavor(entry.Key);
        entry.Target=entry.Current.ToString();
        return entry.Current==target;
    }

    /// <summary>
    /// Filters the game's item catalogue. Entries that are null, have a negative index or have no
    /// name are always dropped. An item is safe when openTurn is non-negative and source is
    /// non-empty, and unsafe items are kept only in full mode.
    /// </summary>
    private void RefreshCreativeItems()
    {
        try
        {
            DataConfig config=DataSys.Instan==null?null:DataSys.Instan.dataCfg;
            Item[] source=config==null?null:config.items;
            if (source==null) { _creativeItems=Array.Empty<CreativeItem>(); return; }
            // Sized for the worst case, then copied down to the number kept.
            var items=new CreativeItem[source.Length];
            int count=0;
            for(int i=0;i<source.Length;i++)
            {
                Item item=source[i];
                if (item==null || item.index<0 || string.IsNullOrEmpty(item.chName)) continue;
                bool safe=item.openTurn>=0 && !string.IsNullOrEmpty(item.source);
                if (!_creativeFull && !safe) continue;
                items[count++]=new CreativeItem { Data=item,Safe=safe };
            }
            _creativeItems=new CreativeItem[count];
            for(int i=0;i<count;i++) _creativeItems[i]=items[i];
            _creativePage=0;
        }
        catch { _creativeItems=Array.Empty<CreativeItem>(); }
    }

    /// <summary>
    /// Needs both the data and item singletons. It passes the catalogue index and amount, and
    /// failures are logged and shown as a message rather than thrown.
    /// </summary>
    private void AddCreativeItem(CreativeItem item, int amount)
    {
        try
        {
            if (DataSys.Instan==null || ItemSys.Instan==null) { _message="请先载入一个游戏存档"; return; }
            ItemSys.AddItem(item.Data.index,amount,false,false);
            ReportSuccess();
        }
        catch (Exception ex)
        {
            _message="修改失败";
            LoggerInstance.Error("物品添加失败："+ex.Message);
        }
    }

    private static int ReadCoin()=> DataSys.Coin();
    /// <summary>
    /// The checked block turns an overflowing subtraction into an OverflowException instead of a
    /// wrapped delta. For example, coin 1200 and target 99999 add 98799.
    /// </summary>
    private static bool WriteCoin(int target)
    {
        checked { DataSys.AddCoin(BillType.Other,target-DataSys.Coin(),false,false); }
        return true;
    }
    private static int ReadEnergy()=> DataSys.energy;
    private static bool WriteEnergy(int target)
    {
        DataSys.AddEnergy(target-DataSys.energy);
        return true;
    }
    private static int ReadMaxEnergy()=> DataSys.MaxEnergy();
    /// <summary>
    /// Unlike the other writers, this sets the cap as an absolute value through the instance rather
    /// than by delta.
    /// </summary>
    private static bool WriteMaxEnergy(int target)
    {
        DataSys.Instan.SetMaxEnergy(target);
        return true;
    }
    private static int ReadMood()=> DauSys.Mood();
    /// <summary>
    /// Each writer adds the difference between the target and the live value, so the stat lands on
    /// the target only if the game's Add call applies the full delta.
    /// </summary>
    private static bool WriteMood(int target) { DauSys.AddMood(target-DauSys.Mood()); return true; }
    private static bool WriteMotivation(int target) { DauSys.AddMotivation(target-DauSys.Motivation()); return true; }
    private static bool WriteInspiration(int target) { DauSys.AddInspiration(target-DauSys.Inspiration()); return true; }
    private static bool WriteFame(int target) { DauSys.AddFame(target-DauSys.Fame(),false); return true; }
    private static bool WriteLover(int target) { DauSys.AddLover(target-DauSys.Lover()); return true; }
    private static bool WriteDarkness(int target) { DauSys.AddDarkness(target-DauSys.Darkness()); return true; }
    /// <summary>
    /// The index follows the label order in BuildEntries, 0 to 3.
    /// </summary>
    private static int ReadNature(int index)=>DauSys.NatureNums()[index];
    private static bool WriteNature(int index,int target)
    {
        DauSys.AddNature(index,target-ReadNature(index),false);
        return true;
    }

    /// <summary>
    /// The index follows the attribute label order in BuildEntries, 0 to 2.
    /// </summary>
    private static int ReadInAttri(int index)=>DauSys.InAttriNums()[index];
    private static bool WriteInAttri(int index,int target)
    {
        DauSys.AddInAttri(index,target-ReadInAttri(index),false);
        return true;
    }

    private void EnsureStyles()
    {
        // _panel is assigned first, so a non-null value means every style already exists and they
        // are built only once.
        if (_panel != null) return;
        _panel = Flat(new Color(.055f,.075f,.100f,.98f));
        _header = Flat(new Color(.020f,.450f,.680f,1));
        _row = Flat(new Color(.090f,.115f,.145f,.97f));
        _title = Text(30,FontStyle.Bold,Color.white);
        _text = Text(18,FontStyle.Normal,new Color(.92f,.95f,.98f,1));
        _muted = Text(15,FontStyle.Normal,new Color(.62f,.72f,.80f,1));
        _notice = Text(19,FontStyle.Bold,new Color(1,.78f,.25f,1));
        _button = Button(new Color(.14f,.18f,.22f,1),new Color(.20f,.25f,.30f,1));
        _accent = Button(new Color(.020f,.470f,.700f,1),new Color(.020f,.580f,.820f,1));
        _tab = Button(new Color(.08f,.105f,.13f,1),new Color(.15f,.19f,.23f,1));
        _activeTab = Button(new Color(.02f,.45f,.68f,1),new Color(.02f,.55f,.78f,1));
        _field = Button(new Color(.035f,.05f,.07f,1),new Color(.06f,.09f,.12f,1));
        _field.fontSize = 16;
        _lock = Button(new Color(.14f,.18f,.22f,1),new Color(.20f,.25f,.30f,1));
        _lock.fontSize=16;
        _onBadge = Button(new Color(.050f,.720f,.320f,1),new Color(.10f,.880f,.400f,1));
        _onBadge.fontSize=12;
        _offBadge = Button(new Color(.25f,.28f,.32f,1),new Color(.35f,.38f,.42f,1));
        _offBadge.fontSize=12;
        _wrapText = Text(16,FontStyle.Normal,new Color(.88f,.92f,.96f,1));
        _wrapText.wordWrap=true;
        _wrapText.alignment=TextAnchor.UpperLeft;
        _modalTitle = Text(24,FontStyle.Bold,Color.white);
    }

    private static GUIStyle Flat(Color color) => new() { normal = { background = Texture(color) } };
    private static GUIStyle Text(int size, FontStyle fontStyle, Color color) => new()
    {
        fontSize = size, fontStyle = fontStyle, alignment = TextAnchor.MiddleLeft, normal = { textColor = color }
    };
    /// <summary>
    /// Hover, active and focused share one texture, so a pressed or focused control looks the same
    /// as a hovered one.
    /// </summary>
    private static GUIStyle Button(Color normal, Color hover) => new()
    {
        fontSize = 15, alignment = TextAnchor.MiddleCenter,
        normal = { background = Texture(normal), textColor = Color.white },
        hover = { background = Texture(hover), textColor = Color.white },
        active = { background = Texture(hover), textColor = Color.white },
        focused = { background = Texture(hover), textColor = Color.white }
    };
    /// <summary>
    /// A 1x1 texture that styles stretch over the control. Apply uploads the pixel so it can be
    /// drawn.
    /// </summary>
    private static Texture2D Texture(Color color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    private static void ConsumeMouse()
    {
        // Uses every remaining mouse event, including clicks outside the panel, so other IMGUI
        // handlers in the frame skip them while the panel is open.
        if (Event.current != null && Event.current.type is EventType.MouseDown or EventType.MouseUp or EventType.ScrollWheel or EventType.MouseDrag)
            Event.current.Use();
    }
}
