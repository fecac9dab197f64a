/*
 * Runs the two game endings: it snapshots the viewport at the gift and dragon moments, can turn
 * the gift snapshot into an AI panorama in the background, and later plays that panorama, a video
 * clip or the snapshot before a restart menu. The capture methods store each snapshot in a field
 * once. The Play methods read those fields and the pending tasks, so an earlier capture is reused
 * at the finale. Generation work goes through GenerationService.Instance.Run, whose tasks the
 * cinematic layer waits on while a still holds the screen. Game must be assigned first, since
 * every path reaches the HUD, camera or cinematic nodes through it.
 */
using Godot;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RaltaFen.Ai;

namespace RaltaFen.Game;

/// AI memory moments for the two finales, cinematic camera, and a restart menu.
public partial class EndingDirector : Node
{
	public const string VideoDir = "res://assets/video";
	const string Negative = "realistic, photo, gore, text, watermark, blurry, distorted";
	public GameRoot Game { get; set; } = null!;

	/// <summary>
	/// PlayMemory treats a null or unfinished clip task as no clip and falls back to a bundled
	/// video; a finished task yields a video file path.
	/// </summary>
	Task<string>? _giftClip, _dragonClip;
	/// <summary>
	/// Started by CaptureGiftMoment only when GameSettings.MemoryPanorama is on; PlayGiftEnding
	/// prefers this panorama over any clip.
	/// </summary>
	Task<Texture2D>? _giftMemory;
	/// <summary>
	/// Null until the matching capture begins; the Captured properties below test these fields, so
	/// setting them also blocks a repeat capture.
	/// </summary>
	Image? _giftShot, _dragonShot;
	public bool GiftMomentCaptured => _giftShot != null;
	public bool DragonMomentCaptured => _dragonShot != null;

	/// <summary>
	/// With meal true, the dish name is read from GameState.Instance.Food at call time.
	/// </summary>
	public static string GiftPrompt(bool meal) => meal
		? "Two cute cartoon pigs share a steaming " + GameState.Instance.Food.Dish + " in warm golden hour light, hearts float up, gentle camera push-in"
		: "A cute cartoon pig gives a truffle to its pig friend in warm golden hour light, they hug happily, gentle camera push-in";

	public const string DragonPrompt = "A big cartoon dragon swoops down from the dark night sky toward a small pig, playful and dramatic";
	public const bool UsePixVerse = false;

	public async Task CaptureGiftMoment(bool meal)
	{
		if (_giftShot != null) return;
		// A placeholder is stored before the await so GiftMomentCaptured is already true, and a
		// second call made during the capture returns at the check above.
		_giftShot = new Image();
		_giftShot = await Capture("gift_moment");
		// The panorama job starts at once and runs in the background; PlayGiftEnding waits on it
		// later.
		if (GameSettings.MemoryPanorama) _giftMemory = MakeMemoryWorld(_giftShot, meal);
	}

	public async Task CaptureDragonMoment()
	{
		if (_dragonShot != null) return;
		_dragonShot = new Image();
		_dragonShot = await Capture("dragon_moment");
	}

	async Task<Image> Capture(string name)
	{
		Game.Hud.SetVisibleHud(false);
		// Two post-draw frames pass so the frame drawn without the HUD is complete before the
		// viewport texture is read.
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
		var img = GetViewport().GetTexture().GetImage();
		Game.Hud.SetVisibleHud(true);
		// Wider images are scaled to 1280 wide with the aspect kept, e.g. 1920x1080 becomes
		// 1280x720 (1280*1080/1920).
		if (img.GetWidth() > 1280) img.Resize(1280, (int)(1280f * img.GetHeight() / img.GetWidth()), Image.Interpolation.Lanczos);
		img.SavePng("user://" + name + ".png");
		GenerationService.Instance.Log("ending", $"captured {name} ({img.GetWidth()}x{img.GetHeight()})");
		return img;
	}

	/// <summary>
	/// Uploads the snapshot to PixVerse and requests a 5-second 540p image-to-video clip. It waits
	/// up to four minutes, downloads the MP4 into AiCache, converts it to OGV and returns the OGV
	/// path for LoadVideo. Progress is marked at 10%, 20% and 80%.
	/// </summary>
	static Task<string> MakeClip(string jobName, Image shot, string prompt)
	{
		byte[] png = shot.SavePngToBuffer();
		var gen = GenerationService.Instance;
		return gen.Run(jobName, "PixVerse", async (job, ct) =>
		{
			long imgId = await gen.PixVerse.UploadImage(png, "moment.png", ct);
			job.Progress = 0.1f;
			long videoId = await gen.PixVerse.ImageToVideo(imgId, prompt, Negative, model: "v6",
				duration: 5, quality: "540p", ct: ct);
			job.Progress = 0.2f;
			string url = await gen.PixVerse.WaitForVideo(videoId, System.TimeSpan.FromMinutes(4), ct);
			job.Progress = 0.8f;
			byte[] mp4 = await AiHttp.Download("PixVerse", url, ct);
			// The key comes from the PixVerse video id, so the MP4 and the OGV share one key and
			// differ only by extension.
			string key = AiCache.Key("clip|" + videoId);
			string mp4Path = AiCache.Put(key, "mp4", mp4);
			// A null conversion result becomes an AiException, so the job fails instead of
			// returning no path.
			return await VideoTranscoder.ToOgv(mp4Path, AiCache.PathFor(key, "ogv"), ct)
				?? throw new AiException("ffmpeg", "MP4 -> OGV conversion failed");
		}, timeout: System.TimeSpan.FromMinutes(4));
	}

