/*
 * Builds a heads-up display of Godot controls once in _Ready and keeps it current through Refresh,
 * which takes the running GameRoot and is read every frame through the process delta. The dial,
 * springs meter, crawl pulse, interact prompt and progress bar update on every call, while texts
 * and wish-card rows update only every quarter second. The card and dial sit inside UiCache
 * wrappers whose Redraw is called only when a change is found: the dial's Set result, or a stamp
 * string of the card's state. Toast and Celebrate add short-lived tweened nodes to their own
 * containers, and those nodes free themselves when the tween ends. A command-line argument can
 * hide chosen parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaltaFen.Ai;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Illustrated HUD: a clock dial, a springs meter and a tilted wish card
/// made of painted food icons with checkboxes.
/// </summary>
public partial class Hud : CanvasLayer
{
    public Minimap Minimap => _minimap;

    private Control _root = null!;
    private ClockDial _dial = null!;
    private Label _countdown = null!;
    private SpringMeter _springs = null!;
    private PanelContainer _crawlPill = null!;
    private Label _dishName = null!;
    private Label _footer = null!;
    private Label _jobs = null!;
    private Label _promptText = null!;
    private Label _genStatus = null!;
    private TextureRect _dishIcon = null!;
    /// <summary>
    /// One entry per wish-card row in build order: indexes 0 to 2 are the ingredients and index 3
    /// is the truffle row, and Refresh reads them by the same positions.
    /// </summary>
    private readonly List<(PanelContainer Row, TextureRect Icon, CheckBubble Box)> _rows = [];
    private HBoxContainer _prompt = null!;
    private ProgressMeter _progress = null!;
    private VBoxContainer _toasts = null!;
    private Control _celebrate = null!;
    private PanelContainer _card = null!;
    private UiCache _cardCache = null!;
    private UiCache _dialCache = null!;
    /// <summary>
    /// Holds the last card stamp built in Refresh. A stamp is never empty, so the first slow update
    /// always redraws the card cache.
    /// </summary>
    private string _cardStamp = "";
    private bool _showJobs;
    private Minimap _minimap = null!;
    /// <summary>
    /// Counts down by frame delta and starts at zero, so the first Refresh runs the slow section at
    /// once.
    /// </summary>
    private float _slowTimer;
    /// <summary>
    /// Remembers the footer's last ready state so the font colour override is only set again when
    /// that state flips.
    /// </summary>
    private bool _footerReady;

    public override void _Ready()
    {
        Layer = 5;
        // Ignoring the mouse on the full-rect root keeps the HUD from taking pointer events meant
        // for the game.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // ---- clock dial (top-left) ----
        _dial = new ClockDial { Tuning = DayTuning.Default };
        _dialCache = new UiCache(_dial, new Vector2(178, 178));
        Ui.Place(_dialCache, 0, 0, 0, 0, 18, 12, 196, 190);
        _root.AddChild(_dialCache);

        var countdownCard = Ui.Card(Ui.Box(Ui.Plum, 16, 3, Ui.Ink, 4, 10));
        _countdown = Ui.Label("", 17, Ui.Cream, Ui.Bold);
        countdownCard.AddChild(_countdown);
        Ui.Place(countdownCard, 0, 0, 0, 0, 24, 192, 196, 226);
        _root.AddChild(countdownCard);

        // ---- springs meter (top center) ----
        var springs = Ui.Card(Ui.Box(Ui.Plum, 20, 3, Ui.Ink, 5, 10));
        var springsCol = new VBoxContainer();
        springsCol.AddThemeConstantOverride("separation", 0);
        var springsLabel = Ui.Label("SPRINGS", 15, Ui.Gold, Ui.Title, 5, null, true);
        springsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        springsCol.AddChild(springsLabel);
        _springs = new SpringMeter { CustomMinimumSize = new Vector2(196, 58) };
        springsCol.AddChild(_springs);
        springs.AddChild(springsCol);
        Ui.Place(springs, 0, 0, 0, 0, 206, 22, 432, 120);
        _root.AddChild(springs);

        _crawlPill = Ui.Card(Ui.Box(Ui.Red, 16, 3, Ui.Ink, 4, 10));
        _crawlPill.AddChild(Ui.Label("CRAWLING! Find mud (Q sniffs)", 16, Colors.White, Ui.Bold, 5, null, true));
        Ui.Place(_crawlPill, 0, 0, 0, 0, 206, 128, 432, 160);
        _crawlPill.Visible = false;
        _root.AddChild(_crawlPill);

        // ---- the illustrated wish card (top right) ----
        _card = Ui.Card(Ui.Box(Ui.Paper, 24, 4, Ui.Ink, 7, 14));
        var inner = new VBoxContainer();
        inner.AddThemeConstantOverride("separation", 6);
        _card.AddChild(inner);

        var dishRow = new HBoxContainer();
        dishRow.AddThemeConstantOverride("separation", 10);
        var dishTile = Ui.IconTile(null, 70, new Color(1f, 0.88f, 0.62f));
        // The cast relies on the tile's first child being its TextureRect. The texture starts null
        // and Refresh fills it in once the dish icon exists.
        _dishIcon = (TextureRect)dishTile.GetChild(0);
        dishRow.AddChild(dishTile);
        var dishLabels = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        dishLabels.AddThemeConstantOverride("separation", -4);
        dishLabels.AddChild(Ui.Label("ROSIE'S WISH", 15, Ui.Orange, Ui.Title));
        _dishName = Ui.Label("", 25, Ui.Ink, Ui.Title);
        _dishName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _dishName.CustomMinimumSize = new Vector2(220, 0);
        dishLabels.AddChild(_dishName);
        dishRow.AddChild(dishLabels);
        inner.AddChild(dishRow);

        inner.AddChild(Divider());

        var game = GameState.Instance;
        // Builds four rows: the first three take their icon and name from the food lists at index
        // i, and the fourth is a fixed truffle row tagged "summit" instead of "forest".
        for (var i = 0; i < 4; i++)
        {
            var row = Ui.Card(Ui.Box(new Color(1, 1, 1, 0), 14, 0, null, 0, 4));
            var rowBox = new HBoxContainer();
            rowBox.AddThemeConstantOverride("separation", 10);
            var tile = Ui.IconTile(i < 3 ? game.FoodAssets.Items[i].Icon : Ui.Icon("truffle"), 46,
                i < 3 ? new Color(0.86f, 0.95f, 0.8f) : new Color(0.93f, 0.86f, 0.8f));
            rowBox.AddChild(tile);
            var rowName = Ui.Label(i < 3 ? game.Food.Ingredients[i].Name : "Truffle",
                21, Ui.Ink, Ui.Bold);
            rowName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            rowName.VerticalAlignment = VerticalAlignment.Center;
            rowBox.AddChild(rowName);
            var where = Ui.Card(Ui.Box(
                i < 3 ? new Color(0.42f, 0.7f, 0.33f) : new Color(0.62f, 0.45f, 0.36f), 10, 0, null, 0, 7));
            where.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            where.AddChild(Ui.Label(i < 3 ? "forest" : "summit", 13, Colors.White, Ui.Bold));
            rowBox.AddChild(where);
            var box = new CheckBubble { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            rowBox.AddChild(box);
            row.AddChild(rowBox);
            inner.AddChild(row);
            _rows.Add((row, (TextureRect)tile.GetChild(0), box));
        }

        inner.AddChild(Divider());
        _footer = Ui.Label("", 17, Ui.Brown, Ui.Bold);
        _footer.HorizontalAlignment = HorizontalAlignment.Center;
        _footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        inner.AddChild(_footer);
        _genStatus = Ui.Label("", 13, new Color(Ui.Brown, 0.75f), Ui.Body);
        _genStatus.HorizontalAlignment = HorizontalAlignment.Center;
        inner.AddChild(_genStatus);

        _dishName.Text = game.Food.Dish;
        // Growing from the begin side makes the card widen leftward from its right-edge anchor,
        // and the 1.2 degree turn gives the tilted look.
        _cardCache = new UiCache(_card, new Vector2(342, 0), 10)
        {
            GrowHorizontal = Control.GrowDirection.Begin,
            RotationDegrees = 1.2f
        };
        // Anchored to the top-right corner, with negative horizontal offsets placing it 8 to 370
        // pixels in from the right edge.
        Ui.Place(_cardCache, 1, 0, 1, 0, -370, 6, -8, 6);
        _root.AddChild(_cardCache);

        // ---- island minimap (bottom left) ----
        _minimap = new Minimap { Name = "Minimap" };
        Ui.Place(_minimap, 0, 1, 0, 1, 26, -246, 236, -36);
        _root.AddChild(_minimap);

        // A transparent panel with a thick cream border drawn just outside the minimap's rectangle
        // serves as its frame.
        var miniFrame = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore };
        var frameBox = Ui.Box(new Color(0, 0, 0, 0), 120, 7, Ui.Cream, 0, 0);
        frameBox.ShadowSize = 0;
        miniFrame.AddThemeStyleboxOverride("panel", frameBox);
        Ui.Place(miniFrame, 0, 1, 0, 1, 20, -252, 242, -30);
        _root.AddChild(miniFrame);

        // ---- interact prompt + dig progress ----
        _prompt = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _prompt.AddThemeConstantOverride("separation", 12);
        _prompt.AddChild(Ui.Key("E", 26));
        _promptText = Ui.Label("", 28, Colors.White, Ui.Bold, 9, null, true);
        _prompt.AddChild(_promptText);
        Ui.Place(_prompt, 0.5f, 1, 0.5f, 1, -420, -140, 420, -88);
        _root.AddChild(_prompt);

        _progress = new ProgressMeter { Visible = false };
        Ui.Place(_progress, 0.5f, 1, 0.5f, 1, -170, -80, 170, -56);
        _root.AddChild(_progress);

        // ---- toasts ----
        _toasts = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Begin, MouseFilter = Control.MouseFilterEnum.Ignore };
        _toasts.AddThemeConstantOverride("separation", 8);
        Ui.Place(_toasts, 0.5f, 0, 0.5f, 0, -330, 20, 330, 260);
        _root.AddChild(_toasts);

        _celebrate = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        Ui.Place(_celebrate, 0.5f, 0.5f, 0.5f, 0.5f, 0, -60, 0, -60);
        _root.AddChild(_celebrate);

        // ---- control strip (bottom right) ----
        var strip = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, MouseFilter = Control.MouseFilterEnum.Ignore };
        strip.AddThemeConstantOverride("separation", 6);
        var ctrls = new[]
        {
            ("WASD", "move"), ("SPACE", "bounce"), ("E", "dig / use"), ("Q", "sniff"), ("R", "restart")
        };
        foreach (var (key, label) in ctrls)
        {
            strip.AddChild(Ui.Key(key, 14));
            strip.AddChild(Ui.Label(label + "  ", 15, Colors.White, Ui.Bold, 6, null, true));
        }
        var stripCache = new UiCache(strip, Vector2.Zero)
        {
            GrowHorizontal = Control.GrowDirection.Begin,
            GrowVertical = Control.GrowDirection.Begin
        };
        Ui.Place(stripCache, 1, 1, 1, 1, -18, -14, -18, -14);
        _root.AddChild(stripCache);

        // ---- optional AI job panel (toggled by debug_ai) ----
        _jobs = Ui.Label("", 15, new Color(0.8f, 1f, 0.85f), Ui.Body, 6, null, true);
        // Uses this class's own Place wrapper, which forwards to Ui.Place unchanged.
        Place(_jobs, 0, 1, 0, 1, 260, -330, 1100, -60);
        _jobs.VerticalAlignment = VerticalAlignment.Bottom;
        _root.AddChild(_jobs);

        // --gfx-hud-hide=card,dial,springs,minimap,help hides the listed HUD
        // parts so the art behind them can be checked.
        if (OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--gfx-hud-hide=")) is { } hide)
        {
            // The slice drops the 15-character "--gfx-hud-hide=" prefix before splitting on
            // commas. Unknown names map to an empty array and change nothing.
            foreach (var part in hide[15..].Split(','))
            {
                Control[] targets = part switch
                {
                    "dial" => [_dialCache, countdownCard],
                    "springs" => [springs, _crawlPill],
                    "card" => [_cardCache],
                    "minimap" => [_minimap, miniFrame],
                    "help" => [stripCache],
                    _ => []
                };
                foreach (var t in targets) t.Visible = false;
            }
        }
    }

    /// <summary>
    /// A 3-pixel ink line at 15% alpha that separates sections of the wish card.
    /// </summary>
    private static Control Divider() => new ColorRect
    {
        Color = new Color(Ui.Ink, 0.15f),
        CustomMinimumSize = new Vector2(0, 3),
        MouseFilter = Control.MouseFilterEnum.Ignore
    };

    public static void Place(Control c, float aL, float aT, float aR, float aB,
        float oL, float oT, float oR, float oB) => Ui.Place(c, aL, aT, aR, aB, oL, oT, oR, oB);

    /// <summary>
    /// With outline on, the label gets an 8-pixel outline; with it off, the outline size is zero.
    /// </summary>
    public static Label MakeLabel(int size, Color color, bool outline = true)
        => Ui.Label("", size, color, Ui.Bold, outline ? 8 : 0, null, outline);

    public void Toast(string text, float seconds = 3.2f)
    {
        var pill = Ui.Card(Ui.Box(Ui.Plum, 22, 3, Ui.Ink, 5, 16));
        pill.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        var lbl = Ui.Label(text, 21, Ui.Cream, Ui.Bold);
        lbl.HorizontalAlignment = HorizontalAlignment.Center;
        lbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Width grows with text length and is capped at 620. A 10-character text gives 14*10+20 =
        // 160, and any text of 43 or more characters hits the cap.
        lbl.CustomMinimumSize = new Vector2(Mathf.Min(620, 14 * text.Length + 20), 0);
        pill.AddChild(lbl);
        _toasts.AddChild(pill);
        // Keeps at most three toasts by dropping the oldest first child. RemoveChild is needed
        // because a node that is only queued for freeing still counts as a child, so the loop
        // would otherwise never end.
        while (_toasts.GetChildCount() > 3)
        {
            var old = _toasts.GetChild(0);
            _toasts.RemoveChild(old);
            old.QueueFree();
        }

        // Starts fully transparent, fades in over 0.18 s, holds for the given seconds, fades out
        // over 0.4 s and then frees itself. With the default that is about 3.78 s in total.
        pill.Modulate = new Color(1, 1, 1, 0);
        var tw = pill.CreateTween();
        tw.TweenProperty(pill, "modulate:a", 1f, 0.18f);
        tw.TweenInterval(seconds);
        tw.TweenProperty(pill, "modulate:a", 0f, 0.4f);
        tw.TweenCallback(Callable.From(pill.QueueFree));
    }

    /// <summary>Flying reward: the new food pops big in the middle of the
    /// screen, then sails up to the wish card, which pops when it lands.</summary>
    public void Celebrate(string text, Texture2D? icon)
    {
        var box = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 2);
        if (icon != null)
        {
            var tile = Ui.IconTile(icon, 130, Ui.Paper);
            tile.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            box.AddChild(tile);
        }
        var label = Ui.Label(text.ToUpperInvariant(), 54, Ui.Gold, Ui.Title, 14, null, true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(label);
        _celebrate.AddChild(box);
        // Sizes the box to its combined minimum and offsets it by half that size, so it sits
        // centred on _celebrate's middle-of-screen origin. The centred pivot makes scaling grow
        // and shrink around that middle.
        var size = box.GetCombinedMinimumSize();
        box.Size = size;
        box.Position = -size / 2;
        box.PivotOffset = size / 2;
        box.Scale = Vector2.One * 0.3f;

        // Target position in _celebrate's local space that puts the box centre on the card's
        // centre. It is computed once here, so the card moving during the flight is not followed.
        var dest = _cardCache.GetGlobalRect().GetCenter() - _celebrate.GlobalPosition - size / 2;
        // Sequence: an elastic pop from 0.3 to full scale in 0.55 s, a 0.9 s hold, then movement
        // and a shrink to 0.25 run together for 0.45 s, and finally the box is freed and the card
        // pops.
        var tw = box.CreateTween();
        tw.TweenProperty(box, "scale", Vector2.One, 0.55f)
            .SetTrans(Tween.TransitionType.Elastic).SetEase(Tween.EaseType.Out);
        tw.TweenInterval(0.9f);
        tw.TweenProperty(box, "position", dest, 0.45f)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        tw.Parallel().TweenProperty(box, "scale", Vector2.One * 0.25f, 0.45f)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        tw.TweenCallback(Callable.From(() =>
        {
            box.QueueFree();
            Ui.Pop(_cardCache, 0.92f, 0.4f);
        }));
    }

    public void SetVisibleHud(bool visible) => _root.Visible = visible;

    public void Refresh(GameRoot game)
    {
        var clock = game.Clock;
        var tune = game.Tuning;
        var pig = game.Pig;
        var state = GameState.Instance;

        _minimap.Refresh(game);

        // The dial cache is redrawn only when Set reports a change.
        if (_dial.Set(clock.Hour, clock.CurrentScale)) _dialCache.Redraw();
        _springs.Set(pig.SpringLevel, pig.Crawling);
        _crawlPill.Visible = pig.Crawling;
        // Alpha pulses between 0.5 and 1.0 around 0.75, with a period of about 2π*160, roughly one
        // second.
        if (pig.Crawling)
            _crawlPill.Modulate = new Color(1, 1, 1,
                0.75f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 160.0f));

        RefreshPrompt(game, pig, state);

        // The toggle runs on the frame the action is first pressed, so holding the key does not
        // flicker the panel.
        if (Input.IsActionJustPressed("debug_ai")) _showJobs = !_showJobs;
        _jobs.Visible = _showJobs;

        _slowTimer -= (float)game.GetProcessDeltaTime();
        if (_slowTimer > 0) return;
        // Everything below runs at most four times a second.
        _slowTimer = 0.25f;

        // Picks a phase by comparing the hour against three tuning thresholds in order. Example:
        // with golden hour at 17.5 and the clock at 16.25, the difference of 1.25 hours shows as
        // "Golden hour in 1h15".
        _countdown.Text = clock.Hour < tune.GoldenHourStart
            ? "Golden hour in " + Hm(tune.GoldenHourStart - clock.Hour)
            : clock.Hour < tune.SunsetHour
                ? "GOLDEN HOUR! " + Hm(tune.SunsetHour - clock.Hour) + " left"
                : clock.Hour < tune.DragonHour
                    ? "Dragon in " + Hm(tune.DragonHour - clock.Hour) + "!"
                    : "The dragon is awake!";

        var pipe = state.FoodAssets;
        _dishName.Text = state.Food.Dish;
        // The ??= only assigns while the texture is still null, so icons appear as soon as assets
        // have them and are not replaced afterwards.
        _dishIcon.Texture ??= pipe.Dish.Icon;
        for (var i = 0; i < 4; i++)
        {
            var (row, icon, box) = _rows[i];
            if (i < 3) icon.Texture ??= pipe.Items[i].Icon;
            // The truffle row counts as done while the truffle is held and also once the dish
            // exists.
            var found = i < 3 ? state.IngredientFound[i] : state.HasTruffle || state.HasDish;
            box.Done = found;
            // Found rows are dimmed to 62% alpha, and the rest stay fully opaque.
            row.Modulate = found ? new Color(1, 1, 1, 0.62f) : Colors.White;
        }

        // There are three footer states: dish in hand, all ingredients plus truffle, or the
        // default instructions.
        _footer.Text = state.HasDish ? "Ready! Give it to Rosie at golden hour"
            : state.AllIngredients && state.HasTruffle ? "Everything! Cook it at home"
            : "then cook at home  \u25b8  gift at golden hour";
        var ready = state.HasDish || (state.AllIngredients && state.HasTruffle);
        if (ready != _footerReady)
        {
            _footerReady = ready;
            _footer.AddThemeColorOverride("font_color", ready ? Ui.Orange : Ui.Brown);
        }

        // The count of items whose model is not ready is shown only while at least one item's
        // status begins with "Tripo". Otherwise the line is blank.
        var pending = pipe.Items.Count(i => !i.ModelReady);
        _genStatus.Text = pending > 0 && pipe.Items.Any(i => i.Status.StartsWith("Tripo"))
            ? $"Tripo is preparing {pending} model{(pending > 1 ? "s" : "")}\u2026"
            : "";

        if (_showJobs) _jobs.Text = JobsText();

        // Joins the values the card shows into one string, and the card cache is redrawn only when
        // that string differs from the last one.
        var stamp = $"{state.IngredientCount}{state.IngredientFound[0]}{state.IngredientFound[1]}" +
                    $"{state.HasTruffle}{state.HasDish}|{_footer.Text}|{_genStatus.Text}" +
                    $"|{pipe.Items.Count(i => i.Icon != null)}|{_dishName.Text}";
        if (stamp != _cardStamp)
        {
            _cardStamp = stamp;
            _cardCache.Redraw();
        }
    }

    /// <summary>
    /// Prompt priority: "Stop" while busy; otherwise the focused object's own prompt if it gives
    /// one and input is enabled; otherwise "Dig" when nothing is focused, digging is possible, no
    /// dish is held, and the pig is either on the summit without the truffle or in the forest with
    /// ingredients still missing. An empty prompt hides the bar.
    /// </summary>
    private void RefreshPrompt(GameRoot game, PigController pig, GameState s)
    {
        var prompt = "";
        var focus = pig.Focus;
        if (pig.State == PigState.Busy) prompt = "Stop";
        else if (focus?.Prompt(pig) is { } custom && pig.InputEnabled) prompt = custom;
        else if (focus == null && pig.CanDig && pig.InputEnabled && !s.HasDish &&
                 ((game.PigOnSummit && !s.HasTruffle) || (game.PigInForest && !s.AllIngredients)))
            prompt = "Dig";
        _prompt.Visible = prompt.Length > 0;
        _promptText.Text = prompt;

        // -1 marks states with no progress and hides the meter. Dig and Busy show their own
        // progress values.
        var progress = pig.State switch
        {
            PigState.Dig => pig.DigProgress,
            PigState.Busy => pig.BusyProgress,
            _ => -1f
        };
        _progress.Visible = progress >= 0;
        if (progress >= 0) _progress.Value = progress;
    }

    /// <summary>
    /// Floors the hours to whole minutes and clamps negatives to zero. For example, 1.5 becomes 90
    /// and gives "1h30", 0.75 gives "45 min", and -0.2 gives "0 min".
    /// </summary>
    private static string Hm(float hours)
    {
        var total = Mathf.Max(0, Mathf.FloorToInt(hours * 60));
        return total >= 60 ? $"{total / 60}h{total % 60:00}" : total + " min";
    }

    /// <summary>
    /// Lists at most the ten most recent jobs, newest first, with state and service padded into
    /// columns. Running jobs show their percentage and all others show their detail text.
    /// </summary>
    private static string JobsText()
    {
        var gen = GenerationService.Instance;
        var text = new System.Text.StringBuilder(gen.Offline ? "AI jobs (OFFLINE)\n" : "AI jobs\n");
        foreach (var job in gen.Jobs.AsEnumerable().Reverse().Take(10))
            text.AppendLine($"{job.State,-8} {job.Service,-9} {job.Name}  {job.Seconds:0}s " +
                            $"{(job.State == AiJobState.Running ? $"{job.Progress * 100f:0}%" : job.Detail)}");
        return text.ToString();
    }
}
