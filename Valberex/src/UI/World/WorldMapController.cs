/*
 * Builds and runs the campaign atlas screen in Godot. _Ready creates the screen's controls in code
 * inside a 1440×900 map space. Fit then lays them out in one of three shapes picked from the
 * window size: wide and scaled, compact, or a portrait layout below 700 px wide that moves the
 * node controls into a scrolling journey view. Refresh re-reads campaign progress and rewrites
 * node styles, captions, the details text and both action buttons; layout and action handlers call
 * it after each change. The _leaving and _savingReward flags are shared by the selection,
 * completion, opponent, forest and back handlers, which do nothing while a scene change or reward
 * save is under way.
 */
using System;
using System.Collections.Generic;
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Bots;
using Valberex.UI.Design;

namespace Valberex.UI.World
{
    public partial class WorldMapController : Control
    {
        /// <summary>
        /// One entry per Earth campaign node, indexed by node Order minus one, so the code expects
        /// orders 1 to 5 with no gaps. _states and _names below use the same indexing.
        /// </summary>
        private readonly Button[] _nodes = new Button[5];
        private readonly Label[] _states = new Label[5];
        private readonly Label[] _names = new Label[5];
        /// <summary>
        /// Element region widgets keyed by region, so Refresh can push each region's locked,
        /// unlocked or completed state to its widget.
        /// </summary>
        private readonly Dictionary<WorldRegion, ElementRegion> _regions = new Dictionary<WorldRegion, ElementRegion>();
        /// <summary>
        /// Parent, position, size and scale of each control before DockPortrait moved it, so
        /// RestorePortrait can put it back exactly. Filled once per portrait session and cleared on
        /// restore.
        /// </summary>
        private readonly Dictionary<Control, (Node Parent, Vector2 Position, Vector2 Size, Vector2 Scale)> _portraitOriginal = new Dictionary<Control, (Node Parent, Vector2 Position, Vector2 Size, Vector2 Scale)>();
        /// <summary>
        /// Map-space position and size of the controls lifted out of _map in _Ready. Fit turns
        /// these into screen positions with _map.Position + position * scale.
        /// </summary>
        private readonly Dictionary<Control, (Vector2 Position, Vector2 Size)> _docked = new Dictionary<Control, (Vector2 Position, Vector2 Size)>();

        private Control _map;
        private WorldMapCanvas _path;
        private Label _details;
        private Label _regionStatus;
        private Button _complete;
        private Button _scenery;
        /// <summary>
        /// Id of the node shown in the details panel. _Ready replaces it with the first unlocked
        /// node, or earth-5 once Earth is completed.
        /// </summary>
        private string _selected = "earth-1";
        /// <summary>
        /// Set while a scene change is pending. Cleared again only when the change fails, so
        /// repeated presses cannot start a second navigation.
        /// </summary>
        private bool _leaving;
        /// <summary>
        /// True while ClaimReward waits a frame and saves. Refresh disables the node, back,
        /// opponent and complete buttons while it is set.
        /// </summary>
        private bool _savingReward;
        private bool _compact;
        private bool _portrait;
        /// <summary>
        /// True once FitPortrait has reparented the node controls into the scroll content. It keeps
        /// DockPortrait from recording the same control twice, because Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        private bool _portraitDocked;
        private PortraitJourneyCanvas _portraitPath;
        private ScrollContainer _portraitScroll;
        private Control _portraitContent;
        private Label _portraitElements;
        private Button _panLeft;
        private Button _panRight;
        private Label _panHint;
        private Button _opponent;
        private Button _forest;

        /// <summary>
        /// Read from the session on every access rather than cached, so a progress object replaced
        /// in the session is picked up on the next read.
        /// </summary>
        private CampaignProgress _progress => EosCreationSession.Flow.Profile.Campaign;

        public override void _Ready()
        {
            // Scene-to-scene routing comes first: if there is no session, or it is headed
            // somewhere other than the world map, the scene is swapped at idle time, since
            // changing scenes inside _Ready is deferred. The menu is used when there is no
            // session; otherwise the session's own destination scene is used.
            Theme = FantasyTheme.Get();
            PlayableSession flow = EosCreationSession.Flow;
            if (flow == null || flow.Destination != PlayableDestination.WorldMap)
            {
                Callable.From<Error>(() => GetTree().ChangeSceneToFile(flow == null ? "res://scenes/ui/MainMenu.tscn" : EosCreationSession.DestinationScene)).CallDeferred();
                return;
            }

            // If opening the map fails, only an error label is added and the method stops. Resized
            // is then never hooked, but _UnhandledInput can still run Back to leave.
            OnboardingResult opened = flow.OpenWorldMap();
            if (!opened.Success)
            {
                AddChild(new Label
                {
                    Text = "Nie zapisano tutoriala: " + opened.Error + "\nESC: wróć i ponów wczytanie.",
                    Position = new Vector2(30f, 30f)
                });
                return;
            }

            // Full-rect background and landscape sit behind the map; MouseFilter Ignore keeps the
            // background from eating clicks meant for the map.
            AddChild(new ColorRect
            {
                Color = FantasyTokens.Background,
                MouseFilter = MouseFilterEnum.Ignore,
                AnchorRight = 1f,
                AnchorBottom = 1f
            });

            var landscape = new WorldLandscape { Name = "WorldLandscape", ReduceMotion = flow.Profile.Settings.ReduceMotion };
            AddChild(landscape);
            landscape.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 0);

            // Root of the design-space layout. Everything added to it uses 1440×900 coordinates
            // and is scaled as a whole by Fit through _map.Scale.
            _map = new Control
            {
                Name = "Map",
                Size = new Vector2(1440f, 900f),
                MouseFilter = MouseFilterEnum.Ignore
            };
            AddChild(_map);

            LabelAt("Chronicle", "V A E L O R I A   /   K R O N I K I   P Ę K N I Ę C I A", new Vector2(60f, 30f), new Vector2(1100f, 30f), 16, "b39b80");
            LabelAt("Heading", "Atlas pięciu żywiołów", new Vector2(60f, 64f), new Vector2(1000f, 60f), 38, "e6d4b7");
            LabelAt("SliceHint", "Otwarta jest tylko ścieżka Ziemi. Pozostałe krainy czekają za mgłą.", new Vector2(62f, 123f), new Vector2(1000f, 30f), 16, "9c8d9e");

            Button back = ButtonAt("BackButton", "POWRÓT", new Vector2(1225f, 52f), new Vector2(155f, 44f));
            back.AutowrapMode = TextServer.AutowrapMode.Off;
            back.Pressed += Back;

            // The scenery button is moved out of _map with its global transform kept, so map
            // scaling no longer applies and Fit and FitPortrait place it in screen pixels.
            Button scenery = ButtonAt("LandscapeToggle", "PEJZAŻ: ZIEMIA  /  ETER", new Vector2(1070f, 116f), new Vector2(310f, 42f));
            _scenery = scenery;
            scenery.Reparent(this, true);
            scenery.TooltipText = "Zmień pejzaż atlasu. Nie zmienia postępu ani dostępności krain.";
            scenery.Pressed += () =>
            {
                // Switches between the two landscapes. The label wording depends on the current
                // layout; FitPortrait and RestorePortrait rewrite it when the layout changes.
                landscape.ShowLandscape(!landscape.IsEther);
                scenery.Text = _portrait
                    ? (landscape.IsEther ? "ETER / ZIEMIA" : "ZIEMIA / ETER")
                    : (landscape.IsEther ? "PEJZAŻ: ETER  /  ZIEMIA" : "PEJZAŻ: ZIEMIA  /  ETER");
            };