	/// <summary>
	/// Sends the snapshot and a prompt to WorldLabs and waits up to three minutes for the world. It
	/// then downloads the panorama and returns it as a texture. A world without a panorama URL, or
	/// bytes that will not decode, fails the job.
	/// </summary>
	static Task<Texture2D> MakeMemoryWorld(Image shot, bool meal)
	{
		byte[] png = shot.SavePngToBuffer();
		var gen = GenerationService.Instance;
		return gen.Run<Texture2D>("Golden-hour memory world", "WorldLabs", async (job, ct) =>
		{
			string prompt = meal
				? "A cozy cartoon memory of two pigs sharing " + GameState.Instance.Food.Dish + " at golden hour, warm light, vibrant 3D cartoon style"
				: "A cozy cartoon memory of two pigs sharing a gift at golden hour, warm light, vibrant 3D cartoon style";
			string op = await gen.WorldLabs.GenerateFromImage("raltafen memory", png, prompt, "marble-1.0-draft", ct);
			job.Progress = 0.2f;
			var world = await gen.WorldLabs.WaitForWorld(op, null, System.TimeSpan.FromMinutes(3), ct);
			string url = WorldLabsClient.PanoUrl(world) ?? throw new AiException("WorldLabs", "memory world has no panorama");
			byte[] bytes = await AiHttp.Download("WorldLabs", url, ct);
			var img = new Image();
			// Decoders are tried in order PNG, JPG, WebP; the throw happens only when all three
			// fail.
			if (img.LoadPngFromBuffer(bytes) != Error.Ok && img.LoadJpgFromBuffer(bytes) != Error.Ok && img.LoadWebpFromBuffer(bytes) != Error.Ok)
				throw new AiException("WorldLabs", "memory panorama could not be decoded");
			img.SavePng("user://last_memory_pano.png");
			return ImageTexture.CreateFromImage(img);
		}, timeout: System.TimeSpan.FromMinutes(3));
	}

