/*
 * Builds and runs a card-browsing screen with collection tabs, a discovery counter and progress
 * bar, a scrolling grid of card cells, and a filter drawer shown as a modal overlay. _Ready loads
 * fonts, a silhouette shader and a thumbnail for each catalog entry. BuildChronicle then creates
 * the fixed controls, Fit lays them out for the viewport, and RefreshGrid builds every cell once
 * and afterwards only toggles visibility. The active collection, element and rarity drive
 * Matching. The drawer edits separate draft fields, which are copied into the active ones only on
 * apply. Closing the drawer is deferred and guarded by _closeQueued, and ProductionAudit reports
 * layout and state as a dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Domain;
using Valberex.UI.Design;
using Valberex.UI.Gestures;
using Valberex.UI.Playable;
using Valberex.UI.Shell;
using Valberex.Application;
using Valberex.Eos;

namespace Valberex.UI.Cards;

public partial class CardCollectionController : PlayableScreen
{
    private static readonly Color Gold = new Color("c5a778");
    private static readonly Color BrightGold = new Color("ecdbaf");
    private CardPresentationCatalog _catalog = null!;
    private PlayableSession _flow = null!;
    /// <summary>
    /// Active collection tab; it starts on Mythology and is narrowed further by _element and
    /// _rarity in Matching and in the progress scope.
    /// </summary>
    private CardCollection? _collection = CardCollection.Mythology;
    private Control? _page;
    private ScrollContainer? _scroll;
    private GridContainer? _grid;
    private Label? _count;
    private Label? _empty;
    private ChronicleOrnament? _progress;
    private Button? _filters;
    private CanvasLayer? _modal;
    private Control? _modalDesign;
    private Label? _matchCount;
    private Button? _apply;
    /// <summary>
    /// Set while a deferred close is pending. The drawer's buttons use it as their blocking
    /// condition, so no choice can be made between the close request and the actual teardown.
    /// </summary>
    private bool _closeQueued;
    private Element? _element;
    /// <summary>
    /// Draft values edited inside the filter drawer. They become _element and _rarity only when the
    /// apply button is used; closing any other way discards them.
    /// </summary>
    private Element? _draftElement;
    private CardRarity? _rarity;
    private CardRarity? _draftRarity;
    private OptionButton? _elementAdapter;
    private OptionButton? _rarityAdapter;
    /// <summary>
    /// Thumbnails keyed by card id with ordinal comparison. Ids whose thumbnail failed to load have
    /// no key, so cells get a null texture through GetValueOrDefault.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textures = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Cells that match the current filters, in grid order. ProductionAudit and the empty-state
    /// check read this list.
    /// </summary>
    private readonly List<(CardCatalogEntry Card, Control Cell, Button Inspect)> _cells = new();
    /// <summary>
    /// Every cell ever built, owned or discovered first. It is filled once and reused by each
    /// refresh and by Fit.
    /// </summary>
    private readonly List<(CardCatalogEntry Card, Control Cell, Button Inspect)> _allCells = new();
    private readonly List<(CardCollection? Collection, Button Button)> _tabs = new();
    private readonly List<(Element? Value, Button Button)> _elementChoices = new();
    private readonly List<(CardRarity? Value, Button Button)> _rarityChoices = new();
    private double _loadMilliseconds;
    private Font _serif = null!;
    private Font _sans = null!;
    private Shader _unseenShader = null!;
    private ShaderMaterial _unseenMaterial = null!;
    /// <summary>
    /// Focus behaviour of the page, saved when the drawer opens and restored when it closes.
    /// </summary>
    private Control.FocusBehaviorRecursiveEnum _previousFocus;
    /// <summary>
    /// Setup runs in a fixed order. Theme and fonts come first because the Label and Button helpers
    /// use _serif and _sans. The shader and textures come next because CreateCell reads them. The
    /// layout is built before Fit and RefreshGrid, which both return early while _page or _grid is
    /// null.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // Start of the load timer; the elapsed milliseconds up to the end of the first RefreshGrid
        // are stored in _loadMilliseconds and exposed as metadata.
        var start = Time.GetTicksMsec();
        Theme = FantasyTheme.Get();
        _flow = EosCreationSession.Flow;
        // Keeps a catalog already assigned before the node entered the tree, falling back to the
        // shared catalog view only when none was set.
        _catalog ??= CardCatalogView.Catalog;
        _serif = GD.Load<Font>("res://assets/fonts/DejaVuSerif.ttf");
        _sans = GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf");
        // Canvas shader for undiscovered cards. It reduces each pixel to a weighted brightness,
        // smooths it between 0.16 and 0.72, and blends two dark blue-grey tones by that amount
        // while keeping the source alpha, so only a dark silhouette of the art remains.
        _unseenShader = new Shader { Code = """
            shader_type canvas_item;
            void fragment() {
                vec4 source = texture(TEXTURE, UV);
                float light = dot(source.rgb, vec3(0.299, 0.587, 0.114));
                float shape = smoothstep(0.16, 0.72, light);
                COLOR = vec4(mix(vec3(0.018, 0.024, 0.037), vec3(0.12, 0.145, 0.18), shape), source.a);
            }
            """ };
        // One material shared by every undiscovered card's artwork.
        _unseenMaterial = new ShaderMaterial { Shader = _unseenShader };
        // Loads each thumbnail up front so the grid has its art on the first frame; null results
        // are skipped rather than stored.
        foreach (var card in _catalog.Entries)
        {
            var artwork = GD.Load<Texture2D>(CardCatalogView.ThumbnailPath(card));
            if (artwork != null) _textures[card.Id] = artwork;
        }
        GameShell.Install(this, GameShell.RealmArtwork, "CHRONICLE", Gold);
        BuildChronicle();
        Resized += Fit;
        Fit();
        RefreshGrid();
        _loadMilliseconds = Time.GetTicksMsec() - start;
        SetMeta("production_ui_revision", "living-shell-v1");
        SetMeta("production_screen", "chronicle");
        SetMeta("production_route", "res://scenes/ui/CardCollection.tscn");
        // Both readiness flags are true only if every catalog entry produced a texture; for
        // example 40 entries with 39 loaded gives false.
        SetMeta("first_frame_ready", _textures.Count == _catalog.Entries.Count);
        SetMeta("art_ready", _textures.Count == _catalog.Entries.Count);
        SetMeta("late_art_pop_in", false);
        SetMeta("grid_full_art_loads", 0);
        SetMeta("screen_load_ms", _loadMilliseconds);
        CardTouchProbe.Attach(this);
    }

    /// <summary>
    /// Creates the page header, the horizontally scrolling collection tabs, the counter, progress
    /// bar and filter button, the card grid scroll area, the empty-state text, and two hidden
    /// option buttons. Positions here are for a 400x900 page; Fit later moves and resizes most of
    /// them for the real viewport.
    /// </summary>
    private void BuildChronicle()
    {
        _page = new Control { Name = "Browser", Size = new Vector2(400, 900), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_page);
        _page.AddChild(new ChronicleOrnament { Name = "ChronicleEngraving", Size = new Vector2(400, 900) });
        var back = Button("BackButton", "‹", new Rect2(15, 24, 48, 48), 32, true);
        _page.AddChild(back);
        back.TooltipText = "Wróć";
        // The last callback is true while the screen is leaving, while the filter drawer exists,
        // or while an inspect overlay is open; the back action is passed alongside it.
        CardGestureController.Attach(back, null, () => Go(BackPath), () => Leaving || _modal != null || CardInspectOverlay.IsOpen(GetTree()));
        Label(_page, "Brand", "V A E L O R I A", new Rect2(93, 37, 214, 20), 11, Gold, true);
        Label(_page, "Heading", "KSIĘGA ISTOT", new Rect2(58, 56, 284, 35), 25, BrightGold, true);
        Label(_page, "ChronicleChapter", "ŚLADY TWOJEJ WĘDRÓWKI", new Rect2(28, 87, 344, 13), 8, new Color("969ba8"), false);
        var tabScroll = new ScrollContainer { Name="ChronicleSets", Position=new Vector2(16,110), Size=new Vector2(368,56), HorizontalScrollMode=ScrollContainer.ScrollMode.ShowNever, VerticalScrollMode=ScrollContainer.ScrollMode.Disabled, MouseFilter=MouseFilterEnum.Stop };
        _page.AddChild(tabScroll);
        var tabs = new HBoxContainer { Name = "Categories", SizeFlagsVertical = SizeFlags.ExpandFill };
        tabs.AddThemeConstantOverride("separation", 9);
        tabScroll.AddChild(tabs);
        // Tabs are created in this listed order, each captioned with the collection's display name
        // in upper case.
        foreach (var collection in new[] { CardCollection.Mythology, CardCollection.SpiderWeb, CardCollection.Folklore, CardCollection.ValberexOriginals, CardCollection.Cosmos, CardCollection.Anime, CardCollection.DarkFantasy })
            AddTab(tabs, collection, CardCatalogView.CollectionName(collection).ToUpperInvariant());
        _count = Label(_page, "DiscoveryCount", "", new Rect2(19, 176, 254, 24), 12, new Color("b8b7bd"), false, HorizontalAlignment.Left);
        _progress = new ChronicleOrnament { Name = "DiscoveryProgress", Kind = "Progress", Position = new Vector2(20, 202), Size = new Vector2(250, 7) };
        _page.AddChild(_progress);
        // The filter button's visible frame comes from the engraving child, because
        // ClearButtonSurface replaces all its state styleboxes except focus with empty ones.
        _filters = Button("FiltersButton", "", new Rect2(281, 163, 102, 48), 11, true);
        ClearButtonSurface(_filters);
        _filters.AddChild(new ChronicleOrnament { Name = "FilterActionEngraving", Kind = "Filters", Size = new Vector2(102, 48) });
        Label(_filters, "FilterCaption", "FILTRY", new Rect2(7, 13, 67, 22), 10, Gold, true);
        _page.AddChild(_filters);
        CardGestureController.Attach(_filters, null, OpenFilters, () => Leaving || _modal != null || CardInspectOverlay.IsOpen(GetTree()));
        // FollowFocus starts from the current input source and is updated on every input event in
        // _Input.
        _scroll = new ScrollContainer { Name = "Scroll", Position = new Vector2(16, 219), Size = new Vector2(368, 650), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever, FollowFocus=CardGestureController.IsKeyboardOrGamepad, MouseFilter=MouseFilterEnum.Stop };
        _page.AddChild(_scroll);
        // Starts at two columns; Fit sets the real count from the page width.
        _grid = new GridContainer { Name = "CardGrid", Columns = 2, SizeFlagsHorizontal=SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 12);
        _grid.AddThemeConstantOverride("v_separation", 12);
        _scroll.AddChild(_grid);
        // The empty-state text shows whenever no cell matches, for example when an element and
        // rarity combination has no cards in the current tab.
        _empty = Label(_page, "EmptyState", "Żadna istota nie podąża tym śladem.\nZmień żywioł lub rzadkość.", new Rect2(30, 385, 340, 110), 18, new Color("aaa5a0"), true);
        _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        Label(_page, "ChronicleHint", "Dotknij istoty, by poznać jej historię", new Rect2(32, 883, 336, 17), 9, new Color("888a98"), false);
        // Hidden option buttons mirror the element and rarity choices. Item 0 means no filter and
        // item k maps to enum value k-1, so selecting index 1 picks the first Element value. Their
        // handlers set the active filter directly and refresh, without going through the drawer's
        // drafts.
        _elementAdapter = new OptionButton { Name="ElementFilter", Visible=false };
        _elementAdapter.AddItem("WSZYSTKIE");
        foreach (var element in System.Enum.GetValues<Element>()) _elementAdapter.AddItem(ElementName(element));
        AddChild(_elementAdapter);
        _elementAdapter.ItemSelected += index => { _element = index == 0 ? null : System.Enum.GetValues<Element>()[(int)index - 1]; RefreshGrid(); };
        _rarityAdapter = new OptionButton { Name="RarityFilter", Visible=false };
        _rarityAdapter.AddItem("WSZYSTKIE");
        foreach (var rarity in System.Enum.GetValues<CardRarity>()) _rarityAdapter.AddItem(rarity.ToString());
        AddChild(_rarityAdapter);
        _rarityAdapter.ItemSelected += index => { _rarity = index == 0 ? null : System.Enum.GetValues<CardRarity>()[(int)index - 1]; RefreshGrid(); };
        Status = Label(_page, "Status", "", new Rect2(28, 857, 344, 20), 11, Gold, false);
        Status.Visible = false;
    }

    /// <summary>
    /// Tab width is the caption's measured width at size 10 plus 18, but never less than 80. A
    /// caption measuring 50 gives 80, and one measuring 120 gives 138. The button is 56 tall, with
    /// the sigil label across its top 29 pixels.
    /// </summary>
    private void AddTab(HBoxContainer tabs, CardCollection? collection, string title)
    {
        var width = Mathf.Max(80f, _sans.GetStringSize(title, HorizontalAlignment.Left, -1, 10).X + 18f);
        var button = Button($"Category{collection}", title, new Rect2(0, 0, width, 56), 10, true);
        button.CustomMinimumSize = new Vector2(width, 56);
        button.ToggleMode = true;
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        Label(button, "WorldSigil", collection is null ? "◉" : WorldSymbol(collection.Value), new Rect2(0, 0, width, 29), 22, Gold, true);
        tabs.AddChild(button);
        _tabs.Add((collection, button));
        // The tab's parent scroll container is passed along with the button. Tapping switches
        // _collection and refreshes; the tab is blocked while the drawer or an inspect overlay is
        // open, or while leaving.
        CardGestureController.Attach(button, tabs.GetParent<ScrollContainer>(), () => { _collection = collection; RefreshGrid(); }, () => _modal != null || CardInspectOverlay.IsOpen(GetTree()) || Leaving);
    }

    /// <summary>
    /// Applies the current collection, element and rarity to the grid. It updates the visible cell
    /// list, the counter text, the progress bar, the empty state and tab highlighting, then scrolls
    /// to the top.
    /// </summary>
    private void RefreshGrid()
    {
        if (_grid == null) return;
        // Cells are built once, owned first and then discovered; later refreshes only toggle their
        // visibility. CreateCell appends to _cells, which is copied into _allCells before the Clear.
        if (_allCells.Count == 0)
        {
            // Cells are built once, ordered by ownership and then discovery. OrderBy in LINQ is
            // stable, so cards within each group keep catalog order: owned first, then discovered
            // but not owned, then unseen.
            foreach (var card in _catalog.Entries.OrderByDescending(IsOwned).ThenByDescending(IsDiscovered)) _grid.AddChild(CreateCell(card));
            _allCells.AddRange(_cells);
        }
        _cells.Clear();
        // Matching includes _collection, so switching tabs hides cells from other collections as
        // well as those failing the element or rarity filter.
        var matching = Matching(_element, _rarity).Select(card => card.Id).ToHashSet(System.StringComparer.Ordinal);
        foreach (var entry in _allCells) { entry.Cell.Visible = matching.Contains(entry.Card.Id); if (entry.Cell.Visible) _cells.Add(entry); }
        // Progress counts discoveries within the collection tab only, ignoring element and rarity.
        var scope = _catalog.Filter(_collection).ToArray(); var known = scope.Count(IsDiscovered);
        // With an element or rarity filter the text shows the visible count plus discovered/total
        // for the tab, such as "5 istot · 12/40 odkrytych". Without one it shows only "12 / 40
        // odkrytych istot".
        _count!.Text = _element != null || _rarity != null ? $"{_cells.Count} istot · {known}/{scope.Length} odkrytych" : $"{known} / {scope.Length} odkrytych istot";
        // An empty scope gives 0 instead of dividing by zero; 12 of 40 discovered gives 0.3.
        _progress!.CompletionProgress = scope.Length == 0 ? 0 : (float)known / scope.Length; _progress.QueueRedraw();
        _empty!.Visible = _cells.Count == 0;
        foreach (var tab in _tabs) StyleButton(tab.Button, tab.Collection == _collection, true);
        // The list goes back to the top after every tab or filter change.
        _scroll!.ScrollVertical = 0;
    }

    /// <summary>
    /// Builds one card cell as a focusable button holding artwork, a gradient veil, status, name,
    /// metadata, an engraving and an element sigil. The metadata set on the node records id,
    /// discovery, ownership and thumbnail path. Child positions here assume a 178x235 cell, and
    /// FitCell repositions them whenever the cell resizes.
    /// </summary>
    private Control CreateCell(CardCatalogEntry card)
    {
        var safeId = SafeId(card.Id);
        var discovered = IsDiscovered(card);
        var owned = IsOwned(card);
        // MouseFilter Pass lets pointer events continue to the parent scroll container after the
        // cell sees them, so dragging on a card can still scroll the grid.
        var cell = new Button { Text = "", FocusMode = Control.FocusModeEnum.All, Name = "Card_" + safeId, CustomMinimumSize = new Vector2(178, 235), SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true, MouseFilter = MouseFilterEnum.Pass };
        cell.SetMeta("card_id", card.Id);
        cell.SetMeta("discovered", discovered);
        cell.SetMeta("owned", owned);
        cell.SetMeta("thumbnail", true);
        cell.SetMeta("artwork_path", CardCatalogView.ThumbnailPath(card));

        // Undiscovered cards get the shared silhouette material; discovered ones draw their art
        // unchanged.
        var art = new TextureRect { Name="Artwork", Texture=_textures.GetValueOrDefault(card.Id), ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize, StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter=MouseFilterEnum.Ignore, Material = discovered ? null : _unseenMaterial };
        cell.AddChild(art); art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The veil fades from transparent at the top, through about 60% opacity at 0.56, to nearly
        // opaque at the bottom. This keeps text readable over the art behind the name and
        // metadata.
        using var veilGradient = new Gradient { Colors = [new Color(0, 0, 0, 0), new Color(0.027f, 0.035f, 0.052f, 0.6f), new Color(0.027f, 0.035f, 0.052f, 0.98f)], Offsets = [0, 0.56f, 1] };
        using var veilGradientTexture = new GradientTexture2D { Gradient=veilGradient, FillFrom=new Vector2(0,0), FillTo=new Vector2(0,1), Width=4, Height=128 };
        var nameVeil = new TextureRect { Name="CardNameVeil", Texture=veilGradientTexture, Position=new Vector2(0,95), Size=new Vector2(178,140), MouseFilter=MouseFilterEnum.Ignore };
        cell.AddChild(nameVeil);
        if (!discovered)
            Label(cell, "UnseenMark", "?", new Rect2(60, 56, 58, 56), 35, new Color("aeb5c356"), true);

        // Ownership takes precedence over discovery, so an owned card always shows the first
        // status, whatever its discovered flag.
        var discovery = owned ? "✦ WIĘŹ" : discovered ? "✦ ODKRYTA" : "NIEODKRYTA";
        // The status belongs on the first scan line; the classification is elsewhere.
        Label(cell,"Discovery",discovery,new Rect2(12,14,129,18),9,owned?BrightGold:discovered?new Color("c3c5ce"):new Color("939bad"),false,HorizontalAlignment.Left);
        var name=Label(cell,"CardName",card.DisplayName,new Rect2(12,164,154,40),13,discovered?new Color("f0e7d5"):new Color("a1a7b3"),true);
        name.AutowrapMode=TextServer.AutowrapMode.WordSmart;
        name.VerticalAlignment=VerticalAlignment.Bottom;
        Label(cell,"Metadata",RarityName(card.Rarity).ToUpperInvariant()+" · "+ElementName(card.Element).ToUpperInvariant(),new Rect2(10,208,158,18),8,discovered?Gold:new Color("7d879b"),false);
        var engraving=new ChronicleOrnament { Name="CardEngraving", Kind="Card", Accent=RarityColor(card.Rarity), Discovered=discovered };
        cell.AddChild(engraving);
        engraving.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Label(cell,"ElementSigil",ElementSymbol(card.Element),new Rect2(144,11,24,24),14,discovered?ElementColor(card.Element):new Color("808898"),true);
        // A quiet transparent affordance preserves the card as the navigation object;
        // it opens the canonical read-only Bestiary inspection for catalogued cards.
        var inspect = cell;
        inspect.TooltipText = card.DisplayName + " · poznaj historię";
        using var cellFocus = new StyleBoxEmpty();
        // Empty styleboxes for every non-focus state keep the card art as the only visible
        // surface, while the focus override below still draws a frame.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            inspect.AddThemeStyleboxOverride(state, cellFocus);
        using var cellFocusFrame = FantasyTheme.Box(Colors.Transparent, FantasyTokens.Focus, 6, 2, 0);
        inspect.AddThemeStyleboxOverride("focus", cellFocusFrame);
        // Each resize of the cell re-runs FitCell, which is how the column changes made in Fit
        // reach the cell's children.
        cell.Resized += () => FitCell(cell);
        CardGestureController.Attach(inspect, _scroll, () =>
        {
            // The inspect overlay opens only if this screen is still in the tree, not being freed,
            // and is the current scene, with no filter drawer and no CardInspectOverlay child. The
            // same condition is passed as the blocking callback.
            if (!IsInsideTree() || IsQueuedForDeletion() || GetTree().CurrentScene != this || _modal != null || GetNodeOrNull<CanvasLayer>("CardInspectOverlay") != null) return;
            CardInspectOverlay.Show(inspect, CardCatalogView.Inspect(card));
        }, () => !IsInsideTree() || IsQueuedForDeletion() || GetTree().CurrentScene != this || _modal != null || GetNodeOrNull<CanvasLayer>("CardInspectOverlay") != null);
        FantasyMotion.AttachButton(inspect);
        // With keyboard or gamepad, a focused card is scrolled into view. Touch focus changes
        // leave the scroll position alone.
        inspect.FocusEntered += () => { if (CardGestureController.IsKeyboardOrGamepad) _scroll.EnsureControlVisible(cell); };
        _cells.Add((card, cell, inspect));
        return cell;
    }

    /// <summary>
    /// Opens the filter drawer as a canvas layer at layer 90. It copies the active filters into the
    /// drafts and disables focus on the page beneath. It builds the six element seals, five rarity
    /// gems, match count, reset and apply buttons, then lays out and refreshes them. It returns
    /// early if a drawer or inspect overlay is already open.
    /// </summary>
    private void OpenFilters()
    {
        if (_modal != null || CardInspectOverlay.IsOpen(GetTree())) return;
        _draftElement = _element; _draftRarity = _rarity;
        _previousFocus = _page!.FocusBehaviorRecursive;
        // Disabling recursive focus on the page keeps keyboard and gamepad navigation inside the
        // drawer until CloseFiltersAfterInput restores _previousFocus.
        _page.FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Disabled;
        _modal = new CanvasLayer { Name="ChronicleFiltersOverlay", Layer=90 };
        AddChild(_modal);
        var shell = new Control { Name="FilterModalSurface", MouseFilter=MouseFilterEnum.Ignore };
        _modal.AddChild(shell); shell.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var shade = new ColorRect { Name="FilterModalBackdrop", Color=new Color(0.018f,0.025f,0.043f,0.84f), MouseFilter=MouseFilterEnum.Stop };
        shell.AddChild(shade); shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The backdrop accepts every input event it receives, so taps outside the drawer do
        // nothing rather than reaching the grid.
        shade.GuiInput += _ => shade.AcceptEvent();
        // The modal page is fixed at 400x900 and placed by Fit so its bottom edge meets the
        // viewport bottom.
        _modalDesign = new Control { Name="FilterModalPage", Size=new Vector2(400,900), MouseFilter=MouseFilterEnum.Ignore, FocusBehaviorRecursive=Control.FocusBehaviorRecursiveEnum.Enabled };
        shell.AddChild(_modalDesign);
        var drawer = new Panel { Name="FilterDrawer", Position=new Vector2(0,442), Size=new Vector2(400,458), MouseFilter=MouseFilterEnum.Stop };
        using var drawerPanel = Box(new Color("0c1321"), new Color("655540"), 0, 0);
        drawer.AddThemeStyleboxOverride("panel", drawerPanel);
        _modalDesign.AddChild(drawer);
        drawer.AddChild(new ChronicleOrnament { Name="FilterEngraving", Kind="Drawer", Size=new Vector2(400,458) });
        Label(drawer, "FilterEyebrow", "KSIĘGA ISTOT", new Rect2(24,18,287,16), 9, Gold, false, HorizontalAlignment.Left);
        Label(drawer, "FilterTitle", "Wyznacz swój szlak", new Rect2(24,34,290,31), 22, BrightGold, true, HorizontalAlignment.Left);
        var close = Button("CloseFiltersButton", "×", new Rect2(332,18,48,48), 26, true);
        drawer.AddChild(close);
        CardGestureController.Attach(close, null, CloseFilters, () => _closeQueued);
        Label(drawer, "ElementHeading", "Ż Y W I O Ł", new Rect2(24,88,352,18), 10, Gold, false, HorizontalAlignment.Left);
        _elementChoices.Clear();
        // The first entry, null, stands for all elements. Seals are laid out three per row, 120
        // apart and 62 between rows, so index 4 lands at (144, 170) in the drawer.
        Element?[] elements = [null, Element.Earth, Element.Water, Element.Fire, Element.Air, Element.Ether];
        for (var index = 0; index < elements.Length; index++)
        {
            var value = elements[index];
            var button=SealButton(drawer,$"Element{value?.ToString() ?? "All"}Button",value is null?"Wszystkie":ElementName(value.Value),value is null?"◉":ElementSymbol(value.Value),new Rect2(24+index%3*120,108+index/3*62,112,60),false);
            _elementChoices.Add((value,button)); CardGestureController.Attach(button,null,()=>
            {
                _draftElement=value; RefreshFilters();
            },() => _closeQueued);
        }
        Label(drawer, "RarityHeading", "R Z A D K O Ś Ć", new Rect2(24,235,352,18), 10, Gold, false, HorizontalAlignment.Left);
        _rarityChoices.Clear();
        // Null again means all rarities. The five gems sit in one row 70 apart starting at x 24,
        // so the last ends at 374 inside the 400-wide drawer.
        CardRarity?[] rarities = [null, CardRarity.Common, CardRarity.Rare, CardRarity.Epic, CardRarity.Legendary];
        for (var index = 0; index < rarities.Length; index++)
        {
            var value = rarities[index];
            var button=SealButton(drawer,$"Rarity{value?.ToString() ?? "All"}Button",value is null?"Wszystkie":RarityName(value.Value),"",new Rect2(24+index*70,266,70,63),true);
            // Each gem engraving is tinted with its rarity colour, and the all option uses gold.
            var gem=button.GetNode<ChronicleOrnament>("ChoiceEngraving"); gem.Accent=value is null?Gold:RarityColor(value.Value);
            _rarityChoices.Add((value,button)); CardGestureController.Attach(button,null,()=>
            {
                _draftRarity=value; RefreshFilters();
            },() => _closeQueued);
        }
        _matchCount = Label(drawer, "FilteredMatchCount", "", new Rect2(24,337,352,20), 10, new Color("aaaeba"), false, HorizontalAlignment.Left);
        var reset = Button("ResetFiltersButton", "WYCZYŚĆ", new Rect2(24,383,110,48), 11, true);
        drawer.AddChild(reset);
        // Reset clears only the drafts. The grid changes only if apply is used afterwards.
        CardGestureController.Attach(reset, null, () => { _draftElement = null; _draftRarity = null; RefreshFilters(); }, () => _closeQueued);
        _apply = Button("ApplyFiltersButton", "POKAŻ ISTOTY", new Rect2(146,383,230,48), 12, true);
        _apply.AddThemeColorOverride("font_color", BrightGold);
        _apply.AddChild(new ChronicleOrnament { Name="ApplyEngraving", Kind="ApplyCrest", Size=new Vector2(230,48) });
        drawer.AddChild(_apply);
        // Apply is the only path that copies drafts into the active filters. It refreshes the grid
        // before starting the deferred close.
        CardGestureController.Attach(_apply, null, () => { _element=_draftElement; _rarity=_draftRarity; RefreshGrid(); CloseFilters(); }, () => _closeQueued);
        Fit();
        RefreshFilters();
        // Initial focus goes to the close button only for keyboard, mouse or gamepad sources, not
        // for touch.
        if (CardGestureController.CurrentSource!=CardInputSource.Touch) close.GrabFocus();
    }

    /// <summary>
    /// Marks the seal and gem matching each draft value, then counts matches for the drafts against
    /// the whole current tab. For example, "12 z 40" means 12 of the tab's 40 cards pass. The null
    /// checks allow calls after the drawer's labels have been cleared.
    /// </summary>
    private void RefreshFilters()
    {
        foreach (var item in _elementChoices) SelectSeal(item.Button, item.Value == _draftElement);
        foreach (var item in _rarityChoices) SelectSeal(item.Button, item.Value == _draftRarity);
        var count = Matching(_draftElement, _draftRarity).Count();
        if (_matchCount != null) _matchCount.Text = $"{count} z {Matching(null, null).Count()} istot odpowiada wybranym śladom";
        if (_apply != null) _apply.Text=$"POKAŻ · {count} ISTOT";
    }

    private void CloseFilters()
    {
        // Ignores the call when no drawer exists or a close is already pending, so a repeated
        // cancel, back request or tap schedules only one teardown.
        if (_modal == null || _closeQueued) return;
        _closeQueued = true;
        // Teardown is deferred so the input event that asked for the close finishes before the
        // drawer's nodes are released.
        Callable.From(CloseFiltersAfterInput).CallDeferred();
    }

    /// <summary>
    /// Runs after the close request. It drops every reference to the drawer's nodes, hides the
    /// drawer's root at once, and queues the overlay for freeing. It then restores the page's focus
    /// behaviour and returns focus to the filter button.
    /// </summary>
    private void CloseFiltersAfterInput()
    {
        // The screen may have left the tree before the deferred call ran; the function then does
        // nothing further.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        _closeQueued=false;
        if (_modal == null) return;
        var overlay = _modal;
        _modal = null; _modalDesign = null; _matchCount = null; _apply = null;
        _elementChoices.Clear(); _rarityChoices.Clear();
        // Hiding the surface makes the drawer disappear immediately, even though QueueFree only
        // removes it at the end of the frame.
        overlay.GetChild<Control>(0).Visible = false;
        overlay.QueueFree();
        _page.FocusBehaviorRecursive = _previousFocus;
        CardGestureController.RestoreOpenerFocus(_filters);
    }

    /// <summary>
    /// Each input event updates the tracked input source and, from it, whether the grid follows
    /// focus. While the drawer is open, a fresh ui_cancel press (not a key repeat) is consumed and
    /// closes the drawer. Every other event goes to the base handler.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        CardGestureController.ObserveInput(input);
        if (_scroll != null) _scroll.FollowFocus = CardGestureController.IsKeyboardOrGamepad;
        if (_modal != null && input.IsActionPressed("ui_cancel") && input is not InputEventKey { Echo: true })
        {
            GetViewport().SetInputAsHandled();
            CloseFilters();
        }
        else base._Input(input);
    }

    /// <summary>
    /// A platform back request, such as the Android back button, closes an open drawer and stops
    /// there; otherwise the base class handles it.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationWMGoBackRequest && IsNodeReady() && _modal != null)
        {
            CloseFilters();
            return;
        }
        base._Notification(what);
    }

    /// <summary>
    /// Lays out the page for the current viewport. The page width is capped at 980 and centred
    /// horizontally. The column count is picked from that width, cell sizes follow from it, and the
    /// open drawer is positioned.
    /// </summary>
    private void Fit()
    {
        if (_page == null) return;
        var viewport = GetViewportRect().Size;
        var width = Mathf.Min(980.0f, viewport.X);
        _page.Size = new Vector2(width, viewport.Y);
        _page.Position = new Vector2((viewport.X - width) / 2.0f, 0);
        _page.GetNode<ChronicleOrnament>("ChronicleEngraving").Size=_page.Size;
        Place(_page.GetNode<Label>("Brand"), width/2-107, 25, 214, 20);
        Place(_page.GetNode<Label>("Heading"), 62, 45, width - 124, 36);
        Place(_page.GetNode<Label>("ChronicleChapter"), 28, 84, width-56, 16);
        Place(_page.GetNode<ScrollContainer>("ChronicleSets"), 16, 110, width-32, 56);
        Place(_count, 19, 178, width-145, 24);
        Place(_progress, 20, 207, width-155, 7);
        Place(_filters, width-119, 170, 102, 48);
        Place(_empty, 30, 260, width - 60, Mathf.Max(90, viewport.Y - 320));
        Place(_page.GetNode<Label>("ChronicleHint"), 32, viewport.Y - 27, width-64, 20);
        // Widths of 900 or more give four columns, 650 to 899 give three, and narrower give two.
        _grid!.Columns = width >= 900 ? 4 : width >= 650 ? 3 : 2;
        // Card width fills the scroll width minus 12-pixel gaps. At 400 wide: (400 - 32 - 12) / 2
        // = 178, with height 178 * 1.32, about 235. At 980: (980 - 32 - 36) / 4 = 228.
        var cardWidth = (width - 32 - 12 * (_grid.Columns - 1)) / _grid.Columns;
        foreach (var cell in _allCells)
        {
            cell.Cell.CustomMinimumSize = new Vector2(cardWidth, cardWidth * 1.32f);
            // Hidden cells are outside the grid's layout, so they are sized directly here; the
            // size change raises Resized and re-runs FitCell for them too.
            if (!cell.Cell.Visible) { cell.Cell.Position = Vector2.Zero; cell.Cell.Size = cell.Cell.CustomMinimumSize; }
        }
        // The scroll area starts at y 230 and runs to 33 pixels above the bottom, but is never
        // shorter than 80.
        Place(_scroll, 16, 230, width - 32, Mathf.Max(80, viewport.Y - 263));
        if (_modalDesign == null) return;
        _modalDesign.Scale = Vector2.One;
        // Horizontally centred, with its bottom on the viewport bottom. A 400x1000 viewport gives
        // (0, 100), and a 600x900 viewport gives (100, 0).
        _modalDesign.Position = new Vector2((viewport.X - 400) / 2.0f, viewport.Y - 900);
    }

    /// <summary>
    /// Repositions a card's children for its current size. Status and sigil sit at the top corners,
    /// and name and metadata are anchored to the bottom edge. The veil covers the lower 57 percent,
    /// so a 235-tall cell gets a veil from about y 101.
    /// </summary>
    private static void FitCell(Control cell)
    {
        var width=cell.Size.X;
        var height=cell.Size.Y;
        Place(cell.GetNode<Label>("Discovery"),12,12,width-45,20);
        Place(cell.GetNode<Label>("CardName"),12,height-75,width-24,42);
        Place(cell.GetNode<Label>("Metadata"),9,height-28,width-18,20);
        Place(cell.GetNode<Label>("ElementSigil"),width-34,10,24,24);
        // A readable protective veil begins beneath the name and extends only to
        // the bottom edge, keeping the center free of compensating vignettes.
        Place(cell.GetNode<TextureRect>("CardNameVeil"),0,height*.43f,width,height*.57f);
        var mark=cell.GetNodeOrNull<Label>("UnseenMark");
        // Only undiscovered cells have this mark; it fills the area between the top strip and the
        // name block.
        if (mark != null) Place(mark,0,45,width,height-128);
    }

    private static void Place(Control control, float x, float y, float width, float height)
    {
        control.Position = new Vector2(x, y); control.Size = new Vector2(width, height);
    }

    /// <summary>
    /// Filters the catalog by the active collection tab plus the given element and rarity; null
    /// values put no limit on that field.
    /// </summary>
    IEnumerable<CardCatalogEntry> Matching(Element? element, CardRarity? rarity) => _catalog.Filter(_collection, element, rarity);

    private static bool IsOwned(CardCatalogEntry card) => CardCatalogView.IsOwned(card);

    private static bool IsDiscovered(CardCatalogEntry card) => CardCatalogView.IsDiscovered(card);

    /// <summary>
    /// Godot node names cannot contain a colon, so colons in card ids become underscores before the
    /// id is used in a node name.
    /// </summary>
    private static string SafeId(string id) => id.Replace(":", "_");

    /// <summary>
    /// Creates a label centred vertically in the given rect, with the chosen font, size, colour and
    /// a one-pixel drop shadow, and adds it to the parent. It ignores the mouse so clicks pass to
    /// the button underneath.
    /// </summary>
    private Label Label(Node parent, string name, string text, Rect2 rect, int fontSize, Color color, bool serif, HorizontalAlignment alignment = HorizontalAlignment.Center)
    {
        var label = new Label { Name = name, Text = text, Position = rect.Position, Size = rect.Size, HorizontalAlignment = alignment, VerticalAlignment = VerticalAlignment.Center, MouseFilter=MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", serif ? _serif : _sans);
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, .85f));
        label.AddThemeConstantOverride("shadow_offset_y", 1);
        parent.AddChild(label);
        return label;
    }

    /// <summary>
    /// Creates a button whose base depends on its name: the back and close buttons come from
    /// GameShell.NavButton, apply from GameShell.GoldButton, and all others are plain. It then sets
    /// geometry, focus and cursor. Every button except apply is restyled, so apply keeps its gold
    /// look.
    /// </summary>
    private Button Button(string name, string text, Rect2 rect, int fontSize, bool ghost = false)
    {
        var button = name is "BackButton" or "CloseFiltersButton"
            ? GameShell.NavButton(name, text)
            : name is "ApplyFiltersButton"
                ? GameShell.GoldButton(name, text, true)
                : new Button { Name = name, Text = text };
        button.Position = rect.Position; button.Size = rect.Size; button.FocusMode = Control.FocusModeEnum.All;
        button.CustomMinimumSize = rect.Size; button.MouseDefaultCursorShape = Control.CursorShape.PointingHand; button.MouseFilter = MouseFilterEnum.Stop;
        button.AddThemeFontOverride("font", _sans);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        if (name!="ApplyFiltersButton") StyleButton(button, false, ghost);
        FantasyMotion.AttachButton(button);
        return button;
    }

    /// <summary>
    /// Sets all state styleboxes and font colours on a button. Ghost buttons have no normal fill or
    /// border but still show hover and pressed frames. Category tabs get a 27-pixel top content
    /// margin so their caption sits below the sigil label.
    /// </summary>
    private static void StyleButton(Button button, bool selected, bool ghost = false)
    {
        using var normal = Box(ghost ? Colors.Transparent : selected ? new Color("443927") : new Color("151820"), ghost ? Colors.Transparent : selected ? Gold : new Color("72634b"), 4, ghost ? 0 : 1);
        using var hover = Box(new Color("252323"), Gold, 4, 1);
        using var pressed = Box(new Color("4a3f2d"), BrightGold, 4, 1);
        using var focus = Box(Colors.Transparent, FantasyTokens.Focus, 4, 2);
        if (button.Name.ToString().StartsWith("Category", System.StringComparison.Ordinal))
        {
            foreach (var item in new[] { normal, hover, pressed, focus })
            {
                item.ContentMarginTop = 27;
                item.ContentMarginBottom = 4;
            }
        }
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeStyleboxOverride("focus", focus);
        button.AddThemeStyleboxOverride("disabled", normal);
        button.AddThemeStyleboxOverride("hover_pressed", pressed);
        button.AddThemeColorOverride("font_color", selected ? BrightGold : new Color("b9bac3"));
        button.AddThemeColorOverride("font_hover_color", BrightGold);
        button.AddThemeColorOverride("font_pressed_color", BrightGold);
        // A selected ghost button, such as the active tab, replaces its normal state with a faint
        // fill and a single gold bottom border.
        if (ghost && selected)
        {
            using var underline = Box(new Color("b99c6810"), Gold, 0, 0);
            underline.BorderWidthBottom = 1;
            button.AddThemeStyleboxOverride("normal", underline);
        }
    }

    /// <summary>
    /// Builds a drawer choice as a transparent button with a ChoiceEngraving child named for
    /// SelectSeal to find. Element seals carry a symbol above the caption, while gems carry only
    /// the caption. Focus changes redraw the engraving.
    /// </summary>
    private Button SealButton(Node parent, string name, string caption, string symbol, Rect2 rect, bool gem)
    {
        var button = Button(name, "", rect, 11, true);
        ClearButtonSurface(button);
        parent.AddChild(button);
        var engraving = new ChronicleOrnament { Name="ChoiceEngraving", Kind=gem?"Gem":"Seal", Size=rect.Size };
        button.AddChild(engraving);
        if (!gem) Label(button, "ChoiceSymbol", symbol, new Rect2(0,8,rect.Size.X,30), 20, Gold, true);
        Label(button, "ChoiceCaption", caption, new Rect2(0, gem ? 44 : 44, rect.Size.X, 17), gem ? 9 : 10, new Color("b3b0ac"), true);
        button.FocusEntered += () => { engraving.Focused=true; engraving.QueueRedraw(); };
        button.FocusExited += () => { engraving.Focused=false; engraving.QueueRedraw(); };
        return button;
    }

    /// <summary>
    /// Shows selection through the engraving and caption colour only; the button's own styleboxes
    /// stay empty.
    /// </summary>
    private static void SelectSeal(Button button, bool selected)
    {
        var engraving = button.GetNode<ChronicleOrnament>("ChoiceEngraving");
        engraving.Selected=selected; engraving.QueueRedraw();
        button.GetNode<Label>("ChoiceCaption").AddThemeColorOverride("font_color", selected?BrightGold:new Color("b3b0ac"));
    }

    /// <summary>
    /// Replaces every non-focus state with an empty stylebox, leaving just a two-pixel focus
    /// outline drawn in the theme's focus colour.
    /// </summary>
    private static void ClearButtonSurface(Button button)
    {
        using var clear = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            button.AddThemeStyleboxOverride(state, clear);
        using var focus = Box(Colors.Transparent, FantasyTokens.Focus, 4, 2);
        button.AddThemeStyleboxOverride("focus", focus);
    }

    /// <summary>
    /// Flat stylebox with equal border width on all sides, equal corner radius and zero content
    /// margins; callers change individual fields afterwards when needed.
    /// </summary>
    private static StyleBoxFlat Box(Color fill, Color border, int radius, int borderWidth) => new()
    {
        BgColor = fill, BorderColor = border, BorderWidthLeft = borderWidth, BorderWidthRight = borderWidth, BorderWidthTop = borderWidth, BorderWidthBottom = borderWidth,
        CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft=radius, CornerRadiusBottomRight=radius,
        ContentMarginLeft=0, ContentMarginRight=0, ContentMarginTop=0, ContentMarginBottom=0
    };

    private static string CollectionName(CardCollection value) => value switch { CardCollection.Mythology => "Mitologia", CardCollection.SpiderWeb => "Pajęcza Sieć", CardCollection.Folklore => "Folklor", CardCollection.ValberexOriginals => "Valberex", CardCollection.Cosmos => "Kosmos", CardCollection.Anime => "Anime", CardCollection.DarkFantasy => "Mroczna fantastyka", _ => value.ToString() };
    /// <summary>
    /// Values outside the listed cases fall back to the enum name, a dot symbol, or gold, so new
    /// enum members still render.
    /// </summary>
    private static string ElementName(Element value) => value switch { Element.Earth => "Ziemia", Element.Water => "Woda", Element.Fire => "Ogień", Element.Air => "Powietrze", Element.Ether => "Eter", _ => value.ToString() };
    private static string ElementSymbol(Element value) => value switch { Element.Earth => "◆", Element.Water => "≈", Element.Fire => "△", Element.Air => "≋", Element.Ether => "✦", _ => "·" };
    private static string WorldSymbol(CardCollection value) => value switch { CardCollection.Mythology=>"✦", CardCollection.Cosmos=>"☾", CardCollection.Anime=>"◇", CardCollection.Folklore=>"♧", CardCollection.DarkFantasy=>"♜", CardCollection.ValberexOriginals=>"❖", CardCollection.SpiderWeb=>"✳", _=>"◈" };
    private static Color ElementColor(Element value) => value switch { Element.Earth => new Color("b5c49d"), Element.Water => new Color("9fc5d8"), Element.Fire => new Color("ddab7e"), Element.Air => new Color("c9d2dc"), Element.Ether => new Color("bda5d7"), _ => Gold };
    private static string RarityName(CardRarity value) => value switch { CardRarity.Common => "Pospolita", CardRarity.Rare => "Rzadka", CardRarity.Epic => "Epicka", CardRarity.Legendary => "Legendarna", _ => value.ToString() };
    private static Color RarityColor(CardRarity value) => value switch { CardRarity.Common => new Color("a3a6a5"), CardRarity.Rare => new Color("aaaec2"), CardRarity.Epic => new Color("b69ac4"), CardRarity.Legendary => Gold, _ => Gold };

    /// <summary>
    /// Detaches the resize handler, releases the shader and material, and clears every cached list
    /// and drawer reference. This leaves no stale nodes if the screen is later used again.
    /// </summary>
    public override void _ExitTree()
    {
        Resized -= Fit;
        _closeQueued=false;
        if (IsInstanceValid(_unseenMaterial)) _unseenMaterial.Dispose();
        if (IsInstanceValid(_unseenShader)) _unseenShader.Dispose();
        _textures.Clear(); _allCells.Clear(); _cells.Clear(); _tabs.Clear(); _elementChoices.Clear(); _rarityChoices.Clear();
        _modal=null; _modalDesign=null; _matchCount=null; _apply=null;
    }

    /// <summary>
    /// Returns a snapshot of the screen for inspection, and throws unless the node is ready and the
    /// scroll container is still valid. Cells count as rendered when their global rect overlaps the
    /// scroll area. The catalog and discovery counts also cover entries hidden by the current
    /// filters.
    /// </summary>
    public Godot.Collections.Dictionary ProductionAudit()
    {
        if (!IsNodeReady() || !IsInstanceValid(_scroll)) throw new System.InvalidOperationException("Chronicle audit requires a ready production scene.");
        var audited=new Godot.Collections.Array(); var ids=new Godot.Collections.Array(); var artPaths=new Godot.Collections.Array(); var viewportArtPaths=new Godot.Collections.Array(); var visibleCells=new Godot.Collections.Array();
        foreach (var entry in _cells)
        {
            audited.Add(SafeId(entry.Card.Id)); ids.Add(entry.Card.Id); artPaths.Add(CardCatalogView.ThumbnailPath(entry.Card));
            var rect=entry.Cell.GetGlobalRect();
            if (rect.Intersects(_scroll.GetGlobalRect(),false))
            {
                viewportArtPaths.Add(CardCatalogView.ThumbnailPath(entry.Card));
                visibleCells.Add(new Godot.Collections.Dictionary { ["id"]=entry.Card.Id, ["stable_id"]=SafeId(entry.Card.Id), ["art_path"]=CardCatalogView.ThumbnailPath(entry.Card), ["source_art_path"]=entry.Card.ArtworkPath, ["owned"]=IsOwned(entry.Card), ["discovered"]=IsDiscovered(entry.Card), ["rect"]=entry.Cell.GetGlobalRect(), ["inspect_path"]=entry.Inspect.GetPath().ToString(), ["silhouette"]=!IsDiscovered(entry.Card), ["thumbnail_path"]=CardCatalogView.ThumbnailPath(entry.Card), ["texture_ready"]=_textures.ContainsKey(entry.Card.Id), ["texture_resource_path"]=_textures.GetValueOrDefault(entry.Card.Id)?.ResourcePath ?? "", ["texture_size"]=_textures.GetValueOrDefault(entry.Card.Id)?.GetSize() ?? Vector2.Zero });
            }
        }
        var catalog = new Godot.Collections.Array();
        if (_catalog != null) foreach (var entry in _catalog.Entries) catalog.Add(new Godot.Collections.Dictionary { ["id"]=entry.Id, ["name"]=entry.DisplayName, ["collection"]=entry.Collection.ToString(), ["element"]=entry.Element.ToString(), ["rarity"]=entry.Rarity.ToString(), ["art_path"]=entry.ArtworkPath, ["creature_definition_id"]=entry.CreatureDefinitionId?.ToString() ?? "", ["thumbnail_path"]=CardCatalogView.ThumbnailPath(entry) });
        return new Godot.Collections.Dictionary { ["art_ready"]=_catalog!=null && _textures.Count==_catalog.Entries.Count,["first_frame_ready"]=_catalog!=null && _textures.Count==_catalog.Entries.Count,["production_scene"]=SceneFilePath,["production_ui_revision"]="living-shell-v1",["columns"]=_grid!.Columns,["late_art_pop_in"]=false,["grid_full_art_loads"]=0,["screen_load_ms"]=_loadMilliseconds,["thumbnail_load_count"]=_textures.Count,["scroll_rect"]=_scroll.GetGlobalRect(),["grid_rect"]=_grid.GetGlobalRect(),["filter_button_rect"]=_filters.GetGlobalRect(),["progress_rect"]=_progress!.GetGlobalRect(),["scroll_y"]=_scroll.ScrollVertical,["follow_focus"]=_scroll.FollowFocus,["visible_card_count"]=_cells.Count,["total_card_count"]=_catalog?.Entries.Count ?? 0,["visible_card_ids"]=audited,["display_node_ids"]=audited,["actual_visible_catalog_ids"]=ids,["visible_art_paths"]=artPaths,["viewport_art_paths"]=viewportArtPaths,["rendered_card_count"]=visibleCells.Count,["visible_cells"]=visibleCells,["catalog_entries"]=catalog,["owned_count"]=_catalog?.Entries.Count(IsOwned)??0,["discovered_count"]=_catalog?.Entries.Count(IsDiscovered)??0,["progress_scope"]=_collection?.ToString()??"All",["progress_scope_count"]=_catalog?.Filter(_collection)?.Count()??0,["progress_scope_discovered_count"]=_catalog?.Filter(_collection)?.Count(IsDiscovered)??0,["progress_ratio"]=_progress?.CompletionProgress??0,["profile_discovered_id_count"]=_flow?.Profile.DiscoveredCardIds.Count??0,["flow_current_identifier"]=_flow?.Profile.Eos.Id.ToString()??"",["modal_open"]=_modal != null || (IsInsideTree() && CardInspectOverlay.IsOpen(GetTree())),["filters_open"]=_modal!=null,["active_collection"]=_collection?.ToString()??"",["active_element"]=_element?.ToString()??"",["active_rarity"]=_rarity?.ToString()??"",["filter_draft_element"]=_draftElement?.ToString()??"",["filter_draft_rarity"]=_draftRarity?.ToString()??"",["filter_state"]=new Godot.Collections.Dictionary { ["collection"]=_collection?.ToString()??"", ["element"]=_element?.ToString()??"", ["rarity"]=_rarity?.ToString()??"" } };
    }
}
