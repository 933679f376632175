using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Reference;

namespace Valberex.UI.Gestures;

public partial class CardTouchProbe : Node
{
    /// <summary>
    /// This file works as the on/off switch in debug builds. Attach, _EnterTree, CanObserve and
    /// every _Process check it, so deleting it tears the probe down on the next frame.
    /// </summary>
    public const string EnablePath = "user://qa/card-touch-enabled";
    public const string SnapshotPath = "user://qa/card-touch-state.json";
    /// <summary>
    /// Each snapshot is written here first and then renamed onto SnapshotPath, so the target only
    /// ever receives a fully written file. _ExitTree deletes a leftover copy.
    /// </summary>
    private const string TemporaryPath = "user://qa/card-touch-state.json.tmp";
    /// <summary>
    /// The profile is only tested for existence and hashed, never parsed.
    /// </summary>
    private const string ProfilePath = "user://saves/profile-v1.json";
    /// <summary>
    /// Capacity of the raw input ring. Once it is full, KeepLatest drops the oldest entry for each
    /// new one.
    /// </summary>
    private const int InputLimit = 768;
    private const int ScrollSampleLimit = 256;
    /// <summary>
    /// Seconds between snapshot writes, accumulated from the frame deltas in _Process.
    /// </summary>
    private const double SnapshotInterval = 0.1d;

    private Control? _scene;
    private readonly System.Collections.Generic.Queue<Dictionary> _input = new();
    private readonly System.Collections.Generic.Queue<Dictionary> _scrollSamples = new();
    private readonly HashSet<int> _touchPointers = [];
    /// <summary>
    /// Keeps each button's handler delegates so that exactly those delegates can be unsubscribed
    /// later. SynchronizeButtons adds and removes entries on every snapshot.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<BaseButton, ButtonObservation> _buttons = [];
    /// <summary>
    /// Last seen vertical offset per ScrollContainer node path, used to compute the change between
    /// snapshots. Paths that no longer exist are pruned on each snapshot.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, int> _previousScroll = new(StringComparer.Ordinal);
    private double _elapsed;
    private long _inputSequence;
    private long _snapshotSequence;
    private long _guiSequence;
    private long _inspectorOpens;
    private long _productionOpens;
    private long _referenceOpens;
    private long _initialInspectors;
    private long _pressedSignals;
    /// <summary>
    /// Stays 0 until the first touch release, and the scroll flag changed_after_touch_release
    /// requires it to be non-zero.
    /// </summary>
    private ulong _lastTouchReleaseMsec;
    private bool _mouseDown;
    private bool _exiting;
    private bool _hooked;
    /// <summary>
    /// Source of the latest event that counts as significant in _Input. Key and joypad releases and
    /// small stick movements leave it unchanged.
    /// </summary>
    private string _observedSource = "NONE";
    /// <summary>
    /// Holds an exception type name or an engine error name from the last failed write, and becomes
    /// empty after a successful rename. The next snapshot reports it.
    /// </summary>
    private string _lastWriteError = "";

    /// <summary>
    /// Holds the per-button counters and the last described GUI event, updated by that button's
    /// GuiInput and Pressed handlers.
    /// </summary>
    private sealed class ButtonObservation
    {
        public Control.GuiInputEventHandler? GuiHandler;
        public Action? PressedHandler;
        public long GuiEvents;
        public long TouchEvents;
        public long EmulatedMouseEvents;
        public long MouseEvents;
        public long KeyEvents;
        public long JoypadEvents;
        public long PressedSignals;
        public Dictionary LastEvent = [];
    }

    /// <summary>
    /// Returns null when this is not a debug build, the enable file is absent, or the scene is
    /// freed, outside the tree or queued for deletion. A child already named CardTouchProbe is
    /// returned instead, so repeated calls never stack probes.
    /// </summary>
    public static CardTouchProbe? Attach(Control scene)
    {
        if (!OS.HasFeature("debug") || !FileAccess.FileExists(EnablePath)) return null;
        ArgumentNullException.ThrowIfNull(scene);
        if (!GodotObject.IsInstanceValid(scene) || !scene.IsInsideTree() || scene.IsQueuedForDeletion()) return null;
        if (scene.GetNodeOrNull<CardTouchProbe>("CardTouchProbe") is { } existing) return existing;
        // _scene must be assigned before AddChild, because AddChild runs _EnterTree, which
        // dereferences it.
        var probe = new CardTouchProbe { Name = "CardTouchProbe", _scene = scene };
        scene.AddChild(probe);
        return probe;
    }

