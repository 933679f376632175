/*
 * Shows a modal Godot overlay with a bot opponent's profile: portrait, name, difficulty, preferred
 * element, team cards and a grid of other bots from the roster. Show attaches one overlay to the
 * current scene, or returns the one already there. Bind stores the identity, encounter, roster and
 * content, and _Ready builds the control tree once and then calls PresentIdentity to fill it.
 * While the overlay is open, the scene beneath has focus disabled and carries a meta flag;
 * _ExitTree restores both and then, in a deferred call, hands focus back to the opener. Closing
 * goes through Close, which runs once and defers removal; gamepad buttons are handled in _Input
 * and MovePadFocus.
 */
using System.Linq;
using Godot;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Design;
using Valberex.UI.Eos;

namespace Valberex.UI.Bots;

#pragma warning disable CA1001
public partial class BotOpponentOverlay : CanvasLayer
{
    /// <summary>
    /// Scene root whose focus is suspended while the overlay is open; Show sets it, or _Ready falls
    /// back to the current scene.
    /// </summary>
    private Control? _scene;
    /// <summary>
    /// Control that gets focus back after the overlay leaves the tree.
    /// </summary>
    private Control? _opener;
    private Control? _surface;
    private Control? _hero;
    private PanelContainer? _panel;
    private EosRitualPortrait? _portrait;
    private VBoxContainer? _identityText;
    private VBoxContainer? _team;
    private Label? _name;
    private Label? _badge;
    private Label? _element;
    private Label? _flavor;
    private Label? _style;
    private Label? _encounterNote;
    private GridContainer? _rosterGrid;
    private Button? _close;
    private ScrollContainer? _scroll;
    /// <summary>
    /// Scene focus behaviour saved in _Ready and restored in _ExitTree.
    /// </summary>
    private Control.FocusBehaviorRecursiveEnum _previousFocus;
    /// <summary>
    /// Ordered focus ring: close button, scroll, one button per roster bot, back button. The order
    /// sets both FocusNext/FocusPrevious and gamepad stepping.
    /// </summary>
    private readonly System.Collections.Generic.List<Control> _focus = new();
    private BotIdentity? _identity;
    private BotEncounterVariant? _encounter;
    private BotRoster? _roster;
    private ContentCatalog? _content;
    /// <summary>
    /// References to the current team's textures; cleared and refilled on each PresentIdentity.
    /// </summary>
    private readonly System.Collections.Generic.List<Texture2D> _artResources = new();
    /// <summary>
    /// Set once by Close; it blocks repeat closes, makes IsVisibleInTree report false and stops
    /// gamepad presses from acting.
    /// </summary>
    private bool _closing;

