/*
 * Runs the first-character creation screen: it builds the whole UI in code, lets the player type a
 * name and pick hair, hair colour, outfit and aura, and shows a live portrait preview. Each name
 * edit or choice goes through RefreshPreview, which validates the name, enables or disables the
 * confirm button and rebinds the portrait. Confirming commits an avatar through EosCreationSession
 * and swaps the form for a success view. If a session already holds an avatar, that view appears
 * at once. The flags _completed and _transitionPending gate every handler, so edits and scene
 * changes are ignored after commit or while a scene switch is queued.
 */
using Godot;
using System;
using System.Collections.Generic;
using Valberex.Domain;
using Valberex.Eos;

namespace Valberex.UI.Eos;

public partial class CreateEosController : Control
{
    /// <summary>
    /// One id per controller instance, so every preview avatar and the committed avatar share the
    /// same identity.
    /// </summary>
    private readonly Guid _draftId = Guid.NewGuid();
    /// <summary>
    /// Collects every button made through ActionButton, including tabs and choice buttons, in
    /// creation order; RebuildFocus filters it, and _focus[0] is the first appearance tab because
    /// the tabs are built first.
    /// </summary>
    private readonly List<Button> _focus = new();
    /// <summary>
    /// Index matches the category passed to SelectCategory: 0 hair, 1 outfit, 2 aura.
    /// </summary>
    private readonly List<VBoxContainer> _sheets = new();
    private EosRitualPortrait _portrait = null!;
    private LineEdit _name = null!;
    private Label _heading = null!;
    private Label _validation = null!;
    private Label _successName = null!;
    private Label _successAppearance = null!;
    private Label _nextStage = null!;
    private VBoxContainer _form = null!;
    private VBoxContainer _success = null!;
    private PanelContainer _panel = null!;
    private GridContainer _hairRows = null!;
    private GridContainer _composition = null!;
    private Label _choiceHint = null!;
    private Button _next = null!;
    private Button _back = null!;
    private Button _continue = null!;
    private Tween _birth = null!;
    /// <summary>
    /// The four appearance fields start at enum value 0, matching the first button of each row,
    /// which starts pressed.
    /// </summary>
    private HairStyle _hair;
    private HairColor _hairColor;
    private OutfitStyle _outfit;
    private AuraStyle _aura;
    /// <summary>
    /// Set by ShowSuccess; once true, tab, choice and name handlers return early.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Set by Go while a deferred scene change is queued, and cleared only if that change fails.
    /// </summary>
    private bool _transitionPending;

