/*
 * Fills the control with an Earth or Ether landscape photo, layered under a tint and a vertical
 * gradient veil in that child order so the photo stays at the back. ShowLandscape swaps texture
 * and tint, refits the photo and, unless ReduceMotion is set, runs a short fade-and-zoom entry
 * tween that chains into an endless slow drift. FitPhoto reruns on every resize, and _ExitTree
 * ends both tweens and releases the veil resources.
 */
using Godot;
using Valberex.UI.Design;
using Valberex.UI.Playable;

namespace Valberex.UI.World;

/// <summary>
/// Full-bleed source photography with one reviewable scrim.
/// </summary>
public partial class WorldLandscape : Control
{
    /// <summary>
    /// Static, so each image is loaded once and then shared by every instance.
    /// </summary>
    private static Texture2D? _earth;
    private static Texture2D? _ether;
    private TextureRect? _photo;
    private ColorRect? _tint;
    private TextureRect? _veil;
    private GradientTexture2D? _veilTexture;
    private Gradient? _veilGradient;
    private Tween? _entry;
    private Tween? _drift;
    public bool ReduceMotion { get; set; }
    public bool IsEther { get; private set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        AddChild(_photo = new TextureRect { Name = "LandscapePhoto", MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered });
        Resized += FitPhoto;
        AddChild(_tint = new ColorRect { Name = "LandscapeTint", MouseFilter = MouseFilterEnum.Ignore });
        _tint.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Reviewable sRGB stops: subtle overcast around the text block, calm lower field.
        _veilGradient = new Gradient { Offsets = [0f, .30f, .65f, 1f],
            Colors = [new Color("080c16dd"), new Color("080c1638"), new Color("080c1648"), new Color("080c16ef")] };
        // Stretched over the full rect, so only the vertical fill matters: darkest at top and
        // bottom, lighter from 30% to 65%.
        _veilTexture = new GradientTexture2D { Width = 8, Height = 256, FillFrom = new Vector2(.5f, 0), FillTo = new Vector2(.5f, 1), Gradient = _veilGradient };
        AddChild(_veil = new TextureRect { Name = "LandscapeVeil", MouseFilter = MouseFilterEnum.Ignore, Texture = _veilTexture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize });
        _veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Comes last because it dereferences _photo and _tint, created just above.
        ShowLandscape(false);
    }

    public void ShowLandscape(bool ether)
    {
        IsEther = ether;
        SetMeta("landscape", ether ? "Ether" : "Earth");
        PresentationLifetime.Stop(ref _entry);
        PresentationLifetime.Stop(ref _drift);
        _photo!.Texture = ether
            ? _ether ??= GD.Load<Texture2D>("res://assets/art/worlds/ether/violet-bridge.jpg")
            : _earth ??= GD.Load<Texture2D>("res://assets/art/worlds/earth/forest-stream.jpg");
        _tint!.Color = new Color(ether ? "48247720" : "183c2820");
        FitPhoto();
        // Reduced motion starts at the final look; otherwise the photo starts 85% opaque at scale
        // 1.025 and the parallel tween brings it to full opacity and 1.045 in 0.55 s.
        _photo.Modulate = new Color(1, 1, 1, ReduceMotion ? 1f : 0.85f);
        _photo.Scale = Vector2.One * (ReduceMotion ? 1f : 1.025f);
        if(ReduceMotion) return;
        _entry = CreateTween().SetParallel(true);
        PresentationLifetime.Property(_entry, _photo, "modulate:a", 1f, .55, null, Tween.EaseType.Out);
        PresentationLifetime.Property(_entry, _photo, "scale", Vector2.One * 1.045f, .55, Tween.TransitionType.Sine, Tween.EaseType.Out);
        // Runs after the entry step, starting a loop that eases scale between 1.085 and 1.045, 24
        // s each way.
        PresentationLifetime.Callback(_entry.Chain(), () =>
        {
            _drift = CreateTween().SetLoops();
            PresentationLifetime.Property(_drift, _photo, "scale", Vector2.One * 1.085f, 24, Tween.TransitionType.Sine, Tween.EaseType.InOut);
            PresentationLifetime.Property(_drift, _photo, "scale", Vector2.One * 1.045f, 24, Tween.TransitionType.Sine, Tween.EaseType.InOut);
        });
    }
    private void FitPhoto()
    {
        if(_photo?.Texture is null) return;
        var textureSize = _photo.Texture.GetSize();
        // Height matches the control and width keeps the texture aspect while covering it: a 400
        // by 800 control with a 1600 by 900 texture gives max(400, 800·1600/900) ≈ 1422.
        _photo.Size = new Vector2(Mathf.Max(Size.X, Size.Y * textureSize.X / textureSize.Y), Size.Y);
        // Portrait screens: Ether keeps the right part of its plate in view.
        var anchor = IsEther && Size.X < Size.Y ? .86f : .5f;
        // With those numbers Earth sits at x ≈ −511, centred, while portrait Ether sits at ≈ −879,
        // showing more of the right side.
        _photo.Position = new Vector2((Size.X - _photo.Size.X) * anchor, 0);
        // Pivot is the control centre in photo-local coordinates, so the zoom tweens scale around
        // the screen centre.
        _photo.PivotOffset = Size / 2 - _photo.Position;
    }
    public override void _ExitTree()
    {
        PresentationLifetime.Stop(ref _entry);
        PresentationLifetime.Stop(ref _drift);
        // Texture and gradient links are cleared before Dispose so nothing still points at the
        // freed objects.
        if(_veil is not null) _veil.Texture = null;
        if(_veilTexture is not null)
        {
            _veilTexture.Gradient = null;
            _veilTexture.Dispose();
            _veilTexture = null;
        }
        _veilGradient?.Dispose();
        _veilGradient = null;
    }
}