            // Regions are added in this order, and Godot draws and picks later children over
            // earlier ones. Earth goes last, so its large rectangle (x 52–946, y 318–682) is on
            // top where it overlaps Water, Air and Ether.
            Region(WorldRegion.Water, "WODA", "≈", new Vector2(230f, 254f), new Rect2(62f, 177f, 324f, 211f));
            Region(WorldRegion.Air, "POWIETRZE", "≋", new Vector2(655f, 242f), new Rect2(392f, 165f, 576f, 207f));
            Region(WorldRegion.Fire, "OGIEŃ", "△", new Vector2(1110f, 273f), new Rect2(936f, 173f, 443f, 290f));
            Region(WorldRegion.Ether, "ETER", "◇", new Vector2(1120f, 550f), new Rect2(918f, 412f, 468f, 274f));
            Region(WorldRegion.Earth, "ZIEMIA", "♢", new Vector2(445f, 380f), new Rect2(52f, 318f, 894f, 364f));

            // The path canvas is added after the regions so the route and node markers draw above
            // them; the node buttons added later sit above the canvas.
            _path = new WorldMapCanvas
            {
                Name = "Paths",
                Size = new Vector2(1440f, 900f),
                Progress = _progress,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _map.AddChild(_path);

            LabelAt("EarthCaption", "I  /  KAMIENNE POGRANICZE", new Vector2(70f, 654f), new Vector2(600f, 28f), 18, "dac19b");
            _regionStatus = LabelAt("RegionStatus", "", new Vector2(70f, 687f), new Vector2(650f, 25f), 15, "b2a48d");
            LabelAt("Legend", "○ Zablokowany     ◇ Dostępny     ✓ Ukończony", new Vector2(858f, 682f), new Vector2(520f, 30f), 16, "b5a3b9");

            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                // Order is 1-based. For example, node Order 3 takes slot 2 and its centre is
                // WorldMapCanvas.NodePositions[2], the same point the canvas draws.
                int index = node.Order - 1;
                Vector2 point = WorldMapCanvas.NodePositions[index];
                // The button is offset by half of its 60×60 size so its centre lands on the canvas
                // point.
                Button button = ButtonAt($"Node{node.Order}", Symbol(node.Type), point - new Vector2(30f, 30f), new Vector2(60f, 60f));
                button.AddThemeFontSizeOverride("font_size", 25);
                button.TooltipText = $"{node.Order}. {node.DisplayName} · {node.Type}";
                // Each lambda captures its own node, because foreach gives a fresh loop variable
                // on each pass.
                button.Pressed += () => Select(node.Id);
                _nodes[index] = button;

                var backing = new Panel
                {
                    Name = $"NodeCaptionBacking{node.Order}",
                    Position = point + new Vector2(-116f, 37f),
                    Size = new Vector2(232f, 58f),
                    MouseFilter = MouseFilterEnum.Ignore
                };
                // The C# wrapper is disposed when the using block ends, after the override has
                // been applied and the backing added to the map.
                using (var backingStyle = new StyleBoxFlat
                {
                    BgColor = new Color("090910bf"),
                    CornerRadiusTopLeft = 8,
                    CornerRadiusTopRight = 8,
                    CornerRadiusBottomLeft = 8,
                    CornerRadiusBottomRight = 8
                })
                {
                    backing.AddThemeStyleboxOverride("panel", backingStyle);
                    _map.AddChild(backing);
                    // Name and state captions sit just under the button, inside the 232×58 backing
                    // that starts 37 units below the node centre.
                    _names[index] = LabelAt($"NodeName{node.Order}", $"0{node.Order}  {node.DisplayName}", point + new Vector2(-116f, 40f), new Vector2(232f, 26f), 15, "d9c6ad", true);
                    _states[index] = LabelAt($"NodeState{node.Order}", "", point + new Vector2(-110f, 66f), new Vector2(220f, 24f), 13, "ae9db6", true);
                }
            }

            var encounterPanel = new Panel
            {
                Name = "EncounterPanel",
                Position = new Vector2(60f, 750f),
                Size = new Vector2(1320f, 120f),
                MouseFilter = MouseFilterEnum.Ignore
            };
            // The veil below must be the panel's first child, because FitEncounterGlass finds it
            // as child 0 and resizes it to the panel.
            using var panelStyle = FantasyTheme.Panel(PanelKind.Dialogue, FantasyTokens.Gold, 0);
            encounterPanel.AddThemeStyleboxOverride("panel", panelStyle);
            _map.AddChild(encounterPanel);
            encounterPanel.AddChild(new ColorRect
            {
                Name = "EncounterVeil",
                Size = encounterPanel.Size,
                Color = new Color(FantasyTokens.SurfaceDeep, 0.38f),
                MouseFilter = MouseFilterEnum.Ignore
            });

            _details = LabelAt("NodeDetails", "", new Vector2(85f, 766f), new Vector2(885f, 90f), 17, "e1cfb8");
            _complete = ButtonAt("CompleteButton", "UKOŃCZ OPOWIEŚĆ", new Vector2(1030f, 773f), new Vector2(325f, 43f));
            _complete.Pressed += CompleteSelected;
            _opponent = ButtonAt("BotProfileButton", "SPOTKAJ EOS · BOT", new Vector2(1020f, 824f), new Vector2(335f, 48f));
            _opponent.Pressed += ShowOpponent;
            LabelAt("DeveloperHint", EosCreationSession.DevelopmentCampaign ? "DEV · zapis profilu, bez nagród" : "Postęp i odkrycia zapisywane", new Vector2(1020f, 827f), new Vector2(345f, 26f), 13, "a598aa", true);

            // These controls are lifted out of _map so Fit can place or scale them apart from the
            // map. The map-space rectangle of each is saved first, and the global transform is
            // kept so nothing jumps before the first Fit. Later code finds them with GetNode on
            // this controller rather than on _map.
            foreach (string dockedName in new[] { "Heading", "BackButton", "EncounterPanel", "NodeDetails", "CompleteButton", "DeveloperHint" })
            {
                Control control = _map.GetNode<Control>(dockedName);
                _docked.Add(control, (control.Position, control.Size));
                control.Reparent(this, true);
            }
            // Taken out of _map but not recorded in _docked, because Fit places it by hand in
            // every layout.
            _opponent.Reparent(this, true);

            // Added straight to the controller, so map scaling never touches it; FitForestEntry
            // sizes and enables it.
            _forest = new Button
            {
                Name = "EarthExplorationButton",
                Text = "ODKRYJ LAS EARTH",
                CustomMinimumSize = new Vector2(0f, 48f)
            };
            FantasyTheme.StyleButton(_forest, ButtonVariant.Primary, FantasyTokens.Earth, false);
            AddChild(_forest);
            _forest.TooltipText = "Wejdź za Szept kamienia. Las zachowuje odkrycia i miejsce powrotu po próbie więzi.";
            _forest.Pressed += EnterForest;