    /// <summary>
    /// Re-checks the switch and removes the probe if it is off. Otherwise it hooks the scene's
    /// child events and records how many inspectors already exist, so that _inspectorOpens counts
    /// only openings after attach.
    /// </summary>
    public override void _EnterTree()
    {
        if (!OS.HasFeature("debug") || !FileAccess.FileExists(EnablePath))
        {
            _exiting = true;
            SetProcess(false);
            SetProcessInput(false);
            QueueFree();
            return;
        }
        _scene!.ChildEnteredTree += OnSceneChildEntered;
        _hooked = true;
        // Only direct children of the scene are counted, which matches what OnSceneChildEntered
        // and the modal list later see.
        _initialInspectors = _scene.GetChildren().Count(IsInspector);
    }

    /// <summary>
    /// Writes a first snapshot immediately instead of waiting one interval.
    /// </summary>
    public override void _Ready() { if (CanObserve()) WriteSnapshot(); }

    /// <summary>
    /// Every handler uses this gate. It requires that the probe has not stopped, is still hooked,
    /// and that the scene is alive, in the tree, not queued for deletion and still the tree's
    /// current scene. If another scene becomes current, recording pauses but the subscriptions stay
    /// in place.
    /// </summary>
    private bool CanObserve() =>
        !_exiting && _hooked && GodotObject.IsInstanceValid(_scene) && _scene!.IsInsideTree() &&
        !_scene.IsQueuedForDeletion() && GetTree().CurrentScene == _scene &&
        OS.HasFeature("debug") && FileAccess.FileExists(EnablePath);

    public override void _Process(double delta)
    {
        if (_exiting) return;
        // Turning the switch off at runtime unhooks everything and frees the probe.
        if (!OS.HasFeature("debug") || !FileAccess.FileExists(EnablePath))
        {
            StopObserving();
            QueueFree();
            return;
        }
        if (!CanObserve()) return;
        _elapsed += delta;
        if (_elapsed < SnapshotInterval) return;
        // Keeps the remainder so writes stay on the interval. For example, 0.117 s of accumulated
        // time leaves 0.017 s after the write. A long frame still produces only one write.
        _elapsed %= SnapshotInterval;
        WriteSnapshot();
    }

    /// <summary>
    /// _Input runs before GUI dispatch, so each entry records the inspector count as it stood
    /// before the GUI handled the event, and the stage field marks this.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        if (!CanObserve() || !Supported(input)) return;
        string source = Source(input);
        // Key and joypad button releases do not change the observed source. Joypad motion counts
        // only above 0.18 in absolute axis value, so a resting stick does not switch the source.
        bool keyOrButtonPress = input is InputEventKey { Pressed: true } or InputEventJoypadButton { Pressed: true };
        if (input is InputEventScreenTouch or InputEventScreenDrag or InputEventMouse ||
            keyOrButtonPress ||
            (input is InputEventJoypadMotion joypadMotion && Math.Abs(joypadMotion.AxisValue) > 0.18d) ||
            input is InputEventAction)
            _observedSource = source;
        // Tracks held touch pointers by index. Each release also stamps the time, which
        // WriteSnapshot uses to flag scrolling that continues after the finger lifts.
        if (input is InputEventScreenTouch touch)
        {
            if (touch.Pressed) _touchPointers.Add(touch.Index);
            else
            {
                _touchPointers.Remove(touch.Index);
                _lastTouchReleaseMsec = Time.GetTicksMsec();
            }
        }
        // Only the left button is tracked, and mouse events emulated from touch also set this
        // flag.
        if (input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
            _mouseDown = mouse.Pressed;
        Dictionary entry = DescribeEvent(input);
        entry["sequence"] = ++_inputSequence;
        entry["stage"] = "_Input_before_gui";
        entry["touch_pointer_count"] = _touchPointers.Count;
        entry["inspector_open_count_before_gui"] = _inspectorOpens;
        KeepLatest(_input, entry, InputLimit);
    }