    public static BotOpponentOverlay Show(Control opener, BotIdentity identity,
        BotEncounterVariant encounter, ContentCatalog content)
    {
        // The cast throws if the current scene is not a Control.
        Control root = (Control)opener.GetTree().CurrentScene;
        // Only one overlay per scene: a second call returns the existing one unchanged and ignores
        // the new identity and encounter.
        if (root.GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay") is { } existing) return existing;
        // The activated control remains the return target for mouse and gamepad users.
        Control returnFocus = opener.FocusMode == Control.FocusModeEnum.None
            ? opener.FindChild("BotProfileButton", true, false) as Control
              ?? opener.GetViewport().GuiGetFocusOwner() ?? opener
            : opener;
        var overlay = new BotOpponentOverlay { Name = "BotOpponentOverlay", Layer = 110,
            _scene = root, _opener = returnFocus };
        // Bind runs before AddChild, so the node is not ready yet and _Ready does the first
        // presentation; the roster is built fresh from content.
        overlay.Bind(identity, encounter, BotRoster.Create(content), content);
        root.AddChild(overlay);
        return overlay;
    }

    // Alternate profiles replace only this overlay's presentation state.
    public void Bind(BotIdentity identity, BotEncounterVariant encounter,
        BotRoster roster, ContentCatalog content)
    {
        System.ArgumentNullException.ThrowIfNull(identity);
        System.ArgumentNullException.ThrowIfNull(encounter);
        System.ArgumentNullException.ThrowIfNull(roster);
        System.ArgumentNullException.ThrowIfNull(content);
        // Every check throws before any field is assigned, so a rejected Bind leaves the shown
        // identity intact.
        if (identity.Kind != OpponentKind.Bot || encounter.IdentityId != identity.Id)
            throw new System.ArgumentException("This presentation requires the matching explicit bot identity.");
        _identity = identity; _encounter = encounter; _roster = roster; _content = content;
        // Rebinding an overlay already on screen, for example from a roster button, redraws at
        // once.
        if (IsNodeReady()) PresentIdentity();
    }

    public override void _Ready()
    {
        // These defaults cover an overlay added without Show; focus then returns to the scene
        // root.
        _scene ??= (Control)GetTree().CurrentScene;
        _opener ??= _scene;
        // Disabling focus across the scene keeps keyboard and gamepad focus from wandering onto
        // controls under the overlay.
        _previousFocus = _scene.FocusBehaviorRecursive;
        _scene.FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Disabled;
        _scene.SetMeta("bot_profile_open", true);

        // Focus is set to Enabled explicitly rather than inherited, so the overlay's own controls
        // stay focusable; Stop keeps clicks from reaching the scene.
        _surface = new Control { Name = "BotProfileSurface",
            FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Enabled,
            MouseFilter = Control.MouseFilterEnum.Stop, Theme = FantasyTheme.Get() };
        AddChild(_surface);
        _surface.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var shade = new ColorRect { Color = new Color(FantasyTokens.Background, .91f),
            MouseFilter = Control.MouseFilterEnum.Stop };
        _surface.AddChild(shade);
        shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Releasing the left mouse button or a touch on the dimmed backdrop closes the overlay.
        // The panel is added later and also stops mouse input, so clicks inside it never reach the
        // shade.
        shade.GuiInput += input =>
        {
            if ((input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left
                    && !button.Pressed) || (input is InputEventScreenTouch touch && !touch.Pressed))
            {
                shade.AcceptEvent();
                Close();
            }
        };

        _panel = new PanelContainer { Name = "BotProfilePanel",
            MouseFilter = Control.MouseFilterEnum.Stop };
        using var panelStyle = FantasyTheme.Panel(PanelKind.Modal, FantasyTokens.Gold, 16);
        _panel.AddThemeStyleboxOverride("panel", panelStyle);
        _surface.AddChild(_panel);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        _panel.AddChild(column);

        var header = new HBoxContainer();
        column.AddChild(header);
        var heading = Text("BotProfileHeading", "SPOTKANIA NA SZLAKU", 13);
        heading.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        heading.AddThemeColorOverride("font_color", CardStyle.Gold);
        header.AddChild(heading);
        _close = Button("BotProfileCloseButton", "×");
        _close.CustomMinimumSize = new Vector2(48, 48);
        _close.TooltipText = "Zamknij profil (Esc)";
        header.AddChild(_close);
        _close.Pressed += Close;
        // The close button is first in the ring and takes focus when the overlay opens.
        _focus.Add(_close);

        // Because the scroll can take focus itself and follows focus, it sits in the ring and
        // brings focused children into view.
        _scroll = new ScrollContainer { Name = "BotProfileScroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill, FollowFocus = true,
            FocusMode = Control.FocusModeEnum.All,
            CustomMinimumSize = new Vector2(0, 100) };
        column.AddChild(_scroll); _focus.Add(_scroll);
        var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 14);
        _scroll.AddChild(body);

        _hero = new Control { Name = "BotIdentityHero", CustomMinimumSize = new Vector2(0, 230) };
        body.AddChild(_hero);
        _portrait = new EosRitualPortrait { Name = "BotEosPortrait",
            ReduceMotion = EosCreationSession.Flow?.Profile.Settings.ReduceMotion ?? false };
        _hero.AddChild(_portrait);
        _identityText = new VBoxContainer();
        _identityText.AddThemeConstantOverride("separation", 8);
        _hero.AddChild(_identityText);
        _name = Text("BotEosName", "", 30); _identityText.AddChild(_name);
        _badge = Text("BotTypeBadge", "BOT", 18);
        _badge.AddThemeColorOverride("font_color", CardStyle.Gold);
        _identityText.AddChild(_badge);
        _element = Text("BotPreferredElement", "", 16); _identityText.AddChild(_element);
        _encounterNote = Text("BotEncounterNote", "", 14); _identityText.AddChild(_encounterNote);
        _flavor = Text("BotProfileFlavor", "", 17); body.AddChild(_flavor);
        _style = Text("BotTeamStyle", "", 15); body.AddChild(_style);

        _team = new VBoxContainer { Name = "BotFullTeam" };
        _team.AddThemeConstantOverride("separation", 8); body.AddChild(_team);
        body.AddChild(Text("BotRosterHeading", "DALEJ NA SZLAKU", 18));
        body.AddChild(Text("BotTransparency",
            "Postacie BOT są sterowane przez grę. Nie są graczami online.", 14));
        _rosterGrid = new GridContainer { Name = "BotRoster", Columns = 4 };
        _rosterGrid.AddThemeConstantOverride("h_separation", 8);
        _rosterGrid.AddThemeConstantOverride("v_separation", 8);
        body.AddChild(_rosterGrid);
        // Roster buttons are built only here, once, so binding another identity does not rebuild
        // them.
        foreach (BotIdentity identity in _roster!.Identities)
        {
            Button button = Button("BotRoster" + identity.Avatar.DisplayName,
                identity.Avatar.DisplayName.ToUpperInvariant() + "\nBOT • " + DifficultyName(identity.Difficulty));
            button.CustomMinimumSize = new Vector2(0, 60); button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            button.AddThemeFontSizeOverride("font_size", 14);
            _rosterGrid.AddChild(button); _focus.Add(button);
            // The lambda captures this loop's identity; pressing the button shows that bot's
            // future encounter through Bind without closing, and keeps the same roster and
            // content.
            button.Pressed += () => Bind(identity, _roster!.FutureEncounter(identity.Id), _roster!, _content!);
        }
        Button back = Button("BotProfileBackButton", "WRÓĆ NA SZLAK");
        column.AddChild(back); back.Pressed += Close; _focus.Add(back);
        // Wrap-around ring: with 5 controls, index 4's next is (4+1)%5=0 and index 0's previous is
        // (0+5-1)%5=4.
        for (int i = 0; i < _focus.Count; i++)
        {
            _focus[i].FocusNext = _focus[i].GetPathTo(_focus[(i + 1) % _focus.Count]);
            _focus[i].FocusPrevious = _focus[i].GetPathTo(_focus[(i + _focus.Count - 1) % _focus.Count]);
        }
        // Resizing the surface re-centres the panel, and resizing the hero re-lays out the
        // portrait and text.
        _surface.Resized += Fit; _hero.Resized += FitHero; PresentIdentity(); Fit();
        _close.GrabFocus();
    }

