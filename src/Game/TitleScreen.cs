/*
 * Builds a Godot title screen whose card swaps between three pages: a question field for a dish, a
 * "thinking" page, and a reveal of the planned ingredients. Submit runs from Enter, the Go button
 * or a suggestion chip. It shows the thinking page, awaits FoodPlanner.Plan on the trimmed text,
 * and keeps that page up for at least 900 ms. It then builds the reveal from the plan and an asset
 * pipeline, reusing GameState's pipeline when the slug matches. StartGame hands the stored plan to
 * GameState.BeginRun, may play the intro video once, then shows a loading screen and switches to
 * the game scene. Both methods share the _busy flag, so a second submit or start is ignored while
 * one is running.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using RaltaFen.Ai;
using RaltaFen.Tools;

namespace RaltaFen.Game;

/// <summary>The title screen: asks for a dish, reveals its ingredients, then starts the run.</summary>
public partial class TitleScreen : Control
{
	/// <summary>
	/// Set inside BuildAsk, which _Ready calls before anything reads it; null! only silences the
	/// nullable warning until then.
	/// </summary>
	private LineEdit _food = null!;
	private CinematicPlayer _cine = null!;
	private PanelContainer _card = null!;
	private Control _ask = null!;
	private Control _thinking = null!;
	private Control _reveal = null!;
	private Label _thinkingLabel = null!;
	private Label _title = null!;
	private TextureRect _pigSticker = null!;
	private TextureRect _rosieSticker = null!;
	/// <summary>
	/// The plan from the latest finished Submit; StartGame returns at once while it is null, so a
	/// run can only start after a reveal.
	/// </summary>
	private FoodPlan? _plan;
	/// <summary>
	/// Set while Submit awaits the planner and from StartGame onward; StartGame never clears it, so
	/// after a start every further Submit or start returns early.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Seconds since the screen became ready, summed in _Process; every sine animation and the dot
	/// count read it.
	/// </summary>
	private float _t;

	public override void _Ready()
	{
		Music.Ensure(this);
		SetAnchorsPreset(LayoutPreset.FullRect);
		BuildBackground();

		// The story title at the top of the page.
		var wordmark = new VBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		// The negative separation pulls "A Gift for" and the big title together so they sit
		// tightly stacked.
		wordmark.AddThemeConstantOverride("separation", -26);
		var chapter = Ui.Label("A Gift for", 50, Ui.Cream, Ui.Title, 12, null, true);
		chapter.HorizontalAlignment = HorizontalAlignment.Center;
		wordmark.AddChild(chapter);
		_title = Ui.Label("Rosie", 150, new Color(1f, 0.56f, 0.7f), Ui.Title, 22, null, true);
		_title.HorizontalAlignment = HorizontalAlignment.Center;
		wordmark.AddChild(_title);
		Ui.Place(wordmark, 0.5f, 0f, 0.5f, 0f, -420f, 18f, 420f, 250f);
		AddChild(wordmark);

		// The credit line under the title.
		var credit = Ui.Label("By the Lantern Team: Noa Bright and Sam Vale", 22, Ui.Cream, Ui.Bold, 7, null, true);
		credit.HorizontalAlignment = HorizontalAlignment.Center;
		Ui.Place(credit, 0.5f, 0f, 0.5f, 0f, -420f, 252f, 420f, 290f);
		AddChild(credit);

		_pigSticker = Sticker(Ui.Icon("pig_reference"), -7f);
		Ui.Place(_pigSticker, 0.5f, 0f, 0.5f, 0f, -670f, 40f, -420f, 290f);
		AddChild(_pigSticker);
		_rosieSticker = Sticker(Ui.Icon("friend"), 6f);
		_rosieSticker.FlipH = true;
		Ui.Place(_rosieSticker, 0.5f, 0f, 0.5f, 0f, 420f, 40f, 670f, 290f);
		AddChild(_rosieSticker);

		// The card: its three pages share its place.
		_card = Ui.Card(Ui.Box(Ui.Paper, 30, 5, Ui.Ink, 9, 26));
		_card.CustomMinimumSize = new Vector2(800f, 0f);
		Ui.Place(_card, 0.5f, 0.5f, 0.5f, 0.5f, -400f, -150f, 400f, 120f);
		_card.GrowVertical = GrowDirection.Both;
		AddChild(_card);

		var placeholder = new Control { MouseFilter = MouseFilterEnum.Pass };
		_card.AddChild(placeholder);
		_ask = BuildAsk();
		_thinking = BuildThinking();
		_reveal = new VBoxContainer();
		// All three pages are children of the same card; ShowPage keeps exactly one of them
		// visible.
		foreach (var page in new Control[] { _ask, _thinking, _reveal })
			_card.AddChild(page);
		placeholder.QueueFree();
		ShowPage(_ask);

		// The footnote: which services make the models, skies and recipes, and whether the AI is live.
		var service = GenerationService.Instance;
		// Recipes count as live only when the generation service is online and a key is present;
		// otherwise the footnote says which environment variable to set.
		var recipesLive = !service.Offline && GeminiClient.HasKey;
		var credits = Ui.Label($"3D models: Tripo  ·  Skies: World Labs  ·  Recipes: Gemini {(recipesLive ? "" : "(offline list: set GEMINI_API_KEY)")}     [{(service.Offline ? "AI offline" : "AI live")}]",
			16, new Color(1, 1, 1, 0.9f), Ui.Bold, 6, null, true);
		credits.HorizontalAlignment = HorizontalAlignment.Center;
		Ui.Place(credits, 0f, 1f, 1f, 1f, 0f, -40f, 0f, -12f);
		AddChild(credits);

		// The memory panorama toggle, above the footnote.
		AddChild(PanoramaSwitch());

		// Plays the intro video before the first run.
		_cine = new CinematicPlayer();
		AddChild(_cine);

		_food.GrabFocus();
		DevShot.AttachIfRequested(this);
		// Screenshot-capture hook: --dev-food=pizza submits after a short moment.
		if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--dev-food=")) is { } devFood)
			GetTree().CreateTimer(0.8).Timeout += () => { _food.Text = devFood[11..]; Submit(); };
	}

	public override void _Process(double delta)
	{
		_t += (float)delta;
		// The title wobbles; the stickers bob.
		_title.PivotOffset = _title.Size / 2f;
		// The tilt swings by ±0.035 radians, while the scale pulses between 0.975 and 1.025 at
		// twice that rate.
		_title.Rotation = Mathf.Sin(_t * 1.6f) * 0.035f;
		_title.Scale = Vector2.One * (1f + Mathf.Sin(_t * 3.2f) * 0.025f);
		// Both stickers bob 8 px around y = 40; the 1.7 radian phase offset keeps the second out
		// of step with the first.
		_pigSticker.Position = new Vector2(_pigSticker.Position.X, 40f + Mathf.Sin(_t * 2.1f) * 8f);
		_rosieSticker.Position = new Vector2(_rosieSticker.Position.X, 40f + Mathf.Sin(_t * 2.1f + 1.7f) * 8f);
		if (_thinking.Visible)
			_thinkingLabel.Text = "Asking the chef" + new string('.', 1 + (int)(_t * 3f) % 3);
	}

	/// <summary>The question page: a field for the dish, a Go button and a few suggestions.</summary>
	private Control BuildAsk()
	{
		var sheet = new VBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
		};
		sheet.AddThemeConstantOverride("separation", 14);

		var ask = Ui.Label("What does Rosie love to eat?", 40, Ui.Ink, Ui.Title, 0, null, false);
		ask.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(ask);

		var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		row.AddThemeConstantOverride("separation", 12);
		_food = new LineEdit
		{
			PlaceholderText = "pizza, pancakes, sushi…",
			CustomMinimumSize = new Vector2(500f, 66f),
			MaxLength = 40,
		};
		_food.AddThemeFontOverride("font", Ui.Bold);
		_food.AddThemeFontSizeOverride("font_size", 32);
		_food.AddThemeColorOverride("font_color", Ui.Brown);
		_food.AddThemeColorOverride("font_placeholder_color", new Color(Ui.Brown, 0.4f));
		_food.AddThemeColorOverride("caret_color", Ui.Orange);
		var foodBox = Ui.Box(Ui.Cream, 18, 4, Ui.Orange, 0, 16);
		// The same stylebox is used for normal and focus, so the field looks the same when
		// focused.
		_food.AddThemeStyleboxOverride("normal", foodBox);
		_food.AddThemeStyleboxOverride("focus", foodBox);
		// Enter in the field goes through the same Submit as the Go button.
		_food.TextSubmitted += _ => Submit();
		row.AddChild(_food);
		row.AddChild(BigButton("Go!", 30, Submit, new Vector2(130f, 66f)));
		sheet.AddChild(row);

		var suggestions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		suggestions.AddThemeConstantOverride("separation", 8);
		foreach (var dish in Suggestions)
			suggestions.AddChild(Chip(dish, () => { _food.Text = dish; Submit(); }));
		sheet.AddChild(suggestions);
		// Submit passes a blank field on as an empty string; the hint only names
		// FoodPlanner.Default's dish.
		var hint = Ui.Label("Leave it blank for her favourite: " + FoodPlanner.Default.Dish, 17,
			new Color(Ui.Brown, 0.8f), Ui.Body, 0, null, false);
		hint.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(hint);
		return sheet;
	}

	private Control BuildThinking()
	{
		var sheet = new VBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			CustomMinimumSize = new Vector2(0f, 220f),
		};
		sheet.AddThemeConstantOverride("separation", 10);
		var pot = Ui.IconTile(Ui.Icon("pot"), 110f, Ui.Cream);
		pot.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		sheet.AddChild(pot);
		// _Process rewrites this text with animated dots while the thinking page is visible.
		_thinkingLabel = Ui.Label("Asking the chef", 34, Ui.Ink, Ui.Title, 0, null, false);
		_thinkingLabel.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(_thinkingLabel);
		return sheet;
	}

	private void BuildReveal(FoodPlan plan, FoodPipeline assets)
	{
		// The reveal page is rebuilt on every submit. The old children are taken out at once, so
		// ShowPage measures only the new ones; QueueFree frees them at the end of the frame.
		foreach (var child in _reveal.GetChildren())
		{
			_reveal.RemoveChild(child);
			child.QueueFree();
		}
		// _reveal is created as a VBoxContainer in _Ready, so this cast holds.
		var sheet = (VBoxContainer)_reveal;
		sheet.Alignment = BoxContainer.AlignmentMode.Center;
		sheet.AddThemeConstantOverride("separation", 10);
		var pre = Ui.Label("Rosie wishes for", 22, Ui.Orange, Ui.Title, 0, null, false);
		pre.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(pre);
		var dish = Ui.Label(plan.Dish, 50, Ui.Ink, Ui.Title, 0, null, false);
		dish.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(dish);
		// The note row is added only when the plan has a non-empty note.
		if (plan.Note.Length > 0)
		{
			var note = Ui.Label(plan.Note, 18, Ui.Brown, Ui.Body, 0, null, false);
			note.HorizontalAlignment = HorizontalAlignment.Center;
			note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			note.CustomMinimumSize = new Vector2(700f, 0f);
			sheet.AddChild(note);
		}

		var ingredients = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		ingredients.AddThemeConstantOverride("separation", 12);
		// Always four columns: the first three come from the plan and assets, so both must hold at
		// least three entries; the fourth is always the truffle.
		for (var i = 0; i < 4; i++)
		{
			// For example, at i = 3 the column gets the truffle icon, the name "Truffle", "on the
			// summit" and the brownish tile instead of the green one.
			var icon = i < 3 ? assets.Items[i].Icon : Ui.Icon("truffle");
			var column = new VBoxContainer
			{
				Alignment = BoxContainer.AlignmentMode.Center,
				CustomMinimumSize = new Vector2(150f, 0f),
			};
			column.AddThemeConstantOverride("separation", 4);
			var frame = Ui.IconTile(icon, 92f, i < 3 ? new Color(0.86f, 0.95f, 0.8f) : new Color(0.93f, 0.86f, 0.8f));
			frame.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
			// When the icon is null, a faint question mark fills the tile instead.
			if (icon == null)
				frame.AddChild(Centered(Ui.Label("?", 48, new Color(Ui.Ink, 0.35f), Ui.Title, 0, null, false)));
			column.AddChild(frame);
			var name = Ui.Label(i < 3 ? plan.Ingredients[i].Name : "Truffle", 19, Ui.Ink, Ui.Bold, 0, null, false);
			name.HorizontalAlignment = HorizontalAlignment.Center;
			column.AddChild(name);
			var where = Ui.Label(i < 3 ? "in the forest" : "on the summit", 14, new Color(Ui.Brown, 0.8f), Ui.Body, 0, null, false);
			where.HorizontalAlignment = HorizontalAlignment.Center;
			column.AddChild(where);
			ingredients.AddChild(column);
			// The third argument grows by 0.12 per column (0.5, 0.62, 0.74, 0.86), so the four
			// tiles do not pop in together.
			Ui.Pop(frame, 0.2f, 0.5f + i * 0.12f);
		}
		sheet.AddChild(ingredients);
		var cue = Ui.Label("Sniff them out and dig them up, cook at home, and give it at golden hour!", 17, Ui.Brown, Ui.Bold, 0, null, false);
		cue.HorizontalAlignment = HorizontalAlignment.Center;
		sheet.AddChild(cue);
		// Shown only for a non-default plan with at least one item whose model is not ready; the
		// wording depends on the offline state or a daily cap of zero.
		if (!plan.IsDefault && assets.Items.Any(i => !i.ModelReady))
		{
			var note = Ui.Label(GenerationService.Instance.Offline || SpendGuard.LiveCapPerDay("Tripo") <= 0
				? "A new dish! (AI offline: its pictures stand in for the 3D models.)"
				: "A new dish! Tripo sculpts it in 3D while you play (about 260 credits, once).",
				15, new Color(Ui.Brown, 0.75f), Ui.Body, 0, null, false);
			note.HorizontalAlignment = HorizontalAlignment.Center;
			sheet.AddChild(note);
		}

		var choices = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		choices.AddThemeConstantOverride("separation", 16);
		// Back to the question, with the dish still in it.
		choices.AddChild(Chip("Change", () => ShowPage(_ask)));
		// The returned Task is discarded; StartGame guards itself with _busy and _plan.
		choices.AddChild(BigButton("Let's go!", 32, () => _ = StartGame(), new Vector2(260f, 68f)));
		sheet.AddChild(choices);
	}

	private void ShowPage(Control page)
	{
		// Only the requested page stays visible; its siblings are hidden.
		foreach (var other in new Control[] { _ask, _thinking, _reveal })
			other.Visible = other == page;
		// The card shrinks to the page it shows, centred a little below the middle.
		_card.ResetSize();
		_card.OffsetTop = -_card.GetCombinedMinimumSize().Y / 2f + 40f;
		_card.OffsetBottom = _card.OffsetTop + _card.GetCombinedMinimumSize().Y;
		Ui.Pop(_card, 0.85f, 0.45f);
		if (page == _ask)
			_food.GrabFocus();
	}

	/// <summary>
	/// The _busy guard drops any submit that arrives while the planner is still running.
	/// </summary>
	private async void Submit()
	{
		if (_busy)
			return;
		_busy = true;
		ShowPage(_thinking);
		var text = _food.Text.Trim();
		var started = Time.GetTicksMsec();
		// The request is tied to the service's shutdown token.
		var plan = await FoodPlanner.Plan(text, GenerationService.Instance.ShutdownToken);
		// Let the chef (and the theatrics) register.
		var wait = 900L - (long)(Time.GetTicksMsec() - started);
		if (wait > 0)
			await ToSignal(GetTree().CreateTimer(wait / 1000.0), SceneTreeTimer.SignalName.Timeout);
		_plan = plan;
		// When the same dish is submitted again, the existing pipeline in GameState is reused
		// instead of starting a new FoodPipeline.
		var assets = GameState.Instance.FoodAssets?.Plan.Slug == plan.Slug
			? GameState.Instance.FoodAssets!
			: new FoodPipeline(plan);
		BuildReveal(plan, assets);
		ShowPage(_reveal);
		// _busy is cleared only once the reveal is on screen, so the reveal's buttons work from
		// then on.
		_busy = false;
		if (OS.GetCmdlineUserArgs().Contains("--dev-food-go"))
			GetTree().CreateTimer(1.5).Timeout += () => _ = StartGame();
	}

	private async Task StartGame()
	{
		if (_busy || _plan == null)
			return;
		_busy = true;
		GameState.Instance.BeginRun(_plan);
		// The intro plays only if it has not been seen and the video loads; the flag is set before
		// playback, so later starts skip it.
		if (!GameState.Instance.IntroSeen && EndingDirector.LoadVideo("res://assets/video/intro.ogv") is { } intro)
		{
			GameState.Instance.IntroSeen = true;
			await _cine.PlayVideo(intro, "Every night, the dragon wakes. But golden hour is for gifts...");
		}
		AddChild(new LoadingScreen());
		// Two frame waits give the loading screen time to appear before ChangeSceneToFile replaces
		// this scene.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		GetTree().ChangeSceneToFile("res://scenes/Game.tscn");
	}

	/// <summary>The sky behind the page, with drifting motes of light.</summary>
	private void BuildBackground()
	{
		AddChild(Ui.SkyBackground(this));
		// Soft glowing motes, drifting up over the page.
		var pollen = new CpuParticles2D
		{
			Texture = new GradientTexture2D
			{
				Width = 32, Height = 32, Fill = GradientTexture2D.FillEnum.Radial,
				FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
				Gradient = new Gradient { Colors = new[] { Colors.White, new Color(1, 1, 1, 0) }, Offsets = new[] { 0f, 1f } },
			},
			Amount = 70,
			Lifetime = 9,
			Preprocess = 9,
			EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
			EmissionRectExtents = new Vector2(900f, 20f),
			Direction = new Vector2(0f, -1f),
			Spread = 25f,
			Gravity = new Vector2(0f, -6f),
			InitialVelocityMin = 18f,
			InitialVelocityMax = 45f,
			ScaleAmountMin = 0.25f,
			ScaleAmountMax = 0.8f,
			Color = new Color(1f, 0.9f, 0.6f, 0.75f),
		};
		// A first position until Resized fires; after that the emitter sits centred 40 px below
		// the bottom edge. Preprocess equals Lifetime, so the motes fill the screen from the
		// start.
		pollen.Position = new Vector2(800f, 940f);
		AddChild(pollen);
		Resized += () => pollen.Position = new Vector2(Size.X / 2f, Size.Y + 40f);
	}

	/// <summary>A character as a slightly tilted framed picture on the page.</summary>
	private static TextureRect Sticker(Texture2D image, float degrees)
	{
		var frame = Ui.IconRect(image, 250f);
		frame.RotationDegrees = degrees;
		// 125 is half the 250 px frame, so the tilt turns about the picture's centre.
		frame.PivotOffset = new Vector2(125f, 125f);
		return frame;
	}

	private static Control Centered(Control c)
	{
		var box = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		box.AddChild(c);
		return box;
	}

	/// <summary>The toggle for the World Labs memory panorama at the ending; disabled without a key or when offline.</summary>
	private static Control PanoramaSwitch()
	{
		// Needs both the key and an online service; without either the button is disabled and says
		// the feature is unavailable.
		var hasKey = ApiKeys.Has("WLT_API_KEY") && !GenerationService.Instance.Offline;
		var button = new Button
		{
			FocusMode = FocusModeEnum.None,
			TooltipText = "World Labs turns your golden-hour moment into a 360° memory at the ending (~230 World Labs credits each time).",
		};
		button.AddThemeFontOverride("font", Ui.Bold);
		button.AddThemeFontSizeOverride("font_size", 17);
		button.Disabled = !hasKey;
		// Rebuilds the text and styles from the current setting; it runs once at creation and
		// again after every toggle.
		void Refresh()
		{
			// Shows ON only when the key is usable, even if the stored setting is on.
			var on = hasKey && GameSettings.MemoryPanorama;
			button.Text = hasKey ? "Memory panorama (World Labs): " + (on ? "ON" : "OFF") : "Memory panorama: unavailable (no World Labs key)";
			var color = on ? new Color(1f, 0.83f, 0.4f) : new Color(0.93f, 0.9f, 0.85f);
			foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
				button.AddThemeStyleboxOverride(state, Ui.Box(state == "hover" ? color.Lightened(0.15f) : color, 14, 3, Ui.Ink, 3, 10));
			foreach (var font in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_disabled_color" })
				button.AddThemeColorOverride(font, Ui.Ink);
		}
		Refresh();
		button.Pressed += () => { GameSettings.MemoryPanorama = !GameSettings.MemoryPanorama; Refresh(); };
		// Bottom-right corner, just above the footnote.
		Ui.Place(button, 1f, 1f, 1f, 1f, -470f, -96f, -24f, -52f);
		// Growing toward the beginning keeps the button anchored to the right edge when its text
		// gets wider.
		button.GrowHorizontal = GrowDirection.Begin;
		return button;
	}

	/// <summary>
	/// A static array, so it is already filled by the time BuildAsk reads it, despite sitting below
	/// it.
	/// </summary>
	private static readonly string[] Suggestions = { "Pizza", "Pancakes", "Sushi", "Apple pie", "Chocolate cake" };

	private static Button Chip(string text, Action pressed)
	{
		// Chips never take focus, so clicking one leaves keyboard focus where it was.
		var button = new Button { Text = text, FocusMode = FocusModeEnum.None };
		button.AddThemeFontOverride("font", Ui.Bold);
		button.AddThemeFontSizeOverride("font_size", 19);
		var normal = new Color(0.86f, 0.95f, 0.8f);
		foreach (var (state, color) in new[] { ("normal", normal), ("hover", new Color(0.95f, 1f, 0.88f)), ("pressed", new Color(0.75f, 0.88f, 0.7f)) })
			button.AddThemeStyleboxOverride(state, Ui.Box(color, 16, 3, Ui.Ink, 3, 12));
		foreach (var font in new[] { "font_color", "font_hover_color", "font_pressed_color" })
			button.AddThemeColorOverride(font, Ui.Ink);
		button.Pressed += pressed;
		return button;
	}

	private static Button BigButton(string text, int size, Action pressed, Vector2 minSize)
	{
		// Unlike chips, these buttons take focus, and the focus style matches normal so focus does
		// not change their look.
		var button = new Button { Text = text, CustomMinimumSize = minSize, FocusMode = FocusModeEnum.All };
		button.AddThemeFontOverride("font", Ui.Title);
		button.AddThemeFontSizeOverride("font_size", size);
		foreach (var (state, color) in new[]
		{
			("normal", Ui.Orange),
			("hover", new Color(1f, 0.64f, 0.25f)),
			("pressed", new Color(0.92f, 0.45f, 0.1f)),
			("focus", Ui.Orange),
		})
		{
			// A smaller shadow on press makes the button look pushed down.
			var shadow = state == "pressed" ? 2 : 6;
			button.AddThemeStyleboxOverride(state,
				Ui.Box(color, 20, 4, Ui.Ink, shadow, 16));
		}
		foreach (var font in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
			button.AddThemeColorOverride(font, Colors.White);
		button.AddThemeConstantOverride("outline_size", 8);
		button.AddThemeColorOverride("font_outline_color", Ui.Ink);
		button.Pressed += pressed;
		// A little swell on hover.
		button.MouseEntered += () =>
		{
			// The pivot is set on hover rather than at creation, when the button's final size is
			// known, so it swells about its centre.
			button.PivotOffset = button.Size / 2f;
			button.CreateTween().TweenProperty(button, "scale", Vector2.One * 1.06f, 0.12f);
		};
		button.MouseExited += () =>
			button.CreateTween().TweenProperty(button, "scale", Vector2.One, 0.12f);
		return button;
	}
}
