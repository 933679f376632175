/*
 * Decides when a card button inside nested ScrollContainers counts as activated, so a touch
 * becomes an activation only as a clean tap that no scroll claimed, while mouse, keyboard and
 * gamepad use the button's own Pressed signal. A static input-source tracker, fed by ObserveInput
 * and _Input, picks which path is live. Switching to touch zeroes the button mask, drops focus,
 * and swaps hover styles and tooltip for neutral ones; switching back to mouse restores them.
 * Touch presses start a CardTapRecognizer in physical pixels, and drags, scroll signals, per-frame
 * checks and focus loss can cancel it. A confirmed release completes one deferred call later,
 * voided by a generation counter if anything cancels or exits first.
 */
using Godot;
using System;
using System.Collections.Generic;
using Valberex.UI.Design;

namespace Valberex.UI.Gestures;

/// <summary>Single collision-safe tap authority for the card ScrollContainer tree.</summary>
public partial class CardGestureController : Node
{
    /// <summary>
    /// Shared by every controller: the kind of the last classified input seen anywhere, not just on
    /// this card.
    /// </summary>
    public static CardInputSource CurrentSource { get; private set; } = CardInputSource.Mouse;
    public static bool IsKeyboardOrGamepad => CurrentSource is CardInputSource.Keyboard or CardInputSource.Gamepad;
    public static bool IsDesktopMouse => CurrentSource == CardInputSource.Mouse;
    /// <summary>
    /// Set by the first classified input or the first _EnterTree; after that _EnterTree stops
    /// guessing from touchscreen availability.
    /// </summary>
    private static bool _sourceInitialized;

    /// <summary>
    /// Assigned only in Attach, before the controller enters the tree.
    /// </summary>
    private Button _hit = null!;
    /// <summary>
    /// Optional scroll container the caller names; DiscoverScrollOwners throws unless it is an
    /// ancestor of the button.
    /// </summary>
    private ScrollContainer? _requestedOwner;
    private Action? _activate;
    private Func<bool>? _blocked;
    /// <summary>
    /// Focus mode and button mask captured on entering the tree; touch overwrites them, other
    /// sources and _ExitTree put them back.
    /// </summary>
    private Control.FocusModeEnum _normalFocus;
    private MouseButtonMask _normalMask;
    /// <summary>
    /// Desktop hover styles captured when touch suppression starts; the _had* flags decide whether
    /// restoring re-adds an override or removes ours.
    /// </summary>
    private StyleBox? _desktopHover;
    private StyleBox? _desktopHoverPressed;
    private StyleBox? _neutralHover;
    private bool _hadHoverOverride;
    private bool _hadHoverPressedOverride;
    private bool _hoverSuppressed;
    /// <summary>
    /// Re-entrancy guard: adding or removing style overrides raises ThemeChanged, which would
    /// otherwise call back into OnButtonThemeChanged mid-change.
    /// </summary>
    private bool _changingPresentation;
    private CardInputSource _appliedSource;
    private bool _configured;
    private bool _exiting;
    /// <summary>
    /// True between a confirmed release and its deferred completion.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set when an emulated left press arrives while a scroll is still moving; the next touch press
    /// on the button reads and clears it.
    /// </summary>
    private bool _downDuringInertia;
    private bool _lastActivationWasConfirmedTouch;
    /// <summary>
    /// Bumped on each tap start, each cancel of a pending tap and on exit; deferred callbacks carry
    /// a copy and do nothing if it has moved on.
    /// </summary>
    private long _generation;
    /// <summary>
    /// These counters only feed GetAudit.
    /// </summary>
    private int _gestures;
    private int _activations;
    private int _touchActivations;
    private int _nativeActivations;
    private int _cancelled;
    private int _scrollClaims;
    private int _suppressedMouse;
    private double _slopPhysicalPixels;
    private readonly CardTapRecognizer _tap = new();
    private readonly List<ScrollContainer> _scrolls = new();
    /// <summary>
    /// Instance ids of ancestor scroll containers between their ScrollStarted and ScrollEnded
    /// signals.
    /// </summary>
    private readonly HashSet<ulong> _scrolling = new();
    /// <summary>
    /// Touch indices currently down, from the global _Input stream, used to spot a second finger.
    /// </summary>
    private readonly HashSet<int> _downPointers = new();
    /// <summary>
    /// Keeps the exact delegate instances so _ExitTree can unsubscribe them.
    /// </summary>
    private readonly List<(ScrollContainer Scroll, Action Started, Action Ended)> _scrollHandlers = new();
    /// <summary>
    /// Scroll offsets at tap start, parallel by index to _scrolls.
    /// </summary>
    private readonly List<(int Horizontal, int Vertical)> _startScroll = new();
    private string _desktopTooltip = "";
    private string _lastResult = "idle";

