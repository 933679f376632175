/*
 * Builds and drives an exploration HUD in Godot: a quest card, a timed notification, a pause modal
 * with main, controls and memory pages, and touch controls for movement, camera, running and
 * interaction. Public setters cache their values in fields and write them to labels only once
 * `_built` is set, so they may be called before `_Ready`. `Refresh` recomputes visibility and text
 * from the flags `Paused`, `_locked`, `TouchMode`, `_controlsShowing` and `_memoryShowing`, and
 * `Layout` recomputes absolute pixel geometry from the size, so state changes call both. Touches
 * pass from `_Input` into `ProcessTouch` and `ProcessDrag`, which give each finger one role when
 * it presses. Results leave through the events and the polled `MoveVector` and `RunHeld`.
 */
using Godot;
using Valberex.UI.Design;

namespace Valberex.Exploration.UI;

/// <summary>Landscape RPG HUD for exploration: quest card, pause sanctuary, and mobile touch controls.</summary>
public partial class ExplorationHud : Control
{
    /// <summary>
    /// Raised by the interact button or by E and gamepad A, and only while the HUD is unlocked,
    /// unpaused and has an enabled interaction.
    /// </summary>
    public event System.Action? InteractRequested;
    public event System.Action<bool>? PauseChanged;
    public event System.Action? AtlasRequested;
    public event System.Action? RecenterRequested;
    /// This HUD is the single source of touch and eligible mouse truth.
    public event System.Action<Vector2>? CameraDragged;

    /// <summary>
    /// Maps a touch index to the role it got on press. The entry lives until that finger releases
    /// or `ReleaseTouches` clears it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Finger> _fingers = new();
    /// <summary>
    /// Creation order matters: `ProcessTouch` hit-tests buttons in this order and the first match
    /// takes the touch.
    /// </summary>
    private readonly System.Collections.Generic.List<Button> _buttons = new();
    /// <summary>
    /// Lets a touch release call a button's callback directly, because `_Input` consumes touches
    /// before the button could see them.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Button, System.Action> _actions = new();
    /// <summary>
    /// A button is owned by at most one finger. A second finger pressing an owned button becomes a
    /// Shield.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Button, int> _buttonOwners = new();
    /// <summary>
    /// Starts locked, so the stick, run and recenter controls stay hidden until `SetLocked(false)`.
    /// </summary>
    private bool _locked = true;
    public Vector2 MoveVector { get; private set; }
    /// <summary>
    /// True only while the run toggle is on. Locking or pausing makes it false at once, and
    /// `ReleaseTouches` also clears the toggle.
    /// </summary>
    public bool RunHeld => !_locked && !Paused && _runToggled;
    private string _bondName = "EOS";
    private string _objectiveText = "Podążaj za światłem pradawnego lasu.";
    private string _interactionText = "Odpowiedz obecności";
    private int _total = 12;
    public bool Paused { get; private set; }
    public bool TouchMode { get; private set; }
    private PanelContainer _quest = null!;
    private PanelContainer _notice = null!;
    private PanelContainer _modal = null!;
    private Label _objective = null!, _progress = null!, _bond = null!, _notification = null!;
    private Label _modalTitle = null!, _modalBody = null!, _hint = null!, _cameraHint = null!;
    private Control _shade = null!, _modalContent = null!;
    private Button _pause = null!, _interact = null!, _run = null!, _recenter = null!;
    private Button _resume = null!, _controls = null!, _atlas = null!, _back = null!;
    private ExplorationJoystick _joystick = null!;
    private Vector2 _movementOrigin;
    /// <summary>
    /// Each holds the index of the finger that owns the stick or the camera. Null means free, so at
    /// most one finger steers and one looks at a time.
    /// </summary>
    private int? _movementFinger, _cameraFinger;
    private bool _built, _runToggled, _controlsShowing, _memoryShowing;
    private bool _reduceMotion;
    private int _found;
    private bool _interactionEnabled;
    /// <summary>
    /// Seconds left before the notice hides. `_Process` counts it down.
    /// </summary>
    private double _noticeRemaining;
    /// <summary>
    /// Time at which the last Android back request finished. It drives the 200 ms debounce in
    /// `HandleAndroidBack`.
    /// </summary>
    private ulong? _lastAndroidBackTicksMsec;
    private bool _handlingAndroidBack;
    /// <summary>
    /// Callback handed to `ShowMemory`. `DismissMemory` runs it once and clears it.
    /// </summary>
    private System.Action? _memoryDismissed;

