/*
 * Replaces the system pointer with a drawn glyph on a high canvas layer and exposes the live node
 * through the static Instance. Input events switch between mouse, touch and gamepad modes, and
 * together with window focus these decide whether the glyph is shown and whether the hardware
 * pointer is hidden. In mouse mode each frame moves the glyph to the pointer and recomputes its
 * state from the hovered control, falling back to the context set by SetContext. That context
 * resets to DEFAULT whenever the current scene changes, and leaving the tree restores the visible
 * system pointer.
 */
using System;
using Godot;

namespace Valberex.UI.Design;

public partial class MagicCursor : CanvasLayer
{
    public static MagicCursor Instance { get; private set; }
    public string CursorState { get; private set; } = "DEFAULT";
    public bool TouchMode { get; private set; }
    public bool GamepadMode { get; private set; }
    /// <summary>
    /// False when the glyph has been cleared on exit, not only when it is hidden.
    /// </summary>
    public bool CursorVisible => _glyph?.Visible == true;

    private MagicCursorGlyph _glyph;
    private string _context = "DEFAULT";
    private bool _focused = true;
    private bool _exiting;
    /// <summary>
    /// Instance id of the current scene, 0 when there is none; _Process compares against it to
    /// detect scene changes.
    /// </summary>
    private ulong _sceneId;

