/*
 * The story overlay: a hidden full-screen root holding a black backdrop, a still image, a video
 * player, three labels and a button column, reset and shown by Open and hidden by Close. Each
 * scene method calls Open, fills only the pieces it needs, then awaits frames, tweens or a button
 * press. Skip input only sets a flag, and the timed loops clear it before polling, so a press left
 * over from an earlier scene does not end the next one. No scene method calls Close, so callers
 * hide the layer after their last scene.
 */
using System.Threading.Tasks;
using Godot;

namespace RaltaFen.Game;

/// The letterboxed story layer: title cards, still shots with captions, video
/// playback, and simple button menus for the hard choices. Skip input is taken
/// while a scene is up.
public partial class CinematicPlayer : CanvasLayer
{
	private Control _root = null!;
	private ColorRect _black = null!;
	private TextureRect _still = null!;
	private VideoStreamPlayer _video = null!;
	private Label _title = null!, _subtitle = null!, _hint = null!;
	private VBoxContainer _menu = null!;
	/// <summary>
	/// Set by input while the overlay is up; read by the frame loops in Still, PlayVideo and Wait.
	/// </summary>
	private bool _skip;

	public override void _Ready()
	{
		Layer = 20;
		_root = new Control { Visible = false };
		_root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(_root);

		_black = new ColorRect { Color = Colors.Black };
		_black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(_black);
		_still = new TextureRect
		{
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
		};
		_still.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(_still);
		_video = new VideoStreamPlayer { Expand = true };
		_video.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_root.AddChild(_video);

		_title = Hud.MakeLabel(64, new Color(1f, 0.93f, 0.75f), true);
		Hud.Place(_title, 0.5f, 0.5f, 0.5f, 0.5f, -760f, -130f, 760f, -40f);
		_title.HorizontalAlignment = HorizontalAlignment.Center;
		_root.AddChild(_title);
		_subtitle = Hud.MakeLabel(30, new Color(1f, 1f, 1f, 0.95f), true);
		SubtitleAt(-20f);
		_subtitle.HorizontalAlignment = HorizontalAlignment.Center;
		_subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_root.AddChild(_subtitle);
		_hint = Hud.MakeLabel(18, new Color(1f, 1f, 1f, 0.6f), true);
		Hud.Place(_hint, 1f, 1f, 1f, 1f, -420f, -44f, -20f, -14f);
		_hint.HorizontalAlignment = HorizontalAlignment.Right;
		_root.AddChild(_hint);

		_menu = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		Hud.Place(_menu, 0.5f, 0.5f, 0.5f, 0.5f, -200f, 110f, 200f, 290f);
		_root.AddChild(_menu);
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Any of the three actions counts, but only while the root is visible.
		if (_root.Visible && (e.IsActionPressed("skip") || e.IsActionPressed("interact") || e.IsActionPressed("bounce")))
			_skip = true;
	}

	public bool Showing => _root.Visible;

	private void SubtitleAt(float y) => Hud.Place(_subtitle, 0.5f, 0.5f, 0.5f, 0.5f, -760f, y, 760f, y + 120f);

	public void Open(bool opaque = true)
	{
		_root.Visible = true;
		_black.Visible = opaque;
		_still.Visible = false;
		_video.Visible = false;
		_title.Text = "";
		_subtitle.Text = "";
		_hint.Text = "";
		// Buttons from an earlier menu are queued for freeing rather than removed at once.
		foreach (Node child in _menu.GetChildren(false)) child.QueueFree();
	}

	public void Close()
	{
		_video.Stop();
		_root.Visible = false;
	}

	/// Title card over black.
	public async Task Card(string title, string subtitle, float seconds, bool opaque = true)
	{
		Open(opaque);
		_title.Text = title;
		_subtitle.Text = subtitle;
		// The card starts transparent, fades in over 0.6 s, holds, and fades out over 0.5 s; the
		// modulate is then restored because later scenes never fade and would stay invisible at
		// alpha 0.
		_root.Modulate = new Color(1f, 1f, 1f, 0f);
		await Fade(1f, 0.6f);
		await Wait(seconds);
		await Fade(0f, 0.5f);
		_root.Modulate = Colors.White;
	}

	/// A full-screen still with a caption, shown for the given seconds; ends early
	/// when the optional task finishes or skip is pressed.
	public async Task Still(Texture2D tex, string caption, float seconds, Task until = null)
	{
		Open();
		_still.Visible = true;
		_still.Texture = tex;
		_subtitle.Text = caption;
		SubtitleAt(300f);
		_hint.Text = "E / Space: skip";
		// A slow push-in gives the still life.
		_still.PivotOffset = _still.Size / 2f;
		_still.Scale = Vector2.One;
		var tw = CreateTween();
		tw.TweenProperty(_still, "scale", new Vector2(1.18f, 1.18f), seconds).SetTrans(Tween.TransitionType.Sine);
		float elapsed = 0f;
		_skip = false;
		// Stops at whichever comes first; with seconds = 5 and a task that finishes at 2 s, the
		// still ends at about 2 s. The tween is then killed mid-zoom and the subtitle moved back
		// to its centred spot.
		while (elapsed < seconds && !_skip && (until == null || !until.IsCompleted))
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			elapsed += (float)GetProcessDeltaTime();
		}
		tw.Kill();
		SubtitleAt(-20f);
	}

	/// Plays a video full screen with a caption; ends on finish, skip or after
	/// 30 seconds.
	public async Task PlayVideo(VideoStream stream, string caption)
	{
		Open();
		_video.Visible = true;
		_video.Stream = stream;
		_subtitle.Text = caption;
		SubtitleAt(330f);
		_hint.Text = "E / Space: skip";
		_skip = false;
		_video.Play();
		float guard = 0f;
		// For the first half second the loop keeps going even if the player does not report
		// playing, so it is not mistaken for a finished video; 30 s caps the wait either way.
		while (!_skip && (_video.IsPlaying() || guard < 0.5f) && guard < 30f)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			guard += (float)GetProcessDeltaTime();
		}
		_video.Stop();
		SubtitleAt(-20f);
	}

	/// A menu: a title, a subtitle and one button per option; returns the chosen index.
	public async Task<int> Menu(string title, string subtitle, params string[] options)
	{
		Open();
		_title.Text = title;
		_subtitle.Text = subtitle;
		var tcs = new TaskCompletionSource<int>();
		for (int i = 0; i < options.Length; i++)
		{
			int index = i;
			var b = new Button { Text = options[i], CustomMinimumSize = new Vector2(400, 56) };
			b.AddThemeFontSizeOverride("font_size", 26);
			// Each button captures its own index; TrySetResult keeps the first press and ignores
			// later ones. Menus have no skip and wait for a press.
			b.Pressed += () => tcs.TrySetResult(index);
			_menu.AddChild(b);
			// Deferred so the first button grabs focus once it is in the tree, letting keys or a
			// pad choose without the mouse.
			if (i == 0) b.CallDeferred(Control.MethodName.GrabFocus);
		}
		return await tcs.Task;
	}

	private async Task Fade(float to, float seconds)
	{
		var tw = CreateTween();
		tw.TweenProperty(_root, "modulate:a", to, seconds);
		await ToSignal(tw, Tween.SignalName.Finished);
	}

	private async Task Wait(float seconds)
	{
		_skip = false;
		float t = 0f;
		while (t < seconds && !_skip)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			t += (float)GetProcessDeltaTime();
		}
	}
}