    private static bool Supported(InputEvent input) => input is
        InputEventScreenTouch or InputEventScreenDrag or InputEventMouseButton or InputEventMouseMotion or
        InputEventKey or InputEventJoypadButton or InputEventJoypadMotion or InputEventAction;

    /// <summary>
    /// Mouse events with device -1 are the engine's emulated mouse events generated from touch, so
    /// they are reported as TOUCH. The order of the arms matters because plain mouse events would
    /// otherwise match first.
    /// </summary>
    private static string Source(InputEvent input) => input switch
    {
        InputEventScreenTouch or InputEventScreenDrag => "TOUCH",
        InputEventMouse { Device: -1 } => "TOUCH",
        InputEventMouse => "MOUSE",
        InputEventJoypadButton or InputEventJoypadMotion => "GAMEPAD",
        InputEventKey or InputEventAction => "KEYBOARD",
        _ => "NONE"
    };

    /// <summary>
    /// Builds a JSON-ready dictionary of category flags plus fields specific to the event type.
    /// Positions are given in viewport coordinates and also mapped through the viewport's screen
    /// transform.
    /// </summary>
    private Dictionary DescribeEvent(InputEvent input)
    {
        var entry = new Dictionary
        {
            ["time_msec"] = Time.GetTicksMsec(),
            ["type"] = input.GetType().Name,
            ["device"] = input.Device,
            ["source"] = Source(input),
            ["screen_touch"] = input is InputEventScreenTouch,
            ["screen_drag"] = input is InputEventScreenDrag,
            ["mouse_button"] = input is InputEventMouseButton,
            ["mouse_motion"] = input is InputEventMouseMotion,
            ["emulated_mouse"] = input is InputEventMouse { Device: -1 },
            ["keyboard"] = input is InputEventKey or InputEventAction,
            ["joypad"] = input is InputEventJoypadButton or InputEventJoypadMotion
        };
        // This local helper writes into the entry that is being built, so it must run after the
        // entry exists.
        void Position(Vector2 value)
        {
            entry["position"] = Vector(value);
            entry["screen_position"] = Vector(GetViewport().GetScreenTransform() * value);
        }
        switch (input)
        {
            case InputEventScreenTouch touch:
                Position(touch.Position);
                entry["index"] = touch.Index;
                entry["pressed"] = touch.Pressed;
                entry["cancelled"] = touch.Canceled;
                entry["double_tap"] = touch.DoubleTap;
                break;
            case InputEventScreenDrag drag:
                Position(drag.Position);
                entry["index"] = drag.Index;
                entry["relative"] = Vector(drag.Relative);
                entry["screen_relative"] = Vector(drag.ScreenRelative);
                entry["velocity"] = Vector(drag.Velocity);
                break;
            case InputEventMouseButton mouse:
                Position(mouse.Position);
                entry["global_position"] = Vector(mouse.GlobalPosition);
                entry["button_index"] = (int)mouse.ButtonIndex;
                entry["pressed"] = mouse.Pressed;
                entry["cancelled"] = mouse.Canceled;
                entry["double_click"] = mouse.DoubleClick;
                entry["button_mask"] = (int)mouse.ButtonMask;
                break;
            case InputEventMouseMotion motion:
                Position(motion.Position);
                entry["global_position"] = Vector(motion.GlobalPosition);
                entry["relative"] = Vector(motion.Relative);
                entry["screen_relative"] = Vector(motion.ScreenRelative);
                entry["velocity"] = Vector(motion.Velocity);
                entry["button_mask"] = (int)motion.ButtonMask;
                break;
            case InputEventKey key:
                entry["keycode"] = (long)key.Keycode;
                entry["physical_keycode"] = (long)key.PhysicalKeycode;
                entry["pressed"] = key.Pressed;
                entry["echo"] = key.Echo;
                break;
            case InputEventJoypadButton button:
                entry["button_index"] = (int)button.ButtonIndex;
                entry["pressed"] = button.Pressed;
                break;
            case InputEventJoypadMotion motion:
                entry["axis"] = (int)motion.Axis;
                entry["axis_value"] = motion.AxisValue;
                break;
            case InputEventAction action:
                entry["pressed"] = action.Pressed;
                break;
        }
        return entry;
    }