            // Portrait-only pieces start hidden. The canvas sits inside a content control inside
            // the scroll container, so the scroll offset pans the journey drawing together with
            // the node buttons later docked into the same content.
            _portraitPath = new PortraitJourneyCanvas
            {
                Name = "PortraitJourney",
                Progress = _progress,
                Visible = false,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _portraitScroll = new ScrollContainer
            {
                Name = "PortraitScroll",
                HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                FollowFocus = true,
                Visible = false,
                ScrollDeadzone = 8
            };
            _portraitContent = new Control
            {
                Name = "JourneyContent",
                MouseFilter = MouseFilterEnum.Ignore
            };
            AddChild(_portraitScroll);
            _portraitScroll.AddChild(_portraitContent);
            _portraitContent.AddChild(_portraitPath);

            _portraitElements = new Label
            {
                Name = "PortraitElements",
                Text = "ZIEMIA · WODA · OGIEŃ · POWIETRZE · ETER\nCztery krainy czekają jeszcze za mgłą.",
                Visible = false,
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _portraitElements.AddThemeFontSizeOverride("font_size", 12);
            _portraitElements.AddThemeColorOverride("font_color", new Color("c4b394"));
            AddChild(_portraitElements);

            _panLeft = new Button
            {
                Name = "PanLeftButton",
                Text = "←",
                Visible = false,
                CustomMinimumSize = new Vector2(48f, 48f)
            };
            _panRight = new Button
            {
                Name = "PanRightButton",
                Text = "→",
                Visible = false,
                CustomMinimumSize = new Vector2(48f, 48f)
            };
            _panHint = new Label
            {
                Name = "PanHint",
                Text = "Przeciągnij mapę",
                Visible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _panHint.AddThemeFontSizeOverride("font_size", 13);
            _panHint.AddThemeColorOverride("font_color", new Color("c4b394"));
            AddChild(_panLeft);
            AddChild(_panRight);
            AddChild(_panHint);
            // Each arrow press pans the portrait scroll 170 px; the ScrollContainer keeps the
            // offset within range.
            _panLeft.Pressed += () => _portraitScroll.ScrollHorizontal -= 170;
            _panRight.Pressed += () => _portraitScroll.ScrollHorizontal += 170;
            foreach (Button pan in new[] { _panLeft, _panRight })
            {
                FantasyTheme.StyleButton(pan, ButtonVariant.CompactIcon, null, false);
                pan.AddThemeFontSizeOverride("font_size", 22);
            }

            // Preselects the first node in catalog order that is Unlocked. If none is unlocked and
            // Earth is not completed, the default earth-1 stays selected.
            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                if (_progress.GetState(node.Id) == CampaignNodeState.Unlocked)
                {
                    _selected = node.Id;
                    break;
                }
            }
            if (_progress.IsRegionCompleted(WorldRegion.Earth))
            {
                _selected = "earth-5";
            }

            // Fit is subscribed before FitForestEntry, so after each resize FitForestEntry has the
            // last word. It hides SliceHint after Fit has set it visible and overrides where the
            // region status goes in portrait.
            Resized += Fit;
            Resized += FitForestEntry;
            Fit();
            FitForestEntry();
            Refresh();
            // Puts keyboard and controller focus on the preselected node's button.
            _nodes[CampaignCatalog.GetNode(_selected).Order - 1].GrabFocus();
        }

        /// <summary>
        /// Places and updates the forest entry button. It runs on resize and at the start of every
        /// Refresh, so its enabled state and label follow progress as well as layout.
        /// </summary>
        private void FitForestEntry()
        {
            if (_forest == null)
            {
                return;
            }

            // Heading is looked up on this controller because _Ready moved it out of _map; its
            // global bottom edge is the anchor for the wide layout.
            float headingBottom = GetNode<Control>("Heading").GetGlobalRect().End.Y;
            // Below 700 px wide the button takes a fixed slot at x 16, y 119. For example, at 500
            // px wide it is 300 px wide, leaving room for the scenery button on the right. At 1440
            // px wide the width is min(350, 489.6) = 350.
            _forest.Position = new Vector2(Size.X < 700f ? 16 : 60, Size.X < 700f ? 119f : headingBottom + 8f);
            _forest.Size = new Vector2(Size.X < 700f ? Size.X - 200f : Math.Min(350f, Size.X * 0.34f), 48f);
            _forest.AddThemeFontSizeOverride("font_size", Size.X < 700f ? 14 : 16);
            // The forest stays disabled until earth-1 is completed and while a navigation is
            // pending.
            _forest.Disabled = _progress.GetState("earth-1") != CampaignNodeState.Completed || _leaving;
            _forest.Text = EosCreationSession.Flow.Profile.Exploration.PortalCompleted ? "WRÓĆ DO LASU EARTH" : "ODKRYJ LAS EARTH";

            // In portrait the forest button takes the slot FitPortrait gave the Earth caption, so
            // the caption is hidden and the region status moves below the button.
            if (Size.X < 700f)
            {
                GetNodeOrNull<Control>("EarthCaption")?.Hide();
                _regionStatus.Position = new Vector2(16f, 170f);
                _regionStatus.Size = new Vector2(Size.X - 32f, 18f);
                return;
            }

            // In wide and compact layouts this hides the hint again after Fit's caption loop has
            // made it visible.
            _map.GetNode<Control>("SliceHint").Hide();
        }

        /// <summary>
        /// async void because it is a button handler. _leaving is set before the await, so repeat
        /// presses during the transition are ignored.
        /// </summary>
        private async void EnterForest()
        {
            if (_leaving || _savingReward)
            {
                return;
            }

            // The exploration entry must succeed before navigating; on failure its error is shown
            // in the region status line.
            OnboardingResult result = EosCreationSession.Flow.Exploration.Enter();
            if (!result.Success)
            {
                _regionStatus.Text = result.Error;
                return;
            }

            _leaving = true;
            _forest.Disabled = true;
            // If navigation fails, the flags and button are restored so the player can try again.
            if (!await SceneContinuity.Navigate(this, "res://scenes/exploration/EarthExploration.tscn"))
            {
                _leaving = false;
                _forest.Disabled = false;
                _regionStatus.Text = "Las czeka za mgłą. Ponów wejście.";
            }
        }

        /// <summary>
        /// Picks the layout from the current size. Portrait is handed off completely; otherwise any
        /// portrait docking is undone first, so the wide and compact code always works on controls
        /// that are back under _map.
        /// </summary>
        private void Fit()
        {
            _portrait = Size.X < 700f;
            SetMeta("portrait_layout", _portrait);
            if (_portrait)
            {
                FitPortrait();
                return;
            }

            RestorePortrait();
            // Compact means between 700 and 1100 px wide, or any height below 600. For example,
            // 1000×700 and 1280×560 are compact, while 1440×900 is not.
            _compact = Size.X >= 700f && (Size.X < 1100f || Size.Y < 600f);
            SetMeta("compact_layout", _compact);

            // Compact fits a 520-unit band of map height (from map y 165) between a 64 px top bar
            // and a 126 px bottom panel. At 1000×700 the scale is min(976/1440 ≈ 0.678, 510/520 ≈
            // 0.981) ≈ 0.678. The wide layout fits the whole 1440×900 map.
            float scale = _compact
                ? Mathf.Min((Size.X - 24f) / 1440f, (Size.Y - 190f) / 520f)
                : Mathf.Min(Size.X / 1440f, Size.Y / 900f);
            _map.Scale = Vector2.One * scale;
            // Compact shifts the map up so map y 165 lands at screen y 64. At scale 0.678 the y
            // position is 64 − 111.8 ≈ −47.8, and the x position centres the scaled width: (1000 −
            // 976)/2 = 12.
            _map.Position = _compact
                ? new Vector2((Size.X - 1440f * scale) / 2f, 64f - 165f * scale)
                : (Size - new Vector2(1440f, 900f) * scale) / 2f;
            _path.Compact = _compact;
            // Dividing by scale keeps the selection ring about 28 screen pixels across in compact,
            // whatever the map scale.
            _path.SelectionRadius = _compact ? 28f / scale : 39f;
            _path.QueueRedraw();

            foreach (string labelName in new[] { "Chronicle", "SliceHint", "EarthCaption", "RegionStatus", "Legend" })
            {
                _map.GetNode<Control>(labelName).Visible = !_compact;
            }

            // Docked controls first go back to their map-space spots turned into screen space.
            // Compact keeps them at natural size rather than map scale, and the branches below
            // then override most of them.
            foreach (var (control, (position, size)) in _docked)
            {
                control.Scale = Vector2.One * (_compact ? 1f : scale);
                control.Position = _map.Position + position * scale;
                control.Size = size;
            }

            Label heading = GetNode<Label>("Heading");
            heading.AddThemeFontSizeOverride("font_size", _compact ? 22 : 38);
            _details.AutowrapMode = _compact ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
            _details.AddThemeFontSizeOverride("font_size", _compact ? 16 : 17);

            // Compact pins the heading, back and scenery buttons along a 56 px top bar and the
            // encounter panel to the bottom edge, all in screen pixels.
            if (_compact)
            {
                Place(heading, new Vector2(12f, 8f), new Vector2(Size.X - 436f, 44f));
                Place(GetNode<Control>("BackButton"), new Vector2(Size.X - 124f, 8f), new Vector2(112f, 48f));
                Place(_scenery, new Vector2(Size.X - 416f, 8f), new Vector2(280f, 48f));
                Control panel = GetNode<Control>("EncounterPanel");
                Place(panel, new Vector2(12f, Size.Y - 128f), new Vector2(Size.X - 24f, 116f));
                FitEncounterGlass(panel);
                Place(_details, new Vector2(24f, Size.Y - 120f), new Vector2(Size.X - 330f, 100f));
                Place(_complete, new Vector2(Size.X - 286f, Size.Y - 114f), new Vector2(260f, 48f));
                Place(GetNode<Control>("DeveloperHint"), new Vector2(Size.X - 286f, Size.Y - 58f), new Vector2(260f, 28f));
            }
            else
            {
                Control panel = GetNode<Control>("EncounterPanel");
                panel.Scale = Vector2.One;
                Place(panel, new Vector2(16f, Size.Y - 144f), new Vector2(Size.X - 32f, 128f));
                FitEncounterGlass(panel);
                _details.Scale = Vector2.One;
                _details.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _details.AddThemeFontSizeOverride("font_size", 16);
                Place(_details, new Vector2(32f, Size.Y - 132f), new Vector2(Size.X - 384f, 104f));
                _complete.Scale = Vector2.One;
                Place(_complete, new Vector2(Size.X - 332f, Size.Y - 134f), new Vector2(300f, 48f));
                Control backButton = GetNode<Control>("BackButton");
                backButton.Scale = Vector2.One;
                backButton.Size = new Vector2(155f, 48f);
                _scenery.Size = new Vector2(Mathf.Min(310f, Size.X - 32f), 48f);
                // In this branch the scenery button's right edge lines up with map x 1380 and its
                // top with map y 100, both turned into screen space by the map's position and
                // scale.
                _scenery.Position = Size.X < 700f
                    ? new Vector2((Size.X - _scenery.Size.X) / 2f, Size.Y - 68f)
                    : new Vector2(_map.Position.X + 1380f * scale - _scenery.Size.X, _map.Position.Y + 100f * scale);
            }

            _opponent.Scale = Vector2.One;
            Place(_opponent,
                _compact ? new Vector2(Size.X - 286f, Size.Y - 58f) : new Vector2(Size.X - 332f, Size.Y - 78f),
                new Vector2(_compact ? 260 : 300, 48f));
            // The developer hint shares the opponent button's slot, so it is shown only when that
            // button is hidden.
            GetNode<Control>("DeveloperHint").Visible = !_opponent.Visible;

            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                Button button = _nodes[node.Order - 1];
                // In compact, the inverse scale cancels the map scale so node buttons show at 48
                // screen pixels. Position subtracts half the scaled size in map units, so the
                // button stays centred: at scale 0.678 that is 48 × 1.475 / 2 ≈ 35.4 map units, or
                // 24 px on screen.
                button.Scale = Vector2.One * (_compact ? 1f / scale : 1f);
                button.Size = Vector2.One * (_compact ? 48 : 60);
                button.Position = WorldMapCanvas.NodePositions[node.Order - 1] - button.Size * button.Scale / 2f;
                button.AddThemeFontSizeOverride("font_size", _compact ? 16 : 25);
                string symbol = _progress.GetState(node.Id) == CampaignNodeState.Completed ? "✓" : Symbol(node.Type);
                // Compact buttons carry the order number because their name captions are hidden
                // just below.
                button.Text = _compact ? $"{node.Order} {symbol}" : symbol;
                foreach (string prefix in new[] { "NodeName", "NodeState", "NodeCaptionBacking" })
                {
                    _map.GetNode<Control>(prefix + node.Order.ToString()).Visible = !_compact;
                }
            }

            foreach (ElementRegion region in _regions.Values)
            {
                region.FitCaption(scale, _compact);
            }
        }