    public override void _Ready()
    {
        Theme = Design.FantasyTheme.Get();
        // The shade uses the theme background colour at 78% opacity.
        GetNode<ColorRect>("Shade").Color = new Color(Design.FantasyTokens.Background, .78f);
        var content = GetNode<VBoxContainer>("Scroll/Margin/Content");
        content.AddThemeConstantOverride("separation", 8);
        content.AddChild(Text("VALBEREX  /  TWOJA PIERWSZA OBECNOŚĆ", 12, Design.FantasyTokens.Gold));
        _heading = Text("Świat czeka na twoje imię.", 30, Design.FantasyTokens.Text); _heading.Name = "Heading";
        content.AddChild(_heading);
        content.AddChild(Text("Nadaj EOS oblicze i imię.", 16, Design.FantasyTokens.Muted));
        _composition = new GridContainer { Name = "CharacterStage", Columns = 1, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        _composition.AddThemeConstantOverride("h_separation", 24);
        _composition.AddThemeConstantOverride("v_separation", 8);
        content.AddChild(_composition);
        // Motion is reduced only when "--reduce-motion" appears among the user command-line
        // arguments; BeginBirth reads this to shorten its fades.
        _portrait = new EosRitualPortrait { Name = "EosPreview", SizeFlagsHorizontal = SizeFlags.ExpandFill, ReduceMotion = Array.Exists(OS.GetCmdlineUserArgs(), argument => argument == "--reduce-motion") };
        _composition.AddChild(_portrait);
        _panel = new PanelContainer { Name = "IdentityPanel", SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        using (var panel = Design.FantasyTheme.Panel(Design.PanelKind.Hero, Design.FantasyTokens.Ether, 16)) _panel.AddThemeStyleboxOverride("panel", panel);
        _composition.AddChild(_panel);
        var identity = new VBoxContainer();
        identity.AddThemeConstantOverride("separation", 8);
        _panel.AddChild(identity);
        _form = new VBoxContainer { Name = "Form" };
        _form.AddThemeConstantOverride("separation", 8);
        identity.AddChild(_form);
        _name = new LineEdit { Name = "NameInput", PlaceholderText = "Jak woła cię Valberex?", CustomMinimumSize = new Vector2(0, 48), Alignment = HorizontalAlignment.Center };
        _form.AddChild(_name);
        Design.FantasyTheme.StyleInput(_name);
        _validation = Text("", 16, Design.FantasyTokens.Muted);
        _validation.Name = "Validation";
        _form.AddChild(_validation);
        var tabs = new HBoxContainer { Name = "AppearanceTabs" };
        tabs.AddThemeConstantOverride("separation", 8);
        _form.AddChild(tabs);
        var tabGroup = new ButtonGroup();
        var tabLabels = new[] { "WŁOSY", "STRÓJ", "AURA" };
        for (int tab = 0; tab < tabLabels.Length; tab++)
        {
            // The for-loop variable is shared across iterations, so this copy gives each Pressed
            // lambda its own tab index.
            int category = tab;
            var button = ChoiceButton("AppearanceTab" + tab, tabLabels[tab]);
            button.ButtonGroup = tabGroup;
            button.ButtonPressed = tab == 0;
            button.Pressed += () => SelectCategory(category);
            tabs.AddChild(button);
        }
        _choiceHint = Text("", 16, Design.FantasyTokens.Muted);
        _choiceHint.Name = "AppearanceDescription";
        _form.AddChild(_choiceHint);
        var sheets = new VBoxContainer { Name = "AppearanceSheets" };
        _form.AddChild(sheets);
        foreach (string key in new[] { "Hair", "Outfit", "Aura" })
        {
            var sheet = new VBoxContainer { Name = key + "Sheet" };
            sheet.AddThemeConstantOverride("separation", 6);
            sheets.AddChild(sheet);
            _sheets.Add(sheet);
        }

        _hairRows = new GridContainer { Name = "HairRibbons" };
        _hairRows.AddThemeConstantOverride("h_separation", 8);
        _hairRows.AddThemeConstantOverride("v_separation", 6);
        _sheets[0].AddChild(_hairRows);
        // The casts assume each enum's first three values follow the label order, since the
        // pressed index becomes the enum value.
        AddChoices(_hairRows, "Hair", new[] { "Fale", "Warkocz", "Krótko" }, i => _hair = (HairStyle)i);
        AddChoices(_hairRows, "HairColor", new[] { "Srebro", "Obsydian", "Miedź" }, i => _hairColor = (HairColor)i);
        AddChoices(_sheets[1], "Outfit", new[] { "Noc", "Astralny", "Szkarłat" }, i => _outfit = (OutfitStyle)i);
        AddChoices(_sheets[2], "Aura", new[] { "Eter", "Ogień", "Woda" }, i => _aura = (AuraStyle)i);
        _next = ActionButton("NextButton", "PRZYJMIJ TO OBLICZE");
        _next.Disabled = true;
        _form.AddChild(_next);
        _next.Pressed += CompleteCreation;
        _name.TextChanged += _ => RefreshPreview();
        _name.TextSubmitted += _ => CompleteCreation();

        _success = new VBoxContainer { Name = "Success", Visible = false };
        _success.AddThemeConstantOverride("separation", 10);
        identity.AddChild(_success);
        _successName = Text("", 26, Design.FantasyTokens.Text);
        _successName.Name = "CreatedName";
        _success.AddChild(_successName);
        _successAppearance = Text("", 16, Design.FantasyTokens.Muted);
        _successAppearance.Name = "CreatedAppearance";
        _success.AddChild(_successAppearance);
        _success.AddChild(Text("To dopiero początek. Valberex chce cię poznać.", 16, Design.FantasyTokens.Text));
        _continue = ActionButton("ContinueButton", "USŁYSZ GŁOS ŚWIATA");
        _success.AddChild(_continue);
        _nextStage = Text("", 16, Design.FantasyTokens.Danger);
        _nextStage.Name = "NextStage";
        _success.AddChild(_nextStage);
        // Go refuses this button until _completed is true.
        _continue.Pressed += () => Go(EosCreationSession.DestinationScene, _continue);

        _back = ActionButton("BackButton", "POWRÓT");
        _back.CustomMinimumSize = new Vector2(160, 48);
        _back.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        content.AddChild(_back);
        _back.Pressed += ReturnToMenu;
        // Lets keyboard or gamepad focus scroll the focused control into view.
        GetNode<ScrollContainer>("Scroll").FollowFocus = true;
        // Shows the hair sheet and builds the first focus ring before any early return.
        SelectCategory(0);
        Resized += ResizeComposition;
        ResizeComposition();
        // An identity already committed in this session skips the form and the fade-in and goes
        // straight to the success view.
        if (EosCreationSession.Current is { } existing)
        {
            ShowSuccess(existing);
            return;
        }

        RefreshPreview();
        // On touch devices focus starts on the first appearance tab instead of the name input.
        if (DisplayServer.IsTouchscreenAvailable()) _focus[0].GrabFocus();
        else _name.GrabFocus();
        BeginBirth();
    }

    // Keeps the birth ceremony readable from a narrow portrait to a wide desktop window.
    private void ResizeComposition()
    {
        var view = GetViewportRect().Size;
        // Example for a 1280×720 window: wide, two columns, composition min(1040, 1232)=1040,
        // panel min(500, 1184×.48≈568)=500, portrait height clamp(396, 310, 480)=396 and width
        // min(420, ≈521)=420.
        bool wide = view.X >= 800f;
        _composition.Columns = wide ? 2 : 1;
        _composition.CustomMinimumSize = new Vector2(Mathf.Min(wide ? 1040f : 720f, Mathf.Max(280f, view.X - 48f)), 0);
        _panel.CustomMinimumSize = new Vector2(wide ? Mathf.Min(500f, (view.X - 96f) * .48f) : Mathf.Max(280f, view.X - 48f), 0);
        _hairRows.Columns = 1;
        _choiceHint.Visible = wide;
        float requiredPortraitHeight = wide ? Mathf.Clamp(view.Y * .55f, 310f, 480f) : Mathf.Clamp(view.Y * .31f, 210f, 320f);
        // Short phone/tablet windows need the complete oval and immediate access to the name input.
        if (view.Y <= 540f) requiredPortraitHeight = Mathf.Max(requiredPortraitHeight, view.Y * .72f);
        _portrait.CustomMinimumSize = new Vector2(wide ? Mathf.Min(420f, (view.X - 96f) * .44f) : 0, requiredPortraitHeight);
        _heading.AddThemeFontSizeOverride("font_size", view.X < 560f ? 25 : 30);
    }

    // Reveals EOS before presenting the creation form, following the emotional ritual structure.
    private void BeginBirth()
    {
        // The "birth_active" meta stays true until the tween's final callback, or until
        // CompleteCreation clears it.
        SetMeta("birth_active", true);
        _portrait.Modulate = new Color(1, 1, 1, 0);
        _panel.Modulate = new Color(1, 1, 1, 0);
        // Kills any earlier tween, so repeated calls never run two fades at once.
        ReleaseBirth();
        _birth = CreateTween();
        // Tween steps run one after another: the portrait fades in over 0.75 s, then the panel
        // over 0.25 s; with reduced motion each takes 0.01 s.
        _birth.TweenProperty(_portrait, "modulate:a", 1.0, _portrait.ReduceMotion ? .01 : .75).SetTrans(Tween.TransitionType.Sine);
        _birth.TweenProperty(_panel, "modulate:a", 1.0, _portrait.ReduceMotion ? .01 : .25);
        _birth.TweenCallback(Callable.From(() => SetMeta("birth_active", false)));
    }

    // Switches between visible appearance groups while preserving each group's selected option.
    private void SelectCategory(int category)
    {
        // Also guarded here because tab buttons stay wired after the form is hidden.
        if (_completed || _transitionPending) return;
        for (int sheet = 0; sheet < _sheets.Count; sheet++) _sheets[sheet].Visible = sheet == category;
        var tabs = _form.GetNode<HBoxContainer>("AppearanceTabs");
        for (int child = 0; child < tabs.GetChildCount(); child++)
        {
            var button = tabs.GetChild<Button>(child);
            button.ButtonPressed = child == category;
            Design.FantasyTheme.StyleButton(button, Design.ButtonVariant.Choice, Design.FantasyTokens.Ether, child == category);
        }
        // Category 0 and any unexpected value both fall to the hair hint.
        _choiceHint.Text = category switch
        {
            1 => "Płaszcz, który niesie twoją obecność.",
            2 => "Esencja porusza się razem z tobą.",
            _ => "Światło splata się z twoimi włosami.",
        };
        SetMeta("appearance_category", category);
        RebuildFocus();
    }

    // Builds a compact custom-sprite choice row without using theme tokens as asset names.
    private void AddChoices(Node parent, string key, string[] labels, Action<int> select)
    {
        var row = new HBoxContainer { Name = key + "Choices", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        // Each row gets its own group, so the hair style and hair colour rows in the same sheet
        // each keep one selection.
        var group = new ButtonGroup();
        for (int i = 0; i < labels.Length; i++)
        {
            // Per-iteration copy so each lambda records its own index instead of the loop's final
            // value.
            int choice = i;
            var button = ChoiceButton(key + i, labels[i]);
            button.ButtonGroup = group;
            button.ButtonPressed = i == 0;
            StyleAppearanceChoice(button, i == 0);
            // The hair colour names are longer than their sibling choices; give that
            // row extra width and keep its label readable.
            if (key == "HairColor" && i == 1) button.SizeFlagsStretchRatio = 1.2f;
            button.TooltipText = key == "HairColor" ? "Kolor włosów: " + labels[i] : labels[i];
            button.Pressed += () =>
            {
                if (_completed || _transitionPending) return;
                select(choice);
                // Restyles only this row, leaving the other rows' highlights unchanged.
                for (int child = 0; child < row.GetChildCount(); child++)
                    StyleAppearanceChoice(row.GetChild<Button>(child), child == choice);
                RefreshPreview();
            };
            row.AddChild(button);
        }
        parent.AddChild(row);
    }

    // Styles an appearance choice; hair colour choices get a fixed font size and no wrapping.
    private static void StyleAppearanceChoice(Button button, bool selected)
    {
        Design.FantasyTheme.StyleButton(button, Design.ButtonVariant.Choice, Design.FantasyTokens.Ether, selected);
        // The prefix check matches only "HairColor0".."HairColor2"; hair style buttons such as
        // "Hair0" do not start with it.
        if (!button.Name.ToString().StartsWith("HairColor", StringComparison.Ordinal)) return;
        button.AddThemeFontSizeOverride("font_size", 16);
        button.AutowrapMode = TextServer.AutowrapMode.Off;
    }
    private Button ChoiceButton(string name, string text)
    {
        var button = ActionButton(name, text);
        button.ToggleMode = true;
        Design.FantasyTheme.StyleButton(button, Design.ButtonVariant.Choice, Design.FantasyTokens.Ether, false);
        return button;
    }
    private Button ActionButton(string name, string text)
    {
        var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(0, 48), SizeFlagsHorizontal = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.All };
        // Registering here is what makes a button reachable by RebuildFocus.
        _focus.Add(button);
        // Only the buttons named "NextButton" and "ContinueButton" get the primary style; all
        // others are secondary.
        Design.FantasyTheme.StyleButton(button, name == "NextButton" || name == "ContinueButton" ? Design.ButtonVariant.Primary : Design.ButtonVariant.Secondary);
        return button;
    }

    // Rebuilds only the currently visible controls so hidden choices cannot trap keyboard navigation.
    private void RebuildFocus()
    {
        var controls = new List<Control>();
        if (_name is not null && _name.IsVisibleInTree()) controls.Add(_name);
        controls.AddRange(_focus.FindAll(button => button.IsVisibleInTree() && !button.Disabled));
        for (int i = 0; i < controls.Count; i++)
        {
            // Links the controls in a ring; with three controls, index 2 goes next to (2+1)%3=0,
            // and index 0 goes back to (0−1+3)%3=2. With no controls the loop does nothing, and a
            // single control links to itself.
            controls[i].FocusNext = controls[i].GetPathTo(controls[(i + 1) % controls.Count]);
            controls[i].FocusPrevious = controls[i].GetPathTo(controls[(i - 1 + controls.Count) % controls.Count]);
        }
    }

    private void RefreshPreview()
    {
        if (_completed || _transitionPending) return;
        // The enable state of the confirm button depends only on this check.
        bool valid = EosAvatar.IsValidDisplayName(_name.Text);
        _next.Disabled = !valid;
        _validation.Text = valid ? "Twoje imię jest gotowe." : "Imię: od 2 do 24 znaków.";
        // An invalid name previews under the placeholder "EOS", so a partial name never appears on
        // the portrait.
        _portrait.Bind(CreateAvatar(valid ? _name.Text : "EOS"));
        // Called because enabling or disabling _next changes which buttons join the focus ring.
        RebuildFocus();
    }

    /// <summary>
    /// Every avatar takes the same draft id plus the currently selected appearance fields.
    /// </summary>
    private EosAvatar CreateAvatar(string name) => new(_draftId, name, 1, _hair, _outfit, _aura, _hairColor);

    // Commits identity through the application layer before exposing irreversible success.
    private void CompleteCreation()
    {
        // Checks the name again because TextSubmitted fires from the name field even while _next
        // is disabled.
        if (_completed || _transitionPending || !EosAvatar.IsValidDisplayName(_name.Text)) return;
        var avatar = CreateAvatar(_name.Text);
        var result = EosCreationSession.CommitIdentity(avatar);
        // A failed commit shows the session's error and leaves the form editable.
        if (!result.Success) { _validation.Text = result.Error; return; }
        ReleaseBirth();
        // Forces full opacity because the fade may be killed partway, and its callback that clears
        // "birth_active" will then never run.
        _panel.Modulate = Colors.White;
        _portrait.Modulate = Colors.White;
        SetMeta("birth_active", false);
        ShowSuccess(avatar);
        _portrait.React(Domain.Element.Ether);
    }

    private void ShowSuccess(EosAvatar avatar)
    {
        // Set first so any handler running after this point does nothing.
        _completed = true;
        _heading.Text = "EOS GOTOWY";
        _form.Hide();
        _success.Show();
        _successName.Text = avatar.DisplayName;
        // Hair style is shown as a 1-based number (enum value 0 shows "Styl 1"), while the other
        // fields show their enum names.
        _successAppearance.Text = $"Włosy: Styl {(int)avatar.HairStyle + 1} · {avatar.HairColor}\nStrój: {avatar.OutfitStyle}\nAura: {avatar.AuraStyle}";
        _portrait.Bind(avatar);
        _continue.GrabFocus();
        // Runs after the form is hidden, so the ring holds only visible success and back buttons.
        RebuildFocus();
    }

    public override void _Input(InputEvent @event)
    {
        // Accepts the ui_cancel action or a raw Escape press, skipping key-repeat echoes, and
        // marks the event handled so no other node reacts.
        if (@event.IsActionPressed("ui_cancel") || (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape))
        { GetViewport().SetInputAsHandled(); ReturnToMenu(); }
    }
    public override void _Notification(int what)
    {
        // The node-ready check matters because _back, which ReturnToMenu passes to Go, is created
        // only in _Ready.
        if (what == NotificationWMGoBackRequest && IsNodeReady()) ReturnToMenu();
    }
    private void ReturnToMenu() => Go("res://scenes/ui/MainMenu.tscn", _back);

    // Locks navigation during scene loading and resets transient state if the switch fails.
    private void Go(string path, Button source)
    {
        // Because && binds tighter than ||, this returns when a switch is pending, or when
        // Continue is pressed before completion.
        if (_transitionPending || source == _continue && !_completed) return;
        _transitionPending = true; source.Disabled = true;
        Callable.From(() =>
        {
            // The change is deferred out of the current signal or input callback; returning on
            // Error.Ok leaves the button disabled while the scene goes away.
            if (GetTree().ChangeSceneToFile(path) == Error.Ok) return;
            _transitionPending = false; source.Disabled = false;
            // The failure message goes to whichever view is visible: the success view after
            // commit, otherwise the form.
            if (_completed) _nextStage.Text = "Świat nie otworzył kolejnego przejścia. Spróbuj ponownie.";
            else _validation.Text = "Przejście jest chwilowo niedostępne. Spróbuj ponownie.";
        }).CallDeferred();
    }

    // Releases the scene-owned tween even if the player leaves the ceremony before it ends.
    private void ReleaseBirth()
    {
        var birth = _birth;
        // The field is cleared before killing the tween, so a repeat call sees null and returns.
        _birth = null!;
        if (birth is null) return;
        // Kills only while the engine object still exists, then always disposes the C# wrapper.
        if (GodotObject.IsInstanceValid(birth)) birth.Kill();
        birth.Dispose();
    }
    public override void _ExitTree()
    {
        SetProcess(false);
        // Unsubscribes so no resize can reach controls of a scene that has left the tree.
        Resized -= ResizeComposition;
        ReleaseBirth();
    }
    private static Label Text(string value, int size, Color color)
    {
        var label = new Label { Text = value };
        // Size picks the role: 25 and above is a heading, 16–24 body, smaller sizes a caption.
        Design.FantasyTheme.StyleLabel(label, size >= 25 ? Design.TextRole.Heading : size >= 16 ? Design.TextRole.Body : Design.TextRole.Caption, color);
        // Sizes 14 and 15 are raised to 16 yet keep the caption role; for example, 15 draws at 16
        // as a caption, while 12 stays 12.
        label.AddThemeFontSizeOverride("font_size", size >= 14 && size < 16 ? 16 : size);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        return label;
    }
}