    /// <summary>
    /// A Shield finger is tracked but does nothing. It keeps a stray touch from later taking the
    /// stick or camera, and its release is ignored.
    /// </summary>
    private enum FingerKind { Movement, Camera, Button, Shield }
    private sealed record Finger(FingerKind Kind, Button? Button = null);

    public override void _Ready()
    {
        Name = "ExplorationHud";
        // `Always` keeps input and the notice fade running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The root ignores the mouse, so clicks on empty HUD area fall through to whatever lies
        // below.
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = FantasyTheme.Get();
        // Starts as touch only when a touchscreen exists. `ProcessTouch` turns it on at the first
        // touch, and nothing here turns it off again.
        TouchMode = DisplayServer.IsTouchscreenAvailable();
        // `Build` runs before `_built` is set. This lets `Refresh` and `Layout` return early if
        // anything triggers them during construction.
        Build();
        _built = true;
        Resized += Layout;
        Refresh();
        Layout();
    }

    public void Configure(string bondName, bool reduceMotion)
    {
        // A blank or whitespace-only name falls back to the default.
        _bondName = string.IsNullOrWhiteSpace(bondName) ? "EOS" : bondName;
        _reduceMotion = reduceMotion;
        SetMeta("reduce_motion", reduceMotion);
        if (_built) Refresh();
    }

    public void SetObjective(string text)
    {
        _objectiveText = text;
        if (_built) _objective.Text = text;
    }

    public void SetProgress(int found, int total)
    {
        // The total is at least 1 and `found` is clamped into [0, total]. For example, (15, 12)
        // shows 12 / 12, and (3, 0) shows 1 / 1.
        _total = System.Math.Max(1, total);
        _found = System.Math.Clamp(found, 0, _total);
        if (_built) _progress.Text = $"Odłamki Szczeliny · {_found} / {_total}";
    }

    public void SetInteraction(string text, bool enabled)
    {
        _interactionText = text; _interactionEnabled = enabled;
        if (_built) RefreshInteraction();
    }

    public void Notify(string text)
    {
        // Unlike the objective, notice text is not cached, so a call made before `_Ready` is
        // dropped.
        if (!_built) return;
        _notification.Text = text;
        // Restarting the timer and the opacity lets a new notice cut off an earlier one mid-fade.
        _noticeRemaining = 4.5;
        _notice.Visible = true;
        _notice.Modulate = Colors.White;
        // Notice placement depends on the narrow or wide quest height, so it is recomputed here.
        Layout();
    }

    public void DismissNotification()
    {
        _noticeRemaining = 0;
        if (_built) _notice.Visible = false;
    }
    public void SetLocked(bool locked)
    { _locked = locked; if (locked) ReleaseTouches(); if (_built) Refresh(); }

    /// Shared Esc/START behavior: the exploration world remains alive behind the pause.
    public void SetPaused(bool paused)
    {
        // Repeating the current state is a no-op, so `PauseChanged` fires only on real changes.
        if (Paused == paused) return;
        // Unpausing during a memory goes through `DismissMemory`. That clears the memory flag,
        // calls back into this method, and then runs the stored callback.
        if (!paused && _memoryShowing) { DismissMemory(); return; }
        Paused = paused;
        // Any pause change returns the modal to its main page.
        _controlsShowing = false;
        ReleaseTouches();
        if (_built)
        {
            Refresh();
            Layout();
            // Pausing gives keyboard and gamepad focus to the resume button. Unpausing clears GUI
            // focus so no hidden modal button keeps it.
            if (paused) _resume.GrabFocus(); else GetViewport().GuiReleaseFocus();
        }
        PauseChanged?.Invoke(paused);
    }