        /// <summary>
        /// Portrait lays controls out in screen pixels down a narrow column: header, element strip,
        /// a scrolling journey, pan controls, then the encounter panel at the bottom. Docking
        /// happens once per portrait session; later resizes only re-place the controls.
        /// </summary>
        private void FitPortrait()
        {
            _compact = false;
            SetMeta("compact_layout", false);
            SetMeta("spatial_map", true);

            if (!_portraitDocked)
            {
                // Node buttons and captions go into the scroll content so they pan with the
                // journey drawing. The three header labels move onto this controller instead.
                foreach (CampaignNode node in CampaignCatalog.EarthNodes)
                {
                    DockPortrait(_nodes[node.Order - 1], _portraitContent);
                    DockPortrait(_names[node.Order - 1], _portraitContent);
                    DockPortrait(_states[node.Order - 1], _portraitContent);
                }
                foreach (string labelName in new[] { "Chronicle", "EarthCaption", "RegionStatus" })
                {
                    DockPortrait(_map.GetNode<Control>(labelName), null);
                }
                _portraitDocked = true;
            }

            _map.Hide();
            _portraitPath.Show();
            _portraitScroll.Show();
            _portraitElements.Show();
            _panLeft.Show();
            _panRight.Show();
            _panHint.Show();
            // Docked controls drop any map scale from an earlier wide or compact layout and are
            // made visible in case compact had hidden them.
            foreach (Control control in _docked.Keys)
            {
                control.Scale = Vector2.One;
                control.Show();
            }

            float width = Size.X - 32f;

            Label chronicle = GetNode<Label>("Chronicle");
            chronicle.Text = "VALBEREX  /  KRONIKI PĘKNIĘCIA";
            chronicle.AddThemeFontSizeOverride("font_size", 10);
            Place(chronicle, new Vector2(16f, 19f), new Vector2(Size.X - 140f, 24f));

            Control heading = GetNode<Label>("Heading");
            heading.AddThemeFontSizeOverride("font_size", 25);
            Place(heading, new Vector2(16f, 68f), new Vector2(width, 40f));
            Place(GetNode<Control>("BackButton"), new Vector2(Size.X - 128f, 8f), new Vector2(112f, 48f));

            _scenery.Scale = Vector2.One;
            _scenery.Text = GetNode<WorldLandscape>("WorldLandscape").IsEther ? "ETER / ZIEMIA" : "ZIEMIA / ETER";
            Place(_scenery, new Vector2(Size.X - 168f, 119f), new Vector2(152f, 48f));

            Label earthCaption = GetNode<Label>("EarthCaption");
            earthCaption.Text = "I / KAMIENNE POGRANICZE";
            earthCaption.AddThemeFontSizeOverride("font_size", 13);
            Place(earthCaption, new Vector2(16f, 119f), new Vector2(Size.X - 192f, 24f));

            _regionStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _regionStatus.AddThemeFontSizeOverride("font_size", 12);
            Place(_regionStatus, new Vector2(16f, 144f), new Vector2(Size.X - 192f, 43f));

            _portraitElements.Text = "ZIEMIA · WODA · OGIEŃ · POWIETRZE · ETER";
            _portraitElements.AddThemeFontSizeOverride("font_size", 11);
            Place(_portraitElements, new Vector2(16f, 187f), new Vector2(width, 24f));

            _portraitContent.CustomMinimumSize = PortraitJourneyCanvas.WorldSize;
            _portraitContent.Size = PortraitJourneyCanvas.WorldSize;
            _portraitPath.Size = PortraitJourneyCanvas.WorldSize;

            // The bottom panel is 230 px tall and starts 258 px above the bottom edge; the scroll
            // area gets what is left between y 212 and 56 px above the panel, with a 120 px
            // minimum. At 900 px high that gives panelTop 642, a scroll height of 374, pan buttons
            // at y 590 and the developer hint at y 874.
            float panelTop = Size.Y - 258f;
            float scrollHeight = Mathf.Max(120f, panelTop - 268f);
            Place(_portraitScroll, new Vector2(8f, 212f), new Vector2(Size.X - 16f, scrollHeight));
            Place(_panLeft, new Vector2(16f, panelTop - 52f), new Vector2(48f, 48f));
            Place(_panRight, new Vector2(Size.X - 64f, panelTop - 52f), new Vector2(48f, 48f));
            Place(_panHint, new Vector2(70f, panelTop - 42f), new Vector2(Size.X - 140f, 28f));

            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                int index = node.Order - 1;
                Vector2 point = PortraitJourneyCanvas.NodePositions[index];

                Control button = _nodes[index];
                button.Scale = Vector2.One;
                // Portrait positions come from the journey canvas, not the map canvas, and are in
                // content coordinates because the buttons now live inside the scroll content.
                Place(button, point - new Vector2(27f, 27f), new Vector2(54f, 54f));
                button.AddThemeFontSizeOverride("font_size", 22);

                Label nameLabel = _names[index];
                nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
                nameLabel.AddThemeFontSizeOverride("font_size", 16);
                nameLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
                Place(nameLabel, point + new Vector2(-79f, 35f), new Vector2(158f, 46f));

                _states[index].HorizontalAlignment = HorizontalAlignment.Center;
                _states[index].AddThemeFontSizeOverride("font_size", 12);
                Place(_states[index], point + new Vector2(-79f, 81f), new Vector2(158f, 22f));
            }