    private void PresentIdentity()
    {
        // Required label descendants, meaningful Polish terminology, and machine state.
        var (elementName, _, accent) = CardStyle.ElementInfo(_identity!.PreferredElement);
        // The badge shows the encounter's difficulty, while roster buttons show each identity's
        // own difficulty.
        FantasyTheme.StyleLabel(_name!, TextRole.Heading, FantasyTokens.GoldBright);
        _name!.Text = _identity.Avatar.DisplayName.ToUpperInvariant();
        _badge!.Text = "BOT • " + DifficultyName(_encounter!.Difficulty);
        _element!.Text = "EOS · " + elementName.ToUpperInvariant();
        _element.AddThemeColorOverride("font_color", accent);
        // Encounter ids starting with "future-" get the full-team note; otherwise the team size is
        // counted, e.g. 1 gives "1 towarzysz" and 3 gives "3 towarzyszy".
        _encounterNote!.Text = _encounter.Id.StartsWith("future-", System.StringComparison.Ordinal)
            ? "Przyszłe wyzwanie · pełna drużyna"
            : "Spotkanie · " + _encounter.TeamDefinitionIds.Count + (_encounter.TeamDefinitionIds.Count == 1
                ? " towarzysz" : " towarzyszy");
        _flavor!.Text = _identity.Flavor;
        _style!.Text = "STYL DRUŻYNY · " + _identity.TeamStyle;
        _portrait!.Bind(_identity.Avatar); _portrait.React(_identity.PreferredElement);
        // RemoveChild detaches old cards at once, while QueueFree frees them later, so the new row
        // never sits beside stale ones.
        foreach (Node child in _team!.GetChildren()) { _team.RemoveChild(child); child.QueueFree(); }
        _artResources.Clear();
        var row = new HBoxContainer { Name = "BotTeamCards" };
        row.AddThemeConstantOverride("separation", 8); _team.AddChild(row);
        // The main bond comes first, then companions; index 0 gets the gold border and the
        // main-bond label, and the others use their element colour.
        System.Guid[] teamIds = new[] { _identity.MainBondDefinitionId }
            .Concat(_identity.CompanionDefinitionIds).ToArray();
        for (int index = 0; index < teamIds.Length; index++)
        {
            CreatureDefinition creature = _content!.Creatures[teamIds[index]];
            Color creatureAccent = CardStyle.ElementInfo(creature.Element).Color;
            var cell = new PanelContainer { Name = index == 0 ? "BotMainBond" : "BotCompanion" + index,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            using var cellStyle = FantasyTheme.Panel(PanelKind.BattleHud,
                index == 0 ? FantasyTokens.Gold : creatureAccent, 7);
            cell.AddThemeStyleboxOverride("panel", cellStyle); row.AddChild(cell);
            var inner = new VBoxContainer(); cell.AddChild(inner);
            inner.AddChild(Text("BotTeamRole" + index, index == 0 ? "GŁÓWNA WIĘŹ" : "TOWARZYSZ", 11));
            var art = new CardArtworkView { Name = "BotCreatureArt" + index,
                CustomMinimumSize = new Vector2(0, 105) }; inner.AddChild(art);
            Texture2D? creatureArt = CreatureCharacterArtwork.Get(creature);
            if (creatureArt is not null) _artResources.Add(creatureArt);
            // A placeholder keyed by the lowercased element name goes along with the artwork,
            // which may be null.
            art.SetTexture(creatureArt, CardStyle.Placeholder(creature.Element.ToString().ToLowerInvariant()));
            inner.AddChild(Text("BotCreatureName" + index, creature.DisplayName, 14));
        }
        // This metadata mirrors the shown bot and encounter on the overlay node and is rewritten
        // on every rebind.
        SetMeta("opponent_kind", "Bot"); SetMeta("bot_identity_id", _identity.Id.ToString());
        SetMeta("bot_encounter_id", _encounter.Id); SetMeta("bot_difficulty", _encounter.Difficulty.ToString());
        // A new identity starts scrolled to the top.
        _scroll!.ScrollVertical = 0; FitHero();
    }

    private void Fit()
    {
        // Resized can fire before the node is in the tree, when no viewport size is available.
        if (!IsInsideTree()) return;
        Vector2 screen = GetViewport().GetVisibleRect().Size;
        // The panel is the visible area minus 24 px, capped at 1000×840. A 1280×720 screen gives
        // 1000×696 centred at (140,12) with 4 roster columns.
        Vector2 panel = new(Mathf.Min(1000, screen.X - 24), Mathf.Min(840, screen.Y - 24));
        _rosterGrid!.Columns = panel.X >= 700 ? 4 : 2;
        _panel!.Size = panel;
        _panel.Position = (screen - _panel.Size) / 2;
        FitHero();
    }

    private void FitHero()
    {
        if (_hero is null || _panel is null) return;
        // Uses the same 700 px panel threshold as Fit.
        float width = _hero.Size.X; bool wide = _panel.Size.X >= 700;
        // Narrow example: a 300 px hero gets a min(140,120)=120 px portrait, and the text starts
        // at 132 with 168 px width.
        float portraitWidth = wide ? 210 : Mathf.Min(140, width * 0.4f);
        _hero.CustomMinimumSize = new Vector2(0, wide ? 220 : 235);
        _portrait!.Position = Vector2.Zero; _portrait.Size = new Vector2(portraitWidth, _hero.CustomMinimumSize.Y);
        _identityText!.Position = new Vector2(portraitWidth + 12, 14);
        // Max keeps the text width at zero instead of negative when the hero is narrower than
        // portrait plus gap.
        _identityText.Size = new Vector2(Mathf.Max(0, width - portraitWidth - 12), _hero.CustomMinimumSize.Y - 14);
    }

    private static Label Text(string name, string text, int fontSize)
    {
        Label label = CardStyle.Text(text, fontSize, CardStyle.Parchment);
        label.Name = name; label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }

    private static Button Button(string name, string text)
    {
        var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(0, 48),
            MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        // Styling is picked by name, so renaming a button or dropping the BotRoster prefix changes
        // its look.
        FantasyTheme.StyleButton(button, name == "BotProfileCloseButton" ? ButtonVariant.CompactIcon
            : name.StartsWith("BotRoster", System.StringComparison.Ordinal) ? ButtonVariant.Ghost
            : ButtonVariant.Secondary);
        return button;
    }

    public static string DifficultyName(BotDifficulty difficulty) => difficulty.ToString().ToUpperInvariant();
    /// <summary>
    /// Reports false as soon as closing starts, even though removal waits until the deferred call.
    /// </summary>
    public bool IsVisibleInTree() => !_closing && _surface is not null && _surface.IsVisibleInTree();

    public override void _Input(InputEvent input)
    {
        // These six pad buttons are consumed on both press and release, so built-in focus
        // navigation and the scene never see them.
        if (input is InputEventJoypadButton joy && joy.ButtonIndex is JoyButton.A or JoyButton.B
            or JoyButton.DpadUp or JoyButton.DpadDown or JoyButton.DpadLeft or JoyButton.DpadRight)
        {
            GetViewport().SetInputAsHandled();
            // Only presses act, and none after Close; left/up steps backwards and right/down
            // forwards through the ring.
            if (!_closing && joy.Pressed)
            {
                if (joy.ButtonIndex == JoyButton.B) Close();
                else if (joy.ButtonIndex == JoyButton.A)
                {
                    // A emits Pressed directly, but only for an enabled, visible button inside
                    // this overlay.
                    if (GetViewport().GuiGetFocusOwner() is BaseButton button
                        && !button.Disabled && button.IsVisibleInTree()
                        && _surface!.IsAncestorOf(button))
                        button.EmitSignal(BaseButton.SignalName.Pressed);
                }
                else MovePadFocus(joy.ButtonIndex is JoyButton.DpadLeft or JoyButton.DpadUp ? -1 : 1);
            }
            return;
        }
        // Key repeats are ignored; any other event matching ui_cancel closes.
        if (input is InputEventKey { Echo: true }
            || !input.IsActionPressed("ui_cancel")) return;
        GetViewport().SetInputAsHandled();
        Close();
    }

    private void MovePadFocus(int direction)
    {
        // Skips controls that are outside the tree, hidden, unfocusable or disabled buttons, so
        // the stepping can differ from the FocusNext ring.
        Control[] focusable = _focus
            .Where(control => control.IsInsideTree() && control.IsVisibleInTree()
                && control.FocusMode != Control.FocusModeEnum.None
                && control is not BaseButton { Disabled: true }).ToArray();
        if (focusable.Length == 0) return;
        Control? owner = GetViewport().GuiGetFocusOwner();
        // A focus owner outside the list gives -1, so forward starts at the first control and
        // backward at the last; with 4 controls, going back from 0 gives (0-1+4)%4=3.
        int current = System.Array.IndexOf(focusable, owner);
        Control next = focusable[current < 0 ? (direction > 0 ? 0 : focusable.Length - 1)
            : (current + direction + focusable.Length) % focusable.Length];
        next.GrabFocus();
        if (_scroll!.IsAncestorOf(next)) _scroll.EnsureControlVisible(next);
    }

    public override void _Notification(int what)
    {
        // System back requests, such as the Android back button, close the overlay once it is
        // ready.
        if (what == NotificationWMGoBackRequest && IsNodeReady()) Close();
    }

    public void Close()
    {
        if (_closing) return;
        _closing = true;
        // Removal is deferred rather than done inside the signal or input callback that called
        // Close. RemoveChild then triggers _ExitTree before QueueFree.
        Callable.From(() =>
        {
            if (IsInsideTree()) GetParent().RemoveChild(this);
            QueueFree();
        }).CallDeferred();
    }

    public override void _ExitTree()
    {
        // If the scene was already freed, there is nothing to restore and focus is not handed
        // back.
        if (!GodotObject.IsInstanceValid(_scene)) return;
        _scene!.FocusBehaviorRecursive = _previousFocus;
        _scene.RemoveMeta("bot_profile_open");
        // Locals are captured so the deferred call does not read fields of the overlay being
        // freed.
        Control scene = _scene, opener = _opener!;
        Callable.From(() =>
        {
            // Focus returns only if the scene and opener still exist, are in the tree, and the
            // opener is visible and focusable.
            if (GodotObject.IsInstanceValid(scene) && scene.IsInsideTree()
                && GodotObject.IsInstanceValid(opener) && opener.IsInsideTree()
                && opener.IsVisibleInTree() && opener.FocusMode != Control.FocusModeEnum.None)
                opener.GrabFocus();
        }).CallDeferred();
    }
}