    /// <summary>
    /// Only these two overlay types count as inspectors. Callers test only direct children of the
    /// scene.
    /// </summary>
    private static bool IsInspector(Node node) => node is CardInspectOverlay or ReferenceCardInspect;

    /// <summary>
    /// ChildEnteredTree fires for direct children, so nested overlays are not counted. Openings are
    /// split into production and reference counts.
    /// </summary>
    private void OnSceneChildEntered(Node child)
    {
        if (!CanObserve() || !IsInspector(child)) return;
        _inspectorOpens++;
        if (child is CardInspectOverlay) _productionOpens++;
        else _referenceOpens++;
    }

    /// <summary>
    /// Reconciles subscriptions with the buttons found in the current walk. Vanished buttons are
    /// disconnected and forgotten first, then new buttons get fresh observations, while buttons
    /// already tracked keep their counters. ToArray is needed because removing keys while
    /// enumerating the dictionary would throw.
    /// </summary>
    private void SynchronizeButtons(IEnumerable<BaseButton> current)
    {
        var live = new HashSet<BaseButton>(current);
        foreach (BaseButton button in _buttons.Keys.Where(button => !live.Contains(button)).ToArray())
        {
            DisconnectButton(button, _buttons[button]);
            _buttons.Remove(button);
        }
        foreach (BaseButton button in live)
        {
            if (_buttons.ContainsKey(button)) continue;
            var observation = new ButtonObservation();
            // The lambdas capture this button and its observation. They are stored so
            // DisconnectButton can remove the same delegate instances.
            observation.GuiHandler = input => OnButtonGuiInput(button, observation, input);
            observation.PressedHandler = () =>
            {
                if (!CanObserve()) return;
                observation.PressedSignals++;
                _pressedSignals++;
            };
            _buttons.Add(button, observation);
            button.GuiInput += observation.GuiHandler;
            button.Pressed += observation.PressedHandler;
        }
    }

    /// <summary>
    /// Counts each supported GUI event in exactly one category. The emulated-mouse test comes
    /// before the plain mouse test, so touch-emulated clicks never inflate MouseEvents.
    /// </summary>
    private void OnButtonGuiInput(BaseButton button, ButtonObservation observation, InputEvent input)
    {
        if (!CanObserve() || !Supported(input)) return;
        observation.GuiEvents++;
        if (input is InputEventScreenTouch or InputEventScreenDrag) observation.TouchEvents++;
        else if (input is InputEventMouse { Device: -1 }) observation.EmulatedMouseEvents++;
        else if (input is InputEventMouse) observation.MouseEvents++;
        else if (input is InputEventKey or InputEventAction) observation.KeyEvents++;
        else if (input is InputEventJoypadButton or InputEventJoypadMotion) observation.JoypadEvents++;
        Dictionary entry = DescribeEvent(input);
        // GuiInput positions are local to the button, so they are mapped to canvas coordinates and
        // then to screen coordinates. This overwrites the position and screen_position fields that
        // DescribeEvent set.
        void GuiPosition(Vector2 local)
        {
            Vector2 global = button.GetGlobalTransformWithCanvas() * local;
            entry["local_position"] = Vector(local);
            entry["position"] = Vector(global);
            entry["screen_position"] = Vector(GetViewport().GetScreenTransform() * global);
        }
        switch (input)
        {
            case InputEventScreenTouch touch: GuiPosition(touch.Position); break;
            case InputEventScreenDrag drag: GuiPosition(drag.Position); break;
            case InputEventMouse mouse: GuiPosition(mouse.Position); break;
        }
        // This sequence is separate from _inputSequence. Only the latest GUI event per button is
        // kept.
        entry["sequence"] = ++_guiSequence;
        entry["stage"] = "actual_card_gui_input";
        observation.LastEvent = entry;
    }

