/*
 * Plays a timed intro of up to 14.5 seconds in three stages (world, tear, birth), all driven by
 * one clock that _Process advances and Present turns into opacity, motion, shader strength and
 * caption text each frame. _Ready builds the node tree, then loads the artwork, the tear shader
 * and an optional video into it; each load that fails only records a reason in node meta and the
 * presentation goes on. While a video plays, the timed exit is held back and a watchdog can drop
 * the video and restart the clock. Every exit path goes through Leave, which fades to black and
 * defers OpenNext, which tries the configured scene, then the creation scene, then the main menu.
 * _ExitTree detaches resources from the nodes, disposes those this instance created and keeps the
 * cached ones.
 */
using Godot;
using Valberex.Application;
using Valberex.Audio;
using Valberex.Eos;
using Valberex.UI.Design;

namespace Valberex.UI.Intro;

/// <summary>
/// Directed post-splash entry: the player's world fills the screen, tears open,
/// and the game opens around the awakening EOS.
///
/// The controller owns only local presentation. Identity choices and character
/// persistence happen in the real EOS creation scene; no simulation rule lives
/// in this view.
/// </summary>
public partial class IntroWorldController : Control
{
    /// <summary>
    /// Total length in seconds of the timed presentation; it is also the end of the birth stage,
    /// which the caption fade-out uses.
    /// </summary>
    const double Duration = 14.5;
    [Export(PropertyHint.File, "*.tscn")] public string NextScenePath { get; set; } = "res://scenes/ui/CreateEos.tscn";
    /// <summary>
    /// An empty or blank path makes TryVideo return at once, so no video is attempted.
    /// </summary>
    [Export(PropertyHint.File, "*.ogv")] public string CinematicVideoPath { get; set; } = "";
    [Export(PropertyHint.File, "*.png,*.jpg,*.jpeg")] public string WorldTexturePath { get; set; } =
        "res://assets/art/cinematics/world_entry/przebitka.png";
    [Export(PropertyHint.File, "*.gdshader")] public string TearShaderPath { get; set; } =
        "res://assets/shaders/intro_world_tear.gdshader";

    /// <summary>
    /// Static cache keyed by exact path, so its entries outlive any one controller; _ExitTree
    /// therefore only drops its references to these resources and never disposes them.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Resource> BorrowedSources = new(System.StringComparer.Ordinal);

    TextureRect _world; ColorRect _shade, _tear, _fade; CinematicEnergyCanvas _energy; Label _eyebrow, _title, _caption, _chapter;
    Button _skip; VideoStreamPlayer _video; AspectRatioContainer _videoFrame; ShaderMaterial _tearMaterial; Shader _tearShader;
    Texture2D _worldTexture; NoiseTexture2D _noiseTexture; FastNoiseLite _noise; Gradient _captionGradient; GradientTexture2D _captionGradientTexture; TextureRect _captionShade;
    Tween _outro;
    /// <summary>
    /// _clock is the seconds since _Ready, _videoPosition the last stream position seen, and _stall
    /// the seconds the stream has gone without advancing.
    /// </summary>
    double _clock, _videoPosition, _stall;
    bool _leaving, _reduceMotion;
    /// <summary>
    /// Starts empty so the first Present always writes the stage texts and the stage meta.
    /// </summary>
    string _stage = "";

    public override void _Ready()
    {
        // Defaults are written before any load can fail, so readers see false and 0 when nothing
        // falls back.
        SetMeta("cinematic_fallback", false);
        SetMeta("cinematic_video", false);
        SetMeta("transition_count", 0);
        Theme = FantasyTheme.Get();
        // When a creation flow exists its profile setting decides; only when Flow is null does the
        // command-line user argument count.
        _reduceMotion = EosCreationSession.Flow?.Profile.Settings.ReduceMotion ?? System.Array.Exists(OS.GetCmdlineUserArgs(), argument => argument == "--reduce-motion");
        // Build has to run first because the loaders assign into its nodes, and TryVideo places
        // the video relative to _fade's index.
        Build();
        GetNodeOrNull<MusicManager>("/root/MusicManager")?.PlayMainTheme();
        LoadWorld();
        LoadTear();
        TryVideo();
        GetViewport().SizeChanged += Layout;
        // Present runs once before the first frame so the screen starts fully black (inWorld is 0
        // at clock 0) with the stage texts already set.
        Layout(); Present(); _skip.GrabFocus();
    }

