using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Main theme music, looped.
///
/// Audio must be attached to a node in the scene tree. AudioStreamMP3 stays silent
/// once it reaches the end unless Loop is enabled.
/// </summary>
public partial class Music : Node
{
	public const string ThemePath = "res://assets/audio/arcadia.mp3";

	const float VolumeDb = -9f;

	AudioStreamPlayer _player;
	static Music _queued;

	public static void Ensure(Node from)
	{
		var root = from.GetTree().Root;
		// Skips when a player named "Music" already sits under the root or is queued to join it,
		// so repeated calls keep one track, and when the theme file is absent from the project.
		if (root.HasNode("Music") || GodotObject.IsInstanceValid(_queued) || !Godot.ResourceLoader.Exists(ThemePath))
			return;

		// Deferred because the root may be busy setting up children when this runs.
		root.CallDeferred(Node.MethodName.AddChild, _queued = new Music { Name = "Music" });
	}

	public override void _Ready()
	{
		// Always, so the theme keeps playing while the tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		var stream = Godot.GD.Load<AudioStream>(ThemePath);
		if (stream is AudioStreamMP3 mp3)
			mp3.Loop = true;
		// Starts at -40 dB so the tween below can fade it up to VolumeDb over two seconds.
		_player = new AudioStreamPlayer { Stream = stream, VolumeDb = -40f, Bus = "Master" };
		AddChild(_player);
		_player.Play(0f);
		GD.Print($"[music] main theme started ({stream.GetLength():0} s, looped)");
		CreateTween().TweenProperty(_player, "volume_db", VolumeDb, 2.0)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
	}
}