            Control panel = GetNode<Control>("EncounterPanel");
            Place(panel, new Vector2(16f, panelTop), new Vector2(width, 230f));
            FitEncounterGlass(panel);
            _details.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _details.AddThemeFontSizeOverride("font_size", 16);
            Place(_details, new Vector2(28f, panelTop + 12f), new Vector2(Size.X - 56f, 100f));
            Place(_opponent, new Vector2(28f, panelTop + 118f), new Vector2(Size.X - 56f, 48f));
            Place(_complete, new Vector2(28f, panelTop + 172f), new Vector2(Size.X - 56f, 48f));

            Control developerHint = GetNode<Label>("DeveloperHint");
            developerHint.AddThemeFontSizeOverride("font_size", 12);
            Place(developerHint, new Vector2(16f, panelTop + 232f), new Vector2(width, 24f));

            // Refresh also runs FitForestEntry, which moves the region status below the forest
            // button. The scroll is centred at idle time, after this frame's layout work, not
            // straight away.
            Refresh();
            Callable.From(FocusPortraitSelection).CallDeferred();
        }

        /// <summary>
        /// Centres the scroll view on the selected node's portrait position. The guard covers the
        /// deferred call arriving after a switch back to wide or after the node has left the tree.
        /// </summary>
        private void FocusPortraitSelection()
        {
            if (!_portrait || !IsInsideTree())
            {
                return;
            }

            Vector2 point = PortraitJourneyCanvas.NodePositions[CampaignCatalog.GetNode(_selected).Order - 1];
            // Horizontal offset is clamped to 0 and the content width minus the view width. For
            // example, a node at x 100 in a 400 px view gives 100 − 200 = −100, so the offset
            // becomes 0.
            _portraitScroll.ScrollHorizontal = (int)Mathf.Clamp(point.X - _portraitScroll.Size.X * 0.5f, 0f, PortraitJourneyCanvas.WorldSize.X - _portraitScroll.Size.X);
            // Vertical centring uses 0.48 of the view height, so the node sits slightly above the
            // middle.
            _portraitScroll.ScrollVertical = (int)Mathf.Clamp(point.Y - _portraitScroll.Size.Y * 0.48f, 0f, PortraitJourneyCanvas.WorldSize.Y - _portraitScroll.Size.Y);
        }

        /// <summary>
        /// Records the control's current parent and transform and moves it under the given parent,
        /// or this controller when null. The local position is kept, not the global one, because
        /// FitPortrait places everything again right after.
        /// </summary>
        private void DockPortrait(Control control, Node parent = null)
        {
            _portraitOriginal.Add(control, (control.GetParent(), control.Position, control.Size, control.Scale));
            control.Reparent(parent ?? this, false);
            control.Scale = Vector2.One;
            control.Show();
        }

        /// <summary>
        /// Hides the portrait-only controls and shows the map. If nothing was docked, as on the
        /// first wide fit, it returns before the restore work.
        /// </summary>
        private void RestorePortrait()
        {
            _portraitPath.Hide();
            _portraitScroll.Hide();
            _portraitElements.Hide();
            _map.Show();
            _panLeft.Hide();
            _panRight.Hide();
            _panHint.Hide();
            SetMeta("spatial_map", false);
            if (!_portraitDocked)
            {
                return;
            }

            // Each control goes back to its saved parent with its saved local transform, so later
            // wide or compact fits see the same map-space setup _Ready built.
            foreach (var (control, original) in _portraitOriginal)
            {
                control.Reparent(original.Parent, false);
                control.Scale = original.Scale;
                control.Position = original.Position;
                control.Size = original.Size;
                if (control is Button button)
                {
                    // Empty paths drop the explicit focus chain ConfigurePortraitFocus set, so the
                    // wide layout uses Godot's default focus navigation.
                    button.FocusNext = new NodePath("");
                    button.FocusPrevious = new NodePath("");
                    button.FocusNeighborTop = new NodePath("");
                    button.FocusNeighborBottom = new NodePath("");
                }
            }

            // Portrait rewrote these texts and font sizes, so the wide-layout values are put back
            // here.
            _map.GetNode<Label>("Chronicle").Text = "V A E L O R I A   /   K R O N I K I   P Ę K N I Ę C I A";
            _map.GetNode<Label>("Chronicle").AddThemeFontSizeOverride("font_size", 16);
            _map.GetNode<Label>("EarthCaption").AddThemeFontSizeOverride("font_size", 18);
            _map.GetNode<Label>("EarthCaption").Text = "I  /  KAMIENNE POGRANICZE";
            _scenery.Text = GetNode<WorldLandscape>("WorldLandscape").IsEther ? "PEJZAŻ: ETER  /  ZIEMIA" : "PEJZAŻ: ZIEMIA  /  ETER";
            _regionStatus.AutowrapMode = TextServer.AutowrapMode.Off;
            _regionStatus.AddThemeFontSizeOverride("font_size", 15);
            GetNode<Label>("DeveloperHint").AddThemeFontSizeOverride("font_size", 13);

            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                Label nameLabel = _map.GetNode<Label>($"NodeName{node.Order}");
                nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
                nameLabel.AddThemeFontSizeOverride("font_size", 15);
                nameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
                nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
                _states[node.Order - 1].HorizontalAlignment = HorizontalAlignment.Center;
                _states[node.Order - 1].AddThemeFontSizeOverride("font_size", 13);
            }

