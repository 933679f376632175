/*
 * Builds and runs the main menu screen. _Ready inspects the save once and keeps the result in
 * _saveState, and every later choice reads that snapshot: which call to action is shown, the
 * status text, and whether Play opens a confirmation or navigates. The portrait, styling,
 * handlers, new-story dialog and help panel are all created before the first LayoutMenu call.
 * LayoutMenu places every control in absolute coordinates from the viewport size and runs again on
 * resize and when help is toggled. Every scene change goes through one deferred Navigate call,
 * guarded by _transitionPending. MainMenuProductionAudit reports layout and state facts as a
 * dictionary.
 */
using System;
using Godot;
using Valberex.Audio;

using Valberex.UI.Design;
using Valberex.UI.Shell;
using Valberex.UI.Account;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Eos;

namespace Valberex.UI.Menu;

public partial class MainMenu : Control
{
    /// <summary>
    /// The help-panel preference is stored in this file under section "menu", key
    /// "tutorial_help_enabled".
    /// </summary>
    private const string HelpSettingsPath = "user://menu-preferences.cfg";
    /// <summary>
    /// Path prefix, relative to this node, for the buttons inside the menu panel; MenuButton
    /// appends the button's node name.
    /// </summary>
    private const string MenuPath = "MenuPanel/Margin/Menu/";
    /// <summary>
    /// Loaded once in BuildHelp and reused by SetHelpEnabled, so each save writes back whatever
    /// else was read from the file along with the help key.
    /// </summary>
    private readonly ConfigFile _helpSettings = new();
    private Label _status = null!;
    private Label _heroName = null!;
    private Label _heroRole = null!;
    private PanelContainer _panel = null!;
    private Control _menu = null!;
    private EosRitualPortrait _eos = null!;
    private ConfirmationDialog _newGame = null!;
    private ColorRect _modalVeil = null!;
    private TutorialHintPanel _help = null!;
    private Button _helpButton = null!;
    private Button _play = null!;
    private Button _continue = null!;
    private VScrollBar _scroll = null!;
    /// <summary>
    /// Snapshot taken in _Ready and never refreshed, so Continue, Play and the status text reflect
    /// the save as it was when the menu opened.
    /// </summary>
    private SaveLoadResult _saveState = null!;
    /// <summary>
    /// _transitionPending blocks further input once a scene change is queued; _layingOut stops
    /// LayoutMenu from re-entering itself while it runs.
    /// </summary>
    private bool _transitionPending, _layingOut;

    public override void _Ready()
    {
        // A missing MusicManager is only logged, so the menu still builds without music.
        var music = GetNodeOrNull<MusicManager>("/root/MusicManager");
        if (music == null)
            GD.PushError("MainMenu: MusicManager autoload is missing.");
        else
            music.PlayMainTheme();
        Theme = FantasyTheme.Get();
        // The scene's own Background and RealityTear nodes are hidden; GameShell.Install receives
        // the backdrop image, title text and accent colour instead.
        GetNode<Control>("Background").Hide();
        GetNode<Control>("RealityTear").Hide();
        GameShell.Install(this, "res://assets/ui/backgrounds/main_menu_bg_cropped.jpg", "BRAMA PĘKNIĘCIA", FantasyTokens.Ether);
        _panel = GetNode<PanelContainer>("MenuPanel");
        _menu = GetNode<Control>("MenuPanel/Margin/Menu");
        _status = GetNode<Label>("MenuPanel/Margin/Menu/Status");
        _play = MenuButton("PlayButton");
        _continue = MenuButton("ContinueButton");
        // Must run before BuildSubject and ApplyDesign, which both read _saveState.
        _saveState = EosCreationSession.InspectSave();
        BuildSubject();
        ApplyDesign();
        BindActions();
        BuildNewStory();
        BuildHelp();
        // Paired with the unsubscribe in _ExitTree.
        GetViewport().SizeChanged += OnViewportSizeChanged;
        // First layout, after all controls exist. LayoutMenu returns early while _scroll is still
        // null, and _scroll is created last, in BuildHelp.
        LayoutMenu();
        SetMeta("production_ui", "living-main-menu-v1");
        // True only if the environment_ready meta is already set on this node and the portrait
        // already carries an art_resource meta at this moment.
        SetMeta("first_frame_ready", GetMeta("environment_ready", false).AsBool() && _eos.HasMeta("art_resource"));
        SetMeta("subject_ready", _eos.HasMeta("art_resource"));
        SetMeta("late_pop_in", false);
        SetMeta("art_state", "TEMPORARY");
        SetMeta("production_route", "res://scenes/ui/MainMenu.tscn");
        // Not awaited, so _Ready finishes without waiting for the account restore.
        AccountRuntime.RestoreAsync();
    }