    /// <summary>
    /// Reuses the pause modal as a memory page. It raises `PauseChanged(true)` only if the game was
    /// not already paused. A second call before dismissal replaces the stored callback without
    /// running it.
    /// </summary>
    public void ShowMemory(string text, System.Action dismissed)
    {
        DismissNotification();
        _memoryDismissed = dismissed;
        _memoryShowing = true;
        _controlsShowing = false;
        var enteringPause = !Paused;
        Paused = true;
        ReleaseTouches();
        // The body is set here because `Refresh` leaves `_modalBody` untouched while a memory is
        // showing.
        if (_built) { _modalBody.Text = text; Refresh(); Layout(); _back.GrabFocus(); }
        if (enteringPause) PauseChanged?.Invoke(true);
    }

    private void Build()
    {
        // Children draw in insertion order. The shade and modal are added last, so they cover
        // every HUD element.
        _quest = Panel("CurrentJourney", PanelKind.Status, FantasyTokens.Gold); AddChild(_quest);
        var content = new Control { MouseFilter = MouseFilterEnum.Ignore }; _quest.AddChild(content);
        var zone = Label("ZIEMIA  /  CEL PODRÓŻY", TextRole.Metadata, FantasyTokens.Earth);
        zone.Position = new(16, 10); zone.Size = new(260, 22); content.AddChild(zone);
        _objective = Label(_objectiveText, TextRole.Body); _objective.AutowrapMode = TextServer.AutowrapMode.WordSmart; content.AddChild(_objective);
        _progress = Label("", TextRole.Caption, FantasyTokens.GoldBright); content.AddChild(_progress);
        _progress.TooltipText = "Rift Shards — echa rozproszone w lesie";
        // This label alone passes mouse input, so its tooltip can appear while every other label
        // ignores the mouse.
        _progress.MouseFilter = MouseFilterEnum.Pass;
        _bond = Label("", TextRole.Caption); _bond.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; content.AddChild(_bond);
        content.AddChild(new ExplorationOrnament { Name = "QuestGoldFiligree", MouseFilter = MouseFilterEnum.Ignore });
        _pause = Button("PauseExploration", "Ⅱ", () => SetPaused(true), ButtonVariant.CompactIcon);
        _pause.TooltipText = "Pauza · Esc"; AddChild(_pause);
        // The callback re-checks lock, pause and enablement, because `Disabled` does not reflect
        // `Paused` and the E key path bypasses the button.
        _interact = Button("EarthInteraction", "", () => { if (!_locked && !Paused && _interactionEnabled) InteractRequested?.Invoke(); }, ButtonVariant.Primary);
        _interact.MouseDefaultCursorShape = CursorShape.PointingHand;
        _interact.SetMeta("magic_cursor", "INTERACT");
        AddChild(_interact);
        // In toggle mode `ButtonPressed` has already flipped when `Pressed` fires, and `ToggleRun`
        // reads that state.
        _run = Button("TouchRun", "Bieg", ToggleRun, ButtonVariant.Secondary); _run.ToggleMode = true; AddChild(_run);
        _recenter = Button("RecenterCamera", "◎", () => RecenterRequested?.Invoke(), ButtonVariant.CompactIcon);
        _recenter.TooltipText = "Wyśrodkuj kamerę · R";
        AddChild(_recenter);
        _joystick = new ExplorationJoystick { Name = "GoldenMovementSigil", MouseFilter = MouseFilterEnum.Ignore }; AddChild(_joystick);
        _hint = Label("WASD  Ruch    E  Działaj    Shift  Bieg    R  Kamera", TextRole.Caption);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart; _hint.HorizontalAlignment = HorizontalAlignment.Center; AddChild(_hint);
        _cameraHint = Label("ROZEJRZYJ SIĘ", TextRole.Caption, new Color(FantasyTokens.Gold, .7f));
        _cameraHint.HorizontalAlignment = HorizontalAlignment.Center; AddChild(_cameraHint);
        _notice = Panel("DiscoveryNotification", PanelKind.Tooltip, FantasyTokens.Earth); _notice.Visible = false; AddChild(_notice);
        _notification = Label("", TextRole.Secondary, FantasyTokens.GoldBright); _notification.HorizontalAlignment = HorizontalAlignment.Center;
        _notification.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var noticeContent = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _notice.AddChild(noticeContent);
        noticeContent.AddChild(_notification);

        // The shade stops mouse input, so while paused, clicks cannot reach HUD controls
        // underneath.
        _shade = new ColorRect { Name = "WorldVisiblePauseShade", Color = new Color(.025f, .045f, .07f, .46f), MouseFilter = MouseFilterEnum.Stop, Visible = false }; AddChild(_shade);
        _shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _modal = Panel("EarthPauseSanctuary", PanelKind.Modal, FantasyTokens.Gold); _modal.MouseFilter = MouseFilterEnum.Stop; _modal.Visible = false; AddChild(_modal);
        _modalContent = new Control { MouseFilter = MouseFilterEnum.Ignore }; _modal.AddChild(_modalContent);
        _modalContent.AddChild(new ExplorationOrnament { Name = "SanctuaryGoldFiligree", MouseFilter = MouseFilterEnum.Ignore, Emphasized = true });
        _modalTitle = Label("Chwila wytchnienia", TextRole.Heading); _modalTitle.HorizontalAlignment = HorizontalAlignment.Center; _modalTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart; _modalContent.AddChild(_modalTitle);
        _modalBody = Label("Las czeka na Twój powrót.", TextRole.Body);
        _modalBody.AutowrapMode = TextServer.AutowrapMode.WordSmart; _modalBody.HorizontalAlignment = HorizontalAlignment.Center; _modalContent.AddChild(_modalBody);
        _resume = Button("ResumeEarth", "Wznów podróż", () => SetPaused(false), ButtonVariant.Primary);
        _controls = Button("EarthControls", "Sterowanie", ShowControls, ButtonVariant.Secondary);
        // Fingers are dropped before the atlas request is raised.
        _atlas = Button("ReturnToAtlas", "Wróć do atlasu", () => { ReleaseTouches(); AtlasRequested?.Invoke(); }, ButtonVariant.Ghost);
        _back = Button("CloseEarthOverlay", "Wróć", HandleBack, ButtonVariant.Primary);
        foreach (var b in new[] { _resume, _controls, _atlas, _back }) _modalContent.AddChild(b);
        // `_back` is outside the ring. `Refresh` points its focus links at itself, because it is
        // the only action on its pages.
        SetFocusRing(_resume, _controls, _atlas);
    }