    /// <summary>
    /// Any exception is caught and its type name stored, so the failure shows up as
    /// previous_write_error in the next successful snapshot.
    /// </summary>
    private void WriteSnapshot()
    {
        try
        {
            if (!CanObserve()) return;
            // A single tree walk is reused for card buttons, scroll containers and gesture
            // controllers.
            Node[] all = Descendants(_scene!).ToArray();
            BaseButton[] cardButtons = all.OfType<BaseButton>().Where(IsCardButton).ToArray();
            // Must run before the button list below, because the _buttons[button] lookup there
            // requires every card button to have an observation.
            SynchronizeButtons(cardButtons);
            ScrollContainer[] scrollContainers = all.OfType<ScrollContainer>().ToArray();
            var scrolls = new Godot.Collections.Array();
            var scrollDeltas = new Godot.Collections.Array();
            var currentScrollPaths = new HashSet<string>(StringComparer.Ordinal);
            foreach (ScrollContainer scroll in scrollContainers)
            {
                string path = scroll.GetPath().ToString();
                currentScrollPaths.Add(path);
                VScrollBar bar = scroll.GetVScrollBar();
                HScrollBar horizontal = scroll.GetHScrollBar();
                // On first sight the current offset is used as the previous one, so the delta
                // starts at 0 rather than at the full offset. For example, first seen at 240 gives
                // 0, and then 300 at the next snapshot gives 60.
                int previousScroll = _previousScroll.TryGetValue(path, out int storedScroll)
                    ? storedScroll
                    : scroll.ScrollVertical;
                int scrollDelta = scroll.ScrollVertical - previousScroll;
                _previousScroll[path] = scroll.ScrollVertical;
                scrolls.Add(new Dictionary
                {
                    ["path"] = path,
                    ["name"] = scroll.Name.ToString(),
                    ["rect"] = Rect(scroll.GetGlobalRect()),
                    ["screen_rect"] = ScreenRect(scroll),
                    ["visible"] = scroll.IsVisibleInTree(),
                    ["vertical"] = scroll.ScrollVertical,
                    ["vertical_max"] = Math.Max(0d, bar.MaxValue - bar.Page),
                    ["vertical_page"] = bar.Page,
                    ["horizontal"] = scroll.ScrollHorizontal,
                    ["horizontal_max"] = Math.Max(0d, horizontal.MaxValue - horizontal.Page),
                    ["follow_focus"] = scroll.FollowFocus,
                    ["deadzone"] = scroll.ScrollDeadzone,
                    ["parent_scroll_path"] = ParentScrollPath(scroll)
                });
                // The flag is true when the container moved during this interval, at least one
                // touch release has happened, no touch pointer is down and the left mouse button
                // is up. In that case the movement came from something other than a held finger.
                scrollDeltas.Add(new Dictionary
                {
                    ["path"] = path,
                    ["vertical"] = scroll.ScrollVertical,
                    ["delta"] = scrollDelta,
                    ["changed_after_touch_release"] = scrollDelta != 0 &&
                        _lastTouchReleaseMsec > 0 && _touchPointers.Count == 0 && !_mouseDown
                });
            }
            // Forgets containers that no longer exist, so a path that reappears starts again from
            // a delta of 0.
            foreach (string path in _previousScroll.Keys.Where(path => !currentScrollPaths.Contains(path)).ToArray())
                _previousScroll.Remove(path);
            ulong now = Time.GetTicksMsec();
            // Adds one sample per snapshot. With 256 samples at 0.1 s, this keeps about 25.6
            // seconds of scroll history.
            KeepLatest(_scrollSamples, new Dictionary
            {
                ["time_msec"] = now,
                ["touch_pointer_count"] = _touchPointers.Count,
                ["mouse_left_down"] = _mouseDown,
                ["last_touch_release_msec"] = _lastTouchReleaseMsec,
                ["input_sequence"] = _inputSequence,
                ["scrolls"] = scrollDeltas
            }, ScrollSampleLimit);
            var buttons = new Godot.Collections.Array();
            foreach (BaseButton button in cardButtons)
            {
                // Only buttons with some visible area are reported. Hidden buttons keep
                // accumulating counters and reappear with their totals.
                if (!VisibleOnViewport(button)) continue;
                ButtonObservation observation = _buttons[button];
                buttons.Add(new Dictionary
                {
                    ["path"] = button.GetPath().ToString(),
                    ["name"] = button.Name.ToString(),
                    ["source_card_id"] = SourceCardId(button),
                    ["rect"] = Rect(button.GetGlobalRect()),
                    ["screen_rect"] = ScreenRect(button),
                    ["focus_mode"] = button.FocusMode.ToString(),
                    ["button_mask"] = (int)button.ButtonMask,
                    ["action_mode"] = button.ActionMode.ToString(),
                    ["disabled"] = button.Disabled,
                    ["has_focus"] = button.HasFocus(),
                    ["input_event_audit"] = new Dictionary
                    {
                        ["gui_events"] = observation.GuiEvents,
                        ["touch_events"] = observation.TouchEvents,
                        ["emulated_mouse_events"] = observation.EmulatedMouseEvents,
                        ["mouse_events"] = observation.MouseEvents,
                        ["keyboard_events"] = observation.KeyEvents,
                        ["joypad_events"] = observation.JoypadEvents,
                        ["pressed_signals"] = observation.PressedSignals,
                        ["latest"] = observation.LastEvent
                    }
                });
            }
            var gestures = new Godot.Collections.Array();
            // The controller's parent is treated as its button, both for the path and for the card
            // id lookup.
            foreach (CardGestureController controller in all.OfType<CardGestureController>())
                gestures.Add(new Dictionary
                {
                    ["path"] = controller.GetPath().ToString(),
                    ["button_path"] = controller.GetParent().GetPath().ToString(),
                    ["source_card_id"] = SourceCardId(controller.GetParent()),
                    ["audit"] = controller.GetAudit()
                });
            // Only direct children of the scene count as modals, and the first one becomes
            // current_modal.
            Node[] modals = _scene!.GetChildren().Where(IsInspector).ToArray();
            Control? focus = GetViewport().GuiGetFocusOwner();
            // When the static flow is null, the owned-card arrays stay empty and engine_actions
            // falls back to 0.
            var flow = EosCreationSession.Flow;
            var ownedCardIds = new Godot.Collections.Array();
            var ownedDefinitions = new Godot.Collections.Array();
            var ownedCatalogIds = new Godot.Collections.Array();
            if (flow is not null)
                foreach (var card in flow.Profile.Cards)
                {
                    ownedCardIds.Add(card.Card.Id.ToString());
                    ownedDefinitions.Add(card.DefinitionId.ToString());
                    ownedCatalogIds.Add("creature:" + card.DefinitionId);
                }
            string profilePath = ProjectSettings.GlobalizePath(ProfilePath);
            bool profileExists = FileAccess.FileExists(profilePath);
            // Most counters in stats are cumulative since attach. current_inspectors,
            // visible_card_buttons and touch_pointer_count describe this moment only.
            var snapshot = new Dictionary
            {
                ["schema"] = 1,
                ["kind"] = "actual_card_scene_observer",
                ["time_msec"] = now,
                ["unix_time_seconds"] = Time.GetUnixTimeFromSystem(),
                ["snapshot_sequence"] = ++_snapshotSequence,
                ["scene_class"] = _scene!.GetType().Name,
                ["scene_path"] = _scene.GetPath().ToString(),
                ["scene_file"] = _scene.SceneFilePath,
                ["current_modal"] = modals.FirstOrDefault()?.GetType().Name ?? "",
                ["modal_open"] = modals.Length > 0,
                ["detail_card"] = _scene.HasMeta("detail_card") ? _scene.GetMeta("detail_card").AsString() : "",
                ["inspector_open_count"] = _inspectorOpens,
                ["current_input_source"] = _observedSource,
                ["gesture_input_source"] = CardGestureController.CurrentSource.ToString().ToUpperInvariant(),
                ["focus_path"] = focus is not null && (_scene == focus || _scene.IsAncestorOf(focus))
                    ? focus.GetPath().ToString()
                    : "",
                ["viewport_rect"] = Rect(GetViewport().GetVisibleRect()),
                ["screen_dpi"] = DisplayServer.ScreenGetDpi(),
                ["touchscreen_available"] = DisplayServer.IsTouchscreenAvailable(),
                ["profile_exists"] = profileExists,
                ["actual_profile_sha256"] = profileExists ? FileAccess.GetSha256(profilePath) : "",
                ["flow_available"] = flow is not null,
                ["owned_card_ids"] = ownedCardIds,
                ["owned_definition_ids"] = ownedDefinitions,
                ["owned_catalog_ids"] = ownedCatalogIds,
                ["owned_count"] = ownedCardIds.Count,
                ["engine_actions_available"] = flow?.Battle is not null,
                ["engine_actions"] = flow?.Battle?.Actions ?? 0,
                ["actual_input"] = Array(_input),
                ["scrolls"] = scrolls,
                ["scroll_samples"] = Array(_scrollSamples),
                ["visible_card_buttons"] = buttons,
                ["gestures"] = gestures,
                ["stats"] = new Dictionary
                {
                    ["input_events"] = _inputSequence,
                    ["retained_input_events"] = _input.Count,
                    ["input_capacity"] = InputLimit,
                    ["gui_events"] = _guiSequence,
                    ["pressed_signals"] = _pressedSignals,
                    ["production_inspector_opens"] = _productionOpens,
                    ["reference_inspector_opens"] = _referenceOpens,
                    ["initial_inspectors"] = _initialInspectors,
                    ["current_inspectors"] = modals.Length,
                    ["card_buttons"] = cardButtons.Length,
                    ["visible_card_buttons"] = buttons.Count,
                    ["gesture_controllers"] = gestures.Count,
                    ["scroll_containers"] = scrollContainers.Length,
                    ["nested_scroll_containers"] = scrollContainers.Count(scroll =>
                        ParentScrollPath(scroll).Length > 0),
                    ["scroll_sample_capacity"] = ScrollSampleLimit,
                    ["touch_pointer_count"] = _touchPointers.Count,
                    ["last_touch_release_msec"] = _lastTouchReleaseMsec,
                    ["previous_write_error"] = _lastWriteError
                }
            };
            // Stats were built before this call, so previous_write_error reflects the attempt
            // before this one.
            WriteAtomic(Json.Stringify(snapshot));
        }
        catch (Exception error) { _lastWriteError = error.GetType().Name; }
    }

