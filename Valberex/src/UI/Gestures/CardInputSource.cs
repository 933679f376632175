using Godot;
using Valberex.Domain;

namespace Valberex.UI.Gestures;

/// <summary>The four supported card discovery inputs.</summary>
public enum CardInputSource { Touch, Mouse, Keyboard, Gamepad }
