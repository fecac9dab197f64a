/*
 * Builds a full-screen loading overlay with the day's dish, three pipeline food icons plus a
 * truffle, a progress bar with a hopping pig heading toward a friend sticker, a stage label and a
 * random tip. Callers report progress through Set, which only raises the target, while _Process
 * eases the drawn value toward it each frame and fills in icons as the food pipeline produces
 * them. ShowError turns the stage label into a red wrapped message, and Finish pushes progress to
 * full, fades out and frees the layer. _Ready must run before Set, ShowError or Finish, because
 * they dereference fields it creates.
 */
using Godot;

namespace RaltaFen.Game;

public partial class LoadingScreen : CanvasLayer
{
    Label? _stage;
    ProgressMeter? _bar;
    Control? _pig;
    Control? _track;
    Control? _root;
    /// <summary>
    /// _progress is the target set by Set, _shown is the eased value actually drawn, and _t is
    /// elapsed seconds that drive the hop animation.
    /// </summary>
    float _progress;
    float _shown;
    float _t;
    static readonly string[] Tips =
    {
        "Tip: Q sniffs out buried ingredients, the truffle and mud. Mushrooms only distract the pig!",
        "Tip: springs make the pig bounce twice as fast along the paths, but it can't dig with them.",
        "Tip: four springs and the pig topples over. Crawl to some mud to wash them off.",
        "Tip: cook at home, then give the dish to Rosie at golden hour (18:00-19:00).",
        "Tip: the dragon wakes at 19:30. Don't be late!"
    };

    /// <summary>
    /// One slot per pipeline item, holding the TextureRect inside each tile so _Process can fill
    /// its texture later.
    /// </summary>
    readonly TextureRect?[] _icons = new TextureRect?[3];

    public override void _Ready()
    {
        // The Stop mouse filter on the full-rect root keeps mouse input from reaching anything
        // drawn beneath the overlay.
        Layer = 50;
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        _root.AddChild(Ui.SkyBackground(_root));

        var box = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 18);
        Ui.Place(box, 0.5f, 0.5f, 0.5f, 0.5f, -420, -230, 420, 230);
        _root.AddChild(box);

        var title = Ui.Label("A Gift for Rosie", 64, new Color(1f, 0.56f, 0.7f), Ui.Title, 14, null, true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(title);

        var card = Ui.Card(Ui.Box(Ui.Paper, 28, 5, Ui.Ink, 8, 24));
        var sheet = new VBoxContainer();
        sheet.AddThemeConstantOverride("separation", 12);
        card.AddChild(sheet);
        box.AddChild(card);

        var gs = GameState.Instance;
        var dishLabel = Ui.Label("Today: " + gs.Food.Dish, 30, Ui.Ink, Ui.Title);
        dishLabel.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.AddChild(dishLabel);

        var icons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        icons.AddThemeConstantOverride("separation", 10);
        var pipe = gs.FoodAssets;
        // Indexing 0 to 2 expects Items to hold at least three entries; with a null pipe each tile
        // starts without an icon and _Process fills it later.
        for (int i = 0; i < 3; i++)
        {
            var tile = Ui.IconTile(pipe?.Items[i].Icon, 58, new Color(0.86f, 0.95f, 0.8f));
            // Relies on the tile's first child being its TextureRect.
            _icons[i] = (TextureRect)tile.GetChild(0);
            icons.AddChild(tile);
        }
        icons.AddChild(Ui.IconTile(Ui.Icon("truffle"), 58, new Color(0.93f, 0.86f, 0.8f)));
        sheet.AddChild(icons);

        _track = new Control { CustomMinimumSize = new Vector2(680, 70), MouseFilter = Control.MouseFilterEnum.Ignore };
        sheet.AddChild(_track);
        _bar = new ProgressMeter();
        Ui.Place(_bar, 0, 1, 1, 1, 30, -26, -40, -4);
        _track.AddChild(_bar);

        _pig = Sticker("pig_reference", 58f);
        _track.AddChild(_pig);
        var friend = Sticker("friend", 58f);
        friend.FlipH = true;
        // Pins the friend near the right end of the 680-wide track, at x = 628.
        friend.Position = new Vector2(_track.CustomMinimumSize.X - 52, -2);
        _track.AddChild(friend);

        _stage = Ui.Label("Packing the snacks…", 22, Ui.Brown, Ui.Bold);
        _stage.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.AddChild(_stage);

        // Randi modulo 5 picks a tip index from 0 to 4.
        var tip = Ui.Label(Tips[(int)(GD.Randi() % Tips.Length)], 18, Ui.Cream, Ui.Bold, 7, null, true);
        tip.HorizontalAlignment = HorizontalAlignment.Center;
        tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(tip);
    }

    static TextureRect Sticker(string image, float size)
    {
        var t = Ui.IconRect(Ui.Icon(image), size);
        t.Size = new Vector2(size, size);
        return t;
    }

    public void ShowError(string message)
    {
        _stage!.Text = message;
        _stage.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A 680 minimum width matches the track, giving the wrapped error text room to wrap.
        _stage.CustomMinimumSize = new Vector2(680, 0);
        _stage.AddThemeColorOverride("font_color", Ui.Red);
        _stage.AddThemeFontSizeOverride("font_size", 18);
    }

    public void Set(string next, float progress)
    {
        _stage!.Text = next + "…";
        // Max keeps the bar from moving backward: Set with 0.6 then with 0.4 leaves the target at
        // 0.6.
        _progress = Mathf.Max(_progress, progress);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // Each stage's food icon pops in as soon as the pipeline has made it.
        var pipe = GameState.Instance.FoodAssets;
        for (int i = 0; i < 3; i++)
        {
            var t = _icons[i];
            // The null-texture check makes each icon pop only once.
            if (t != null && t.Texture == null && pipe?.Items[i].Icon is { } icon)
            {
                t.Texture = icon;
                Ui.Pop(t.GetParent<Control>(), 0.30f, 0.5f);
            }
        }

        // Easing by 1 - e^(-6·delta) is frame-rate independent; at 60 fps the factor is about
        // 0.095, so each frame closes roughly 9.5% of the remaining gap.
        _shown = Mathf.Lerp(_shown, _progress, 1f - Mathf.Exp(-(float)delta * 6f));
        _bar!.Value = _shown;

        // |sin| bounces the pig up to 8 px; rotation shares the 9 rad/s phase, so it tilts by up
        // to 0.08 rad.
        float hop = Mathf.Abs(Mathf.Sin(_t * 9f)) * 8f;
        // The pig's x runs from 0 to 560 (680 - 120) as _shown goes from 0 to 1.
        _pig!.Position = new Vector2(Mathf.Lerp(0, _track!.CustomMinimumSize.X - 120, _shown), -2 - hop);
        _pig.PivotOffset = _pig.Size / 2f;
        _pig.Rotation = Mathf.Sin(_t * 9f) * 0.08f;
    }

    public override void _ExitTree() => GD.Print("[load] loading screen closed");

    public void Finish()
    {
        Set("Let's go", 1f);
        // The 0.25 s pause lets the bar ease toward full before the 0.45 s fade, then QueueFree
        // removes the layer and _ExitTree logs the close.
        var tw = _root!.CreateTween();
        tw.TweenInterval(0.25f);
        tw.TweenProperty(_root, "modulate:a", 0f, 0.45f);
        tw.TweenCallback(Callable.From(QueueFree));
    }
}
