// Stand-in for Godot's engine API (stubs/GodotSharp): AudioStreamPlayer and VideoStreamPlayer (no sound, no picture).
namespace Godot;

/// <summary>Settings stored; Play makes no sound.</summary>
public partial class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public StringName Bus { get; set; } = "Master";

    public void Play(float fromPosition = 0) { }
}

/// <summary>A video "finishes at once": after Play, IsPlaying turns false at the next frame.</summary>
public partial class VideoStreamPlayer : Control
{
    private bool _playing;

    public VideoStream Stream { get; set; }
    public bool Expand { get; set; }

    public void Play() => _playing = Stream != null;
    public void Stop() => _playing = false;
    public bool IsPlaying() => _playing;

    internal override void InternalProcess(double delta)
    {
        base.InternalProcess(delta);
        _playing = false;
    }
}