            foreach (Control control in new Control[] { GetNode<Control>("BackButton"), _scenery, _opponent, _complete })
            {
                control.FocusNext = new NodePath("");
                control.FocusPrevious = new NodePath("");
                control.FocusNeighborTop = new NodePath("");
                control.FocusNeighborBottom = new NodePath("");
            }

            // Clearing the record and the flag lets the next portrait fit dock again without
            // duplicate-key failures in DockPortrait.
            _portraitOriginal.Clear();
            _portraitDocked = false;
            Refresh();
        }

        /// <summary>
        /// Builds one wrapping focus cycle for the portrait column: back, scenery, each enabled
        /// node in order, the opponent button if visible, complete if enabled, then the pan arrows.
        /// Up and down follow the same cycle as next and previous.
        /// </summary>
        private void ConfigurePortraitFocus()
        {
            var order = new List<Button> { GetNode<Button>("BackButton"), _scenery };
            foreach (Button button in _nodes)
            {
                if (!button.Disabled)
                {
                    order.Add(button);
                }
            }
            if (_opponent.Visible)
            {
                order.Add(_opponent);
            }
            if (!_complete.Disabled)
            {
                order.Add(_complete);
            }
            order.Add(_panLeft);
            order.Add(_panRight);

            for (int i = 0; i < order.Count; i++)
            {
                // Modulo wraps both ends. With 7 entries, the last entry's next is index 0, and
                // the first entry's previous is (0 + 7 − 1) % 7 = 6.
                order[i].FocusNext = order[i].GetPathTo(order[(i + 1) % order.Count]);
                order[i].FocusPrevious = order[i].GetPathTo(order[(i + order.Count - 1) % order.Count]);
                order[i].FocusNeighborBottom = order[i].FocusNext;
                order[i].FocusNeighborTop = order[i].FocusPrevious;
            }
        }

        private static void Place(Control control, Vector2 position, Vector2 size)
        {
            control.Position = position;
            control.Size = size;
        }

        /// <summary>
        /// Relies on the veil being the panel's first child, as added in _Ready, so the tint always
        /// covers the panel's current size.
        /// </summary>
        private void FitEncounterGlass(Control panel)
        {
            panel.GetChild<Control>(0).Size = panel.Size;
        }

        /// <summary>
        /// Instantiates one region scene inside the map at the given design-space rectangle. The
        /// symbol point is passed relative to the region, for example Water's (230, 254) becomes
        /// (168, 77) inside its rectangle.
        /// </summary>
        private void Region(WorldRegion id, string title, string symbol, Vector2 point, Rect2 bounds)
        {
            ElementRegion region = GD.Load<PackedScene>("res://scenes/ui/world/ElementRegion.tscn").Instantiate<ElementRegion>();
            region.Name = $"Region{id}";
            region.Position = bounds.Position;
            region.Size = bounds.Size;
            _map.AddChild(region);
            region.Configure(id, title, symbol, point - bounds.Position);
            // Activating a region does nothing while it is locked; otherwise focus moves to the
            // first node button.
            region.Activated += () =>
            {
                if (!_progress.IsRegionUnlocked(id))
                {
                    return;
                }
                _nodes[0].GrabFocus();
            };
            _regions.Add(id, region);
        }

        /// <summary>
        /// Marker glyph per node type, with a plain dot for any type not listed.
        /// </summary>
        private static string Symbol(CampaignNodeType type)
        {
            return type switch
            {
                CampaignNodeType.Story => "✧",
                CampaignNodeType.Battle => "⚔",
                CampaignNodeType.Reward => "◇",
                CampaignNodeType.Boss => "♜",
                _ => "·"
            };
        }

        /// <summary>
        /// Ignores locked nodes and any selection during a save or a pending scene change. In
        /// portrait the scroll view also re-centres on the new node.
        /// </summary>
        private void Select(string id)
        {
            if (_savingReward || _leaving || _progress.GetState(id) == CampaignNodeState.Locked)
            {
                return;
            }

            _selected = id;
            Refresh();
            if (_portrait)
            {
                FocusPortraitSelection();
            }
        }

        private void ShowOpponent()
        {
            // Only one opponent overlay can be open, found by its node name; Back closes it before
            // it would leave the screen.
            if (_savingReward || _leaving || GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay") != null)
            {
                return;
            }

            PlayableSession flow = EosCreationSession.Flow;
            BotEncounterVariant encounter = ProfileEncounter(flow);
            BotOpponentOverlay.Show(_opponent, flow.Roster.FindIdentity(encounter.IdentityId), encounter, flow.Content);
        }

        /// <summary>
        /// Encounter for the selected node. It uses the campaign opponent when the session has one;
        /// otherwise the tutorial encounter, or for earth-5 a future encounter built from that
        /// node's roster identity.
        /// </summary>
        private BotEncounterVariant ProfileEncounter(PlayableSession flow)
        {
            BotEncounterVariant encounter = flow.CampaignOpponent(_selected);
            if (encounter != null)
            {
                return encounter;
            }
            if (_selected != "earth-5")
            {
                return flow.Roster.Tutorial;
            }
            return flow.Roster.FutureEncounter(flow.Roster.ForCampaignNode("earth-5").IdentityId);
        }

        /// <summary>
        /// Only an Unlocked node can be completed, and not during a save or pending navigation. The
        /// node type then picks one of three paths: reward claim, battle scene, or a direct
        /// progress write.
        /// </summary>
        private void CompleteSelected()
        {
            if (_savingReward || _leaving || _progress.GetState(_selected) != CampaignNodeState.Unlocked)
            {
                return;
            }

            PlayableSession flow = EosCreationSession.Flow;
            CampaignNode node = CampaignCatalog.GetNode(_selected);
            // Outside the development campaign, rewards go through the async claim path so the
            // saving state shows before the write.
            if (node.Type == CampaignNodeType.Reward && !EosCreationSession.DevelopmentCampaign)
            {
                ClaimReward(flow, node);
                return;
            }

            if (node.Type == CampaignNodeType.Battle || node.Type == CampaignNodeType.Boss)
            {
                // The battle is started in the session first; the scene switch follows only if
                // that succeeds.
                OnboardingResult battle = flow.StartCampaignBattle(_selected, false);
                if (!battle.Success)
                {
                    _regionStatus.Text = "Nie można rozpocząć walki: " + battle.Error;
                    return;
                }
                // If navigation is already pending, this returns without queueing a second scene
                // change.
                if (_leaving)
                {
                    return;
                }

                _leaving = true;
                // The scene change runs at idle time. On failure _leaving is cleared so the player
                // can try again, and the engine error is shown in the status line.
                Callable.From(() =>
                {
                    Error error = GetTree().ChangeSceneToFile("res://scenes/ui/TutorialBattle.tscn");
                    if (error == Error.Ok)
                    {
                        return;
                    }
                    _leaving = false;
                    _regionStatus.Text = "Nie udało się otworzyć walki: " + error.ToString();
                }).CallDeferred();
                return;
            }

            // Story nodes, and any node in the development campaign that is not a battle or boss,
            // are written here. The dev flag is passed through to the session.
            OnboardingResult result = flow.CompleteCampaignNode(_selected, EosCreationSession.DevelopmentCampaign);
            Refresh();
            if (!result.Success)
            {
                _regionStatus.Text = "Nie zapisano: " + result.Error;
            }
        }

        /// <summary>
        /// Sets the saving flag and refreshes so controls disable, then labels the button after
        /// Refresh, since Refresh overwrites its text. One frame is awaited so that state is drawn
        /// before the synchronous save.
        /// </summary>
        private async void ClaimReward(PlayableSession flow, CampaignNode node)
        {
            _savingReward = true;
            Refresh();
            _complete.Text = "ZAPISYWANIE…";
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            // The scene may have been left during the awaited frame, so nothing more is touched
            // once the node is out of the tree.
            if (!IsInsideTree())
            {
                return;
            }

            OnboardingResult result = flow.CompleteCampaignNode(node.Id, false);
            _savingReward = false;
            Refresh();
            if (result.Success)
            {
                // On success the details show the first reward and the coin balance after the
                // save. This assumes the node has at least one reward.
                _details.Text = $"{node.Order:00}  /  {node.DisplayName.ToUpperInvariant()}\nOdebrano: {node.Rewards[0].DisplayName}\nCoins: {flow.Profile.Wallet.Coins}";
            }
            else
            {
                // Appended after Refresh has rewritten the details, so the failure note follows
                // the node text. The tooltip carries the raw error in place of the one Refresh
                // set.
                _details.Text += "\nNie zapisano nagrody. Spróbuj ponownie.";
                _details.TooltipText = result.Error;
                _complete.Text = "PONÓW ODBIÓR";
            }
        }

        /// <summary>
        /// Rebuilds everything that depends on progress, the selection or the saving flag. It is
        /// safe to call repeatedly and runs after each layout or progress change.
        /// </summary>
        private void Refresh()
        {
            FitForestEntry();
            GetNode<Button>("BackButton").Disabled = _savingReward;
            _details.TooltipText = "";

            foreach (CampaignNode node in CampaignCatalog.EarthNodes)
            {
                CampaignNodeState state = _progress.GetState(node.Id);
                Button button = _nodes[node.Order - 1];
                // Nodes are clickable only when not Locked and no save is running.
                button.Disabled = _savingReward || state == CampaignNodeState.Locked;
                string symbol = state == CampaignNodeState.Completed ? "✓" : Symbol(node.Type);
                button.Text = _compact ? $"{node.Order} {symbol}" : symbol;
                // Border colour marks the state: completed nodes use one colour, boss nodes
                // another, and every other node a third.
                string border = state == CampaignNodeState.Completed ? "d1b376" : node.Type == CampaignNodeType.Boss ? "e5908b" : "80b891";

                using StyleBoxFlat normal = Style(state == CampaignNodeState.Completed ? "283249" : "122638", border, 30);
                using StyleBoxFlat disabled = Style("0b1324", "46516d", 30);
                using StyleBoxFlat hover = Style("293951", "f1d69b", 30);
                using StyleBoxFlat pressed = Style("37465c", "f1d69b", 30);
                // Each Refresh creates fresh style boxes per state; the using declarations dispose
                // the C# wrappers at the end of each loop pass, after the overrides are applied.
                button.AddThemeStyleboxOverride("normal", normal);
                button.AddThemeStyleboxOverride("disabled", disabled);
                button.AddThemeStyleboxOverride("hover", hover);
                button.AddThemeStyleboxOverride("pressed", pressed);

                using var focus = new StyleBoxFlat
                {
                    BgColor = Colors.Transparent,
                    BorderColor = FantasyTokens.Focus,
                    BorderWidthLeft = 2,
                    BorderWidthTop = 2,
                    BorderWidthRight = 2,
                    BorderWidthBottom = 2,
                    CornerRadiusTopLeft = 30,
                    CornerRadiusTopRight = 30,
                    CornerRadiusBottomLeft = 30,
                    CornerRadiusBottomRight = 30,
                    ExpandMarginLeft = 5f,
                    ExpandMarginRight = 5f,
                    ExpandMarginTop = 5f,
                    ExpandMarginBottom = 5f
                };
                button.AddThemeStyleboxOverride("focus", focus);

                // Portrait shows localized type names; the other layouts show the enum name.
                string typeText = _portrait
                    ? node.Type switch
                    {
                        CampaignNodeType.Story => "Opowieść",
                        CampaignNodeType.Battle => "Starcie",
                        CampaignNodeType.Reward => "Nagroda",
                        CampaignNodeType.Boss => "Strażnik",
                        _ => node.Type.ToString()
                    }
                    : node.Type.ToString();
                // Any state other than Locked or Completed is shown as available.
                string stateText = state switch
                {
                    CampaignNodeState.Locked => "Zablokowany",
                    CampaignNodeState.Completed => "Ukończony",
                    _ => "Dostępny"
                };
                _states[node.Order - 1].Text = typeText + " · " + stateText;
                button.SetMeta("campaign_state", state.ToString());
            }

            CampaignNode selected = CampaignCatalog.GetNode(_selected);
            string description;
            switch (selected.Type)
            {
                // Battle wording depends on the node: earth-2 gets its own line, and every other
                // battle node shares the second.
                case CampaignNodeType.Battle:
                    description = selected.Id == "earth-2"
                        ? "Popiół kryje pierwszy ślad. Przejdź przełęcz razem."
                        : "Odkryta iskra obudziła korzenie. Strażnik czeka na wasz wspólny rytm.";
                    break;
                case CampaignNodeType.Boss:
                    description = "Góra słyszy wasze kroki. Jej serce strzeże granicy dalszych krain.";
                    break;
                case CampaignNodeType.Reward:
                    // Development runs only preview the reward. Otherwise a completed reward says
                    // it cannot be claimed again, and the current coin balance is added either
                    // way.
                    if (EosCreationSession.DevelopmentCampaign)
                    {
                        description = "Podgląd nagrody: " + selected.Rewards[0].DisplayName + " · DEV nie przyznaje nagród.";
                    }
                    else
                    {
                        description = (_progress.GetState(_selected) == CampaignNodeState.Completed
                                ? "Etap ukończony · ponowny odbiór niedostępny."
                                : "Nagroda: " + selected.Rewards[0].DisplayName)
                            + $"\nCoins: {EosCreationSession.Flow.Profile.Wallet.Coins}";
                    }
                    break;
                default:
                    description = "Kamień odpowiada na waszą więź. Ślad prowadzi przez popiół do korzeni.";
                    break;
            }

            PlayableSession flow = EosCreationSession.Flow;
            BotEncounterVariant encounter = ProfileEncounter(flow);
            BotIdentity identity = flow.Roster.FindIdentity(encounter.IdentityId);
            // earth-5 is treated as a future challenge, so the opponent button shows a generic
            // label and the identity goes into the tooltip.
            bool futureChallenge = _selected == "earth-5";

            _opponent.Visible = true;
            _opponent.Disabled = _savingReward;
            if (!futureChallenge)
            {
                // Without a campaign opponent the button shows a generic trail label; with one it
                // shows the avatar name and difficulty.
                _opponent.Text = flow.CampaignOpponent(_selected) == null
                    ? "EOS NA SZLAKU · BOT"
                    : identity.Avatar.DisplayName.ToUpperInvariant() + " · BOT • " + encounter.Difficulty.ToString().ToUpperInvariant();
            }
            else
            {
                _opponent.Text = "DALEJ NA SZLAKU · BOT";
            }
            _opponent.TooltipText = !futureChallenge
                ? "Spotkania postaci sterowanych przez grę."
                : "Przyszłe wyzwanie · " + identity.Avatar.DisplayName + " · BOT • " + encounter.Difficulty.ToString().ToUpperInvariant();
            // Metadata exposes the opponent shown for the current selection to other code that
            // reads node metadata.
            _opponent.SetMeta("opponent_kind", identity.Kind.ToString());
            _opponent.SetMeta("bot_identity", identity.Id.ToString());
            _opponent.SetMeta("bot_difficulty", encounter.Difficulty.ToString());
            _opponent.SetMeta("future_challenge", futureChallenge);

            _details.Text = $"{selected.Order:00}  /  {selected.DisplayName.ToUpperInvariant()}\n{description}";
            _details.TooltipText = flow.BondMemoryText;

            // Story, battle, boss and reward nodes can always be acted on; any other type only in
            // the development campaign.
            bool canComplete = selected.Type == CampaignNodeType.Story
                || selected.Type == CampaignNodeType.Battle
                || selected.Type == CampaignNodeType.Boss
                || selected.Type == CampaignNodeType.Reward
                || EosCreationSession.DevelopmentCampaign;

            // Arms are matched top to bottom, so story, battle and boss keep their own labels even
            // in development. The development label only takes reward nodes and other types.
            _complete.Text = selected.Type switch
            {
                CampaignNodeType.Story => "PODĄŻAJ ZA SZEPTEM",
                CampaignNodeType.Battle => "ROZPOCZNIJ WALKĘ",
                CampaignNodeType.Boss => "ROZPOCZNIJ WALKĘ Z BOSSEM",
                _ when EosCreationSession.DevelopmentCampaign => "DEV: SYMULUJ I ZAPISZ",
                CampaignNodeType.Reward => _progress.GetState(_selected) == CampaignNodeState.Completed ? "UKOŃCZONO" : "ODBIERZ NAGRODĘ",
                _ => "NASTĘPNY ETAP"
            };
            // The button is enabled only for an Unlocked node outside a save.
            _complete.Disabled = _savingReward || !canComplete || _progress.GetState(_selected) != CampaignNodeState.Unlocked;

            foreach (var (region, element) in _regions)
            {
                // A locked region shows Locked, an unlocked one Completed once all its content is
                // done, otherwise Unlocked.
                element.SetState(!_progress.IsRegionUnlocked(region)
                    ? CampaignNodeState.Locked
                    : _progress.IsRegionCompleted(region) ? CampaignNodeState.Completed : CampaignNodeState.Unlocked);
            }

            _path.Progress = _progress;
            // The most advanced milestone is checked first. For example, with earth-1 and earth-2
            // completed but not earth-3, the earth-2 message is shown.
            _regionStatus.Text = _progress.IsRegionCompleted(WorldRegion.Earth)
                ? "ZIEMIA UKOŃCZONA · Cztery krainy czekają za mgłą."
                : _progress.GetState("earth-3") == CampaignNodeState.Completed
                    ? "Góra odpowiada. Za jej sercem czekają dalsze krainy."
                    : _progress.GetState("earth-2") == CampaignNodeState.Completed
                        ? "Iskra obudziła korzenie. Świat jest większy, niż sądziliście."
                        : _progress.GetState("earth-1") == CampaignNodeState.Completed
                            ? "Pierwszy ślad biegnie ku przełęczy."
                            : "Kamień pamięta pęknięcie. Nasłuchajcie razem.";
            _regionStatus.TooltipText = flow.BondMemoryText;
            GetNode<Control>("DeveloperHint").Visible = !_opponent.Visible;
            _path.SelectedIndex = selected.Order - 1;
            _path.QueueRedraw();

            // The portrait canvas and focus cycle are refreshed only in portrait, where node
            // enabled states decide which buttons join the cycle.
            if (_portrait)
            {
                _portraitPath.Progress = _progress;
                _portraitPath.SelectedIndex = selected.Order - 1;
                _portraitPath.QueueRedraw();
                ConfigurePortraitFocus();
            }
        }

        /// <summary>
        /// Creates a label in map space. The explicit size and colour overrides are applied after
        /// the theme styling; only the label named Heading gets the heading text role.
        /// </summary>
        private Label LabelAt(string name, string text, Vector2 position, Vector2 size, int fontSize, string color, bool centered = false)
        {
            var label = new Label
            {
                Name = name,
                Text = text,
                Position = position,
                Size = size,
                MouseFilter = MouseFilterEnum.Ignore,
                HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left
            };
            FantasyTheme.StyleLabel(label, name == "Heading" ? TextRole.Heading : TextRole.Body, new Color(color));
            label.AddThemeFontSizeOverride("font_size", fontSize);
            label.AddThemeColorOverride("font_color", new Color(color));
            _map.AddChild(label);
            return label;
        }

        /// <summary>
        /// Creates a button in map space. The style variant comes from the name: CompleteButton is
        /// primary, names starting with "Node" get the elemental Earth style, and the rest are
        /// secondary gold. Long text is cut off with an ellipsis.
        /// </summary>
        private Button ButtonAt(string name, string text, Vector2 position, Vector2 size)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Position = position,
                Size = size,
                MouseDefaultCursorShape = CursorShape.PointingHand
            };
            FantasyTheme.StyleButton(
                button,
                name == "CompleteButton" ? ButtonVariant.Primary : name.StartsWith("Node") ? ButtonVariant.Elemental : ButtonVariant.Secondary,
                name.StartsWith("Node") ? FantasyTokens.Earth : FantasyTokens.Gold,
                false);
            button.ClipText = true;
            button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            button.AddThemeFontSizeOverride("font_size", 16);
            _map.AddChild(button);
            return button;
        }

        /// <summary>
        /// Node style boxes with a 1 px border of the given colour and the given corner radius.
        /// </summary>
        private static StyleBoxFlat Style(string fill, string border, int radius)
        {
            return FantasyTheme.Box(new Color(fill), new Color(border), radius, 1, 0);
        }

        /// <summary>
        /// Held-key repeats are ignored, so keeping the cancel key down runs Back once. Any input
        /// that is not a cancel press falls through.
        /// </summary>
        public override void _UnhandledInput(InputEvent input)
        {
            if (input is InputEventKey key && key.Echo || !input.IsActionPressed("ui_cancel"))
            {
                return;
            }

            GetViewport().SetInputAsHandled();
            Back();
        }

        /// <summary>
        /// The platform back request also leaves the screen, but only after _Ready has finished.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationWMGoBackRequest && IsNodeReady())
            {
                Back();
            }
        }

        /// <summary>
        /// Back first closes an open opponent overlay. Only with no overlay open, and no save or
        /// navigation pending, does it go to the main menu at idle time; if that fails, _leaving is
        /// cleared and the error is logged.
        /// </summary>
        private void Back()
        {
            BotOpponentOverlay overlay = GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay");
            if (overlay != null)
            {
                overlay.Close();
                return;
            }
            if (_leaving || _savingReward)
            {
                return;
            }

            _leaving = true;
            Callable.From(() =>
            {
                Error error = GetTree().ChangeSceneToFile("res://scenes/ui/MainMenu.tscn");
                if (error == Error.Ok)
                {
                    return;
                }
                _leaving = false;
                GD.PushError($"WorldMap -> MainMenu failed: {error}");
            }).CallDeferred();
        }
    }
}