    /// <summary>
    /// Writes the temporary file, flushes it and checks for errors, then renames it over the
    /// target. Any open or write failure returns early with the error name and leaves the previous
    /// snapshot untouched. The using block closes the file before the rename.
    /// </summary>
    private void WriteAtomic(string json)
    {
        string temporary = ProjectSettings.GlobalizePath(TemporaryPath);
        string target = ProjectSettings.GlobalizePath(SnapshotPath);
        using (var file = FileAccess.Open(temporary, FileAccess.ModeFlags.Write))
        {
            if (file is null) { _lastWriteError = FileAccess.GetOpenError().ToString(); return; }
            file.StoreString(json);
            file.Flush();
            Error fileError = file.GetError();
            if (fileError != Error.Ok) { _lastWriteError = fileError.ToString(); return; }
        }
        Error error = DirAccess.RenameAbsolute(temporary, target);
        _lastWriteError = error == Error.Ok ? "" : error.ToString();
    }

    /// <summary>
    /// Card buttons are identified by an ordinal, case-sensitive name prefix only.
    /// </summary>
    private static bool IsCardButton(BaseButton button)
    {
        string name = button.Name.ToString();
        return name.StartsWith("Card_", StringComparison.Ordinal) ||
            name.StartsWith("Inspect_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks from the node up to and including the scene, and the nearest card_id metadata wins.
    /// Returns an empty string when none is found before the scene or the root.
    /// </summary>
    private string SourceCardId(Node node)
    {
        for (Node? current = node; current is not null; current = current.GetParent())
        {
            if (current.HasMeta("card_id")) return current.GetMeta("card_id").AsString();
            if (current == _scene) break;
        }
        return "";
    }

    /// <summary>
    /// Intersects the control's rect with the visible viewport and with every clipping ancestor up
    /// to the scene. Positive width and height mean at least part of it shows. For example, a
    /// button spanning y 900 to 1000 inside a clipping parent that ends at 950 keeps 50 px and
    /// counts as visible.
    /// </summary>
    private bool VisibleOnViewport(Control control)
    {
        if (!control.IsVisibleInTree()) return false;
        Rect2 clip = control.GetGlobalRect().Intersection(GetViewport().GetVisibleRect());
        for (Node? parent = control.GetParent(); parent is not null; parent = parent.GetParent())
        {
            if (parent is Control ancestor && ancestor.ClipContents)
                clip = clip.Intersection(ancestor.GetGlobalRect());
            if (parent == _scene) break;
        }
        return clip.Size.X > 0 && clip.Size.Y > 0;
    }

    /// <summary>
    /// Returns the path of the nearest ScrollContainer ancestor below the scene, or an empty
    /// string. The stats use a non-empty result to count nested containers.
    /// </summary>
    private string ParentScrollPath(Node node)
    {
        for (Node? parent = node.GetParent(); parent is not null; parent = parent.GetParent())
        {
            if (parent is ScrollContainer) return parent.GetPath().ToString();
            if (parent == _scene) break;
        }
        return "";
    }

    /// <summary>
    /// Maps the four corners through the canvas and screen transforms and takes their bounding box.
    /// A rotated or scaled control therefore still yields an axis-aligned rectangle.
    /// </summary>
    private Dictionary ScreenRect(Control control)
    {
        var transform = GetViewport().GetScreenTransform() * control.GetGlobalTransformWithCanvas();
        Vector2[] corners =
        [
            Vector2.Zero, new(control.Size.X, 0), control.Size, new(0, control.Size.Y)
        ];
        Vector2[] mapped = corners.Select(point => transform * point).ToArray();
        float left = mapped.Min(point => point.X);
        float top = mapped.Min(point => point.Y);
        return Rect(new Rect2(left, top, mapped.Max(point => point.X) - left,
            mapped.Max(point => point.Y) - top));
    }

    /// <summary>
    /// Depth-first pre-order walk. A freed or queued child is skipped together with its whole
    /// subtree.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node parent)
    {
        foreach (Node child in parent.GetChildren())
        {
            if (!GodotObject.IsInstanceValid(child) || child.IsQueuedForDeletion()) continue;
            yield return child;
            foreach (Node grandchild in Descendants(child)) yield return grandchild;
        }
    }

    private static Dictionary Vector(Vector2 vector) => new()
    {
        ["x"] = vector.X,
        ["y"] = vector.Y
    };

    private static Dictionary Rect(Rect2 rect) => new()
    {
        ["x"] = rect.Position.X,
        ["y"] = rect.Position.Y,
        ["width"] = rect.Size.X,
        ["height"] = rect.Size.Y
    };

    /// <summary>
    /// Copies the queue oldest first, so the JSON arrays are in chronological order.
    /// </summary>
    private static Godot.Collections.Array Array(IEnumerable<Dictionary> values)
    {
        var result = new Godot.Collections.Array();
        foreach (Dictionary value in values) result.Add(value);
        return result;
    }

    /// <summary>
    /// Drops exactly one oldest entry when the queue is at the limit, so a queue filled only
    /// through this method never exceeds the limit.
    /// </summary>
    private static void KeepLatest(System.Collections.Generic.Queue<Dictionary> queue, Dictionary value, int limit)
    {
        if (queue.Count == limit) queue.Dequeue();
        queue.Enqueue(value);
    }

    /// <summary>
    /// Buttons that are already freed are skipped, since their signals can no longer be
    /// disconnected.
    /// </summary>
    private static void DisconnectButton(BaseButton button, ButtonObservation observation)
    {
        if (!GodotObject.IsInstanceValid(button)) return;
        button.GuiInput -= observation.GuiHandler;
        button.Pressed -= observation.PressedHandler;
    }

    /// <summary>
    /// Setting _exiting first makes CanObserve and _Process reject further work. The scene hook is
    /// removed only if it was made and the scene is still valid.
    /// </summary>
    private void StopObserving()
    {
        _exiting = true;
        SetProcess(false);
        SetProcessInput(false);
        if (_hooked && GodotObject.IsInstanceValid(_scene))
            _scene!.ChildEnteredTree -= OnSceneChildEntered;
        _hooked = false;
        foreach ((BaseButton button, ButtonObservation observation) in _buttons)
            DisconnectButton(button, observation);
        _buttons.Clear();
        _touchPointers.Clear();
        _previousScroll.Clear();
        _input.Clear();
        _scrollSamples.Clear();
    }

    /// <summary>
    /// Removes a leftover temporary file, while the last completed snapshot stays on disk.
    /// </summary>
    public override void _ExitTree()
    {
        StopObserving();
        if (FileAccess.FileExists(TemporaryPath))
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(TemporaryPath));
    }
}
