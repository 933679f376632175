/*
 * Shows the card catalog as a full-screen, two-column grid of creature cards that can be narrowed
 * by collection tabs and by an element/rarity drawer. Card state comes from a PlayableSession
 * profile. A card is discovered if its id is recorded or the player owns it, and undiscovered
 * cards get a silhouette shader. _Ready preloads and crops art, then Build lays out a fixed
 * 400×900 page that Fit scales to the viewport. RefreshGrid creates every cell once and afterwards
 * only toggles visibility. The drawer edits draft filter values that reach the grid only on apply
 * or reset, and closing it is deferred by a frame. ReferenceAudit reports the current grid and
 * filter state as a Godot dictionary.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.UI.Reference
{
    /// <summary>
    /// Creature chronicle: a single two-column scroll with a floating back chevron,
    /// gilded set tabs, a discovery progress line and a Filtry drawer. Cards show a
    /// diamond element sigil, a ✦ WIĘŹ/ODKRYTA/NIEODKRYTA stamp and ? silhouettes
    /// for undiscovered entries. Tapping a card opens it via ReferenceCardInspect.
    /// Card art is cached by artwork path.
    /// </summary>
    public partial class CreatureChronicleReference : Control
    {
        /// <summary>
        /// Raised when the back chevron is pressed. The control does not remove itself, so whoever
        /// listens decides where to navigate.
        /// </summary>
        [Signal] public delegate void BackRequestedEventHandler();

        static readonly Color Gold = new Color("c5a778");
        static readonly Color BrightGold = new Color("ecdbaf");
        static readonly Color Ink = new Color("090e18");
        /// <summary>
        /// Raw loaded textures keyed by artwork path with ordinal comparison. An entry whose
        /// texture fails to load gets no key here, which makes ReferenceAudit report art_ready as
        /// false when such a card is visible.
        /// </summary>
        readonly Dictionary<string, Texture2D> _textures = new(StringComparer.Ordinal);
        /// <summary>
        /// Cropped AtlasTexture per artwork path, built by Illustration. Cells read it with
        /// GetValueOrDefault, so a missing key leaves the artwork TextureRect empty.
        /// </summary>
        readonly Dictionary<string, Texture2D> _illustrations = new(StringComparer.Ordinal);
        /// <summary>
        /// Cells visible after the last RefreshGrid. During the first build CreateCell also appends
        /// here, and RefreshGrid copies that list into _allCells before clearing it.
        /// </summary>
        readonly List<(CardCatalogEntry card, Control cell, Button inspect)> _cells = new();
        /// <summary>
        /// Every cell built, in grid order. It is filled only once, on the first RefreshGrid, and
        /// never rebuilt.
        /// </summary>
        readonly List<(CardCatalogEntry card, Control cell, Button inspect)> _allCells = new();
        /// <summary>
        /// Collection tab buttons. A null value is the "all collections" tab.
        /// </summary>
        readonly List<(CardCollection? value, Button button)> _tabs = new();
        /// <summary>
        /// Drawer choice buttons. Both lists are cleared when the drawer opens and when it closes,
        /// so they never point at freed buttons.
        /// </summary>
        readonly List<(Element? value, Button button)> _elementChoices = new();
        readonly List<(CardRarity? value, Button button)> _rarityChoices = new();
        CardPresentationCatalog? _catalog;
        PlayableSession? _flow;
        Control? _page; ScrollContainer? _scroll; GridContainer? _grid; Label? _count, _empty;
        ReferenceChronicleCanvas? _progress; Button? _filters;
        CanvasLayer? _modal; Control? _modalDesign; Label? _matchCount; Button? _apply;
        /// <summary>
        /// Set once a deferred close is scheduled, so several close requests in one frame schedule
        /// only one CloseFiltersAfterInput.
        /// </summary>
        bool _closeQueued;
        CardCollection? _collection;
        /// <summary>
        /// _element is the filter applied to the grid. _draftElement is the value being edited in
        /// the open drawer and is copied over only on apply.
        /// </summary>
        Element? _element, _draftElement;
        CardRarity? _rarity, _draftRarity;
        Font? _serif, _sans;
        ShaderMaterial? _unseenMaterial;
        /// <summary>
        /// Page focus behaviour saved by OpenFilters and restored by CloseFiltersAfterInput.
        /// </summary>
        Control.FocusBehaviorRecursiveEnum _previousFocus;

        /// <summary>
        /// Optional injection of catalog and session. It must run before the node enters the tree,
        /// because _Ready reads both fields, and it throws when either argument is null or the node
        /// is already in the tree.
        /// </summary>
        public void Bind(CardPresentationCatalog catalog, PlayableSession flow)
        {
            ArgumentNullException.ThrowIfNull(catalog);
            ArgumentNullException.ThrowIfNull(flow);
            if (IsInsideTree()) throw new InvalidOperationException("Bind the chronicle before AddChild.");
            _catalog = catalog;
            _flow = flow;
        }

        public override void _Ready()
        {
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); MouseFilter = MouseFilterEnum.Ignore;
            // Falls back to the static session only when Bind was not called; ??= keeps a bound
            // value.
            _flow ??= Valberex.Eos.EosCreationSession.Flow;
            // Without a session the control stays empty. _page remains null, so Fit returns early,
            // and RefreshGrid is never reached.
            if (_flow is null) { GD.PushError("CreatureChronicleReference requires a bound PlayableSession or an active EOS session."); return; }
            _catalog ??= Valberex.UI.Cards.CardCatalogView.Catalog;
            _serif = GD.Load<Font>("res://assets/fonts/DejaVuSerif.ttf");
            _sans = GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf");
            // Silhouette shader for undiscovered art. It takes luminance with the
            // 0.299/0.587/0.114 weights, maps it through smoothstep(0.16, 0.72) and blends two
            // dark blue-grey tones, keeping source alpha. For example, light 0.44 gives t =
            // (0.44−0.16)/0.56 = 0.5, smoothstep 0.5, so the pixel sits halfway between the tones
            // and the shape still reads.
            _unseenMaterial = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = """
                        shader_type canvas_item;
                        void fragment() {
                            vec4 source = texture(TEXTURE, UV);
                            float light = dot(source.rgb, vec3(0.299, 0.587, 0.114));
                            float shape = smoothstep(0.16, 0.72, light);
                            COLOR = vec4(mix(vec3(0.018, 0.024, 0.037), vec3(0.12, 0.145, 0.18), shape), source.a);
                        }
                        """
                }
            };
            // Each entry's art is loaded once here. Entries sharing an artwork path share one
            // dictionary slot, and a failed load leaves both dictionaries without that path.
            foreach (CardCatalogEntry entry in _catalog.Entries)
            {
                Texture2D? texture = GD.Load<Texture2D>(entry.ArtworkPath);
                if (texture is not null)
                {
                    _textures[entry.ArtworkPath] = texture;
                    _illustrations[entry.ArtworkPath] = Illustration(entry, texture);
                }
            }
            // Order matters. Build creates _page, _grid and _scroll; Fit needs _page; and
            // RefreshGrid needs _grid, while its cells attach gestures to _scroll.
            Build();
            Resized += Fit;
            Fit();
            RefreshGrid();
            Valberex.UI.Gestures.CardTouchProbe.Attach(this);
        }

        private void Build()
        {
            // Added before the page so it draws behind it. It fills the whole control, covering
            // the letterbox bands that Fit leaves around the scaled page. The next line fetches it
            // as the last child because it was just added.
            AddChild(new ColorRect { Name = "ChronicleBackdrop", Color = Ink, MouseFilter = MouseFilterEnum.Ignore }, false, InternalMode.Disabled);
            ((Control)GetChild(GetChildCount() - 1)).SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

            // Design-space page. Every position below is in 400×900 units, and Fit scales and
            // centres the whole page as one node.
            _page = new Control { Name = "ChroniclePage", Size = new Vector2(400, 900), MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_page, false, InternalMode.Disabled);

            // Background image dimmed and made translucent by the modulate colour, cropped to
            // cover the page.
            var atmosphere = new TextureRect { Name = "ChronicleAtmosphere", Texture = GD.Load<Texture2D>("res://assets/ui/backgrounds/main_menu_bg_cropped.jpg"), Position = Vector2.Zero, Size = new Vector2(400, 900), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, Modulate = new Color(0.12f, 0.15f, 0.21f, 0.62f), MouseFilter = MouseFilterEnum.Ignore };
            _page.AddChild(atmosphere);
            _page.AddChild(new ReferenceChronicleCanvas { Name = "ChronicleEngraving", Size = new Vector2(400, 900) }, false, InternalMode.Disabled);

            var backButton = Button("ChronicleBackButton", "‹", new Rect2(15, 24, 42, 48), 32, ghost: true);
            _page.AddChild(backButton);
            backButton.TooltipText = "Wróć";
            backButton.Pressed += () => EmitSignal(SignalName.BackRequested);

            Label(_page, "ChronicleBrand", "V A E L O R I A", new Rect2(93, 37, 214, 20), 11, Gold, true);
            Label(_page, "ChronicleTitle", "KSIĘGA ISTOT", new Rect2(58, 56, 284, 35), 25, BrightGold, true);
            Label(_page, "ChronicleChapter", "ŚLADY TWOJEJ WĘDRÓWKI", new Rect2(28, 87, 344, 13), 8, new Color("969ba8"), false);

            // Horizontally scrolling tab strip with a hidden scrollbar and no vertical scrolling.
            var setScroll = new ScrollContainer { Name = "ChronicleSets", Position = new Vector2(16, 110), Size = new Vector2(368, 48), HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever, VerticalScrollMode = ScrollContainer.ScrollMode.Disabled, MouseFilter = MouseFilterEnum.Stop };
            _page.AddChild(setScroll);
            var tabs = new HBoxContainer { Name = "SetTabs", SizeFlagsVertical = SizeFlags.ExpandFill };
            tabs.AddThemeConstantOverride("separation", 9);
            setScroll.AddChild(tabs);
            // The null "all" tab comes first. After it, only collections with at least one catalog
            // entry get a tab, in this fixed order.
            AddTab(tabs, null, "WSZYSTKIE");
            foreach (CardCollection value in new[] { CardCollection.Mythology, CardCollection.SpiderWeb, CardCollection.Folklore, CardCollection.ValberexOriginals, CardCollection.Cosmos, CardCollection.Anime, CardCollection.DarkFantasy })
                if (_catalog!.Entries.Any(c => c.Collection == value)) AddTab(tabs, value, CollectionName(value).ToUpperInvariant());

            // The text is left empty here and filled by RefreshGrid.
            _count = Label(_page, "DiscoveryCount", "", new Rect2(19, 176, 254, 24), 11, new Color("b8b7bd"), false, HorizontalAlignment.Left);
            _progress = new ReferenceChronicleCanvas { Name = "DiscoveryProgress", Kind = "Progress", Position = new Vector2(20, 202), Size = new Vector2(250, 7) };
            _page.AddChild(_progress, false, InternalMode.Disabled);
            // Filters button whose look comes from the child engraving canvas, since
            // ClearButtonSurface removes every stylebox.
            _filters = Button("FiltersButton", "", new Rect2(281, 163, 102, 48), 11, true);
            ClearButtonSurface(_filters);
            _filters.AddChild(new ReferenceChronicleCanvas { Name = "FilterActionEngraving", Kind = "Filters", Size = new Vector2(102, 48) }, false, InternalMode.Disabled);
            Label(_filters, "FilterCaption", "FILTRY", new Rect2(7, 13, 67, 22), 10, Gold, true);
            _page.AddChild(_filters);
            _filters.Pressed += OpenFilters;

            // FollowFocus is on only for keyboard or gamepad input, so focus moves scroll the list
            // but touch does not; _Input keeps this flag current.
            _scroll = new ScrollContainer
            {
                Name = "ChronicleScroll", Position = new Vector2(16, 219), Size = new Vector2(368, 650), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,
                FollowFocus = Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad, MouseFilter = MouseFilterEnum.Stop
            };
            _page.AddChild(_scroll);
            // Two columns of 178-wide cells with 12 separation: 178×2+12 = 368, the scroll width.
            _grid = new GridContainer { Name = "ChronicleGrid", Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _grid.AddThemeConstantOverride("h_separation", 12);
            _grid.AddThemeConstantOverride("v_separation", 12);
            _scroll.AddChild(_grid);
            // Shown by RefreshGrid whenever no cell matches.
            _empty = Label(_page, "ChronicleEmpty", "Żadna istota nie podąża tym śladem.\nZmień żywioł lub rzadkość.", new Rect2(30, 385, 340, 110), 18, new Color("aaa5a0"), true);
            _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            Label(_page, "ChronicleHint", "Dotknij istoty, by poznać jej historię", new Rect2(32, 883, 336, 17), 9, new Color("888a98"), false);
        }

        void AddTab(HBoxContainer tabs, CardCollection? collection, string title)
        {
            // Tab width is the label width at font size 11 plus 18 units of padding.
            float width = _sans!.GetStringSize(title, fontSize: 11).X + 18;
            Button b = Button("Set" + (collection?.ToString() ?? "All") + "Button", title, new Rect2(0, 0, width, 48), 11, true);
            b.CustomMinimumSize = new Vector2(width, 48);
            tabs.AddChild(b);
            _tabs.Add((collection, b));
            // Ignored while the drawer is open. Changing collection keeps the applied element and
            // rarity filters.
            b.Pressed += () => { if (_modal is not null) return; _collection = collection; RefreshGrid(); };
        }

        void RefreshGrid()
        {
            // No-op until _Ready has supplied catalog, session and grid.
            if (_catalog is null || _flow is null || _grid is null) return;
            // First call only: cells are ordered owned first, then discovered, then the rest
            // (descending on bool puts true first). LINQ ordering is stable, so catalog order is
            // kept within each group. Because cells are never rebuilt, ownership and silhouettes
            // reflect the profile at this moment.
            if (_allCells.Count == 0)
            {
                foreach (CardCatalogEntry card in _catalog.Entries.OrderByDescending(IsOwned).ThenByDescending(IsDiscovered))
                    _grid.AddChild(CreateCell(card));
                // CreateCell appended every new cell to _cells; that list is saved as the full set
                // before being cleared below.
                _allCells.AddRange(_cells);
            }
            _cells.Clear();
            // A cell is shown when its id is in the catalog filter for collection, element and
            // rarity. Cells sharing an id show and hide together.
            HashSet<string> matching=Matching(_element,_rarity).Select(c=>c.Id).ToHashSet(StringComparer.Ordinal);
            foreach((CardCatalogEntry card,Control cell,Button inspect) in _allCells){cell.Visible=matching.Contains(card.Id);if(cell.Visible)_cells.Add((card,cell,inspect));}
            // Progress counts only the collection scope and ignores element and rarity. Example:
            // with 40 cards in scope, 10 discovered and 6 matching a Fire filter, the text reads
            // "6 istot · 10/40 odkrytych" and the bar ratio is 0.25.
            CardCatalogEntry[] scope = _catalog.Filter(_collection).ToArray();
            int known = scope.Count(IsDiscovered);
            _count!.Text = (_element is not null || _rarity is not null) ? $"{_cells.Count} istot · {known}/{scope.Length} odkrytych" : $"{known} / {scope.Length} odkrytych istot";
            // An empty scope yields 0 instead of dividing by zero.
            _progress!.CompletionProgress = scope.Length == 0 ? 0 : (float)known / scope.Length;
            _progress.QueueRedraw();
            // The caption gets a trailing " ·" marker while any applied filter is set.
            var caption=_filters!.GetNode<Label>("FilterCaption");caption.Text="FILTRY"+((_element is not null || _rarity is not null)?" ·":"");
            _empty!.Visible = _cells.Count == 0;
            foreach ((CardCollection? value, Button button) in _tabs)
            {
                // A tab is selected when its value equals _collection; null equals null marks the
                // "all" tab.
                StyleButton(button, value == _collection, true);
            }
            // Each refresh returns the list to the top.
            _scroll!.ScrollVertical = 0;
        }

        Control CreateCell(CardCatalogEntry card)
        {
            // SafeId turns colons into underscores because Godot node names cannot contain ':'.
            string cardId = SafeId(card.Id); bool discovered = IsDiscovered(card); bool owned = IsOwned(card);
            var cell = new Control { Name = "ChronicleCard_" + cardId, CustomMinimumSize = new Vector2(178, 207), SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
            // Raw id and the state at creation are stored as node metadata, readable by other code
            // through the node.
            cell.SetMeta("card_id", card.Id); cell.SetMeta("discovered", discovered); cell.SetMeta("owned", owned);
            // Undiscovered cards draw their art through the shared silhouette material; discovered
            // cards use none.
            var art = new TextureRect { Name = "ChronicleArtwork", Texture = _illustrations.GetValueOrDefault(card.ArtworkPath), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore, Material = discovered ? null : _unseenMaterial };
            cell.AddChild(art); art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            var shade = new Gradient { Colors = new[] { new Color(0, 0, 0, 0), new Color(0.027f, .035f, .052f, .6f), new Color(.027f, .035f, .052f, .98f) }, Offsets = new[] { 0f, .56f, 1 } };
            // Vertical gradient from y 95 to the cell bottom: transparent, then 60% at 56% of its
            // height, then 98%, so the name stays legible over the art.
            var veil = new TextureRect { Name = "CardNameVeil", Texture = new GradientTexture2D { Gradient = shade, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 4, Height = 128 }, Position = new Vector2(0, 95), Size = new Vector2(178, 112), MouseFilter = MouseFilterEnum.Ignore };
            cell.AddChild(veil);
            if (!discovered) Label(cell, "UnseenMark", "?", new Rect2(60, 56, 58, 56), 35, new Color("aeb5c356"), true);
            // Stamp priority: owned, then discovered, then undiscovered.
            string mark = owned ? "✦ WIĘŹ" : discovered ? "✦ ODKRYTA" : "NIEODKRYTA";
            Label(cell, "DiscoveryState", mark, new Rect2(12, 14, 129, 18), 9, owned ? BrightGold : discovered ? new Color("c3c5ce") : new Color("939bad"), false, HorizontalAlignment.Left);
            Label nameLabel = Label(cell, "CardName", card.DisplayName, new Rect2(12, 141, 154, 38), 13, discovered ? new Color("f0e7d5") : new Color("a1a7b3"), true);
            nameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart; nameLabel.VerticalAlignment = VerticalAlignment.Bottom;
            Label(cell, "CardMetadata", RarityName(card.Rarity).ToUpperInvariant() + " · " + ElementName(card.Element).ToUpperInvariant(), new Rect2(10, 183, 158, 17), 8, discovered ? Gold : new Color("7d879b"), false);
            var engraving = new ReferenceChronicleCanvas { Name = "CardEngraving", Kind = "Card", Accent = RarityColor(card.Rarity), Discovered = discovered };
            cell.AddChild(engraving); engraving.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            Label(cell, "ElementSigil", ElementSymbol(card.Element), new Rect2(144, 11, 24, 24), 14, discovered ? ElementColor(card.Element) : new Color("808898"), true);
            // Transparent full-cell button that takes taps and focus above every other layer of
            // the cell.
            Button inspect = Button("Inspect_" + cardId, "", new Rect2(0, 0, 178, 207), 11, true);
            cell.AddChild(inspect);
            inspect.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            inspect.TooltipText = card.DisplayName + " · poznaj historię";
            using var noBox = new StyleBoxEmpty();
            foreach (string k in new[] { "normal", "hover", "pressed", "disabled" }) inspect.AddThemeStyleboxOverride(k, noBox);
            // Gestures are ignored when the chronicle is out of the tree, being freed, not the
            // current scene, when the filter drawer is open, or when an inspect overlay is already
            // its child.
            Func<bool> blocked = () => !IsInsideTree() || IsQueuedForDeletion() || GetTree().CurrentScene != this || _modal is not null || GetNodeOrNull<CanvasLayer>("CardInspectOverlay") is not null;
            Valberex.UI.Gestures.CardGestureController.Attach(
                inspect, _scroll,
                () => { if (blocked()) return; ReferenceCardInspect.Show(inspect, new CardInspectModel(card, _flow!.Content, IsDiscovered(card), null), null); },
                blocked);
            // Keeps a focused card on screen during keyboard or gamepad navigation.
            inspect.FocusEntered += () => { if (Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad) _scroll!.EnsureControlVisible(cell); };
            // RefreshGrid's first build depends on this append to collect every cell.
            _cells.Add((card, cell, inspect));
            return cell;
        }

        void OpenFilters()
        {
            // Only one drawer at a time, and none while a card inspect is open. Drafts start from
            // the applied values, so closing without applying leaves the grid unchanged.
            if (_modal is not null || ReferenceCardInspect.IsOpen(GetTree())) return;
            _draftElement = _element; _draftRarity = _rarity; _previousFocus = _page!.FocusBehaviorRecursive;
            // Disables focus on the page so keyboard focus cannot leave the drawer.
            _page.FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Disabled;
            // CanvasLayer 90 draws the drawer above the page.
            _modal = new CanvasLayer { Name = "ChronicleFiltersOverlay", Layer = 90 }; AddChild(_modal);
            var modalSurface = new Control { Name = "FilterModalSurface", MouseFilter = MouseFilterEnum.Ignore }; _modal.AddChild(modalSurface);
            modalSurface.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            var shade = new ColorRect { Name = "FilterModalBackdrop", Color = new Color(.018f, .025f, .043f, .84f), MouseFilter = MouseFilterEnum.Stop }; modalSurface.AddChild(shade);
            // The backdrop stops the mouse and accepts every GUI event, so clicks outside the
            // drawer neither reach the page nor close the drawer.
            shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); shade.GuiInput += _ => shade.AcceptEvent();
            // Scaled and positioned like the page by Fit, so drawer coordinates share the 400×900
            // design space.
            _modalDesign = new Control { Name = "FilterModalPage", Size = new Vector2(400, 900), MouseFilter = MouseFilterEnum.Ignore, FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Enabled }; modalSurface.AddChild(_modalDesign);
            var drawer = new Panel { Name = "FilterDrawer", Position = new Vector2(0, 442), Size = new Vector2(400, 458), MouseFilter = MouseFilterEnum.Stop };
            using var drawerStyle = Box(new Color("0c1321"), new Color("655540"), 0, 0); drawer.AddThemeStyleboxOverride("panel", drawerStyle);
            _modalDesign.AddChild(drawer);
            drawer.AddChild(new ReferenceChronicleCanvas { Name = "FilterEngraving", Kind = "Drawer", Size = new Vector2(400, 458) }, false, InternalMode.Disabled);
            Label(drawer, "FilterEyebrow", "KSIĘGA ISTOT", new Rect2(24, 18, 287, 16), 9, Gold, false, HorizontalAlignment.Left);
            Label(drawer, "FilterTitle", "Wyznacz swój szlak", new Rect2(24, 34, 290, 31), 22, BrightGold, true, HorizontalAlignment.Left);
            Button close = Button("CloseFiltersButton", "×", new Rect2(337, 18, 43, 48), 26, true);
            drawer.AddChild(close); close.Pressed += CloseFilters;

            Label(drawer, "ElementHeading", "Ż Y W I O Ł", new Rect2(24, 88, 352, 18), 10, Gold, false, HorizontalAlignment.Left);
            _elementChoices.Clear();
            Element?[] elements = { null, Element.Earth, Element.Water, Element.Fire, Element.Air, Element.Ether };
            foreach (Element? value in elements)
            {
                // Three seals per row: x = 24 + index%3×120, y = 108 + index/3×62. For example
                // Fire, at index 3, lands at (24, 170).
                Button b = SealButton(drawer, "Element" + (value?.ToString() ?? "All") + "Button", value is { } ? ElementName(value.Value) : "Wszystkie", value is { } ? ElementSymbol(value.Value) : "◉", new Rect2(24 + elements.ToList().IndexOf(value) % 3 * 120, 108 + elements.ToList().IndexOf(value) / 3 * 62, 112, 60), false);
                _elementChoices.Add((value, b));
                b.Pressed += () => { _draftElement = value; RefreshFilters(); };
            }

            Label(drawer, "RarityHeading", "R Z A D K O Ś Ć", new Rect2(24, 235, 352, 18), 10, Gold, false, HorizontalAlignment.Left);
            _rarityChoices.Clear();
            CardRarity?[] rarities = { null, CardRarity.Common, CardRarity.Rare, CardRarity.Epic, CardRarity.Legendary };
            for (int i = 0; i < rarities.Length; i++)
            {
                CardRarity? value = rarities[i];
                // Single row at a 70-unit step. Legendary, at index 4, starts at x 304 and ends at
                // 374, inside the 400-wide drawer.
                Button b = SealButton(drawer, "Rarity" + (value?.ToString() ?? "All") + "Button", value is { } ? RarityName(value.Value) : "Wszystkie", "", new Rect2(24 + i * 70, 266, 70, 63), true);
                // Each gem is tinted by its rarity colour, and the "all" gem uses Gold.
                b.GetNode<ReferenceChronicleCanvas>("ChoiceEngraving").Accent = value is { } ? RarityColor(value.Value) : Gold;
                _rarityChoices.Add((value, b));
                b.Pressed += () => { _draftRarity = value; RefreshFilters(); };
            }

            _matchCount = Label(drawer, "FilteredMatchCount", "", new Rect2(24, 337, 352, 20), 10, new Color("aaaeba"), false, HorizontalAlignment.Left);
            Button reset = Button("ResetFiltersButton", "WYCZYŚĆ", new Rect2(24, 383, 110, 48), 11, true); drawer.AddChild(reset);
            // Clears both applied and draft values and refreshes the grid at once, while the
            // drawer stays open.
            reset.Pressed += () => { _draftElement = _element = null; _draftRarity = _rarity = null; RefreshGrid(); RefreshFilters(); };
            _apply = Button("ApplyFiltersButton", "POKAŻ ISTOTY", new Rect2(146, 383, 230, 48), 12, true);
            ClearButtonSurface(_apply);
            _apply.AddThemeColorOverride("font_color", BrightGold);
            _apply.AddChild(new ReferenceChronicleCanvas { Name = "ApplyEngraving", Kind = "ApplyCrest", Size = new Vector2(230, 48) }, false, InternalMode.Disabled);
            drawer.AddChild(_apply);
            // Only here do draft values become the applied filter; the grid refreshes before the
            // deferred close.
            _apply.Pressed += () => { _element = _draftElement; _rarity = _draftRarity; RefreshGrid(); CloseFilters(); };
            // Fit runs again now that _modalDesign exists, aligning the drawer with the page.
            Fit();
            RefreshFilters();
            close.GrabFocus();
        }

        void RefreshFilters()
        {
            // Selection follows the draft values, not the applied ones.
            foreach ((Element? value, Button button) in _elementChoices) SelectSeal(button, value == _draftElement);
            foreach ((CardRarity? value, Button button) in _rarityChoices) SelectSeal(button, value == _draftRarity);
            // The match count uses the drafts within the current collection. The denominator is
            // every card in that collection.
            int matches = Matching(_draftElement, _draftRarity).Count();
            if (_matchCount is not null) _matchCount.Text = $"{matches} z {Matching(null, null).Count()} istot odpowiada wybranym śladom";
            if (_apply is not null) _apply.Text = $"POKAŻ · {matches} ISTOT";
        }

        void CloseFilters()
        { if (_modal is null || _closeQueued) return; _closeQueued = true; Callable.From(CloseFiltersAfterInput).CallDeferred(); }
        void CloseFiltersAfterInput()
        {
            _closeQueued = false;
            if (_modal is null) return;
            // References are dropped before freeing, so _modal being null marks the drawer closed
            // at once.
            CanvasLayer modalLayer = _modal; _modal = null; _modalDesign = null; _matchCount = null; _apply = null; _elementChoices.Clear(); _rarityChoices.Clear();
            ((Control)modalLayer.GetChild(0)).Visible = false; modalLayer.QueueFree();
            // Restores the saved page focus behaviour, then returns focus to the Filters button.
            _page!.FocusBehaviorRecursive = _previousFocus; _filters!.GrabFocus();
        }

        public override void _Input(InputEvent input)
        {
            // Every input is observed, so the keyboard/gamepad mode stays current for FollowFocus
            // and gesture handling.
            Valberex.UI.Gestures.CardGestureController.ObserveInput(input);
            if (_scroll is not null) _scroll.FollowFocus = Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad;
            // Only a fresh Escape press matters here, and only while the drawer is open; it is
            // marked handled so nothing else reacts.
            if (_modal is null || input is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) return;
            GetViewport().SetInputAsHandled(); CloseFilters();
        }

        void Fit()
        {
            if (_page is null) return;
            // Uniform fit of the 400×900 design. For example a 1080×1920 viewport gives min(2.7,
            // 2.133) = 2.133, a page of about 853×1920 and an x offset of about 113.
            Vector2 screen = GetViewportRect().Size; float scale = MathF.Min(screen.X / 400, screen.Y / 900);
            _page.Scale = Vector2.One * scale; _page.Position = (screen - new Vector2(400, 900) * scale) / 2;
            // The drawer is aligned only while it exists.
            if (_modalDesign is null) return;
            _modalDesign.Scale = _page.Scale; _modalDesign.Position = _page.Position;
        }

        /// <summary>
        /// Always scoped to the current collection tab; null element or rarity leaves that
        /// criterion out.
        /// </summary>
        IEnumerable<CardCatalogEntry> Matching(Element? element, CardRarity? rarity) => _catalog!.Filter(_collection, element, rarity);
        /// <summary>
        /// An entry with no creature definition id is never owned. Otherwise it is owned when any
        /// profile card has that definition id.
        /// </summary>
        bool IsOwned(CardCatalogEntry card) => card.CreatureDefinitionId is { } id && _flow!.Profile.Cards.Any(c => c.DefinitionId == id);
        /// <summary>
        /// Owning a card counts as discovering it, even when its id is absent from
        /// DiscoveredCardIds.
        /// </summary>
        bool IsDiscovered(CardCatalogEntry card) => IsOwned(card) || _flow!.Profile.DiscoveredCardIds.Contains(card.Id, StringComparer.Ordinal);
        static string SafeId(string id) => id.Replace(":", "_");

        /// <summary>
        /// Crops art by path substring: starters keep 12–88% of width and 17–82% of height. Any
        /// other path keeps full width minus 5 units per side and 8–98% of height. For example a
        /// 1024×1536 generic image gives Rect2(5, 122.88, 1014, 1382.4).
        /// </summary>
        static Texture2D Illustration(CardCatalogEntry card, Texture2D texture)
        {
            Vector2 s = texture.GetSize();
            Rect2 source;
            if (card.ArtworkPath.Contains("/starters/", StringComparison.Ordinal))
                source = new Rect2(s.X * .12f, s.Y * .17f, s.X * .76f, s.Y * .65f);
            else if (card.ArtworkPath.Contains("/spiderweb/", StringComparison.Ordinal))
                source = new Rect2(s.X * .13f, s.Y * .14f, s.X * .74f, s.Y * .54f);
            else source = new Rect2(5, s.Y * .08f, s.X - 10, s.Y * .90f);
            return new AtlasTexture { Atlas = texture, Region = source, FilterClip = true };
        }

        Label Label(Node parent, string name, string text, Rect2 rect, int fontSize, Color color, bool serif, HorizontalAlignment alignment = HorizontalAlignment.Center)
        {
            // Absolutely positioned, vertically centred and click-through, so labels placed over
            // buttons never steal input.
            var label = new Label { Name = name, Text = text, Position = rect.Position, Size = rect.Size, HorizontalAlignment = alignment, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
            label.AddThemeFontOverride("font", serif ? _serif : _sans);
            label.AddThemeFontSizeOverride("font_size", fontSize);
            label.AddThemeColorOverride("font_color", color);
            label.AddThemeColorOverride("font_shadow_color", new Color(0,0,0,.85f)); label.AddThemeConstantOverride("shadow_offset_y", 1);
            parent.AddChild(label);
            return label;
        }

        Button Button(string name, string text, Rect2 rect, int fontSize, bool ghost = false)
        {
            // Minimum size equals the rect size, so containers such as the tab strip cannot shrink
            // the button.
            var button = new Button { Name = name, Text = text, Position = rect.Position, Size = rect.Size, FocusMode = FocusModeEnum.All, CustomMinimumSize = rect.Size, MouseDefaultCursorShape = CursorShape.Arrow, MouseFilter = MouseFilterEnum.Stop };
            button.AddThemeFontOverride("font", _sans);
            button.AddThemeFontSizeOverride("font_size", fontSize);
            StyleButton(button, false, ghost);
            return button;
        }
        static void StyleButton(Button button, bool selected, bool ghost = false)
        {
            // Ghost buttons have a transparent, borderless normal state. Solid buttons get a
            // 1-unit border, gold when selected.
            using var normal = Box(ghost ? Colors.Transparent : (selected ? new Color("443927") : new Color("151820")), ghost ? Colors.Transparent : (selected ? Gold : new Color("72634b")), 4, ghost ? 0 : 1);
            using var hover = Box(new Color("252323"), Gold, 4, 1); using var pressed = Box(new Color("4a3f2d"), BrightGold, 4, 1); using var focus = Box(Colors.Transparent, new Color("ead9ac"), 4, 1);
            button.AddThemeStyleboxOverride("normal", normal); button.AddThemeStyleboxOverride("hover", hover); button.AddThemeStyleboxOverride("pressed", pressed); button.AddThemeStyleboxOverride("focus", focus); button.AddThemeStyleboxOverride("disabled", normal); button.AddThemeStyleboxOverride("hover_pressed", pressed);
            button.AddThemeColorOverride("font_color", selected ? BrightGold : new Color("b9bac3")); button.AddThemeColorOverride("font_hover_color", BrightGold); button.AddThemeColorOverride("font_pressed_color", BrightGold);
            // A selected ghost button, such as the active tab, swaps its normal style for a faint
            // fill with only a bottom border line.
            if (ghost && selected)
            {
                using var active = Box(new Color("b99c6810"), Gold, 0, 0); active.BorderWidthBottom = 1;
                button.AddThemeStyleboxOverride("normal", active);
            }
        }
        Button SealButton(Node parent, string name, string caption, string symbol, Rect2 rect, bool gem)
        {
            // The seal's look comes from the child canvas. SelectSeal and the rarity loop find it
            // by the name ChoiceEngraving.
            Button b = Button(name, "", rect, 11, true); ClearButtonSurface(b); parent.AddChild(b);
            var engraving = new ReferenceChronicleCanvas { Name = "ChoiceEngraving", Kind = gem ? "Gem" : "Seal", Size = rect.Size }; b.AddChild(engraving);
            // Seals (element choices) show a symbol above the caption; gems (rarity choices) show
            // only the caption.
            if (!gem) Label(b, "ChoiceSymbol", symbol, new Rect2(0, 8, rect.Size.X, 30), 20, Gold, true);
            Label(b, "ChoiceCaption", caption, new Rect2(0, 44, rect.Size.X, 17), gem ? 9 : 10, new Color("b3b0ac"), true);
            // Focus is drawn by the canvas, because ClearButtonSurface also removed the focus
            // stylebox.
            b.FocusEntered += () => { engraving.Focused = true; engraving.QueueRedraw(); };
            b.FocusExited += () => { engraving.Focused = false; engraving.QueueRedraw(); };
            return b;
        }

        static void SelectSeal(Button button, bool selected)
        {
            // Marks the canvas selected or not, redraws it and brightens the caption of the chosen
            // seal.
            var engraving = button.GetNode<ReferenceChronicleCanvas>("ChoiceEngraving");
            engraving.Selected = selected; engraving.QueueRedraw();
            button.GetNode<Label>("ChoiceCaption").AddThemeColorOverride("font_color", selected ? BrightGold : new Color("b3b0ac"));
        }

        static void ClearButtonSurface(Button button)
        { using var normal = new StyleBoxEmpty(); foreach (string key in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) button.AddThemeStyleboxOverride(key, normal); }

        /// <summary>
        /// Flat box with equal border width and corner radius on all sides and zero content
        /// margins.
        /// </summary>
        static StyleBoxFlat Box(Color fill, Color border, int radius, int borderWidth) => new StyleBoxFlat { BgColor = fill, BorderColor = border, BorderWidthLeft = borderWidth, BorderWidthRight = borderWidth, BorderWidthTop = borderWidth, BorderWidthBottom = borderWidth, CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius, ContentMarginLeft = 0, ContentMarginRight = 0, ContentMarginTop = 0, ContentMarginBottom = 0 };
        /// <summary>
        /// Collection, element and rarity names, symbols and colours fall back to the enum name,
        /// "·" or Gold for unlisted values.
        /// </summary>
        static string CollectionName(CardCollection value) => value switch { CardCollection.Mythology => "Mitologia", CardCollection.SpiderWeb => "Pajęcza Sieć", CardCollection.Folklore => "Folklor", CardCollection.ValberexOriginals => "Valberex", CardCollection.Cosmos => "Kosmos", CardCollection.Anime => "Anime", CardCollection.DarkFantasy => "Mroczna fantastyka", _ => value.ToString() };
        static string ElementName(Element value) => value switch { Element.Earth => "Ziemia", Element.Water => "Woda", Element.Fire => "Ogień", Element.Air => "Powietrze", Element.Ether => "Eter", _ => value.ToString() };
        static string ElementSymbol(Element value) => value switch { Element.Earth => "◆", Element.Water => "≈", Element.Fire => "△", Element.Air => "≋", Element.Ether => "✦", _ => "·" };
        static Color ElementColor(Element value) => value switch { Element.Earth => new Color("b5c49d"), Element.Water => new Color("9fc5d8"), Element.Fire => new Color("ddab7e"), Element.Air => new Color("c9d2dc"), Element.Ether => new Color("bda5d7"), _ => Gold };
        static string RarityName(CardRarity value) => value switch { CardRarity.Common => "Pospolita", CardRarity.Rare => "Rzadka", CardRarity.Epic => "Epicka", CardRarity.Legendary => "Legendarna", _ => value.ToString() };
        static Color RarityColor(CardRarity value) => value switch { CardRarity.Common => new Color("a3a6a5"), CardRarity.Rare => new Color("aaaec2"), CardRarity.Epic => new Color("b69ac4"), CardRarity.Legendary => Gold, _ => Gold };

        public Godot.Collections.Dictionary ReferenceAudit()
        {
            var cards = new Godot.Collections.Array();
            var cardIds = new Godot.Collections.Array();
            var art = new Godot.Collections.Array();
            var viewportArt = new Godot.Collections.Array();
            var cells = new Godot.Collections.Array();
            var entries = new Godot.Collections.Array();
            foreach ((CardCatalogEntry card, Control cell, Button inspect) in _cells)
            {
                cards.Add(SafeId(card.Id));
                cardIds.Add(card.Id);
                art.Add(card.ArtworkPath);
                // Global rect intersection with the scroll container, so cells scrolled out of
                // view are counted in the visible lists but left out of viewport_art_paths and
                // visible_cells.
                bool intersectsViewport=_scroll is not null && cell.GetGlobalRect().Intersects(_scroll.GetGlobalRect());
                if (intersectsViewport) viewportArt.Add(card.ArtworkPath);
                if (intersectsViewport) cells.Add(new Godot.Collections.Dictionary
                {
                    ["id"] = card.Id, ["stable_id"] = SafeId(card.Id), ["art_path"] = card.ArtworkPath,
                    ["owned"] = IsOwned(card), ["discovered"] = IsDiscovered(card),
                    ["rect"] = cell.GetGlobalRect(), ["inspect_path"] = inspect.GetPath().ToString(),
                    ["silhouette"] = !IsDiscovered(card)
                });
            }
            foreach (CardCatalogEntry card in _catalog?.Entries ?? Array.Empty<CardCatalogEntry>()) entries.Add(new Godot.Collections.Dictionary
            {
                ["id"] = card.Id, ["name"] = card.DisplayName, ["collection"] = card.Collection.ToString(),
                ["element"] = card.Element.ToString(), ["rarity"] = card.Rarity.ToString(),
                ["art_path"] = card.ArtworkPath, ["creature_definition_id"] = card.CreatureDefinitionId?.ToString() ?? ""
            });
            // art_ready is false without a catalog, and true only when every visible cell's
            // artwork path loaded in _Ready. visible_card_ids and display_node_ids are the same
            // array.
            return new Godot.Collections.Dictionary
            {
                ["art_ready"] = _catalog is not null && _cells.All(c => _textures.ContainsKey(c.card.ArtworkPath)),
                ["visible_card_count"] = _cells.Count, ["total_card_count"] = _catalog?.Entries.Count ?? 0,
                ["visible_card_ids"] = cards, ["display_node_ids"] = cards,
                ["actual_visible_catalog_ids"] = cardIds, ["visible_art_paths"] = art, ["viewport_art_paths"] = viewportArt,
                ["rendered_card_count"] = cells.Count, ["visible_cells"] = cells, ["catalog_entries"] = entries,
                ["owned_count"] = _catalog?.Entries.Count(IsOwned) ?? 0,
                ["discovered_count"] = _catalog?.Entries.Count(IsDiscovered) ?? 0,
                ["progress_scope"] = _collection?.ToString() ?? "All",
                ["progress_scope_count"] = _catalog?.Filter(_collection).Count() ?? 0,
                ["progress_scope_discovered_count"] = _catalog?.Filter(_collection).Count(IsDiscovered) ?? 0,
                ["progress_ratio"] = _progress?.CompletionProgress ?? 0,
                ["profile_discovered_id_count"] = _flow?.Profile.DiscoveredCardIds.Count ?? 0,
                ["flow_current_identifier"] = _flow?.Profile.Eos.Id.ToString() ?? "",
                ["modal_open"] = _modal is not null || (IsInsideTree() && ReferenceCardInspect.IsOpen(GetTree())),
                ["filters_open"] = _modal is not null,
                ["active_collection"] = _collection?.ToString() ?? "",
                ["active_element"] = _element?.ToString() ?? "",
                ["active_rarity"] = _rarity?.ToString() ?? "",
                ["filter_draft_element"] = _draftElement?.ToString() ?? "",
                ["filter_draft_rarity"] = _draftRarity?.ToString() ?? "",
                ["filter_state"] = new Godot.Collections.Dictionary
                {
                    ["collection"] = _collection?.ToString() ?? "",
                    ["element"] = _element?.ToString() ?? "",
                    ["rarity"] = _rarity?.ToString() ?? ""
                }
            };
        }
    }
}