    void Build()
    {
        // Child order is draw order: backdrop, world, shade, tear, energy, caption shade, labels,
        // fade, then skip, so the fade covers everything except the skip button.
        var backdrop = new ColorRect { Name = "Backdrop", Color = FantasyTokens.Background, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Not anchored: Layout makes it 6% larger than the viewport and Present offsets it by 3%,
        // leaving an overhang on each edge for the drift and zoom.
        _world = new TextureRect { Name = "WorldImage", ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore};
        AddChild(_world);
        _shade = new ColorRect { Name = "WorldShade", Color = new Color(.025f, .03f, .075f, .34f), MouseFilter = MouseFilterEnum.Ignore};
        AddChild(_shade);
        _shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _tear = new ColorRect { Name = "RealityTear", Color = new Color(.21f, .09f, .34f, .5f), MouseFilter = MouseFilterEnum.Ignore};
        AddChild(_tear);
        _energy = new CinematicEnergyCanvas { Name = "CinematicEnergy", MouseFilter = MouseFilterEnum.Ignore, ReduceMotion = _reduceMotion };
        AddChild(_energy); _energy.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _captionGradient = new Gradient();
        _captionGradient.SetColor(0, new Color(.025f, .025f, .06f, 0f));
        _captionGradient.SetColor(1, new Color(.025f, .025f, .06f, .96f));
        // The fill runs from top to bottom, from transparent to nearly opaque, which darkens the
        // area behind the captions.
        _captionGradientTexture = new GradientTexture2D { Gradient = _captionGradient, FillFrom = new Vector2(.5f, 0), FillTo = new Vector2(.5f, 1) };
        _captionShade = new TextureRect { Name = "CaptionShade", Texture = _captionGradientTexture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_captionShade);
        _captionShade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // After the full-rect preset zeroes the offsets, a top anchor of one half confines the
        // shade to the lower half of the screen.
        _captionShade.AnchorTop = .5f;
        _eyebrow = Text("CinematicEyebrow", "ZA GRANICĄ ZNANEGO", 12, FantasyTokens.Gold);
        _title = Text("CinematicTitle", "VALBEREX", 48, FantasyTokens.Text);
        _caption = Text("CinematicCaption", "Każdy świat pamięta światło.", 18, FantasyTokens.Muted);
        _chapter = Text("CinematicChapter", "I  /  PRZEBUDZENIE", 11, FantasyTokens.Gold);
        foreach (var label in new[] { _eyebrow, _title, _caption, _chapter }) AddChild(label);
        _fade = new ColorRect { Name = "CinematicFade", Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore};
        AddChild(_fade);
        _fade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _skip = new Button { Name = "SkipButton", Text = "POMIŃ  ›", FocusMode = FocusModeEnum.All, CustomMinimumSize = new Vector2(116,48), MouseDefaultCursorShape = CursorShape.PointingHand};
        FantasyTheme.StyleButton(_skip, ButtonVariant.Ghost);
        AddChild(_skip);
        // Pressing the button takes the same Leave path as a key press or the timed exit.
        _skip.Pressed += () => Leave("skip button");
    }

    static Label Text(string name, string value, int size, Color color)
    {
        var label = new Label { Name = name, Text = value, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        // The role follows the size: 34 or more is Display, 16 or more is Body, anything smaller
        // is Caption. For example, 48 gives Display, 18 gives Body and 12 gives Caption. The font
        // size override after it replaces any font_size override the styling set.
        FantasyTheme.StyleLabel(label, size >= 34 ? TextRole.Display : size >= 16 ? TextRole.Body : TextRole.Caption, color);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_shadow_color", new Color(0,0,0,.75f));
        label.AddThemeConstantOverride("shadow_offset_y", 2);
        return label;
    }

    static T BorrowSource<T>(string path) where T : Resource
    {
        // A cached resource of another type under the same path comes back as null through the as
        // cast.
        if (BorrowedSources.TryGetValue(path, out var existing)) return existing as T;
        var source = ResourceLoader.Load<T>(path);
        // Only successful loads are cached, so a missing resource is tried again the next time it
        // is asked for.
        if (source != null) BorrowedSources[path] = source;
        return source;
    }

    void LoadWorld()
    {
        try
        {
            // When the file is missing the texture stays null, the fallback is flagged below, and
            // the backdrop shows through.
            if (ResourceLoader.Exists(WorldTexturePath)) _worldTexture = BorrowSource<Texture2D>(WorldTexturePath);
            _world.Texture = _worldTexture;
            if (_worldTexture == null) MarkFallback("world artwork unavailable");
        }
        catch (System.Exception exception) { MarkFallback("world artwork: " + exception.Message); }
    }

    void LoadTear()
    {
        try
        {
            if (!ResourceLoader.Exists(TearShaderPath)) { MarkFallback("tear shader unavailable"); return; }
            _tearShader = BorrowSource<Shader>(TearShaderPath);
            if (_tearShader == null) { MarkFallback("tear shader unavailable"); return; }
            // A fixed seed gives the same mist pattern on every run, and the seamless 128×128
            // texture can tile inside the shader.
            _noise = new FastNoiseLite { Seed = 715, Frequency = .022f, FractalOctaves = 3 };
            _noiseTexture = new NoiseTexture2D { Width = 128, Height = 128, Seamless = true, Noise = _noise };
            _tearMaterial = new ShaderMaterial { Shader = _tearShader };
            _tearMaterial.SetShaderParameter("mist_noise", _noiseTexture);
            _tear.Material = _tearMaterial;
        }
        catch (System.Exception exception) { MarkFallback("tear shader: " + exception.Message); }
    }

    void TryVideo()
    {
        if (string.IsNullOrWhiteSpace(CinematicVideoPath)) return;
        try
        {
            if (!ResourceLoader.Exists(CinematicVideoPath)) { MarkFallback("replacement video unavailable"); return; }
            var stream = BorrowSource<VideoStream>(CinematicVideoPath);
            if (stream == null) { MarkFallback("replacement video unavailable"); return; }
            _videoFrame = new AspectRatioContainer { Name = "CinematicVideoFrame", Ratio = 16f/9, StretchMode = AspectRatioContainer.StretchModeEnum.Fit, MouseFilter = MouseFilterEnum.Ignore };
            // Moving the frame to the fade's index puts it just below the fade, so the fade still
            // covers the video and the skip button stays on top.
            AddChild(_videoFrame); MoveChild(_videoFrame, _fade.GetIndex());
            _videoFrame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _video = new VideoStreamPlayer { Name = "CinematicVideo", Stream = stream, Expand = true, Loop = false, MouseFilter = MouseFilterEnum.Ignore };
            _videoFrame.AddChild(_video); _video.Finished += VideoFinished; _video.Play();
            // Play does not throw when decoding cannot start, so playback is checked right after
            // it.
            if (!_video.IsPlaying()) { VideoFallback("replacement video did not start"); return; }
            var frame = _video.GetVideoTexture();
            if (frame == null || frame.GetWidth() <= 0 || frame.GetHeight() <= 0) { VideoFallback("replacement video decoder returned no image"); return; }
            // The real frame size replaces the 16:9 guess; a 1920×800 stream, for example, gives a
            // ratio of 2.4.
            _videoFrame.Ratio = (float)frame.GetWidth() / frame.GetHeight();
            SetMeta("cinematic_video", true);
        }
        catch (System.Exception exception) { VideoFallback("replacement video: " + exception.Message); }
    }

    void MarkFallback(string reason)
    {
        // Each call overwrites the stored reason, so only the latest failure is kept.
        SetMeta("cinematic_fallback", true); SetMeta("cinematic_fallback_reason", reason);
        GD.PushWarning("Valberex Intro II: " + reason + "; continuing with the local real-time presentation.");
    }
    void VideoFallback(string reason)
    {
        // Finished is unsubscribed before Stop so that dropping the video cannot trigger Leave.
        if (_video != null && GodotObject.IsInstanceValid(_video)) { _video.Finished -= VideoFinished; _video.Stop(); _video.QueueFree(); _video = null; }
        // The clock is reset, so after a video failure the timed presentation restarts from the
        // world stage.
        _videoFrame?.QueueFree(); _videoFrame = null; SetMeta("cinematic_video", false); _clock = 0; _stall = 0; _videoPosition = 0; MarkFallback(reason);
    }

    void Layout()
    {
        // SizeChanged can fire while the node is outside the tree, and then the positions are not
        // needed.
        if (!IsInsideTree()) return;
        var size = GetViewportRect().Size;
        bool narrow = size.X < 620;
        // Narrow screens keep a 20 px margin on each side and wide ones 60 px; at 1280 wide that
        // gives 1160 px of text width starting at x = 60. Max keeps the width positive on tiny
        // viewports.
        float textWidth = Mathf.Max(1, size.X - (narrow ? 40 : 120));
        _world.Size = size * 1.06f; _world.PivotOffset = _world.Size / 2;
        _eyebrow.Position = new(( size.X - textWidth) / 2, size.Y * .73f); _eyebrow.Size = new(textWidth, 25);
        _title.Position = new((size.X - textWidth) / 2, size.Y * .77f); _title.Size = new(textWidth, narrow?55:68);
        _title.AddThemeFontSizeOverride("font_size", narrow ? 34 : 48);
        // The caption sits just below the title, offset by the title height plus 2 px.
        _caption.Position = new((size.X - textWidth) / 2, size.Y * .77f + (narrow ? 57 : 70)); _caption.Size = new(textWidth, narrow?52:32);
        _caption.AddThemeFontSizeOverride("font_size", narrow ? 16 : 18);
        // The width leaves 170 px on the right for the skip button, which is 116 px wide and
        // placed 136 px from the right edge.
        _chapter.Position = new(20, 18); _chapter.Size = new(Mathf.Max(1, size.X - 170), 25); _chapter.HorizontalAlignment = HorizontalAlignment.Left;
        _skip.Position = new(size.X - 136, 16); _skip.Size = new(116,48);
    }

    public override void _Process(double delta)
    {
        if (_leaving) return;
        _clock += delta;
        if (_video != null)
        {
            double playback = _video.StreamPosition;
            // The stall only resets when the stream position has moved by more than a millisecond
            // since the last frame.
            _stall = playback > _videoPosition + .001 ? 0 : _stall + delta;
            _videoPosition = playback;
            // The watchdog trips when playback has stopped, after 4 seconds without progress, or
            // after 90 seconds in total.
            if (!_video.IsPlaying() || _stall >= 4 || _clock >= 90) VideoFallback("replacement video stopped or exceeded its playback watchdog");
        }
        Present();
        // The timed exit applies only without a video; with one, the exit comes from the Finished
        // signal.
        if (_video == null && _clock >= Duration) Leave("completed");
    }

    /// <summary>
    /// The input is clamped to 0–1 and then smoothed, so any value at or below 0 gives 0 and any
    /// value at or above 1 gives 1.
    /// </summary>
    static float Ease(double value) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp((float)value, 0f, 1f));
    void Present()
    {
        double t = _clock;
        string stage = t < 5 ? "world" : t < 9.5 ? "tear" : "birth";
        SetMeta("cinematic_elapsed", t);
        // Texts and stage meta are written only when the stage changes, not on every frame.
        if (_stage != stage)
        {
            _stage = stage; SetMeta("cinematic_stage", stage);
            var (eyebrow,title,caption,chapter) = stage switch {
                "tear" => ("COŚ PO DRUGIEJ STRONIE","ŚWIAT PĘKA","Szczelina nie jest końcem. Jest wezwaniem.","II  /  SZCZELINA"),
                "birth" => ("POCZĄTEK TWOJEJ OPOWIEŚCI","RODZISZ SIĘ","Światło czeka na imię. Twój EOS budzi się.","III  /  EOS"),
                _ => ("ZA GRANICĄ ZNANEGO","VALBEREX","Każdy świat pamięta światło.","I  /  PRZEBUDZENIE") };
            _eyebrow.Text = eyebrow; _title.Text = title; _caption.Text = caption; _chapter.Text = chapter;
        }
        // inWorld rises over the first 1.5 s, crack rises between 5 and 7 s and falls between 9
        // and 10 s, and birth rises between 9.5 and 11 s. At t = 9.5, crack is 1 × (1 − 0.5) =
        // 0.5.
        float inWorld = Ease(t/1.5), crack = Ease((t-5)/2) * (1 - Ease((t-9)/1)), birth = Ease((t-9.5)/1.5);
        _world.Position = -GetViewportRect().Size * .03f + (_reduceMotion ? Vector2.Zero : new Vector2(Mathf.Sin((float)t*.13f)*8, -(float)t*.4f));
        _world.Scale = Vector2.One * (_reduceMotion ? 1 : 1 + (float)t * .0015f);
        // Once birth reaches 1 the world alpha settles at 0.13.
        _world.Modulate = new Color(1,1,1,inWorld * (1 - birth * .87f));
        _shade.Color = new Color(.025f,.03f,.075f,.26f + birth*.46f);
        var viewport = GetViewportRect().Size;
        // The width grows from 100 px to max(400, 1.2 × viewport width) between 5 and 9 s. On a
        // 1280 px viewport that is 1536 px, which puts the left edge at 640 − 1121 = −481.
        float width = Mathf.Lerp(100, Mathf.Max(400,viewport.X*1.2f), Ease((t-5)/4));
        _tear.Position = new(viewport.X/2 - width * .73f, -viewport.Y*.05f); _tear.Size = new(width, viewport.Y*1.1f);
        _tearMaterial?.SetShaderParameter("cinematic_strength", crack * .9f);
        // Without a shader material the tear stays hidden, so its plain colour is never drawn.
        _tear.Visible = _tearMaterial != null && crack > .001f;
        _energy.Clock = (float)t; _energy.Rift = crack; _energy.Birth = birth; _energy.Awakening = inWorld;
        _energy.QueueRedraw();
        double start = stage == "world" ? 0 : stage == "tear" ? 5 : 9.5, end = stage == "world" ? 5 : stage == "tear" ? 9.5 : Duration;
        // Each stage's captions fade in over 0.65 s from the stage start and out over the last 0.4
        // s before its end, which hides the text swap at the boundary. The chapter label is not
        // faded.
        float captionAlpha = Ease((t-start)/.65) * (1 - Ease((t-end+.4)/.4));
        _eyebrow.Modulate = _title.Modulate = _caption.Modulate = new Color(1,1,1,captionAlpha);
        // holdBirth rises from 9 to 9.25 s and falls from 9.5 to 10 s. Together with the opening
        // fade from black, this gives a brief dip to 84% black at the tear-to-birth change.
        float holdBirth = Ease((t-9)/.25) * (1 - Ease((t-9.5)/.5));
        _fade.Color = new Color(0,0,0,Mathf.Max(1 - inWorld, holdBirth * .84f));
    }
    void VideoFinished() => Leave("video completed");

    public override void _UnhandledInput(InputEvent input)
    {
        if (_leaving) return;
        // && binds tighter than ||, so each device needs its own press test. Key echoes are
        // ignored, and a touch counts only inside the skip button's rectangle.
        bool dismiss = input is InputEventKey key && key.Pressed && !key.Echo && key.Keycode is Key.Space or Key.Escape or Key.Enter
            || input is InputEventJoypadButton joy && joy.Pressed && joy.ButtonIndex is JoyButton.A or JoyButton.B or JoyButton.Start
            || input is InputEventScreenTouch touch && touch.Pressed && _skip.GetGlobalRect().HasPoint(touch.Position);
        if (!dismiss) return;
        GetViewport().SetInputAsHandled(); Leave("input skip");
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMGoBackRequest) Leave("Android Back");
    }