    private static PanelContainer Panel(string name, PanelKind kind, Color accent)
    {
        var panel = new PanelContainer { Name = name, MouseFilter = MouseFilterEnum.Ignore };
        using var style = FantasyTheme.Panel(kind, accent);
        // Keeps the themed RGB but sets alpha to .77 for status panels and .94 for all others.
        style.BgColor = new Color(style.BgColor, kind == PanelKind.Status ? .77f : .94f);
        panel.AddThemeStyleboxOverride("panel", style); return panel;
    }
    private static Label Label(string text, TextRole role, Color? color = null)
    { var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore }; FantasyTheme.StyleLabel(l, role, color); return l; }
    private Button Button(string name, string text, System.Action action, ButtonVariant variant)
    {
        var b = new Button { Name = name, Text = text }; FantasyTheme.StyleButton(b, variant);
        // `Dictionary.Add` throws if a button is registered twice, and `Build` registers each one
        // exactly once.
        b.Pressed += action; _buttons.Add(b); _actions.Add(b, action); return b;
    }

    // Each button names its neighbors, so Up/Down and Tab wrap around the pause actions.
    private static void SetFocusRing(params Button[] buttons)
    {
        // Indices wrap both ways. With three buttons, i = 0 gets previous (0 + 3 − 1) % 3 = 2 and
        // next 1, and i = 2 gets next 0.
        for (var i = 0; i < buttons.Length; i++)
        {
            var previous = buttons[(i + buttons.Length - 1) % buttons.Length];
            var next = buttons[(i + 1) % buttons.Length];
            buttons[i].FocusNeighborTop = buttons[i].GetPathTo(previous);
            buttons[i].FocusNeighborBottom = buttons[i].GetPathTo(next);
            buttons[i].FocusPrevious = buttons[i].GetPathTo(previous);
            buttons[i].FocusNext = buttons[i].GetPathTo(next);
        }
    }

    private void ToggleRun()
    {
        // A touch release flips the toggle with `SetPressedNoSignal` before calling this action,
        // so both the touch and the mouse paths read the new state here.
        _runToggled = _run.ButtonPressed;
        FantasyTheme.StyleButton(_run, ButtonVariant.Secondary, null, _runToggled);
        _run.Text = _runToggled ? "Bieg ✓" : "Bieg";
    }

    private void Refresh()
    {
        if (!_built) return;
        _objective.Text = _objectiveText; _progress.Text = $"Odłamki Szczeliny · {_found} / {_total}";
        _bond.Text = "Główna więź · " + _bondName;
        // The pause button and the quest card hide while the modal is up.
        _pause.Disabled = _locked || Paused; _pause.Visible = !Paused; _quest.Visible = !Paused;
        _joystick.Visible = TouchMode && !Paused && !_locked;
        // The stick, run and recenter controls and the camera hint appear only in touch mode while
        // unlocked and unpaused. The keyboard hint takes the opposite touch-mode condition.
        _run.Visible = _recenter.Visible = TouchMode && !Paused && !_locked;
        _run.Disabled = _recenter.Disabled = _locked || Paused;
        _hint.Visible = !TouchMode && !Paused && !_locked;
        _cameraHint.Visible = TouchMode && !Paused && !_locked;
        _shade.Visible = _modal.Visible = Paused;
        // The main page shows resume, controls and atlas. The controls and memory pages show only
        // the back button.
        _resume.Visible = _controls.Visible = _atlas.Visible = Paused && !_controlsShowing && !_memoryShowing;
        _back.Visible = Paused && (_controlsShowing || _memoryShowing);
        _modalTitle.Text = _memoryShowing ? "Echo pamięci" : _controlsShowing ? "Sterowanie" : "Chwila wytchnienia";
        _back.Text = _memoryShowing ? "Zachowaj echo" : "Wróć do pauzy";
        if (!_memoryShowing)
            _modalBody.Text = _controlsShowing
                ? "WASD / Lewy drążek · Ruch\nShift · Bieg     E / A · Działaj\nMysz / Prawy drążek · Rozejrzyj się\nR · Kamera     Esc / Start · Pauza\n\nDotyk: lewy znak prowadzi EOS.\nPrzesuń prawą stronę, by się rozejrzeć.\nBieg, ◎ i złoty przycisk są pod ręką."
                : "Las czeka na Twój powrót.\nTwoja podróż trwa tutaj.";
        // Tab and Shift+Tab stay on the back button, because it is the only action on its pages.
        _back.FocusNext = _back.GetPathTo(_back);
        _back.FocusPrevious = _back.GetPathTo(_back);
        RefreshInteraction();
    }

    private void RefreshInteraction()
    {
        // Locking keeps the interaction prompt visible but disabled, while pausing hides it.
        _interact.Visible = !Paused && _interactionEnabled;
        _interact.Disabled = _locked || !_interactionEnabled;
        // The key hint is added only when the HUD is not in touch mode.
        _interact.Text = TouchMode ? _interactionText : "E  ·  " + _interactionText;
    }

    /// <summary>
    /// Widths below 700 px use the narrow layout. Example at 640 px: inset 14, quest width min(548,
    /// 612) = 548, height 160. At 1280 px: inset 22, width min(510, 1236) = 510, height 116.
    /// </summary>
    private void Layout()
    {
        if (!_built) return;
        // Before the control has a size, the viewport size is used instead, so the first layout
        // still lands on screen.
        var s = Size; if (s.X < 1 || s.Y < 1) s = GetViewportRect().Size;
        var narrow = s.X < 700;
        _hint.Text = narrow ? "WASD · Ruch    E · Działaj    Esc · Pauza" : "WASD  Ruch    E  Działaj    Shift  Bieg    R  Kamera";
        _hint.AddThemeFontSizeOverride("font_size", 14);
        _modalTitle.AddThemeFontSizeOverride("font_size", narrow ? 25 : 28);
        var inset = narrow ? 14f : 22f;
        var questWidth = System.Math.Min(narrow ? s.X - 92 : 510, s.X - inset * 2);
        var questHeight = narrow ? 160f : 116f;
        Place(_quest, inset, inset, questWidth, questHeight);
        _objective.Position = new(16, 34); _objective.Size = new(questWidth - 32, narrow ? 78 : 46);
        _progress.Position = new(16, narrow ? 117 : 86); _progress.Size = new(narrow ? questWidth - 32 : 200, 22);
        _bond.Position = new(narrow ? 16 : 222, narrow ? 138 : 86); _bond.Size = new(narrow ? questWidth - 32 : questWidth - 238, 20);
        Place(_pause, s.X - inset - 52, inset, 52, 52);
        var noticeWidth = System.Math.Min(440f, s.X - inset * 2);
        // The x position centres a 440 px notice but never goes left of the inset. At 400 px wide:
        // width min(440, 372) = 372 and x = max(14, −20) = 14.
        Place(_notice, System.Math.Max(inset, (s.X - 440) / 2), inset + questHeight + 16, noticeWidth, narrow ? 82 : 62);
        Place(_notification, 14, 10, noticeWidth - 28, narrow ? 62 : 42);
        if (TouchMode)
        {
            Place(_joystick, inset + 4, s.Y - 174 - inset, 144, 144);
            // The touch column starts just right of centre. At 1280 px: columnX = 647 and width =
            // 1280 − 647 − 22 = 611.
            var columnX = s.X * .5f + 7; var columnWidth = s.X - columnX - inset;
            Place(_interact, columnX, s.Y - inset - (narrow ? 224 : 190), columnWidth, narrow ? 100 : 66);
            // The run button leaves 66 px for the 52 px recenter button plus a gap, but is never
            // narrower than 64 px.
            Place(_run, columnX, s.Y - inset - 108, System.Math.Max(64, columnWidth - 66), 52);
            Place(_recenter, s.X - inset - 52, s.Y - inset - 108, 52, 52);
            Place(_cameraHint, columnX, s.Y - inset - (narrow ? 269 : 239), columnWidth, 24);
        }
        else { var interactWidth = System.Math.Min(370, s.X - inset * 2); Place(_interact, (s.X - interactWidth) / 2, s.Y - 112, interactWidth, 58); }
        Place(_hint, inset, s.Y - 36, s.X - inset * 2, 22);
        var noteWidth = System.Math.Min(490, s.X - inset * 2);
        // Height depends on the page and is capped to the screen minus both insets.
        var noteHeight = System.Math.Min(_memoryShowing ? 440 : _controlsShowing ? 450 : 370, s.Y - inset * 2);
        Place(_modal, (s.X - noteWidth) / 2, (s.Y - noteHeight) / 2, noteWidth, noteHeight);
        Place(_modalTitle, 24, 30, noteWidth - 48, 42);
        Place(_modalBody, 28, 90, noteWidth - 56, _controlsShowing ? 240 : _memoryShowing ? noteHeight - 190 : 65);
        var actionWidth = noteWidth - 56;
        // The main-page buttons sit at fixed offsets from 179 to 351 px. Back is anchored 80 px
        // above the modal's bottom.
        Place(_resume, 28, 179, actionWidth, 52); Place(_controls, 28, 243, actionWidth, 48);
        Place(_atlas, 28, 303, actionWidth, 48); Place(_back, 28, noteHeight - 80, actionWidth, 52);
    }

    private static void Place(Control control, float x, float y, float width, float height)
    { control.Position = new(x, y); control.Size = new(width, height); }

    private void ShowControls()
    { _controlsShowing = true; Refresh(); Layout(); _back.GrabFocus(); }

    /// <summary>
    /// Resolves in priority order: close the memory, leave the controls page, resume, and otherwise
    /// pause if unlocked. Escape therefore both opens and closes the pause menu.
    /// </summary>
    private void HandleBack()
    {
        if (_memoryShowing) { DismissMemory(); return; }
        // Focus returns to the controls button that opened the page.
        if (_controlsShowing) { _controlsShowing = false; Refresh(); Layout(); _controls.GrabFocus(); return; }
        if (Paused) SetPaused(false);
        else if (!_locked) SetPaused(true);
    }

    private void DismissMemory()
    {
        // The callback is taken and cleared before unpausing, so listeners get
        // `PauseChanged(false)` before the callback runs.
        var dismissed = _memoryDismissed; _memoryDismissed = null;
        _memoryShowing = false; SetPaused(false); dismissed?.Invoke();
    }

    public override void _Process(double delta)
    {
        if (_noticeRemaining <= 0 || !_built) return;
        _noticeRemaining -= delta;
        if (_noticeRemaining <= 0) { _notice.Visible = false; return; }
        // The last .45 s fades linearly: at .09 s left, alpha is .09 / .45 = .2. With reduced
        // motion the notice stays opaque until it hides.
        if (!_reduceMotion && _noticeRemaining < .45)
            _notice.Modulate = new Color(1, 1, 1, (float)(_noticeRemaining / .45));
    }

    public override void _Input(InputEvent input)
    {
        // `_Input` runs before GUI handling, so touches are consumed here and buttons respond only
        // through `ProcessTouch`. In touch mode, mouse events with device −1, which Godot uses for
        // mouse events emulated from touch, are swallowed to avoid a second press.
        if (input is InputEventScreenTouch touch) { ProcessTouch(touch.Index, touch.Pressed, touch.Position); GetViewport().SetInputAsHandled(); }
        else if (input is InputEventScreenDrag drag) { ProcessDrag(drag.Index, drag.Position, drag.Relative); GetViewport().SetInputAsHandled(); }
        else if (TouchMode && input.Device == -1 && input is InputEventMouse) GetViewport().SetInputAsHandled();
    }

    public override void _UnhandledInput(InputEvent input)
    {
        // Key auto-repeat is ignored, so holding Escape does not toggle pause repeatedly.
        if (!_built || (input is InputEventKey echoed && echoed.Echo)) return;
        // The `ui_cancel` action, a physical Escape key and gamepad Start all route to
        // `HandleBack`.
        if (input.IsActionPressed("ui_cancel", false, false)
            || input is InputEventKey { Pressed: true, PhysicalKeycode: Key.Escape }
            || input is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.Start })
        {
            HandleBack(); GetViewport().SetInputAsHandled(); return;
        }
        // Gameplay keys stop here while locked or paused, but back handling above still works.
        if (_locked || Paused) return;
        // E or A is marked handled even with no enabled interaction, so it never reaches other
        // handlers.
        if (input is InputEventKey { Pressed: true, PhysicalKeycode: Key.E } or InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.A })
        {
            if (_interactionEnabled) InteractRequested?.Invoke();
            GetViewport().SetInputAsHandled();
        }
        else if (input is InputEventKey { Pressed: true, PhysicalKeycode: Key.R })
        {
            RecenterRequested?.Invoke(); GetViewport().SetInputAsHandled();
        }
    }

    private void HandleAndroidBack()
    {
        var now = Time.GetTicksMsec();
        // Re-entrant calls and repeats within 200 ms of the last finish are dropped. A back at
        // 1000 ms is handled, one at 1150 ms is ignored, and one at 1250 ms is handled if the
        // first took negligible time.
        if (_handlingAndroidBack || (_lastAndroidBackTicksMsec is { } last && now - last < 200)) return;
        _handlingAndroidBack = true;
        // The timestamp is taken in `finally`, so the window counts from the end of handling even
        // if `HandleBack` throws.
        try { HandleBack(); }
        finally { _lastAndroidBackTicksMsec = Time.GetTicksMsec(); _handlingAndroidBack = false; }
    }

    public override void _Notification(int what)
    {
        // Godot sends this notification for the Android back button or gesture.
        if (what == NotificationWMGoBackRequest && _built) HandleAndroidBack();
        // After losing focus, release events may never arrive, so every finger is dropped.
        if (what == NotificationApplicationFocusOut) ReleaseTouches();
    }

    public void ProcessTouch(int index, bool pressed, Vector2 position)
    {
        // Public so touches can also be fed in directly. The first touch switches the HUD into
        // touch mode and rebuilds its layout.
        if (!_built) return;
        if (!TouchMode) { TouchMode = true; MagicCursor.Instance?.EnterTouchMode(); Refresh(); Layout(); }
        else MagicCursor.Instance?.EnterTouchMode();
        if (!pressed)
        {
            // Only a finger that registered on press can release anything.
            if (!_fingers.Remove(index, out var finger)) return;
            if (finger.Kind == FingerKind.Movement) { _movementFinger = null; MoveVector = Vector2.Zero; _joystick.Value = Vector2.Zero; }
            else if (finger.Kind == FingerKind.Camera) _cameraFinger = null;
            else if (finger.Kind == FingerKind.Button && finger.Button is { } b)
            {
                _buttonOwners.Remove(b); var isToggle = b.ToggleMode; if (!isToggle) b.SetPressedNoSignal(false);
                // Like a normal click, the action fires only if the finger lifts inside a still
                // visible, enabled button. Toggle buttons flip their state first.
                if (!b.Disabled && b.IsVisibleInTree() && b.GetGlobalRect().HasPoint(position))
                {
                    if (isToggle) b.SetPressedNoSignal(!b.ButtonPressed);
                    _actions[b]();
                }
            }
            return;
        }
        // A second press for an index already tracked is ignored.
        if (_fingers.ContainsKey(index)) return;
        // Buttons are tested even while locked or paused, so the modal buttons stay usable by
        // touch.
        foreach (var b in _buttons) if (b.IsVisibleInTree() && !b.Disabled && b.GetGlobalRect().HasPoint(position))
        {
            if (_buttonOwners.ContainsKey(b)) _fingers[index] = new(FingerKind.Shield);
            else { _fingers[index] = new(FingerKind.Button, b); _buttonOwners[b] = index; if (!b.ToggleMode) b.SetPressedNoSignal(true); }
            return;
        }
        // While locked or paused, a touch that misses every button is shielded.
        if (_locked || Paused) { _fingers[index] = new(FingerKind.Shield); return; }
        var s = Size;
        // The lower-left area steers movement; the right side below the quest card turns the camera.
        if (position.X < s.X * .48f && position.Y > s.Y * .48f && _movementFinger is null)
        {
            // The stick is relative to where the finger landed, not to the drawn sigil.
            _movementFinger = index; _movementOrigin = position; _fingers[index] = new(FingerKind.Movement); MoveVector = Vector2.Zero; _joystick.Value = Vector2.Zero;
        }
        else if (position.X >= s.X * .45f && position.Y > 165 && _cameraFinger is null) { _cameraFinger = index; _fingers[index] = new(FingerKind.Camera); }
        else _fingers[index] = new(FingerKind.Shield);
    }

    public void ProcessDrag(int index, Vector2 position, Vector2 relative)
    {
        if (!_fingers.TryGetValue(index, out var finger) || _locked || Paused) return;
        // The offset is divided by 54 px and capped to length 1. An offset of (27, 0) gives (0.5,
        // 0), and (108, 0) gives (2, 0), capped to (1, 0).
        if (finger.Kind == FingerKind.Movement) { MoveVector = ((position - _movementOrigin) / 54f).LimitLength(1); _joystick.Value = MoveVector; }
        else if (finger.Kind == FingerKind.Camera) CameraDragged?.Invoke(relative);
    }

    private void ReleaseTouches()
    {
        // Non-toggle buttons track a pressed touch visually; releasing the
        // controller must revert them so they cannot lodge stuck-pressed.
        foreach (var owned in _buttonOwners.Keys)
            if (GodotObject.IsInstanceValid(owned) && !owned.ToggleMode)
                owned.SetPressedNoSignal(false);
        _buttonOwners.Clear();
        // Running is cancelled along with every finger, and the run button's look and label are
        // reset to off below.
        _fingers.Clear(); _movementFinger = _cameraFinger = null; MoveVector = Vector2.Zero; _runToggled = false;
        if (_built) { _joystick.Value = Vector2.Zero; _run.SetPressedNoSignal(false); _run.Text = "Bieg"; FantasyTheme.StyleButton(_run, ButtonVariant.Secondary); }
    }

    /// <summary>
    /// Layout is unsubscribed to match the subscription made in `_Ready`.
    /// </summary>
    public override void _ExitTree() { ReleaseTouches(); Resized -= Layout; }
}