    /// <summary>
    /// Classifies an event into an input source. Key and joypad releases, small axis motion and
    /// unlisted events leave the source unchanged and do not mark it initialized.
    /// </summary>
    public static void ObserveInput(InputEvent input)
    {
        // The Android back key is skipped so a system back does not switch the card into keyboard
        // mode.
        if (IsAndroidSystemBack(input)) return;
        switch (input)
        {
            // Device -1 is the id Godot gives mouse events emulated from touch, so this case must
            // stay above the plain InputEventMouse case.
            case InputEventScreenTouch or InputEventScreenDrag or InputEventMouse { Device: -1 }:
                CurrentSource = CardInputSource.Touch;
                break;
            case InputEventMouse:
                CurrentSource = CardInputSource.Mouse;
                break;
            case InputEventKey { Pressed: true } or InputEventAction:
                CurrentSource = CardInputSource.Keyboard;
                break;
            case InputEventJoypadButton { Pressed: true }:
                CurrentSource = CardInputSource.Gamepad;
                break;
            // Axis motion counts only above magnitude 0.18, so smaller values leave the source
            // alone.
            case InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) > 0.18:
                CurrentSource = CardInputSource.Gamepad;
                break;
            default:
                return;
        }
        _sourceInitialized = true;
    }

    private static bool IsAndroidSystemBack(InputEvent input)
    {
        return OS.HasFeature("android") && input is InputEventKey key
               && (key.Keycode == Key.Back || key.PhysicalKeycode == Key.Back);
    }

    /// <summary>
    /// The only way to create a controller: it becomes a child named "CardGesture", the name used
    /// here to refuse a second controller and by RestoreOpenerFocus to find it. Throws on a null
    /// button or activation callback.
    /// </summary>
    public static CardGestureController Attach(Button hit, ScrollContainer? scrollOwner, Action confirmedActivation,
        Func<bool>? isBlocked = null)
    {
        ArgumentNullException.ThrowIfNull(hit);
        ArgumentNullException.ThrowIfNull(confirmedActivation);
        if (hit.GetNodeOrNull<CardGestureController>("CardGesture") is not null)
            throw new InvalidOperationException("A card button already has gesture arbitration.");
        var gesture = new CardGestureController { Name = "CardGesture", _hit = hit, _requestedOwner = scrollOwner, _activate = confirmedActivation, _blocked = isBlocked };
        hit.AddChild(gesture, false, InternalMode.Disabled);
        return gesture;
    }

    /// <summary>
    /// Focus mode and mask are captured before ApplySource changes them, and _configured is set
    /// before it because ApplySource returns early otherwise. Release action mode makes native
    /// presses fire on release. Processing stays off until a tap begins.
    /// </summary>
    public override void _EnterTree()
    {
        _exiting = false;
        if (!_sourceInitialized)
        {
            // Before any input has been seen, the presence of a touchscreen decides the starting
            // source.
            CurrentSource = DisplayServer.IsTouchscreenAvailable() ? CardInputSource.Touch : CardInputSource.Mouse;
            _sourceInitialized = true;
        }
        _normalFocus = _hit.FocusMode;
        _normalMask = _hit.ButtonMask;
        _hit.ActionMode = BaseButton.ActionModeEnum.Release;
        DiscoverScrollOwners();
        MakeScrollPathPass();
        _hit.GuiInput += OnGuiInput;
        _hit.Pressed += OnNativePressed;
        _hit.VisibilityChanged += OnVisibilityChanged;
        _hit.ThemeChanged += OnButtonThemeChanged;
        _configured = true;
        // Forced so the mask, focus and presentation for the current source are applied even if
        // _appliedSource already equals it.
        ApplySource(CurrentSource, true);
        UpdatePhysicalSlop();
        SetProcess(false);
    }

    /// <summary>
    /// Walks every ancestor nearest first, so _scrolls[^1] is the outermost scroll container; each
    /// gets its own start and end handlers.
    /// </summary>
    private void DiscoverScrollOwners()
    {
        for (Node? parent = _hit.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is ScrollContainer scroll) _scrolls.Add(scroll);
        if (_requestedOwner is not null && !_scrolls.Contains(_requestedOwner))
            throw new InvalidOperationException("The native scroll owner must contain the card button.");
        foreach (ScrollContainer scroll in _scrolls)
        {
            Action started = () => OnScrollStarted(scroll);
            Action ended = () => OnScrollEnded(scroll);
            scroll.ScrollStarted += started;
            scroll.ScrollEnded += ended;
            _scrollHandlers.Add((scroll, started, ended));
        }
    }

    /// <summary>
    /// Turns Stop into Pass on every control from the button up to, but not including, the
    /// outermost scroll container, so unaccepted pointer events keep bubbling to the scroll
    /// containers.
    /// </summary>
    private void MakeScrollPathPass()
    {
        if (_scrolls.Count == 0) return;
        var ancestor = _scrolls[^1];
        for (Node? node = _hit; node != null && node != ancestor; node = node.GetParent())
            if (node is Control control && control.MouseFilter == Control.MouseFilterEnum.Stop)
                control.MouseFilter = Control.MouseFilterEnum.Pass;
    }

    /// <summary>
    /// force reapplies the button settings without cancelling when the source is unchanged; a real
    /// change cancels any tap. Touch zeroes the mask so emulated mouse clicks cannot press the
    /// button natively. FollowFocus is on only for keyboard and gamepad. Presentation is reapplied
    /// on every call, but keyboard and gamepad leave it untouched.
    /// </summary>
    private void ApplySource(CardInputSource source, bool force = false)
    {
        if (!_configured) return;
        if (force || _appliedSource != source)
        {
            if (_appliedSource != source) CancelTap("input_source_changed");
            _appliedSource = source;
            _hit.ButtonMask = source == CardInputSource.Touch ? 0 : _normalMask;
            _hit.FocusMode = source == CardInputSource.Touch ? Control.FocusModeEnum.None : _normalFocus;
        }
        foreach (ScrollContainer scroll in _scrolls)
            if (GodotObject.IsInstanceValid(scroll)) scroll.FollowFocus = source is CardInputSource.Keyboard or CardInputSource.Gamepad;
        ApplyPointerPresentation(source);
    }

    /// <summary>
    /// The first switch to touch captures desktop styles and tooltip. While already suppressed, a
    /// non-empty tooltip means something set a new one, so it becomes the tooltip to restore.
    /// </summary>
    private void ApplyPointerPresentation(CardInputSource source)
    {
        if (source == CardInputSource.Touch)
        {
            if (!_hoverSuppressed)
            {
                _desktopHover = _hit.GetThemeStylebox("hover");
                _desktopHoverPressed = _hit.GetThemeStylebox("hover_pressed");
                _hadHoverOverride = _hit.HasThemeStyleboxOverride("hover");
                _hadHoverPressedOverride = _hit.HasThemeStyleboxOverride("hover_pressed");
                _desktopTooltip = _hit.TooltipText;
                _hoverSuppressed = true;
            }
            else if (_hit.TooltipText.Length > 0)
            {
                _desktopTooltip = _hit.TooltipText;
            }
            SuppressPointerPresentation();
        }
        else if (source == CardInputSource.Mouse)
        {
            RestorePointerPresentation();
        }
    }

    /// <summary>
    /// If the resolved hover style is no longer the neutral instance, something else replaced it,
    /// so that becomes the desktop value to restore; then suppression is reapplied on top.
    /// </summary>
    private void OnButtonThemeChanged()
    {
        if (_exiting || _changingPresentation || !_hoverSuppressed) return;
        StyleBox? hover = _hit.GetThemeStylebox("hover");
        if (_neutralHover is null || hover.GetInstanceId() != _neutralHover.GetInstanceId())
        {
            _desktopHover = hover;
            _hadHoverOverride = _hit.HasThemeStyleboxOverride("hover");
        }
        StyleBox? hoverPressed = _hit.GetThemeStylebox("hover_pressed");
        if (_neutralHover is null || hoverPressed.GetInstanceId() != _neutralHover.GetInstanceId())
        {
            _desktopHoverPressed = hoverPressed;
            _hadHoverPressedOverride = _hit.HasThemeStyleboxOverride("hover_pressed");
        }
        SuppressPointerPresentation();
    }

    /// <summary>
    /// The neutral style is the button's own normal stylebox. An override is added only when
    /// missing or different, so a second call adds nothing and raises no further theme change.
    /// </summary>
    private void SuppressPointerPresentation()
    {
        if (_changingPresentation) return;
        _neutralHover = _hit.GetThemeStylebox("normal");
        _changingPresentation = true;
        try
        {
            foreach (string state in new[] { "hover", "hover_pressed" })
                if (!_hit.HasThemeStyleboxOverride(state) || _hit.GetThemeStylebox(state).GetInstanceId() != _neutralHover!.GetInstanceId())
                    _hit.AddThemeStyleboxOverride(state, _neutralHover);
            _hit.TooltipText = "";
        }
        finally { _changingPresentation = false; }
    }

    /// <summary>
    /// Re-adds an override only if one existed before suppression; otherwise removes ours so the
    /// theme's value shows again. A tooltip set meanwhile is kept rather than overwritten.
    /// </summary>
    private void RestorePointerPresentation()
    {
        if (!_hoverSuppressed) return;
        _hoverSuppressed = false;
        _changingPresentation = true;
        try
        {
            if (_hadHoverOverride && _desktopHover is not null) _hit.AddThemeStyleboxOverride("hover", _desktopHover);
            else _hit.RemoveThemeStyleboxOverride("hover");
            if (_hadHoverPressedOverride && _desktopHoverPressed is not null) _hit.AddThemeStyleboxOverride("hover_pressed", _desktopHoverPressed);
            else _hit.RemoveThemeStyleboxOverride("hover_pressed");
            if (_hit.TooltipText.Length == 0) _hit.TooltipText = _desktopTooltip;
        }
        finally
        {
            _changingPresentation = false;
        }
        _neutralHover = null;
    }

    /// <summary>
    /// Sees every event before GUI delivery. Real mouse input switches to Mouse. Emulated mouse
    /// input is counted and treated as touch.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        if (_exiting || IsAndroidSystemBack(input)) return;
        ObserveInput(input);
        switch (input)
        {
            // Matching real devices first leaves only emulated mouse events (device -1) for the
            // next two cases.
            case InputEventMouseButton { Device: not -1 } or InputEventMouseMotion { Device: not -1 }:
                CurrentSource = CardInputSource.Mouse;
                ApplySource(CurrentSource, false);
                return;
            case InputEventMouseButton mouse:
                _suppressedMouse++;
                CurrentSource = CardInputSource.Touch;
                if (mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
                {
                    // A touch that lands while any ancestor is still scrolling is remembered so
                    // OnGuiInput can refuse to start a tap from it.
                    _downDuringInertia = _scrolling.Count > 0;
                    ApplySource(CurrentSource, true);
                }
                else ApplySource(CurrentSource, false);
                return;
            case InputEventMouseMotion:
                _suppressedMouse++;
                CurrentSource = CardInputSource.Touch;
                ApplySource(CurrentSource, false);
                return;
            case InputEventScreenTouch touch:
                CurrentSource = CardInputSource.Touch;
                if (touch.Pressed)
                {
                    _downPointers.Add(touch.Index);
                    ApplySource(CurrentSource, true);
                    // Any finger other than the tracked one cancels the tap.
                    if (_tap.IsTracking && touch.Index != _tap.PointerId) CancelTap("additional_pointer");
                }
                else
                {
                    _downPointers.Remove(touch.Index);
                    ApplySource(CurrentSource, false);
                    if (touch.Canceled) CancelTap("pointer_cancelled");
                    if (_tap.IsTracking && touch.Index == _tap.PointerId)
                    {
                        long generation = _generation;
                        // Release of the tracked pointer: a deferred check cancels the tap if the
                        // button's own release handling has not ended tracking by then, or does
                        // nothing if a new gesture started.
                        Callable.From(() => EndUndeliveredRelease(generation)).CallDeferred();
                    }
                }
                return;
            case InputEventScreenDrag drag:
                CurrentSource = CardInputSource.Touch;
                ApplySource(CurrentSource, false);
                // Drags are measured in physical pixels so the slop matches the physical value
                // from UpdatePhysicalSlop; losing tap candidacy is counted once here.
                Vector2 dragPosition = ToPhysical(drag.Position);
                bool wasCandidate = _tap.IsTapCandidate;
                _tap.Move(drag.Index, dragPosition.X, dragPosition.Y);
                if (wasCandidate && !_tap.IsTapCandidate) RecordCancellation();
                if (_tap.IsTracking && !ActiveAndUnblocked()) CancelTap("inactive_or_blocked");
                return;
            case InputEventKey { Pressed: true } or InputEventAction:
                CurrentSource = CardInputSource.Keyboard;
                ApplySource(CurrentSource, false);
                return;
            case InputEventJoypadButton { Pressed: true }:
                CurrentSource = CardInputSource.Gamepad;
                ApplySource(CurrentSource, false);
                return;
            case InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) > 0.18:
                CurrentSource = CardInputSource.Gamepad;
                ApplySource(CurrentSource, false);
                return;
        }
    }

    /// <summary>
    /// Handles touch delivered to the button only. The local position goes to viewport space
    /// through the canvas transform, then to physical pixels.
    /// </summary>
    private void OnGuiInput(InputEvent input)
    {
        if (input is not InputEventScreenTouch touch || _exiting) return;
        Vector2 viewportPosition = _hit.GetGlobalTransformWithCanvas() * touch.Position;
        Vector2 physical = ToPhysical(viewportPosition);
        if (touch.Pressed)
        {
            // A second press while one tap is tracked cancels it without starting another.
            if (_tap.IsTracking) { CancelTap("additional_pointer"); return; }
            if (!ActiveAndUnblocked() || !ContainsVisiblePoint(viewportPosition)) return;
            // Slop is recomputed per gesture because DPI and the scroll containers' scale can
            // change.
            UpdatePhysicalSlop();
            _generation++;
            _pending = false;
            _gestures++;
            _tap.Begin(touch.Index, physical.X, physical.Y, Time.GetTicksMsec(), _slopPhysicalPixels);
            _lastResult = _tap.LastResult;
            _startScroll.Clear();
            foreach (ScrollContainer scroll in _scrolls) _startScroll.Add((scroll.ScrollHorizontal, scroll.ScrollVertical));
            // _Input has already added this press's index, so more than one means another finger
            // is down. The tap is begun first so this gesture is counted and its cancellation
            // recorded.
            if (_downPointers.Count > 1) CancelTap("additional_pointer");
            if (_downDuringInertia || _scrolling.Count > 0) CancelTap("scroll_already_active");
            _downDuringInertia = false;
            SetProcess(true);
            return;
        }
        if (!_tap.IsTracking || touch.Index != _tap.PointerId) return;
        if (touch.Canceled) CancelTap("pointer_cancelled");
        if (!ScrollPositionStable()) CancelTap("scroll_position_changed");
        bool wasCandidate = _tap.IsTapCandidate;
        // The recognizer decides using the release position, whether it lies in the visible
        // button, and whether the card is still usable.
        bool confirmed = _tap.Release(touch.Index, physical.X, physical.Y, Time.GetTicksMsec(), ContainsVisiblePoint(viewportPosition), ActiveAndUnblocked());
        _lastResult = _tap.LastResult;
        if (wasCandidate && !confirmed) _cancelled++;
        SetProcess(false);
        if (!confirmed) return;
        _pending = true;
        long generation = _generation;
        // Deferred so that any CancelTap in the rest of the frame, such as a scroll claim, bumps
        // the generation and voids this activation.
        Callable.From(() => CompleteConfirmedTap(generation, viewportPosition)).CallDeferred();
    }

    /// <summary>
    /// Rechecks every condition at completion, because the card may have moved, hidden or started
    /// scrolling since the release.
    /// </summary>
    private void CompleteConfirmedTap(long generation, Vector2 releasePosition)
    {
        if (_exiting || !GodotObject.IsInstanceValid(this) || !IsInsideTree() || !_pending || generation != _generation) return;
        _pending = false;
        if (!ActiveAndUnblocked() || !ContainsVisiblePoint(releasePosition) || !ScrollPositionStable() || _scrolling.Count > 0)
        {
            _lastResult = "deferred_activation_blocked";
            _cancelled++;
            return;
        }
        _lastActivationWasConfirmedTouch = true;
        PrepareConfirmedTouchFocus();
        _lastResult = "confirmed_tap";
        _activations++;
        _touchActivations++;
        _activate?.Invoke();
    }

    /// <summary>
    /// FollowFocus goes off first so grabbing focus does not scroll the list. The normal focus mode
    /// returns because touch set None, and focus is grabbed only if the effective mode allows it.
    /// </summary>
    private void PrepareConfirmedTouchFocus()
    {
        foreach (ScrollContainer scroll in _scrolls)
            if (GodotObject.IsInstanceValid(scroll)) scroll.FollowFocus = false;
        _hit.FocusMode = _normalFocus;
        if (_hit.GetFocusModeWithOverride() != Control.FocusModeEnum.None) _hit.GrabFocus();
    }

    /// <summary>
    /// Returns focus to a card that opened something. Under touch it refocuses only a card whose
    /// last activation was a confirmed tap and that is still active. Otherwise it forces the
    /// current source's settings, then grabs focus; an opener without a controller still gets
    /// focus.
    /// </summary>
    public static void RestoreOpenerFocus(Control? opener)
    {
        if (!GodotObject.IsInstanceValid(opener) || !opener!.IsInsideTree() || !opener.IsVisibleInTree() || opener.IsQueuedForDeletion()) return;
        CardGestureController? gesture = opener.GetNodeOrNull<CardGestureController>("CardGesture");
        if (CurrentSource == CardInputSource.Touch)
        {
            if (gesture is null || !gesture._lastActivationWasConfirmedTouch || !gesture.CardIsActive()) return;
            gesture.PrepareConfirmedTouchFocus();
            return;
        }
        gesture?.ApplySource(CurrentSource, true);
        if (opener.GetFocusModeWithOverride() != Control.FocusModeEnum.None) opener.GrabFocus();
    }

    /// <summary>
    /// Native presses count only for non-touch sources; touch activations come only through the tap
    /// path.
    /// </summary>
    private void OnNativePressed()
    {
        if (CurrentSource == CardInputSource.Touch || !ActiveAndUnblocked()) return;
        CancelTap("native_activation");
        _lastActivationWasConfirmedTouch = false;
        _lastResult = $"native_{CurrentSource.ToString().ToLowerInvariant()}";
        _activations++;
        _nativeActivations++;
        _activate?.Invoke();
    }

    /// <summary>
    /// A scroll starting in any ancestor claims the gesture and cancels the tap.
    /// </summary>
    private void OnScrollStarted(ScrollContainer scroll)
    {
        _scrolling.Add(scroll.GetInstanceId());
        _scrollClaims++;
        CancelTap("native_scroll_claimed");
    }

    private void OnScrollEnded(ScrollContainer scroll) => _scrolling.Remove(scroll.GetInstanceId());

    /// <summary>
    /// Cancellation is counted once per gesture: only while it is still a candidate, or while a
    /// confirmed tap is pending, whose generation bump voids the deferred completion.
    /// </summary>
    private void CancelTap(string reason)
    {
        bool wasCandidate = _tap.IsTapCandidate;
        _tap.Cancel(reason);
        if (wasCandidate) RecordCancellation();
        if (_pending)
        {
            _pending = false;
            _generation++;
            _lastResult = reason;
            _cancelled++;
        }
    }

    private void RecordCancellation()
    {
        _cancelled++;
        _lastResult = _tap.LastResult;
    }
    private void OnVisibilityChanged() { if (!_hit.IsVisibleInTree()) CancelTap("card_hidden"); }

    /// <summary>
    /// Runs one frame step after the tracked finger lifted; if tracking is still open, the button
    /// never handled the release, so the tap is cancelled and closed.
    /// </summary>
    private void EndUndeliveredRelease(long generation)
    {
        if (_exiting || generation != _generation || !_tap.IsTracking) return;
        CancelTap("release_owned_elsewhere");
        _tap.End();
        SetProcess(false);
    }

    /// <summary>
    /// Runs only while a tap is tracked. It cancels on blocking, scroll drift, or age past
    /// MaximumTapMilliseconds measured from the recognizer's start time.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_tap.IsTracking) { SetProcess(false); return; }
        if (!ActiveAndUnblocked()) CancelTap("inactive_or_blocked");
        if (!ScrollPositionStable()) CancelTap("scroll_position_changed");
        ulong now = Time.GetTicksMsec();
        if (now - _tap.StartMilliseconds > CardTapRecognizer.MaximumTapMilliseconds) CancelTap("tap_timed_out");
    }

    private bool ActiveAndUnblocked() => CardIsActive() && _blocked?.Invoke() != true;
    /// <summary>
    /// Usable means present, visible, processing, enabled, not ignoring the mouse, and not in a
    /// SceneContinuity travel; a missing SceneContinuity instance counts as not traveling.
    /// </summary>
    private bool CardIsActive() => !_exiting && GodotObject.IsInstanceValid(_hit) && _hit.IsInsideTree()
        && !_hit.IsQueuedForDeletion() && _hit.IsVisibleInTree() && _hit.CanProcess()
        && !_hit.Disabled && _hit.GetMouseFilterWithOverride() != Control.MouseFilterEnum.Ignore
        && SceneContinuity.Instance?.Traveling != true;
    /// <summary>
    /// A count mismatch (for example nothing captured yet), a freed container or any changed offset
    /// counts as moved.
    /// </summary>
    private bool ScrollPositionStable()
    {
        if (_startScroll.Count != _scrolls.Count) return false;
        for (int index = 0; index < _scrolls.Count; index++)
            if (!GodotObject.IsInstanceValid(_scrolls[index]) || _scrolls[index].ScrollHorizontal != _startScroll[index].Horizontal
                || _scrolls[index].ScrollVertical != _startScroll[index].Vertical) return false;
        return true;
    }

    /// <summary>
    /// The point must fall inside the button's rect, inside every ClipContents ancestor and inside
    /// the viewport, so a touch on the part of a card scrolled out of a clipping container is
    /// refused.
    /// </summary>
    private bool ContainsVisiblePoint(Vector2 viewportPosition)
    {
        if (!GodotObject.IsInstanceValid(_hit) || !_hit.IsVisibleInTree()) return false;
        Rect2 rect = new(Vector2.Zero, _hit.Size);
        if (!rect.HasPoint(_hit.GetGlobalTransformWithCanvas().AffineInverse() * viewportPosition)) return false;
        for (Node? parent = _hit.GetParent(); parent != null; parent = parent.GetParent())
        {
            if (parent is not Control control || !control.ClipContents) continue;
            rect = new Rect2(Vector2.Zero, control.Size);
            if (!rect.HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * viewportPosition)) return false;
        }
        rect = GetViewport().GetVisibleRect();
        return rect.HasPoint(viewportPosition);
    }

    /// <summary>
    /// Maps viewport coordinates to physical screen pixels through the viewport's screen transform.
    /// </summary>
    private Vector2 ToPhysical(Vector2 viewportPosition) => GetViewport().GetScreenTransform() * viewportPosition;

    /// <summary>
    /// Density follows the Android dp rule of dpi/160; on Android an unknown dpi of 0 falls back to
    /// 1, elsewhere the scale never drops below 1. At 480 dpi on Android the slop is 3 ×
    /// TouchSlopDp physical pixels.
    /// </summary>
    private void UpdatePhysicalSlop()
    {
        int dpi = DisplayServer.ScreenGetDpi();
        double densityScale = OS.HasFeature("android")
            ? (dpi > 0 ? dpi / 160.0 : 1.0)
            : Math.Max(1.0, dpi / 160.0);
        _slopPhysicalPixels = CardTapRecognizer.TouchSlopDp * densityScale;
        foreach (ScrollContainer scroll in _scrolls)
        {
            if (!GodotObject.IsInstanceValid(scroll)) continue;
            Transform2D physicalTransform = GetViewport().GetScreenTransform() * scroll.GetGlobalTransformWithCanvas();
            // Each scroll deadzone converts the physical slop into the container's local units by
            // the smaller axis scale, with a floor of 0.001 against division by zero. A slop of 24
            // px at scale 2 gives a deadzone of 12, never below 1.
            double scale = Math.Max(0.001, Math.Min(physicalTransform.X.Length(), physicalTransform.Y.Length()));
            scroll.ScrollDeadzone = Math.Max(1, (int)Math.Ceiling(_slopPhysicalPixels / scale));
        }
    }

    /// <summary>
    /// Snapshot of counters, the recognizer's state and button settings; tooltip_suppressed is
    /// derived from the hover flag and an empty tooltip.
    /// </summary>
    public Godot.Collections.Dictionary GetAudit() => new()
    {
        ["source"] = CurrentSource.ToString().ToUpperInvariant(), ["gesture_count"] = _gestures,
        ["activation_count"] = _activations, ["touch_activations"] = _touchActivations,
        ["native_activations"] = _nativeActivations, ["cancelled_gestures"] = _cancelled,
        ["scroll_claims"] = _scrollClaims, ["suppressed_mouse"] = _suppressedMouse,
        ["pointer_id"] = _tap.PointerId, ["start_x"] = _tap.StartX, ["start_y"] = _tap.StartY,
        ["start_msec"] = _tap.StartMilliseconds, ["slop_physical_px"] = _slopPhysicalPixels,
        ["slop_dp"] = CardTapRecognizer.TouchSlopDp, ["max_excursion_physical_px"] = _tap.MaximumExcursionPixels,
        ["tracking"] = _tap.IsTracking, ["tap_candidate"] = _tap.IsTapCandidate,
        ["pending_activation"] = _pending, ["last_result"] = _lastResult,
        ["native_scroll_owner_count"] = _scrolls.Count, ["focus_mode"] = _hit.FocusMode.ToString(),
        ["button_mask"] = (int)_hit.ButtonMask,
        ["hover_suppressed"] = _hoverSuppressed, ["tooltip_suppressed"] = _hoverSuppressed && string.IsNullOrEmpty(_hit.TooltipText)
    };

    public override void _Notification(int what)
    {
        // Losing focus can swallow releases, so the tap is closed and all remembered pointers are
        // forgotten.
        if (what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
        {
            CancelTap("application_focus_lost");
            _tap.End();
            _downPointers.Clear();
            SetProcess(false);
        }
        // The callbacks outlive a removal from the tree, so a button added back still activates;
        // they are dropped only when the controller is freed.
        else if (what == NotificationPredelete)
        {
            _activate = null;
            _blocked = null;
        }
    }

    /// <summary>
    /// _exiting is set first so handlers and deferred calls bail, and the generation bump voids any
    /// pending completion. Presentation, mask and focus are restored, and every hook is removed.
    /// Lists are cleared so a later _EnterTree rebuilds them from scratch.
    /// </summary>
    public override void _ExitTree()
    {
        _exiting = true;
        _pending = false;
        _generation++;
        _tap.End();
        _downPointers.Clear();
        _scrolling.Clear();
        if (GodotObject.IsInstanceValid(_hit))
        {
            _hit.GuiInput -= OnGuiInput;
            _hit.Pressed -= OnNativePressed;
            _hit.VisibilityChanged -= OnVisibilityChanged;
            _hit.ThemeChanged -= OnButtonThemeChanged;
            RestorePointerPresentation();
            _hit.ButtonMask = _normalMask;
            _hit.FocusMode = _normalFocus;
        }
        foreach ((ScrollContainer scroll, Action started, Action ended) in _scrollHandlers)
            if (GodotObject.IsInstanceValid(scroll)) { scroll.ScrollStarted -= started; scroll.ScrollEnded -= ended; }
        _scrollHandlers.Clear();
        _scrolls.Clear();
        _startScroll.Clear();
    }
}