	/// <summary>
	/// Hides the world, pig and friend, swaps in the panorama as sky, and turns a new eye-level
	/// camera under a caption until the time runs out or the player skips. Afterwards the old sky
	/// is restored and the camera and caption layer are freed.
	/// </summary>
	async Task ShowPanorama(Texture2D pano, string caption, float seconds)
	{
		var world = Game.GetNodeOrNull<Node3D>("World");
		if (world != null) world.Visible = false;
		Game.Pig.Visible = false;
		if (Game.Friend != null) Game.Friend.Visible = false;
		var env = Game.Sky.WorldEnv.Environment;
		// Kept so the original sky can be put back after the loop.
		Sky? oldSky = env.Sky;
		env.Sky = new Sky { SkyMaterial = new PanoramaSkyMaterial { Panorama = pano } };
		var cam = new Camera3D { Fov = 70, Position = new Vector3(0, 1.6f, 0) };
		Game.AddChild(cam);
		cam.MakeCurrent();
		Game.Cine.Close();
		Game.Hud.SetVisibleHud(false);
		var label = Hud.MakeLabel(34, new Color(1f, 0.95f, 0.85f), true);
		label.Text = caption;
		label.HorizontalAlignment = HorizontalAlignment.Center;
		var layer = new CanvasLayer { Layer = 25 };
		Hud.Place(label, 0f, 1f, 1f, 1f, 0f, -120f, 0f, -60f);
		layer.AddChild(label);
		Game.AddChild(layer);
		float t = 0f;
		while (t < seconds)
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			t += (float)GetProcessDeltaTime();
			// Yaw reaches 0.55 of a full turn at the end: at t = seconds/2 it is 0.275 * Tau,
			// about 99 degrees, with a fixed 4-degree pitch.
			cam.Rotation = new Vector3(Mathf.DegToRad(4), t / seconds * Mathf.Tau * 0.55f, 0f);
			if (Input.IsActionJustPressed("interact") || Input.IsActionJustPressed("skip")) break;
		}
		layer.QueueFree();
		cam.QueueFree();
		env.Sky = oldSky;
	}

	public static VideoStream LoadVideo(string path)
	{
		if (path.StartsWith("res://"))
		{
			if (ResourceLoader.Exists(path)) return GD.Load<VideoStream>(path);
			var global = ProjectSettings.GlobalizePath(path);
			if (!File.Exists(global)) return null;
			path = global;
		}
		return File.Exists(path) ? new VideoStreamTheora { File = path } : null;
	}

	/// Shows a close-up snapshot WHILE the matching AI clip renders, then plays
	/// the finished clip (or the fallback video). Until the clip arrives, the snapshot holds the screen.
	public async Task PlayMemory(Task<string>? clip, Image? shot, string fallbackVideo, string caption, float maxWait)
	{
		var cine = Game.Cine;
		// A missing or empty snapshot gives no still, so both the waiting screen and the final
		// still fallback are skipped.
		var still = (shot != null && !shot.IsEmpty()) ? ImageTexture.CreateFromImage(shot) : null;
		// The still is held only while the clip is unfinished, up to maxWait seconds, with the
		// clip task passed to Cine.Still.
		if (clip != null && !clip.IsCompleted && still != null)
			await cine.Still(still, caption + "\n(PixVerse is developing this memory...)", maxWait, clip);
		string live = clip != null && clip.IsCompleted ? clip.Result : null;
		// A finished clip's path wins; otherwise the named bundled OGV under assets/video is used,
		// e.g. ending_gift.ogv.
		var stream = live != null ? LoadVideo(live) : LoadVideo("res://assets/video/" + fallbackVideo + ".ogv");
		// If neither video loads, the snapshot is shown for five seconds instead.
		if (stream != null) await cine.PlayVideo(stream, caption);
		else if (still != null) await cine.Still(still, caption, 5f);
	}

	public async Task PlayGiftEnding(bool meal)
	{
		Texture2D? pano = null;
		var s = GameState.Instance;
		// Captures now if no earlier gift capture ran, which also starts the panorama job when it
		// is enabled.
		if (!GiftMomentCaptured) await CaptureGiftMoment(meal);
		Game.Hud.SetVisibleHud(false);
		Game.Friend?.HideLabel();
		Game.Camera.TweenTo("CloseUp", 0.8f, 1.5f);
		await Game.Camera.LookAtSky(3.5f, 0.55f);
		await Game.Cine.Card("A Gift for " + s.RecipientName,
			meal ? s.Food.Dish + ", cooked with love, shared at golden hour."
			     : "A truffle from the summit, gifted at golden hour.", 3.2f);
		string caption = s.RecipientName + " will remember this golden hour.";
		// While the panorama is still generating, the snapshot stays up for up to 60 seconds with
		// the panorama task passed in.
		if (_giftMemory != null && !_giftMemory.IsCompleted && _giftShot != null && !_giftShot.IsEmpty())
			await Game.Cine.Still(ImageTexture.CreateFromImage(_giftShot),
				caption + "\n(World Labs is turning this moment into a memory...)", 60f, _giftMemory);
		// A completed non-null panorama is shown for 12 seconds; otherwise PlayMemory runs with
		// ending_gift as the fallback and a 40-second wait.
		if (_giftMemory is { IsCompleted: true } t && (pano = t.Result) != null)
			await ShowPanorama(pano, caption, 12f);
		else
			await PlayMemory(_giftClip, _giftShot, "ending_gift", caption, 40f);
		// The subtitle has three cases: meal cooked, all ingredients found but no meal, or the
		// dish ingredients listed in lowercase.
		await EndMenu(meal ? "Best ending: " + s.Food.Dish + "!" : "Sweet ending: the golden-hour truffle",
			meal ? "Every ingredient found, the truffle dug up, and dinner cooked in time."
			     : (s.AllIngredients ? "So close! Springs make the mountain paths faster: next time there's time to cook."
			     : "Next time, also sniff out the " + string.Join(", ", System.Linq.Enumerable.Select(s.Food.Ingredients, i => i.Name.ToLowerInvariant())) + " in the forest and cook Rosie's wish."));
	}

	public async Task PlayDragonEnding()
	{
		// Same flow as the gift ending without a panorama: clip or dragon.ogv after up to 20
		// seconds, then the end menu.
		if (!DragonMomentCaptured) await CaptureDragonMoment();
		await PlayMemory(_dragonClip, _dragonShot, "dragon", "Night fell... and the dragon came.", 20f);
		await EndMenu("The dragon found you...", "Walking the whole mountain costs precious hours. Springs are faster, but four make you crawl!");
	}

	async Task EndMenu(string title, string subtitle)
	{
		// Choice 0 reloads the current scene for a new run; any other choice loads the title
		// scene.
		int choice = await Game.Cine.Menu(title, subtitle, new[] { "Play another day", "Change Rosie's wish" });
		if (choice == 0) GetTree().ReloadCurrentScene();
		else GetTree().ChangeSceneToFile("res://scenes/Title.tscn");
	}
}