    void Leave(string reason)
    {
        // Only the first exit request proceeds; _fade is null only before Build has run.
        if (_leaving || !IsInsideTree() || _fade == null) return;
        // Stopping processing freezes the clock and the per-frame presentation while the outro
        // runs.
        _leaving = true; _skip.Disabled = true; SetMeta("transition_count", 1); SetMeta("cinematic_exit_reason", reason); SetProcess(false);
        // Any earlier tween is released first, which matters when a failed transition is retried.
        ReleaseOutro(); _outro = CreateTween();
        // using only releases the managed handle to each tweener; the tween keeps its steps.
        using var fadeTweener = _outro.TweenProperty(_fade, "color:a", 1f, .35);
        if (_video != null) { using var volumeTweener = _outro.Parallel().TweenProperty(_video, "volume_db", -60f, .35); }
        // The scene change runs after the 0.35 s fade and is deferred to idle time, outside the
        // tween's own step.
        using var callbackTweener = _outro.TweenCallback(Callable.From(() => Callable.From(OpenNext).CallDeferred()));
    }

    void OpenNext()
    {
        if (!IsInsideTree()) return;
        _video?.Stop();
        string destination = NextScenePath;
        // A missing configured path falls back to the creation scene; a failed change then falls
        // back to the main menu.
        if (!ResourceLoader.Exists(destination)) destination = "res://scenes/ui/CreateEos.tscn";
        var result = GetTree().ChangeSceneToFile(destination);
        if (result == Error.Ok) return;
        result = GetTree().ChangeSceneToFile("res://scenes/ui/MainMenu.tscn");
        if (result == Error.Ok) return;
        // After both changes fail, the leaving state is reset so the skip button or a key can call
        // Leave again. Processing stays off, so the clock remains frozen.
        SetMeta("cinematic_transition_error", result.ToString()); _leaving = false; _skip.Disabled = false; _skip.Text = "SPRÓBUJ ›";
        _fade.Color = new Color(0,0,0,.70f); _caption.Text = "Nie udało się otworzyć kolejnej sceny.";
        GD.PushError("Valberex Intro II: scene transition failed: " + result.ToString());
    }
    void ReleaseOutro()
    {
        // The field is cleared before the tween is killed, so nothing else can reach a tween that
        // is being released.
        var outro = _outro; _outro = null;
        if (outro == null) return;
        if (GodotObject.IsInstanceValid(outro)) outro.Kill();
        outro.Dispose();
    }
    public override void _ExitTree()
    {
        SetProcess(false); GetViewport().SizeChanged -= Layout;
        ReleaseOutro();
        // The stream is only detached, not disposed, because it belongs to the static cache.
        if (_video != null && GodotObject.IsInstanceValid(_video)) { _video.Finished -= VideoFinished; _video.Stop(); _video.Stream = null; }
        if (_world != null && GodotObject.IsInstanceValid(_world)) _world.Texture = null;
        if (_captionShade != null && GodotObject.IsInstanceValid(_captionShade)) _captionShade.Texture = null;
        if (_tear != null && GodotObject.IsInstanceValid(_tear)) _tear.Material = null;
        // The default Variant clears the noise parameter before the owned textures are disposed
        // below.
        if (_tearMaterial != null && GodotObject.IsInstanceValid(_tearMaterial)) { _tearMaterial.SetShaderParameter("mist_noise", default(Variant)); _tearMaterial.Shader = null; }
        if (_noiseTexture != null && GodotObject.IsInstanceValid(_noiseTexture)) _noiseTexture.Noise = null;
        if (_captionGradientTexture != null && GodotObject.IsInstanceValid(_captionGradientTexture)) _captionGradientTexture.Gradient = null;
        DisposeOwned(ref _tearMaterial); DisposeOwned(ref _noiseTexture); DisposeOwned(ref _noise); DisposeOwned(ref _captionGradientTexture); DisposeOwned(ref _captionGradient);
        // These are cached in BorrowedSources, so the instance only drops its references.
        _worldTexture = null; _tearShader = null;
    }
    /// <summary>Disposes an owned resource and clears its field; an already freed one is only cleared.</summary>
    static void DisposeOwned<T>(ref T owned) where T : GodotObject?
    {
        if (owned != null && GodotObject.IsInstanceValid(owned)) owned.Dispose();
        owned = default;
    }
}