    public override void _EnterTree()
    {
        Instance = this;
        // Layer 128 draws the glyph above canvas layers with lower numbers, and ProcessMode Always
        // keeps the cursor moving while the tree is paused.
        Layer = 128;
        ProcessMode = ProcessModeEnum.Always;
        TouchMode = DisplayServer.IsTouchscreenAvailable();
        // A headless display counts as focused.
        _focused = GetWindow().HasFocus() || DisplayServer.GetName() == "headless";
        Input.MouseMode = _focused && !TouchMode ? Input.MouseModeEnum.Hidden : Input.MouseModeEnum.Visible;
        _glyph = new MagicCursorGlyph { Name = "ValberexRuneCursor", MouseFilter = Control.MouseFilterEnum.Ignore, FocusMode = Control.FocusModeEnum.None };
        AddChild(_glyph);
        _glyph.Position = GetViewport().GetMousePosition();
        UpdateVisibility();
    }
    /// <summary>
    /// Captured here so the first _Process does not mistake the starting scene for a change and
    /// wipe a context set during startup.
    /// </summary>
    public override void _Ready() => _sceneId = GetTree().CurrentScene?.GetInstanceId() ?? 0;
    public void SetContext(string state) { _context = NormalizeState(state); UpdateState(); }
    public void EnterTouchMode() { TouchMode = true; GamepadMode = false; UpdateVisibility(); }
    public void EnterGamepadMode() { GamepadMode = true; TouchMode = false; UpdateVisibility(); }
    public void EnterMouseMode(Vector2 position) { TouchMode = false; GamepadMode = false; if (_glyph != null) _glyph.Position = position; UpdateVisibility(); UpdateState(); }
    /// <summary>
    /// Maps free text onto the fixed state set; for example " camera drag " becomes "CAMERA_DRAG",
    /// and any unknown word becomes DEFAULT.
    /// </summary>
    public static string NormalizeState(string state) => state.Trim().ToUpperInvariant().Replace(' ', '_') switch { "HOVER" or "SELECT" => "HOVER", "INTERACT" => "INTERACT", "CAMERA" or "CAMERA_DRAG" => "CAMERA_DRAG", "TEXT_INPUT" or "TEXT" => "TEXT_INPUT", "DISABLED" or "FORBIDDEN" => "FORBIDDEN", "BUSY" or "LOADING" => "LOADING", _ => "DEFAULT" };
    public static string MapCursorShape(Control.CursorShape shape) => shape switch { Control.CursorShape.Ibeam => "TEXT_INPUT", Control.CursorShape.PointingHand => "HOVER", Control.CursorShape.Forbidden => "FORBIDDEN", Control.CursorShape.Wait or Control.CursorShape.Busy => "LOADING", Control.CursorShape.Drag or Control.CursorShape.Move => "CAMERA_DRAG", _ => "DEFAULT" };
    public static string MapControl(Control control)
    {
        // Walks from the control up through its Control ancestors and returns the first rule that
        // matches, so a null control yields DEFAULT. Disabled and read-only checks come before the
        // meta override, so metadata cannot make a disabled button look active.
        for (Control current = control; current != null; current = current.GetParent() as Control)
        {
            if (current is BaseButton button && button.Disabled) return "FORBIDDEN";
            if (current is LineEdit line && !line.Editable || current is TextEdit text && !text.Editable) return "FORBIDDEN";
            if (current is LineEdit || current is TextEdit) return "TEXT_INPUT";
            if (current.HasMeta("magic_cursor")) return NormalizeState(current.GetMeta("magic_cursor").AsString());
            if (current is BaseButton) return "HOVER";
            string shape = MapCursorShape(current.GetCursorShape());
            if (shape != "DEFAULT") return shape;
        }
        return "DEFAULT";
    }
    /// <summary>
    /// LOADING context wins over everything, then any non-default hovered state, then the context;
    /// with context INTERACT, hovering a button gives HOVER and empty space gives INTERACT.
    /// </summary>
    void UpdateState() { string hovered = MapControl(GetViewport().GuiGetHoveredControl()); CursorState = _context == "LOADING" ? "LOADING" : hovered != "DEFAULT" ? hovered : _context; if (_glyph != null) _glyph.State = CursorState; }
    /// <summary>
    /// Skipped once exiting so a late focus change cannot hide the pointer again after _ExitTree
    /// restored it.
    /// </summary>
    void UpdateVisibility() { if (_exiting) return; bool visible = _focused && !TouchMode && !GamepadMode; if (_glyph != null) _glyph.Visible = visible; Input.MouseMode = _focused ? Input.MouseModeEnum.Hidden : Input.MouseModeEnum.Visible; }
    public override void _Input(InputEvent input)
    {
        switch (input)
        {
            case InputEventScreenTouch or InputEventScreenDrag:
                EnterTouchMode();
                return;
            // Only presses switch to gamepad mode; releases are ignored.
            case InputEventJoypadButton button when !button.Pressed:
                return;
            case InputEventJoypadButton:
                EnterGamepadMode();
                return;
            // Stick values at or below 0.18 are treated as drift and do not switch modes.
            case InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) > .18:
                EnterGamepadMode();
                return;
            case InputEventJoypadMotion:
                return;
            // Godot gives mouse events emulated from touch the device id -1; ignoring them keeps
            // touch mode from being undone.
            case InputEventMouseMotion mouse when mouse.Device == -1:
                return;
            case InputEventMouseMotion mouse:
                EnterMouseMode(mouse.Position);
                return;
            case InputEventMouseButton button when button.Device != -1:
                EnterMouseMode(button.Position);
                return;
            case InputEventMouseButton:
                return;
        }
    }
    /// <summary>
    /// A scene change resets the context first, and the reduced-motion flag is applied before the
    /// glyph animation advances by delta.
    /// </summary>
    public override void _Process(double delta)
    { if (_glyph == null || _exiting) return; ulong scene = GetTree().CurrentScene?.GetInstanceId() ?? 0; if (scene != _sceneId) { _sceneId = scene; _context = "DEFAULT"; } if (_focused && !TouchMode && !GamepadMode) { _glyph.Position = GetViewport().GetMousePosition(); UpdateState(); } _glyph.Reduced = FantasyMotion.IsReduced(this); _glyph.Advance(delta); }
    public override void _Notification(int what)
    {
        bool focusLost = what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut;
        if (focusLost) { _focused = false; UpdateVisibility(); }
        else if (what == NotificationApplicationFocusIn || what == NotificationWMWindowFocusIn) { _focused = true; if (_glyph != null) _glyph.Position = GetViewport().GetMousePosition(); UpdateVisibility(); }
        else if (what == NotificationWMCloseRequest) { if (_glyph != null) _glyph.Visible = false; Input.MouseMode = Input.MouseModeEnum.Visible; }
    }
    /// <summary>
    /// Instance is cleared only if it still points here, so a newer cursor that has already
    /// registered is kept.
    /// </summary>
    public override void _ExitTree() { _exiting = true; Input.MouseMode = Input.MouseModeEnum.Visible; if (Instance == this) Instance = null; _glyph = null; }
}
