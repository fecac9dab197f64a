/*
 * Builds a screen that drives AI asset generation for the game's baseline assets. A slot list on
 * the left switches among a model panel, a skies panel and a cinematics panel that share one area.
 * For a model slot, the prompt goes to the manifest and four concept images are generated in
 * parallel through Gen.Run. The user picks one concept and turns it into a GLB, which is previewed
 * in a separate 3D viewport at an adjustable yaw. Approving writes the model, its concept image
 * and a manifest entry. Per-slot state is reset in OnSlotSelected, and the async generators
 * compare a captured slot id before storing their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using RaltaFen.Ai;
using RaltaFen.Game;

namespace RaltaFen.Tools;

/// <summary>
/// The asset lab.
///
/// Per slot: type a prompt (styled by the single shared suffix), generate 4 concepts,
/// edit the selected concept ("shorter legs, rounder ears"), pick one, Tripo turns it
/// into a low-poly GLB, you spin it to the game's forward axis (blue arrow) and
/// Approve: the model, its concept image and the prompt go into assets/baseline/ and
/// the manifest. Approving the pig saves the pig reference image that pig-derived
/// generations follow.
/// </summary>
public partial class AssetLab : Control
{
    /// <summary>
    /// Callers here treat a null result from Gen.Run as failure and read the job's Detail for the
    /// reason; every generation below goes through this shared instance.
    /// </summary>
    private static GenerationService Gen => GenerationService.Instance;

    /// <summary>
    /// Overwritten by OnSlotSelected during _Ready. Async methods copy it before awaiting and
    /// compare afterwards, so results for an abandoned slot are dropped.
    /// </summary>
    private string _slotId = "pig";
    /// <summary>
    /// Index into _concepts of the picked card, or -1 when none is picked. It is reset on every
    /// slot change and gates EditSelected and MakeModel.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Bytes of the model in the preview, set by MakeModel or RigPig and cleared on slot change.
    /// ShowModel and Approve return early while it is null.
    /// </summary>
    private byte[] _glb;
    /// <summary>
    /// Tripo task id of the latest generated model. It is written as model_task on approval, and
    /// RigPig falls back to it when the manifest has none.
    /// </summary>
    private string _modelTask;
    /// <summary>
    /// Degrees, kept in [0, 360) by the Rotate button: 270 + 90 = 360, which PosMod turns into 0.
    /// It is loaded from AssetLibrary.YawFor on slot change and saved on approval.
    /// </summary>
    private float _yaw;

    /// <summary>
    /// Holds exactly four cards, created once in BuildModelPanel. A card's list index matches its
    /// grid position and the index passed to GenerateConcept.
    /// </summary>
    private readonly List<Concept> _concepts = [];
    private ItemList _slots;
    private LineEdit _prompt, _edit, _style;
    private Label _slotTitle, _credits, _hint;
    private RichTextLabel _log;
    private Node3D _previewPivot;
    private Camera3D _previewCam;
    private Button _make3d, _approve, _rig;
    private Control _modelPanel, _skyPanel, _cinePanel;

    // Skies (World Labs) and cinematics (PixVerse) panel state.
    private readonly Dictionary<string, (LineEdit Prompt, TextureRect Preview, Label Status)> _skyRows = [];
    /// <summary>
    /// Keyed by the clip's file name (for example "intro"), which is also the base name of the .mp4
    /// and .ogv written for it.
    /// </summary>
    private readonly Dictionary<string, (LineEdit Prompt, Label Status)> _clipRows = [];
    /// <summary>
    /// Item 0 maps to marble-1.0-draft and item 1 to marble-1.1 in GenerateSky.
    /// </summary>
    private OptionButton _skyModel;
    private VideoStreamPlayer _clipPlayer;

    /// <summary>
    /// Builds the whole UI in code, then selects the first slot and starts the credit query.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        var bg = new ColorRect { Color = new Color(0.11f, 0.1f, 0.16f) };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        var root = new VBoxContainer();
        Hud.Place(root, 0, 0, 1, 1, 16f, 12f, -16f, -12f);
        root.AddThemeConstantOverride("separation", 10);
        AddChild(root);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 16);
        top.AddChild(Label("Asset Lab · baseline for “A Gift for ___”", 26, new Color(1f, 0.9f, 0.7f)));
        top.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _credits = Label("credits: …", 16, new Color(0.7f, 1f, 0.8f));
        top.AddChild(_credits);
        var refresh = new Button { Text = "Refresh credits" };
        // The returned task is discarded. RefreshCredits catches each service's exception itself,
        // so a failed query only logs.
        refresh.Pressed += () => _ = RefreshCredits();
        top.AddChild(refresh);
        root.AddChild(top);

        // Shared style suffix.
        var styleRow = new HBoxContainer();
        styleRow.AddChild(Label("Shared style suffix:", 16, Colors.White));
        _style = new LineEdit { Text = AssetLibrary.Style, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _style.TextSubmitted += _ =>
        {
            // The style reaches the manifest only when Enter is pressed in the box; an edit
            // without Enter stays on screen only.
            BaselineService.UpdateManifest(m => m["style"] = _style.Text);
            Log("style saved: " + _style.Text);
        };
        styleRow.AddChild(_style);
        root.AddChild(styleRow);

        var main = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        main.AddThemeConstantOverride("separation", 12);
        root.AddChild(main);

        // Left: slot list.
        _slots = new ItemList { CustomMinimumSize = new Vector2(250, 0), SizeFlagsVertical = SizeFlags.ExpandFill };
        _slots.AddThemeFontSizeOverride("font_size", 17);
        main.AddChild(_slots);
        _slots.ItemSelected += OnSlotSelected;

        // Right: concept grid + preview + log.
        var right = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        main.AddChild(right);
        // A plain Control lets the three panels overlap at full size, so their Visible flags alone
        // decide which one shows.
        var stack = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        right.AddChild(stack);
        _modelPanel = BuildModelPanel();
        _skyPanel = BuildSkyPanel();
        _cinePanel = BuildCinePanel();
        foreach (var p in new Control[] { _modelPanel, _skyPanel, _cinePanel })
        {
            p.SetAnchorsPreset(LayoutPreset.FullRect);
            stack.AddChild(p);
        }

        // BBCode is off so brackets in messages, such as the edit prompt's image[1], appear
        // literally.
        _log = new RichTextLabel { CustomMinimumSize = new Vector2(0, 130), ScrollFollowing = true, BbcodeEnabled = false };
        _log.AddThemeFontSizeOverride("normal_font_size", 14);
        root.AddChild(_log);

        // Order matters here. The panels and cards must exist before OnSlotSelected toggles and
        // clears them, and the list must be filled before Select(0).
        RefreshSlotList();
        _slots.Select(0);
        // ItemList.Select does not emit ItemSelected, so the handler is called directly to load
        // the first slot.
        OnSlotSelected(0);
        _ = RefreshCredits();
        Log(Gen.Tripo.HasKey ? "Tripo key found." : "TRIPO_API_KEY missing: model generation disabled.");
        DevShot.AttachIfRequested(this);
    }

    // ---- model slots -------------------------------------------------------

    private Control BuildModelPanel()
    {
        // Lays out the prompt row, the 2x2 concept grid with its edit row, and the preview column.
        // Make 3D, Approve and Rig start disabled and are enabled by selection, model generation
        // and approval.
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        _slotTitle = Label("", 22, new Color(1f, 0.85f, 0.6f));
        col.AddChild(_slotTitle);
        _hint = Label("", 14, new Color(1, 1, 1, 0.7f));
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_hint);

        var promptRow = new HBoxContainer();
        promptRow.AddChild(Label("Prompt:", 16, Colors.White));
        _prompt = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        promptRow.AddChild(_prompt);
        var gen = new Button { Text = "Generate 4 concepts" };
        gen.Pressed += () => _ = GenerateConcepts();
        promptRow.AddChild(gen);
        col.AddChild(promptRow);

        var row = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 12);
        col.AddChild(row);

        // 2x2 concept grid.
        var grid = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var cards = new GridContainer { Columns = 2 };
        cards.AddThemeConstantOverride("h_separation", 8);
        cards.AddThemeConstantOverride("v_separation", 8);
        for (int i = 0; i < 4; i++)
        {
            // The for variable is shared across iterations, so this copy gives each Pressed lambda
            // its own card index instead of the final value 4.
            int index = i;
            var card = new VBoxContainer();
            var image = new TextureButton
            {
                CustomMinimumSize = new Vector2(230, 230),
                IgnoreTextureSize = true,
                StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
                ToggleMode = true,
            };
            // Toggle mode would let several cards stay pressed; SelectConcept resets them so at
            // most one stays down.
            image.Pressed += () => SelectConcept(index);
            var panel = new PanelContainer();
            panel.AddChild(image);
            card.AddChild(panel);
            var label = Label($"concept {i + 1}", 13, new Color(1, 1, 1, 0.7f));
            card.AddChild(label);
            cards.AddChild(card);
            _concepts.Add(new Concept { Button = image, Label = label });
        }
        grid.AddChild(cards);

        var editRow = new HBoxContainer();
        _edit = new LineEdit { PlaceholderText = "Edit the selected concept (e.g. 'rounder ears, lighter pink')", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        editRow.AddChild(_edit);
        var editBtn = new Button { Text = "Edit → 4 variants" };
        editBtn.Pressed += () => _ = EditSelected();
        editRow.AddChild(editBtn);
        grid.AddChild(editRow);

        row.AddChild(grid);

        // Preview column.
        var preview = new VBoxContainer { CustomMinimumSize = new Vector2(420, 0) };
        var viewport = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(420, 380) };
        // OwnWorld3D keeps the preview's light, environment and models out of any other 3D world
        // in the scene.
        var vp = new SubViewport { OwnWorld3D = true, Size = new Vector2I(420, 380) };
        viewport.AddChild(vp);
        BuildPreviewWorld(vp);
        preview.AddChild(viewport);

        var previewButtons = new HBoxContainer();
        _make3d = new Button { Text = "Make 3D from selected", Disabled = true };
        _make3d.Pressed += () => _ = MakeModel();
        previewButtons.AddChild(_make3d);
        var turn = new Button { Text = "Rotate 90°" };
        // ShowModel rebuilds the GLB at the new yaw. Before a model exists it returns at once, so
        // only the angle changes and the placeholder from OnSlotSelected keeps its pose.
        turn.Pressed += () => { _yaw = Mathf.PosMod(_yaw + 90f, 360f); ShowModel(); };
        previewButtons.AddChild(turn);
        preview.AddChild(previewButtons);

        var finish = new HBoxContainer();
        _approve = new Button { Text = "Approve for the game", Disabled = true };
        _approve.Pressed += Approve;
        finish.AddChild(_approve);
        _rig = new Button { Text = "Rig + walk (pig)", Disabled = true };
        _rig.Pressed += () => _ = RigPig();
        finish.AddChild(_rig);
        preview.AddChild(finish);
        preview.AddChild(Label(
            "The blue arrow shows the game's forward: rotate until the face points along it.",
            13, new Color(1, 1, 1, 0.6f)));
        row.AddChild(preview);

        return col;
    }

    /// <summary>
    /// Fills the viewport with an environment, a light, the camera, the pivot that holds the
    /// current model, a forward arrow and a ground disc. Only the pivot's children change later.
    /// </summary>
    private void BuildPreviewWorld(SubViewport vp)
    {
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.22f, 0.2f, 0.3f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.8f, 0.8f, 0.9f),
            AmbientLightEnergy = 0.6f,
        };
        vp.AddChild(new WorldEnvironment { Environment = env });
        var light = new DirectionalLight3D { RotationDegrees = new Vector3(-45f, 30f, 0f), LightEnergy = 1.1f };
        vp.AddChild(light);
        _previewCam = new Camera3D { Fov = 35f };
        vp.AddChild(_previewCam);
        _previewPivot = new Node3D();
        vp.AddChild(_previewPivot);

        // Blue arrow marking the game's forward (-Z).
        var arrow = new MeshInstance3D
        {
            Mesh = new PrismMesh { Size = new Vector3(0.25f, 0.5f, 0.02f) },
            MaterialOverride = Placeholders.Mat(new Color(0.2f, 0.6f, 1f)),
            RotationDegrees = new Vector3(-90f, 0f, 0f),
            Position = new Vector3(0f, 0.01f, -0.9f),
        };
        // The prism's apex starts at +Y, and the -90° turn about X swings it to -Z. At z = -0.9 it
        // lies just inside the 1.1-radius disc, pointing along the game's forward.
        vp.AddChild(arrow);

        // Ground disc.
        var disc = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 1.1f, BottomRadius = 1.1f, Height = 0.02f },
            MaterialOverride = Placeholders.Mat(new Color(0.35f, 0.33f, 0.45f)),
            Position = new Vector3(0f, -0.01f, 0f),
        };
        vp.AddChild(disc);
        // Frames a one-unit-tall subject until a slot supplies its own height.
        FrameCamera(1f);
    }

    private void FrameCamera(float height)
    {
        // The distance is at least 2.4 and grows with height. For height 1, dist is 2.6 and the
        // camera sits at (-1.43, 1.5, -2.21), aimed at (0, 0.45, 0), so it sees the model's -Z
        // front from above and to the side.
        float dist = Mathf.Max(2.4f, height * 2.6f);
        _previewCam.LookAtFromPosition(
            new Vector3(-dist * 0.55f, height * 0.9f + 0.6f, -dist * 0.85f),
            new Vector3(0f, height * 0.45f, 0f),
            Vector3.Up);
    }

    // ---- skies -------------------------------------------------------------

    private Control BuildSkyPanel()
    {
        // One row is built per BaselineService.SkyPrompts entry, each with a preview, an editable
        // prompt, a status label and its own Generate button.
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        col.AddChild(Label("Skies · World Labs (equirectangular panoramas → sky, lighting mood, vistas)",
            22, new Color(1f, 0.85f, 0.6f)));

        var modelRow = new HBoxContainer();
        modelRow.AddChild(Label("Model:", 16, Colors.White));
        _skyModel = new OptionButton();
        _skyModel.AddItem("marble-1.0-draft (≈230 credits, fast)");
        _skyModel.AddItem("marble-1.1 (≈1580 credits, ~5 min)");
        modelRow.AddChild(_skyModel);
        col.AddChild(modelRow);

        foreach (var (name, fallback) in BaselineService.SkyPrompts)
        {
            // A prompt stored in the manifest under skies/name/prompt wins over the built-in
            // fallback text.
            string stored = AiHttp.Str(AssetLibrary.Manifest, "skies", name, "prompt");
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);

            var preview = new TextureRect
            {
                CustomMinimumSize = new Vector2(360, 180),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            };
            row.AddChild(preview);

            var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            right.AddChild(Label(name.ToUpperInvariant(), 18, Colors.White));
            var prompt = new LineEdit { Text = stored ?? fallback, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            right.AddChild(prompt);
            var status = Label("", 14, new Color(0.7f, 1f, 0.8f));
            right.AddChild(status);
            var go = new Button { Text = "Generate " + name + " sky" };
            go.Pressed += () => _ = GenerateSky(name);
            right.AddChild(go);
            row.AddChild(right);

            col.AddChild(row);
            // Stored by sky name so GenerateSky and RefreshSkyPreviews can reach the row's
            // controls.
            _skyRows[name] = (prompt, preview, status);
        }

        // Shows any panoramas already on disk as soon as the panel is built.
        RefreshSkyPreviews();
        return col;
    }

    // ---- cinematics --------------------------------------------------------

    private Control BuildCinePanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        col.AddChild(Label("Cinematics · PixVerse (pre-generated clips; the golden-hour and dragon clips are also made live in-game)",
            20, new Color(1f, 0.85f, 0.6f)));

        // Each entry holds the file base name, the card title and the default prompt. These
        // prompts are not read from the manifest, so edits last only for the session.
        var clips = new[]
        {
            ("intro", "Intro (from the day sky)", "Slow camera flight over a cheerful cartoon valley at dawn, a tall rocky mountain, soft clouds, peaceful"),
            ("dragon", "Fallback dragon night", "A big cartoon dragon swoops down from the dark night sky toward a small pig, playful and dramatic"),
            ("ending_gift", "Fallback golden-hour gift", "Two cute cartoon pigs hug and share a gift in warm golden hour light, hearts float up, gentle camera push-in"),
        };
        foreach (var (file, title, fallback) in clips)
        {
            var card = new VBoxContainer();
            card.AddChild(Label(title, 17, Colors.White));
            var row = new HBoxContainer();
            var prompt = new LineEdit { Text = fallback, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddChild(prompt);
            var go = new Button { Text = "Generate" };
            go.Pressed += () => _ = GenerateClip(file);
            row.AddChild(go);
            var play = new Button { Text = "Play" };
            play.Pressed += () => PlayClip(file);
            row.AddChild(play);
            card.AddChild(row);
            // Only the .ogv is checked, because that is the file PlayClip loads.
            var status = Label(File.Exists(BaselineService.Abs("res://assets/video/" + file + ".ogv"))
                ? "saved" : "not generated", 14, new Color(0.7f, 1f, 0.8f));
            card.AddChild(status);
            col.AddChild(card);
            _clipRows[file] = (prompt, status);
        }

        _clipPlayer = new VideoStreamPlayer { CustomMinimumSize = new Vector2(480, 270), Expand = true };
        col.AddChild(_clipPlayer);
        return col;
    }

    // ---- list + selection --------------------------------------------------

    private void RefreshSlotList()
    {
        // The current selection survives the rebuild; FirstOrDefault(-1) yields -1 when nothing is
        // selected.
        int sel = _slots.GetSelectedItems().FirstOrDefault(-1);
        _slots.Clear();
        foreach (var slot in AssetLibrary.Slots.Values)
        {
            bool has = AssetLibrary.HasGenerated(slot.Id);
            _slots.AddItem((has ? "✓ " : "· ") + slot.Label);
        }
        // These two items sit at index Slots.Count and Slots.Count + 1, which OnSlotSelected
        // relies on to pick the sky and cinematics panels.
        _slots.AddItem("☁ Skies (World Labs)");
        _slots.AddItem("🎬 Cinematics (PixVerse)");
        // Select does not raise ItemSelected, so the rebuild leaves the visible panel and its
        // state as they are.
        if (sel >= 0) _slots.Select(sel);
    }

    private void OnSlotSelected(long index)
    {
        // Indexes below the slot count are model slots. With 5 model slots, index 5 shows skies
        // and index 6 shows cinematics, and both return before any model state is touched.
        int modelCount = AssetLibrary.Slots.Count;
        _modelPanel.Visible = index < modelCount;
        _skyPanel.Visible = index == modelCount;
        _cinePanel.Visible = index == modelCount + 1;
        if (index >= modelCount) return;

        // Values is enumerated in the same order RefreshSlotList used, so the list index maps back
        // to the same slot.
        var slot = AssetLibrary.Slots.Values.ElementAt((int)index);
        _slotId = slot.Id;
        _slotTitle.Text = slot.Label;
        // A prompt saved in the manifest wins over the slot's default prompt.
        _prompt.Text = AiHttp.Str(AssetLibrary.SlotEntry(slot.Id), "prompt") ?? slot.Prompt;
        _hint.Text = slot.Id == "pig"
            ? "Choose the pig's look: generate concepts, iterate with edits, then make it 3D. Its image becomes the reference for the friend and every pig-derived generation."
            : slot.DerivedFromPig
                ? "Generated from the approved pig image (same character style)."
                : "Keep prompts minimal: one object, few elements (Tripo tip). The shared style suffix is added automatically.";

        // Clears everything tied to the previous slot so a concept, model or task id cannot be
        // approved under this one.
        _selected = -1;
        _glb = null;
        _modelTask = null;
        _yaw = AssetLibrary.YawFor(slot.Id);
        foreach (var c in _concepts)
        {
            c.Url = null; c.Png = null;
            c.Button.TextureNormal = null;
            c.Button.ButtonPressed = false;
            c.Label.Text = "—";
        }
        _make3d.Disabled = true;
        _approve.Disabled = true;
        // Rigging is offered only on the pig slot, and only once a pig model has been generated.
        _rig.Disabled = slot.Id != "pig" || !AssetLibrary.HasGenerated("pig");

        // The approved concept shows on card 0 as an image only. Its Url stays null, so
        // SelectConcept refuses it and it cannot be edited or made 3D again.
        string path = BaselineService.Abs("res://assets/baseline/" + slot.Id + ".png");
        if (File.Exists(path) && Image.LoadFromFile(path) is { } saved)
        {
            _concepts[0].Button.TextureNormal = ImageTexture.CreateFromImage(saved);
            _concepts[0].Label.Text = "approved concept";
        }
        ClearPreview();
        // The pivot shows the slot's current asset from AssetLibrary until a newly generated model
        // replaces it.
        var node = AssetLibrary.Instantiate(slot.Id, 0)!;
        _previewPivot.AddChild(node);
        FrameCamera(AssetLibrary.HeightFor(slot.Id));
    }

    // ---- generation --------------------------------------------------------

    private string FullPrompt(string prompt) => prompt + ", " + _style.Text;

    private async Task GenerateConcepts()
    {
        // The prompt is written to the slot's manifest entry before any request, so it persists
        // even when generation fails. A missing entry is created.
        var slot = AssetLibrary.Slots[_slotId];
        string prompt = _prompt.Text.Trim();
        BaselineService.UpdateManifest(m =>
        {
            var slots = (JsonObject)m["slots"]!;
            var e = slots[_slotId] as JsonObject ?? new JsonObject();
            e["prompt"] = prompt;
            slots[_slotId] = e;
        });
        bool usePig = slot.DerivedFromPig;
        Log(slot.Label + ": generating 4 concepts…");
        // Style references are uploaded with a 60-second limit. A null result becomes an empty
        // list, so the concepts are still generated without references.
        List<TripoFile> refs = await Gen.Run("Upload style references", "Tripo",
            (job, ct) => BaselineService.StyleReferences(usePig, ct),
            TimeSpan.FromSeconds(60)) ?? [];
        bool hasStyle = File.Exists(BaselineService.Abs("res://assets/baseline/style_reference.png"));
        // The pig flag is set only when refs hold more than the style image alone. With a style
        // file, refs.Count 1 gives false and 2 gives true; without one, 1 already gives true.
        string full = BaselineService.ConceptPrompt(prompt, hasStyle, usePig && refs.Count > (hasStyle ? 1 : 0));
        // All four cards start at once with the same prompt and references, and each fills its own
        // card as it finishes.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(i =>
            GenerateConcept(i, ct => BaselineService.ConceptImage(full, refs, ct))));
    }

    private async Task EditSelected()
    {
        // Editing needs a selected card that holds image bytes.
        if (_selected < 0 || _concepts[_selected].Png == null) { Log("Select a concept first."); return; }
        string instruction = _edit.Text.Trim();
        if (instruction.Length == 0) { Log("Type an edit instruction."); return; }
        Log($"Editing concept {_selected + 1}: {instruction}");
        // The source bytes are taken before any await, so picking another card mid-edit does not
        // change what is edited.
        byte[] source = _concepts[_selected].Png;
        await Task.WhenAll(Enumerable.Range(0, 4).Select(i =>
            GenerateConcept(i, async ct =>
            {
                var token = await Gen.Tripo.UploadImage(source, "concept.png", ct);
                return await BaselineService.ConceptImage(
                    instruction + ". Keep everything else in image[1] the same. Plain white background.",
                    [token], ct);
            })));
    }

    private async Task GenerateConcept(int index, Func<CancellationToken, Task<(string Url, byte[] Bytes)>> make)
    {
        // The card and the slot id are captured so the result can be matched to the slot it was
        // made for.
        var c = _concepts[index];
        string slotId = _slotId;
        c.Label.Text = "generating…";
        c.Button.TextureNormal = null;
        // Each concept runs as its own job with a three-minute limit.
        var result = await Gen.Run($"{_slotId} concept {index + 1}", "Tripo",
            (job, ct) => make(ct), TimeSpan.FromMinutes(3));
        // A concept for a slot that is no longer selected stays off the new slot's cards.
        if (_slotId != slotId) return;
        if (result.Bytes == null)
        {
            c.Label.Text = "failed (see log)";
            // The failure detail comes from the most recent job whose name ends with this card's
            // "concept N".
            Log($"concept {index + 1} failed: {Gen.Jobs.LastOrDefault(j => j.Name.EndsWith($"concept {index + 1}"))?.Detail}");
            return;
        }
        c.Url = result.Url;
        c.Png = result.Bytes;
        var img = new Image();
        // Results may be PNG, JPEG or WebP; each decode that fails hands the same buffer to the
        // next.
        if (img.LoadPngFromBuffer(c.Png) != Error.Ok && img.LoadJpgFromBuffer(c.Png) != Error.Ok) img.LoadWebpFromBuffer(c.Png);
        // Only after the bytes are stored does the card get its Url, which makes it selectable in
        // SelectConcept.
        c.Button.TextureNormal = ImageTexture.CreateFromImage(img);
        c.Label.Text = $"concept {index + 1}";
    }

    private void SelectConcept(int index)
    {
        // Empty, failed or approved-only cards have no Url; their toggle is undone and the
        // selection stays as it was.
        if (_concepts[index].Url == null) { _concepts[index].Button.ButtonPressed = false; return; }
        _selected = index;
        // Forces exactly one pressed card, undoing the toggle state of the others.
        for (int i = 0; i < _concepts.Count; i++) _concepts[i].Button.ButtonPressed = i == index;
        _make3d.Disabled = false;
        Log($"Selected concept {index + 1}.");
    }

    private async Task MakeModel()
    {
        if (_selected < 0) return;
        var concept = _concepts[_selected];
        // Disabled while the job runs, so a second press cannot start a duplicate model.
        _make3d.Disabled = true;
        Log("Making the 3D model (Tripo P1 low-poly)…");
        string slotId = _slotId;
        // The face limit and the concept are read before awaiting, so they belong to the slot that
        // started the job.
        int faceLimit = BaselineService.FaceLimit(_slotId);
        // The concept is uploaded and turned into a model inside one job with an 11-minute limit,
        // and the service's progress is forwarded to the job.
        var result = await Gen.Run(_slotId + " 3D model", "Tripo", async (job, ct) =>
        {
            var token = await Gen.Tripo.UploadImage(concept.Png, "concept.png", ct);
            return await BaselineService.Model(token, faceLimit, ct, p => job.Progress = p);
        }, TimeSpan.FromMinutes(11));
        // Re-enabled on success and failure alike, so the user can retry.
        _make3d.Disabled = false;
        if (result.Bytes == null) { Log("3D generation failed (see log)."); return; }
        // A model for a slot that is no longer selected is not kept, so it can't be approved under
        // another slot.
        if (_slotId != slotId) { Log($"3D model for {slotId} dropped: another slot is selected."); return; }
        // The task id is kept for the manifest and for RigPig.
        _modelTask = result.Id;
        _glb = result.Bytes;
        ShowModel();
        _approve.Disabled = false;
        Log($"3D model ready ({_glb.Length / 1024} KB). Rotate if needed, then approve.");
    }

    private void ShowModel()
    {
        // Does nothing until a model has been generated or rigged.
        if (_glb == null) return;
        ClearPreview();
        var gltf = GlbLoader.LoadBuffer(_glb);
        if (gltf == null) { Log("Could not load the GLB."); return; }
        float height = AssetLibrary.HeightFor(_slotId);
        // Fit scales the model to the slot's height and applies the current yaw, and the camera is
        // reframed to match.
        _previewPivot.AddChild(GlbLoader.Fit(gltf, height, _yaw, "ModelPivot"));
        FrameCamera(height);

        var player = GlbLoader.FindAnimationPlayer(gltf);
        // The first animation other than RESET is played, which is how the rigged pig's walk
        // appears.
        string clip = player?.GetAnimationList().FirstOrDefault(a => a != "RESET");
        if (clip != null) player.Play(clip);
    }

    private void ClearPreview()
    {
        // QueueFree frees the nodes at the end of the frame, so the old model is gone before the
        // next one is drawn.
        foreach (Node child in _previewPivot.GetChildren()) child.QueueFree();
    }

    private void Approve()
    {
        if (_glb == null) return;
        var slot = AssetLibrary.Slots[_slotId];
        // The slot's model path from AssetLibrary is overwritten, and its folder is created if
        // missing.
        string modelPath = BaselineService.Abs(AssetLibrary.PathFor(slot.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);
        File.WriteAllBytes(modelPath, _glb);

        string conceptPath = null;
        // The concept image is saved only when a selected card holds bytes. Approving the pig also
        // writes the reference image that pig-derived generations use.
        if (_selected >= 0 && _concepts[_selected].Png != null)
        {
            conceptPath = BaselineService.Abs("res://assets/baseline/" + slot.Id + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(conceptPath)!);
            SavePng(_concepts[_selected].Png, conceptPath);
            if (slot.Id == "pig") SavePng(_concepts[_selected].Png, BaselineService.Abs("res://assets/baseline/pig_reference.png"));
        }

        BaselineService.UpdateManifest(m =>
        {
            var slots = (JsonObject)m["slots"]!;
            var e = slots[slot.Id] as JsonObject ?? new JsonObject();
            e["prompt"] = _prompt.Text.Trim();
            // The card's result URL is stored here, or null when no card is selected.
            e["concept_task"] = _selected >= 0 ? _concepts[_selected].Url : null;
            e["model_task"] = _modelTask;
            e["yaw"] = _yaw;
            e["height"] = AssetLibrary.HeightFor(slot.Id);
            // The "s" format gives a sortable local timestamp without a time zone.
            e["approved_at"] = DateTime.Now.ToString("s");
            slots[slot.Id] = e;
        });
        Log("Approved " + slot.Label + " → " + AssetLibrary.PathFor(slot.Id));
        if (slot.Id == "pig")
        {
            _rig.Disabled = false;
            Log("Pig reference image saved: the friend and derived assets will follow this look.");
        }
        // The rebuild turns the slot's marker into a check mark.
        RefreshSlotList();
    }

    /// <summary>
    /// Writes image bytes as PNG: concept images may arrive as JPEG or WebP and their
    /// .png name would make later loads fail silently.
    /// </summary>
    private static void SavePng(byte[] bytes, string path)
    {
        var img = new Image();
        if (img.LoadPngFromBuffer(bytes) != Error.Ok && img.LoadJpgFromBuffer(bytes) != Error.Ok
            && img.LoadWebpFromBuffer(bytes) != Error.Ok)
        {
            // Bytes that no decoder accepts are still written unchanged under the .png name rather
            // than dropped.
            File.WriteAllBytes(path, bytes);
            return;
        }
        img.SavePng(path);
    }

    private async Task RigPig()
    {
        // The approved pig's model task, saved in the manifest at approval, comes first, so a newer
        // model that was not approved is never rigged over the approved pig.
        string modelTask = AiHttp.Str(AssetLibrary.SlotEntry("pig"), "model_task")
            ?? _modelTask;
        // Without an approved or freshly generated model there is no task to rig.
        if (modelTask == null) { Log("Approve a generated pig first."); return; }
        _rig.Disabled = true;
        Log("Rigging the pig (quadruped) and adding the walk animation…");
        // The rig task and the walk retarget run in sequence inside one 12-minute job.
        byte[] glb = await Gen.Run("Pig rig + walk", "Tripo", async (job, ct) =>
        {
            string rigTask = await Gen.Tripo.Rig(modelTask, "quadruped", ct);
            // The rig wait fills progress 0 to 0.5 and the retarget wait fills 0.5 to 1. For
            // example, retarget progress 0.4 shows as 0.7.
            await Gen.Tripo.WaitForTask(rigTask, p => job.Progress = p * 0.5f, TimeSpan.FromMinutes(6), ct);
            string animTask = await Gen.Tripo.Retarget(rigTask, "preset:quadruped:walk", ct);
            var done = await Gen.Tripo.WaitForTask(animTask, p => job.Progress = 0.5f + p * 0.5f, TimeSpan.FromMinutes(6), ct);
            // Throwing lets Run record the job as failed, which turns the result into null below.
            string url = TripoClient.OutputUrl(done) ?? throw new AiException("Tripo", "no animated model url", 0);
            return await AiHttp.Download("Tripo", url, ct);
        }, TimeSpan.FromMinutes(12));
        _rig.Disabled = false;
        if (glb == null) { Log("Rigging failed (see log). The static pig stays approved."); return; }
        _glb = glb;
        // The rigged GLB replaces the approved pig file directly, without going through Approve.
        File.WriteAllBytes(BaselineService.Abs(AssetLibrary.PathFor("pig")), glb);
        // Marks the pig's manifest entry as rigged, which needs that entry to exist from an
        // earlier approval.
        BaselineService.UpdateManifest(m => ((JsonObject)m["slots"]!)["pig"]!["rigged"] = true);
        ShowModel();
        Log("Pig rigged with a walk cycle and saved.");
    }

    // ---- sky generation ----------------------------------------------------

    private async Task GenerateSky(string name)
    {
        var row = _skyRows[name];
        // Any selection other than item 1 uses the draft model.
        string model = _skyModel.Selected == 1 ? "marble-1.1" : "marble-1.0-draft";
        row.Status.Text = "starting…";
        // The service reports progress through the callback into the row's status. It returns the
        // saved file's path, or null on failure.
        string path = await BaselineService.GenerateSky(name, row.Prompt.Text.Trim(), model,
            s => row.Status.Text = s);
        row.Status.Text = path != null ? "saved " + Path.GetFileName(path) : "failed (see log)";
        RefreshSkyPreviews();
    }

    private void RefreshSkyPreviews()
    {
        foreach (var (name, row) in _skyRows)
        {
            // The first existing file in png, jpg, webp order is shown for each sky.
            foreach (string ext in new[] { "png", "jpg", "webp" })
            {
                string p = BaselineService.Abs("res://assets/generated/sky_" + name + "." + ext);
                if (!File.Exists(p) || Image.LoadFromFile(p) is not { } img) continue;
                row.Preview.Texture = ImageTexture.CreateFromImage(img);
                // The status is filled only when empty, so a "saved …" message from GenerateSky is
                // not overwritten.
                if (row.Status.Text.Length == 0) row.Status.Text = "current: sky_" + name + "." + ext;
                break;
            }
        }
    }

    // ---- cinematic generation ----------------------------------------------

    private async Task GenerateClip(string file)
    {
        var row = _clipRows[file];
        row.Status.Text = "generating…";
        string prompt = row.Prompt.Text.Trim();
        string path = await Gen.Run("Clip " + file, "PixVerse", async (job, ct) =>
        {
            // The still is built inside the job, so it uses the day sky as it is on disk when the
            // clip starts.
            byte[] still = FindSkyStill();
            long videoId;
            // Only the intro is animated from the day-sky still, and only when that still exists;
            // other clips, and the intro without a still, use text-to-video.
            if (file == "intro" && still != null)
            {
                long imgId = await Gen.PixVerse.UploadImage(still, "intro.png", ct);
                videoId = await Gen.PixVerse.ImageToVideo(imgId, prompt, null, "v6", 5, "540p", ct);
            }
            else
                videoId = await Gen.PixVerse.TextToVideo(prompt, null, "v6", 5, "540p", "16:9", ct);
            // Progress moves to 0.2 once the video is submitted, before the wait.
            job.Progress = 0.2f;
            string url = await Gen.PixVerse.WaitForVideo(videoId, TimeSpan.FromMinutes(6), ct);
            byte[] mp4 = await AiHttp.Download("PixVerse", url, ct);
            string mp4Path = BaselineService.Abs("res://assets/video/" + file + ".mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(mp4Path)!);
            // The downloaded .mp4 is kept next to the .ogv that the transcode produces.
            File.WriteAllBytes(mp4Path, mp4);
            // The .ogv path becomes the job's result. A null transcode throws so the job is
            // recorded as failed.
            return await VideoTranscoder.ToOgv(mp4Path,
                BaselineService.Abs("res://assets/video/" + file + ".ogv"), ct)
                ?? throw new AiException("ffmpeg", "transcode failed", 0);
        }, TimeSpan.FromMinutes(7));
        row.Status.Text = path != null ? "saved" : "failed (see log)";
        // A finished clip plays right away in the panel's player.
        if (path != null) PlayClip(file);
    }

    /// <summary>The day sky panorama's center crop (16:9) serves as the intro clip's still.</summary>
    private static byte[] FindSkyStill()
    {
        foreach (string ext in new[] { "png", "jpg", "webp" })
        {
            string p = BaselineService.Abs("res://assets/generated/sky_day." + ext);
            if (!File.Exists(p) || Image.LoadFromFile(p) is not { } img) continue;
            // The crop is a quarter of the panorama's width at 16:9, centred. A 4096x2048 image
            // gives a 1024x576 region at (1536, 736), which is then scaled to 1280x720.
            int w = img.GetWidth() / 4;
            int h = w * 9 / 16;
            var crop = img.GetRegion(new Rect2I(img.GetWidth() / 2 - w / 2, img.GetHeight() / 2 - h / 2, w, h));
            crop.Resize(1280, 720, Image.Interpolation.Bilinear);
            return crop.SavePngToBuffer();
        }
        return null;
    }

    private void PlayClip(string file)
    {
        // The .ogv is loaded through EndingDirector.LoadVideo, and a null stream is treated as a
        // missing file.
        var stream = EndingDirector.LoadVideo(BaselineService.Abs("res://assets/video/" + file + ".ogv"));
        if (stream == null) { Log(file + ".ogv not found."); return; }
        _clipPlayer.Stream = stream;
        _clipPlayer.Play();
    }

    // ---- misc --------------------------------------------------------------

    private async Task RefreshCredits()
    {
        // Each service is queried in turn inside its own try, so one failure only logs and leaves
        // that service's value null.
        double? tripo = null, wl = null, pv = null;
        try { tripo = await Gen.Tripo.Balance(); } catch (Exception e) { Log("Tripo: " + e.Message); }
        try { wl = await Gen.WorldLabs.Credits(); } catch (Exception e) { Log("World Labs: " + e.Message); }
        try { pv = await Gen.PixVerse.Credits(); } catch (Exception e) { Log("PixVerse: " + e.Message); }
        _credits.Text = $"Tripo {FormatCredits(tripo)} · World Labs {FormatCredits(wl)} · PixVerse {FormatCredits(pv)}";

        // Null shows as "n/a"; other values are rounded to a whole number, so 1234.6 shows as
        // 1235.
        static string FormatCredits(double? v) => v.HasValue ? $"{v.Value:0}" : "n/a";
    }

    private void Log(string message)
    {
        // The on-screen line gets a local HH:mm:ss prefix, and the same message also goes to the
        // shared service log under "assetlab".
        _log.AddText($"{DateTime.Now:HH:mm:ss}  {message}\n");
        Gen.Log("assetlab", message);
    }

    private static Label Label(string text, int size, Color color)
    {
        // Builds a label with a font size and colour override; it is used throughout the panels.
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private sealed class Concept
    {
        /// <summary>
        /// A null Url marks a card that holds no selectable generated concept.
        /// </summary>
        public string Url;
        /// <summary>
        /// Raw image bytes as received, which may be PNG, JPEG or WebP despite the name.
        /// </summary>
        public byte[] Png;
        public TextureButton Button { get; init; } = null!;
        public Label Label { get; init; } = null!;
    }
}
