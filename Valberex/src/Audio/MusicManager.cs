using Godot;
using Valberex.Application;

namespace Valberex.Audio;

/// <summary>
/// One shared music player for the calm menu loop.
/// </summary>
public partial class MusicManager : Node
{
    private const string MainThemePath = "res://assets/audio/music/valberex_main_theme.ogg";
    private static AudioStreamOggVorbis? _mainTheme;

    private AudioStreamPlayer _player = null!;
    private Tween? _fade;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always; // fade tween completes while the scene is paused
        _player = new AudioStreamPlayer
        {
            Name = "MusicPlayer",
            VolumeDb = -13f, // a comfortable bed beneath card/VO layers
        };
        AddChild(_player);
        // The stream is cached statically, so later instances reuse it without reloading.
        var stream = _mainTheme ??= GD.Load<AudioStreamOggVorbis>(MainThemePath);
        if (stream is null)
        {
            GD.PushError("MusicManager: cannot load " + MainThemePath);
            return;
        }
        // Setting Loop changes the shared cached stream for every player using it.
        stream.Loop = true;
        _player.Stream = stream;
    }

    /// <summary>Starts (or resumes) the calm loop on navigation surfaces.</summary>
    public void PlayMainTheme()
    {
        if (_player.Stream is null) return;
        // A fade still running from Stop would silence the theme, so it is cut short here.
        if (_fade?.IsRunning() == true) { _fade.Kill(); _player.VolumeDb = -13f; }
        if (!_player.Playing) _player.Play();
    }

    public void Stop(float fadeSeconds = 0.8f)
    {
        // Without this check a stopped player would still run the fade and reset.
        if (!_player.Playing) return;
        var tween = _fade = CreateTween();
        tween.TweenProperty(_player, "volume_db", -40f, fadeSeconds);
        // The volume is restored after stopping so the next PlayMainTheme starts at the normal bed
        // level, not the faded -40 dB.
        tween.TweenCallback(Callable.From(() => { _player.Stop(); _player.VolumeDb = -13f; }));
    }

    public override void _ExitTree()
    {
        // Guards against the child having been freed already during tree teardown.
        if (!GodotObject.IsInstanceValid(_player)) return;
        _player.Stop();
        _player.Stream = null;
    }

    public void SetVolume(float db) => _player.VolumeDb = db;

    public bool IsPlaying => _player.Playing;
}