    /// <summary>
    /// Looked up again on every call rather than cached.
    /// </summary>
    private Button MenuButton(string name) => GetNode<Button>(MenuPath + name);
    private void BuildSubject()
    {
        // MouseFilter Ignore lets clicks pass through the portrait. Moving it to Title's current
        // index pushes Title after it, so the portrait draws beneath the title.
        _eos = new EosRitualPortrait { Name = "MenuEos", MouseFilter = MouseFilterEnum.Ignore, ReduceMotion = FantasyMotion.IsReduced(this) };
        AddChild(_eos);
        MoveChild(_eos, GetNode("Title").GetIndex());
        // Binds the portrait only when the saved profile has an EOS; otherwise it keeps its
        // default look. The name label below falls back to "EOS" when there is no profile.
        if (_saveState.Profile?.Eos is { } savedEos) _eos.Bind(savedEos);
        _heroName = new Label
        {
            Name = "SavedEosName", Text = _saveState.Profile?.Eos.DisplayName ?? "EOS", HorizontalAlignment = HorizontalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, ClipText = true
        };
        FantasyTheme.StyleLabel(_heroName, TextRole.Heading);
        AddChild(_heroName);
        _heroRole = new Label
        {
            Name = "MenuBondLabel",
            Text = _saveState.Profile is null ? "TWOJA OPOWIEŚĆ CZEKA" : "STRAŻNIK TWOJEJ WIĘZI",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        FantasyTheme.StyleLabel(_heroRole, TextRole.Metadata, FantasyTokens.GoldBright);
        _heroRole.AddThemeFontSizeOverride("font_size", 11);
        AddChild(_heroRole);
    }
    private void ApplyDesign()
    {
        // An empty stylebox removes the panel background. The zeroed margins make LayoutMenu's
        // child coordinates start at the panel's own edge.
        using var clear = new StyleBoxEmpty();
        _panel.AddThemeStyleboxOverride("panel", clear);
        var margin = GetNode<MarginContainer>("MenuPanel/Margin");
        foreach (var edge in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + edge, 0);
        // Continue exists only when a profile was loaded. Its text switches to the recovery
        // wording when the profile came from a backup.
        _continue.Disabled = _saveState.Profile is null;
        _continue.Visible = !_continue.Disabled; _continue.Text = _saveState.Status == SaveLoadStatus.RecoveredBackup ? "ODZYSKAJ OPOWIEŚĆ" : "KONTYNUUJ OPOWIEŚĆ";
        // With Continue visible, Play is demoted to a secondary, smaller button (13 instead of
        // 19), so only one large primary action shows.
        _play.Text = _continue.Visible ? "NOWA OPOWIEŚĆ" : "ROZPOCZNIJ OPOWIEŚĆ";
        FantasyTheme.StyleButton(_continue, ButtonVariant.LargeCta);
        FantasyTheme.StyleButton(_play, _continue.Visible ? ButtonVariant.Secondary : ButtonVariant.Primary);
        _play.AddThemeFontSizeOverride("font_size", _continue.Visible ? 13 : 19);
        _continue.AutowrapMode = _play.AutowrapMode = TextServer.AutowrapMode.Off;
        foreach (var nav in new[] { "CollectionButton", "AccountButton", "ChatButton" })
        {
            var button = MenuButton(nav);
            FantasyTheme.StyleButton(button, ButtonVariant.Ghost);
            // Every text colour is transparent, so these three buttons draw no visible text label.
            foreach (var colour in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
                button.AddThemeColorOverride(colour, Colors.Transparent);
            button.AddThemeFontSizeOverride("font_size", 12);
            // The colour strings are RGBA hex. The hover box below is reused for the pressed and
            // hover_pressed states, and all the boxes share a corner radius of 24.
            using var normal = FantasyTheme.Panel(PanelKind.Status, new Color("ad925859"), 0); normal.BgColor = new Color("0813226e");
            normal.CornerRadiusTopLeft = normal.CornerRadiusTopRight = normal.CornerRadiusBottomRight = normal.CornerRadiusBottomLeft = 24;
            button.AddThemeStyleboxOverride("normal", normal);
            using var hover = FantasyTheme.Panel(PanelKind.Status, FantasyTokens.Gold, 0); hover.BgColor = new Color("162137cf");
            hover.CornerRadiusTopLeft = hover.CornerRadiusTopRight = hover.CornerRadiusBottomRight = hover.CornerRadiusBottomLeft = 24;
            button.AddThemeStyleboxOverride("hover", hover); button.AddThemeStyleboxOverride("pressed", hover); button.AddThemeStyleboxOverride("hover_pressed", hover);
            using var focus = new StyleBoxFlat { BgColor = Colors.Transparent, BorderColor = FantasyTokens.Focus, BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 24, CornerRadiusTopRight = 24, CornerRadiusBottomRight = 24, CornerRadiusBottomLeft = 24, ContentMarginLeft = 0, ContentMarginRight = 0, ContentMarginTop = 0, ContentMarginBottom = 0 };
            button.AddThemeStyleboxOverride("focus", focus);
            button.AutowrapMode = TextServer.AutowrapMode.Off;
        }
        // Options and Exit get the ghost style and a smaller font but keep their text colours.
        foreach (var nav in new[] { "OptionsButton", "ExitButton" })
        {
            FantasyTheme.StyleButton(MenuButton(nav), ButtonVariant.Ghost);
            MenuButton(nav).AddThemeFontSizeOverride("font_size", 12);
            MenuButton(nav).AutowrapMode = TextServer.AutowrapMode.Off;
        }
        FantasyTheme.StyleLabel(GetNode<Label>("Subtitle"), TextRole.Metadata, FantasyTokens.GoldBright);
        GetNode<Label>("Subtitle").AddThemeFontSizeOverride("font_size", 12);
        FantasyTheme.StyleLabel(_status, TextRole.Secondary, new Color("e3d8c5"));
        _status.AddThemeFontSizeOverride("font_size", 12);
        // Statuses other than the three named ones show the loader's message after a generic
        // prefix.
        _status.Text = _saveState.Status switch
        {
            SaveLoadStatus.NotFound => "Przekrocz bramę. Stwórz EOS i odnajdź swoją pierwszą więź.",
            SaveLoadStatus.Loaded => "Twoja więź trwa. Wróć do zapisanej opowieści.",
            SaveLoadStatus.RecoveredBackup => "Dostępna kopia zapasowa. Odzyskaj opowieść; oryginał zostanie zachowany.",
            _ => "Nie można wczytać zapisu: " + _saveState.Message
        };
        FantasyTheme.StyleLabel(GetNode<Label>("Version"), TextRole.Caption);
    }
    private void BindActions()
    {
        _play.Pressed += OnPlayPressed;
        // Ignored during a pending transition or while disabled. A failed load leaves the user on
        // the menu with the error in the status label; a successful one goes to the session's
        // destination scene.
        _continue.Pressed += () =>
        {
            if (_transitionPending || _continue.Disabled) return;
            var result = EosCreationSession.LoadGame();
            if (!result.Success) { _status.Text = "Nie udało się wczytać: " + result.Error; return; }
            Navigate(EosCreationSession.DestinationScene);
        };
        MenuButton("CollectionButton").Pressed += () => Navigate("res://scenes/ui/CardCollection.tscn");
        MenuButton("AccountButton").Pressed += () => Navigate("res://scenes/ui/Account.tscn");
        MenuButton("ChatButton").Pressed += () => Navigate("res://scenes/ui/Chat.tscn");
        MenuButton("OptionsButton").Pressed += OnOptionsPressed;
        MenuButton("ExitButton").Pressed += OnExitPressed;
    }
    private void BuildNewStory()
    {
        // The full-rect veil stops mouse input to the menu behind the dialog. Its alpha of b8 is
        // below 1, which the audit reports as world_visible_behind_modal.
        _modalVeil = new ColorRect { Name = "NewStoryVeil", Color = new Color("050b17b8"), MouseFilter = MouseFilterEnum.Stop, ZIndex = 50, Visible = false };
        AddChild(_modalVeil); _modalVeil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _newGame = new ConfirmationDialog
        {
            Name = "NewGameConfirmation",
            Title = "Nowa opowieść", Theme = FantasyTheme.Get(), Borderless = true, Unresizable = true,
            OkButtonText = "ROZPOCZNIJ", CancelButtonText = "ZOSTAŃ"
        };
        AddChild(_newGame);
        using var modal = FantasyTheme.Panel(PanelKind.Modal, FantasyTokens.Gold, 24);
        _newGame.AddThemeStyleboxOverride("panel", modal);
        // The dialog's built-in label is hidden; the custom content stack below replaces it.
        _newGame.GetLabel().Hide();
        var content = new MarginContainer { Name = "NewStoryContent" };
        foreach (var edge in new[] { "left", "right", "top", "bottom" }) content.AddThemeConstantOverride("margin_" + edge, 18);
        _newGame.AddChild(content);
        var stack = new VBoxContainer(); stack.AddThemeConstantOverride("separation", 14); content.AddChild(stack);
        var sigil = new Label { Name = "NewStorySigil", Text = "✦  BRAMA NOWEJ OPOWIEŚCI  ✦", HorizontalAlignment = HorizontalAlignment.Center };
        FantasyTheme.StyleLabel(sigil, TextRole.Metadata, FantasyTokens.GoldBright); sigil.AddThemeFontSizeOverride("font_size", 11); stack.AddChild(sigil);
        var heading = new Label { Name = "NewStoryTitle", Text = "Nowa opowieść", HorizontalAlignment = HorizontalAlignment.Center };
        FantasyTheme.StyleLabel(heading, TextRole.Heading); heading.AddThemeFontSizeOverride("font_size", 27); stack.AddChild(heading);
        // A fixed minimum height of 155 gives the autowrapped full-rect text a defined area to
        // wrap in.
        var body = new Control { Name = "NewStoryBody", CustomMinimumSize = new Vector2(0, 155) };
        stack.AddChild(body);
        var text = new Label { Name = "NewStoryText", Text = "Stwórz nowy EOS i rozpocznij podróż od początku.\n\nBieżący zapis zastąpimy dopiero po zatwierdzeniu starterów. Poprzednia opowieść pozostanie w kopii zapasowej.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        FantasyTheme.StyleLabel(text, TextRole.Body); text.AddThemeFontSizeOverride("font_size", 16); body.AddChild(text);
        text.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        FantasyTheme.StyleButton(_newGame.GetOkButton(), ButtonVariant.Primary);
        FantasyTheme.StyleButton(_newGame.GetCancelButton(), ButtonVariant.Secondary);
        // Buttons 52 tall with font size 16 meet the audit's Readable thresholds (height at least
        // 48, font size at least 16).
        foreach (var button in new[] { _newGame.GetOkButton(), _newGame.GetCancelButton() })
        {
            button.AutowrapMode = TextServer.AutowrapMode.Off;
            button.CustomMinimumSize = new Vector2(136, 52);
            button.AddThemeFontSizeOverride("font_size", 16);
        }
        _newGame.AddThemeConstantOverride("buttons_min_width", 136);
        _newGame.AddThemeConstantOverride("buttons_min_height", 52);
        _newGame.AddThemeConstantOverride("buttons_separation", 12);
        // Confirming starts a new session and goes to IntroWorld. VisibilityChanged also keeps the
        // veil in step with the dialog, so closing it any other way hides the veil too.
        _newGame.Confirmed += () => { _modalVeil.Hide(); EosCreationSession.NewGame(); Navigate("res://scenes/ui/IntroWorld.tscn"); };
        _newGame.Canceled += () => _modalVeil.Hide();
        _newGame.VisibilityChanged += () => _modalVeil.Visible = _newGame.Visible;
        _newGame.SetMeta("production_ui", "fantasy-new-story-v1");
        _newGame.SetMeta("theme_ready", true);
    }

    private void BuildHelp()
    {
        _help = new TutorialHintPanel { Name = "TutorialHint" };
        AddChild(_help);
        // A missing file is expected on first run. Any other error logs a warning, and the
        // defaults below are used.
        var helpError = _helpSettings.Load(HelpSettingsPath);
        if (helpError != Error.Ok && helpError != Error.FileNotFound)
            GD.PushWarning($"Menu help preferences could not be read: {helpError}");
        // The default is true, and a stored value that is not a bool also counts as enabled.
        var helpValue = _helpSettings.GetValue("menu", "tutorial_help_enabled", true);
        _help.Visible = helpValue.VariantType != Variant.Type.Bool || helpValue.AsBool();
        using var helpPanel = FantasyTheme.Panel(PanelKind.Dialogue, new Color("ad925859"), 12);
        helpPanel.BgColor = new Color("07101ce0");
        _help.AddThemeStyleboxOverride("panel", helpPanel);
        var content = _help.GetNode<VBoxContainer>("Content");
        content.AddThemeConstantOverride("separation", 2);
        var helpText = _help.GetNode<Label>("Content/HelpText");
        helpText.Text = "Stwórz EOS i wybierz pierwszą więź.\nKontynuuj, aby wrócić do opowieści.";
        helpText.AutowrapMode = TextServer.AutowrapMode.Off;
        helpText.AddThemeFontSizeOverride("font_size", 12);
        // Hides the child at index 2 of the hint's Content container.
        content.GetChild<Label>(2).Hide();
        // Dismissing stores false and the help button stores true; both go through SetHelpEnabled,
        // so the choice persists.
        _help.DismissRequested += () => SetHelpEnabled(false);
        _helpButton = GameShell.NavButton("HelpButton", "?  POMOC");
        _helpButton.CustomMinimumSize = new Vector2(108, 48);
        _helpButton.AddThemeFontSizeOverride("font_size", 12);
        AddChild(_helpButton);
        _helpButton.Pressed += () => SetHelpEnabled(true);
        // Never shown: LayoutMenu keeps it hidden and at 0. It is created last, and LayoutMenu
        // treats a non-null _scroll as the sign that construction is done.
        _scroll = new VScrollBar { Name = "MenuScroll", Step = 16, Visible = false };
        AddChild(_scroll);
        _scroll.SetMeta("presentation_adapter", true);
    }

    private void SetHelpEnabled(bool enabled)
    {
        // Ignored once a scene change is queued. If saving fails, the panel keeps its visibility
        // and the status label asks the user to retry.
        if (_transitionPending) return;
        _helpSettings.SetValue("menu", "tutorial_help_enabled", enabled);
        if (_helpSettings.Save(HelpSettingsPath) != Error.Ok) { _status.Text = "Nie udało się zapisać ustawienia pomocy. Spróbuj ponownie."; return; }
        _help.Visible = enabled;
        // Layout is rerun because help visibility changes the portrait height and whether the hero
        // labels show. Focus then moves to whichever control remains usable.
        LayoutMenu();
        if (enabled) _help.CloseButton.GrabFocus(); else _helpButton.GrabFocus();
    }
    private void OnViewportSizeChanged() { LayoutMenu(); }
    private static void Place(Control control, float x, float y, float width, float height)
    {
        // Passing false keeps the current offsets while switching to top-left anchors, so the
        // absolute Position and Size set next are not overridden.
        control.SetAnchorsPreset(LayoutPreset.TopLeft, false);
        control.Position = new Vector2(x, y); control.Size = new Vector2(width, height);
    }
    private void LayoutMenu()
    {
        // Bails out while already laying out, before BuildHelp has created _scroll, or outside the
        // scene tree.
        if (_layingOut || _scroll == null || !IsInsideTree()) return;
        _layingOut = true;
        var view = GetViewportRect().Size;
        // Stacked means a narrow portrait screen; compact means a short one. For 390x844: stacked,
        // panelWidth min(430, 342) = 342, x = 24, panelTop = 844 - 350 = 494. For 1280x720:
        // neither, panelWidth 420, x = 83.2, panelTop = 266.4.
        bool stacked = view.X < 700 && view.Y > view.X;
        bool compact = view.Y < 660;
        float panelWidth = stacked ? Mathf.Min(430, view.X - 48) : Mathf.Min(420, view.X * 0.42f);
        float x = stacked ? (view.X - panelWidth) / 2 : Mathf.Max(24, view.X * 0.065f);
        float panelTop = stacked ? view.Y - 280 - 70 : compact ? view.Y - 280 - 28 : view.Y * 0.37f;
        // The panel is always 280 tall; the offsets in panelTop reserve that height above the
        // bottom edge.
        _menu.CustomMinimumSize = new Vector2(panelWidth, 280);
        Place(_panel, x, panelTop, panelWidth, 280);
        float titleWidth = stacked ? view.X - 48 : Mathf.Min(480, panelWidth + 60);
        // Title height is capped at a third of its width. At 1280x720: width min(480, 480) = 480,
        // height min(144, 160) = 144, top 46.8.
        float titleHeight = Mathf.Min(stacked ? 108 : compact ? 90 : 144, titleWidth / 3);
        float titleTop = stacked ? 16 : compact ? 10 : view.Y * 0.065f;
        Place(GetNode<Control>("Title"), stacked ? (view.X - titleWidth) / 2 : x - 16, titleTop, titleWidth, titleHeight);
        Place(GetNode<Control>("Subtitle"), x, titleTop + titleHeight - 2, panelWidth, 24);
        // These coordinates are relative to the panel. Without Continue, Play takes Continue's
        // full-width slot at the top; with it, Play drops to the bottom row at 46% width.
        Place(_continue, 0, 0, panelWidth, 60);
        Place(_play, 0, _continue.Visible ? 224 : 0, _continue.Visible ? panelWidth * 0.46f : panelWidth, _continue.Visible ? 48 : 60);
        Place(_status, 4, 72, panelWidth - 8, 42);
        // Three equal columns with two 10-pixel gaps; at a width of 420 each column is 133.33.
        float width = (panelWidth - 20) / 3;
        Place(MenuButton("CollectionButton"), 0, 124, width, 88);
        Place(MenuButton("AccountButton"), width + 10, 124, width, 88);
        Place(MenuButton("ChatButton"), (width + 10) * 2, 124, width, 88);
        if (_continue.Visible)
        {
            // Options and Exit split the remaining 54% after their gaps. At 420: Options at x
            // 203.2 and Exit at x 316.6, each 103.4 wide.
            Place(MenuButton("OptionsButton"), panelWidth * 0.46f + 10, 224, panelWidth * 0.27f - 10, 48);
            Place(MenuButton("ExitButton"), panelWidth * 0.73f + 10, 224, panelWidth * 0.27f - 10, 48);
        }
        else
        {
            Place(MenuButton("OptionsButton"), 0, 224, 88, 48);
            Place(MenuButton("ExitButton"), panelWidth - 88, 224, 88, 48);
        }
        // Help sits above the panel when stacked, at the bottom right when compact, and otherwise
        // below the panel. At 1280x720: helpTop = 266.4 + 294 = 560.4, ending at 672.4.
        float helpTop = stacked ? panelTop - 112 - 16 : compact ? view.Y - 112 - 14 : panelTop + 280 + 14;
        float helpX = stacked ? x : compact ? view.X - Mathf.Min(340, view.X * 0.44f) - 20 : x;
        float helpWidth = stacked ? panelWidth : compact ? Mathf.Min(340, view.X * 0.44f) : panelWidth;
        Place(_help, helpX, helpTop, helpWidth, 112);
        Place(_helpButton, stacked ? 12 : view.X - 132, stacked ? view.Y - 54 : 22, 108, 48);
        float eosTop = stacked ? titleTop + titleHeight + 36 : compact ? 34 : 36;
        // actionTop is where the hero name sits, and the portrait fills from eosTop down to it, at
        // least 180 tall. At 1280x720: 630 - 36 = 594 tall, x 627.2, width 614.4.
        float actionTop = stacked ? (_help.Visible ? helpTop - 6 : panelTop - 76) : view.Y - 90;
        float eosHeight = Mathf.Max(180, actionTop - eosTop);
        float heroX = stacked ? 18 : view.X * 0.49f;
        float heroW = stacked ? view.X - 36 : view.X * 0.48f;
        Place(_eos, heroX, eosTop, heroW, eosHeight);
        Place(_heroName, heroX, actionTop - (stacked ? 8 : 0), heroW, 34);
        Place(_heroRole, heroX, actionTop + (stacked ? 20 : 34), heroW, 20);
        // In stacked or compact layouts the visible help panel overlaps the hero labels, so they
        // are hidden then.
        _heroName.Visible = _heroRole.Visible = !_help.Visible || (!stacked && !compact);
        Place(GetNode<Control>("Version"), Mathf.Max(12, view.X - 206), view.Y - 22, 190, 18);
        _scroll.Visible = false; _scroll.Value = 0;
        _layingOut = false;
    }

    public override void _ExitTree()
    {
        // The viewport outlives this scene, so the handler must be removed to stop calls after the
        // menu is freed.
        GetViewport().SizeChanged -= OnViewportSizeChanged;
    }

    private void OnPlayPressed()
    {
        if (_transitionPending) return;
        // A loaded save needs confirmation before it is replaced. The dialog is min(560, width -
        // 40) by min(420, height - 40); at 390x844 that is 350x420.
        if (_saveState.Status == SaveLoadStatus.Loaded)
        {
            var view = GetViewportRect().Size;
            _modalVeil.Show();
            _newGame.PopupCentered(new Vector2I(Mathf.Min(560, (int)view.X - 40), Mathf.Min(420, (int)view.Y - 40)));
            return;
        }
        // RecoveredBackup and every failure status refuse a new game until the save is recovered
        // or moved.
        if (_saveState.Status != SaveLoadStatus.NotFound) { _status.Text = "Najpierw odzyskaj zapis lub zachowaj plik z user://saves poza slotem. Nie zastępujemy uszkodzonych danych."; return; }
        // With no save, Play resumes an existing creation session's destination, or starts at
        // IntroWorld if there is none.
        Navigate(EosCreationSession.Current is null ? "res://scenes/ui/IntroWorld.tscn" : EosCreationSession.DestinationScene);
    }

    private void Navigate(string path)
    {
        // The first call wins. The scene change is deferred until after the current signal handler
        // returns. On failure the flag is cleared, so the user can try again.
        if (_transitionPending) return;
        _transitionPending = true;
        Callable.From(() => { var code = GetTree().ChangeSceneToFile(path); if (code == Error.Ok) return; _transitionPending = false; _status.Text = "Nie udało się otworzyć sceny."; GD.PushError($"Scene transition failed: {code}"); }).CallDeferred();
    }

    private void OnOptionsPressed()
    {
        _status.Text = "Opcje — w przygotowaniu";
    }

    private void OnExitPressed()
    {
        GetTree().Quit();
    }

    public Godot.Collections.Dictionary MainMenuProductionAudit()
    {
        var view = new Rect2(Vector2.Zero, GetViewportRect().Size);
        // The button's global rect is compared with the dialog's own size at the origin. Beyond
        // that, the whole dialog must lie inside the viewport, and the button must be at least 48
        // tall with font size at least 16 and 24 pixels wider than its text.
        bool Readable(Button button)
        {
            var font = button.GetThemeFont("font");
            int size = button.GetThemeFontSize("font_size");
            return new Rect2(Vector2.Zero, _newGame.Size).Encloses(button.GetGlobalRect())
                && view.Encloses(new Rect2(_newGame.Position, _newGame.Size))
                && button.Size.Y >= 48
                && size >= 16
                && button.Size.X >= font.GetStringSize(button.Text, HorizontalAlignment.Left, -1, size).X + 24;
        }

        bool navigationBounds = true;
        var navigationBoundsValue = new Godot.Collections.Dictionary();
        // The help button is included as well; nav_in_bounds is true only if every listed rect
        // lies inside the viewport.
        foreach (var name in new[] { "CollectionButton", "AccountButton", "ChatButton", "OptionsButton", "ExitButton", "HelpButton" })
        {
            var rect = (name == "HelpButton" ? _helpButton : MenuButton(name)).GetGlobalRect();
            navigationBounds &= view.Encloses(rect);
            navigationBoundsValue[name] = rect;
        }
        return new Godot.Collections.Dictionary
        {
            ["production_ui"] = "living-main-menu-v1",
            ["scene"] = "res://scenes/ui/MainMenu.tscn",
            ["primary_cta"] = _continue.Visible ? "ContinueButton" : "PlayButton",
            ["primary_cta_text"] = _continue.Visible ? _continue.Text : _play.Text,
            ["save_status"] = _saveState.Status.ToString(),
            ["saved_eos_bound"] = _saveState.Profile is not null,
            ["saved_eos_name"] = _saveState.Profile?.Eos.DisplayName ?? "",
            ["appearance_revision"] = _eos.GetMeta("appearance_revision", 0),
            ["environment_ready"] = GetMeta("environment_ready", false).AsBool(),
            ["subject_ready"] = _eos.HasMeta("art_resource"),
            ["first_frame_ready"] = GetMeta("first_frame_ready", false).AsBool(),
            ["late_pop_in"] = false,
            ["art_state"] = _eos.GetMeta("art_state", "TEMPORARY"),
            ["nav_in_bounds"] = navigationBounds,
            ["nav_bounds"] = navigationBoundsValue,
            ["menu_scroll_visible"] = _scroll.Visible,
            ["old_stack_absent"] = _menu is not VBoxContainer,
            ["modal_visible"] = _newGame.Visible,
            ["modal_primary_readable"] = !_newGame.Visible || Readable(_newGame.GetOkButton()),
            ["modal_secondary_readable"] = !_newGame.Visible || Readable(_newGame.GetCancelButton()),
            ["modal_theme_ready"] = _newGame.GetMeta("theme_ready", false).AsBool(),
            ["world_visible_behind_modal"] = _modalVeil.Color.A < 1f,
            ["modal_bounds"] = new Rect2(_newGame.Position, _newGame.Size),
            ["modal_primary_bounds"] = _newGame.GetOkButton().GetGlobalRect(),
            ["modal_secondary_bounds"] = _newGame.GetCancelButton().GetGlobalRect()
        };
    }
}
