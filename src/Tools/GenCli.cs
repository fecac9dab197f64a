using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using RaltaFen.Ai;
using RaltaFen.Game;

namespace RaltaFen.Tools;

/// <summary>
/// The asset generation CLI. Run it headless and pass its options after Godot's `--`.
/// </summary>
public partial class GenCli : Node
{
    /// <summary>
    /// Stays empty until _Ready fills it, so Arg and Has find nothing before then.
    /// </summary>
    private string[] _args = System.Array.Empty<string>();
    /// <summary>
    /// Returns the text after "key=" from the first argument with that prefix, e.g. "--n=6" gives
    /// "6". A bare "--n" with no value gives null.
    /// </summary>
    private string? Arg(string key) => _args.FirstOrDefault(a => a.StartsWith(key + "="))?[(key.Length + 1)..];
    /// <summary>
    /// Accepts both the bare flag and the key=value form, so "--estimate" and "--estimate=A" both
    /// count as present.
    /// </summary>
    private bool Has(string key) => _args.Any(a => a == key || a.StartsWith(key + "="));

    /// <summary>
    /// Entry point for the whole run; it is called once, when this node enters the scene tree.
    /// </summary>
    public override async void _Ready()
    {
        // Returns only the arguments that come after Godot's own `--` separator.
        _args = OS.GetCmdlineUserArgs();
        // Parsed with the invariant culture so "2.5" reads the same in every locale; a flag that
        // is not given sends 0 to SpendGuard.
        var caps = new Dictionary<string, double>
        {
            ["Tripo"] = double.Parse(Arg("--cap-tripo") ?? "0", System.Globalization.CultureInfo.InvariantCulture),
            ["WorldLabs"] = double.Parse(Arg("--cap-worldlabs") ?? "0", System.Globalization.CultureInfo.InvariantCulture),
        };
        // Set before any step runs, so every service call made in this run is counted against
        // these caps.
        SpendGuard.SetBatchCaps(caps);
        var code = 0;
        // Steps run in the order written here, not in command-line order. For example "--model
        // --turntable" runs Model first, so Turntable renders the model.glb that Model has just
        // written.
        try
        {
            if (Has("--estimate")) Estimate(Arg("--estimate") ?? "all");
            if (Has("--balance")) await Balance();
            if (Has("--sky-concepts")) await SkyConcepts();
            if (Has("--skies")) await Skies();
            if (Has("--approve-sky")) ApproveSky(Arg("--approve-sky")!);
            if (Has("--style-crop")) StyleCrop(Arg("--style-crop")!);
            if (Has("--inspect-glb")) InspectGlb(Arg("--inspect-glb")!);
            if (Has("--recover-images")) await RecoverImages(Arg("--recover-images")!);
            if (Has("--recover-model")) await RecoverModel();
            if (Has("--concepts")) await Concepts();
            if (Has("--edit")) await Edit();
            if (Has("--model")) await Model();
            if (Has("--turntable")) await Turntable(Arg("--slot"));
            if (Has("--lineup")) await Lineup();
            if (Has("--impostors")) await Impostors();
            if (Has("--approve")) Approve(Arg("--slot"));
            if (Has("--rig")) await Rig();
            if (Has("--textures")) await Textures();
            if (Has("--icons")) Icons(Arg("--icons"));
            if (Has("--bundle-keys")) BundleKeys();
            if (Has("--key-sources")) KeySources();
        }
        catch (System.Exception e)
        {
            // The first step that throws skips every step after it and turns the exit code into 1.
            GD.PrintErr($"[gencli] FAILED: {e.Message}");
            code = 1;
        }
        // Printed even when a step failed, so credits already spent are always reported.
        GD.Print($"[gencli] spent this run: Tripo {SpendGuard.SpentThisBatch("Tripo")} credits, World Labs {SpendGuard.SpentThisBatch("WorldLabs")} credits");
        // Passes the code to the process so a calling script can detect failure.
        GetTree().Quit(code);
    }

    // ---------------------------------------------------------------- estimate
    public static readonly Dictionary<string, (string What, int Tripo, int WorldLabs)[]> Batches = new()
    {
        ["A"] = new[]
        {
            ("3 skies, World Labs draft, round 1", 0, 3 * WorldLabsClient.Estimate("marble-1.0-draft")),
            ("3 skies, World Labs draft, round 2 (if needed)", 0, 3 * WorldLabsClient.Estimate("marble-1.0-draft")),
            ("pig: 3 concept rounds x 4 images", 12 * TripoClient.Estimate("generate_image"), 0),
            ("pig: 3D model (P1, textured)", TripoClient.Estimate("image_to_model", "P1-20260311"), 0),
            ("pig: rig + walk animation", TripoClient.Estimate("animate_rig") + TripoClient.Estimate("animate_retarget"), 0),
        },
        ["B"] = HeroItems(),
        ["C"] = KitItems(),
        ["D"] = new[] { ("3 tileable terrain textures (grass, path, rock)", 30, 0) },
        ["E"] = new[]
        {
            ("live friend x3 test runs (portrait + P1 model)", 3 * (TripoClient.Estimate("generate_image") + TripoClient.Estimate("image_to_model", "P1-20260311")), 0),
            ("live memory panorama x3 test runs", 0, 3 * WorldLabsClient.Estimate("marble-1.0-draft")),
        },
    };

    /// <summary>
    /// Worst case for each of the nine hero slots: four generate_image estimates plus one
    /// image_to_model estimate. The World Labs column is zero.
    /// </summary>
    static (string, int, int)[] HeroItems()
    {
        // worst case: 4 concept images + 1 P1 model each
        var names = new[] { "friend", "spring", "mushroom", "truffle", "house", "pot", "dish", "bench", "dragon" };
        return names.Select(s => ($"{s}: 4 concepts + P1 model", 4 * TripoClient.Estimate("generate_image") + TripoClient.Estimate("image_to_model", "P1-20260311"), 0)).ToArray();
    }

    static (string, int, int)[] KitItems()
    {
        // The twelve environment kit slots are priced at the same per-item worst case as the hero
        // slots.
        var names = new[] { "tree_round_a", "tree_round_b", "tree_pine_a", "tree_pine_b", "bush_a", "bush_b",
            "boulder_a", "boulder_b", "cliff_rock", "fence", "border_stone", "signpost" };
        var items = names.Select(s => ($"{s}: 4 concepts + P1 model", 4 * TripoClient.Estimate("generate_image") + TripoClient.Estimate("image_to_model", "P1-20260311"), 0)).ToList();
        // One extra row covers six template images on top of the per-slot rows.
        items.Add(("6 'variants' template images", 6 * TripoClient.Estimate("generate_image"), 0));
        return items.ToArray();
    }

    /// <summary>
    /// Takes "all" (also the result of a bare --estimate) or a comma list of batch keys such as
    /// "A,C". An unknown key throws KeyNotFoundException, and _Ready reports it as a failure.
    /// </summary>
    static void Estimate(string which)
    {
        var names = which == "all" ? Batches.Keys.ToArray() : which.Split(',');
        int tTotal = 0, wTotal = 0;
        foreach (var name in names)
        {
            var items = Batches[name];
            GD.Print($"Batch {name}:");
            foreach (var (what, t, w) in items) GD.Print($"   {what,-52} Tripo {t,5}   World Labs {w,5}");
            var (st, sw) = (items.Sum(i => i.Tripo), items.Sum(i => i.WorldLabs));
            // Dollar figures divide credits by 100 for Tripo and by 1250 for World Labs, so 250
            // Tripo credits print as $2.50.
            GD.Print($"   {"subtotal",-52} Tripo {st,5} (${st / 100f:0.00})   World Labs {sw,5} (${sw / 1250f:0.00})");
            tTotal += st;
            wTotal += sw;
        }
        // The 30% margin is added to Tripo only: 1000 credits print 1300. World Labs gets no
        // margin.
        GD.Print($"TOTAL worst case: Tripo {tTotal} credits (${tTotal / 100f:0.00}) + 30% iteration margin = {tTotal * 1.3f:0}; World Labs {wTotal} credits (${wTotal / 1250f:0.00})");
    }

    /// <summary>
    /// Prints the remaining credits on both services; it only reads them and starts no generation.
    /// </summary>
    static async Task Balance()
    {
        var gen = GenerationService.Instance;
        var t = await gen.Tripo.Balance();
        var w = await gen.WorldLabs.Credits();
        GD.Print($"[gencli] Tripo {t} credits, World Labs {w} credits");
    }

    static string ReviewDir(string slot) => BaselineService.Abs($"res://assets/review/{slot}");

    // ------------------------------------------------------------------- skies
    async Task Skies()
    {
        var model = Arg("--sky-model") ?? "marble-1.0-draft";
        var only = (Arg("--only") ?? "day,golden,night").Split(',');
        // "--tag=v2" becomes "_v2" and goes into every file name, so separate runs do not
        // overwrite each other. A missing or empty tag adds nothing.
        var tag = (Arg("--tag") is { Length: > 0 } t) ? "_" + t : "";
        var dir = ReviewDir("skies");
        Directory.CreateDirectory(dir);
        var gen = GenerationService.Instance;
        // reuse an approved sky as the visual starting point for the new ones: a 16:9 crop of it
        byte[]? refPng = null;
        // Uses a 16:9 window of the approved panorama. With a 4096×2048 source: x = 4096·5/16 =
        // 1280, y = 2048/4 = 512, width = 4096·3/8 = 1536, height = 1536·9/16 = 864. First()
        // throws when no approved sky_<name> file exists.
        if (Arg("--sky-ref") is { } refName)
        {
            var src = Directory.GetFiles(BaselineService.Abs("res://assets/generated"), "sky_" + refName + ".*").First();
            var img = Image.LoadFromFile(src);
            refPng = img.GetRegion(new Rect2I(img.GetWidth() * 5 / 16, img.GetHeight() / 4,
                                              img.GetWidth() * 3 / 8, img.GetWidth() * 3 / 8 * 9 / 16)).SavePngToBuffer();
            // Saves the crop beside the results so a reviewer can see what the skies were based
            // on.
            File.WriteAllBytes(Path.Combine(dir, "ref_" + refName + ".png"), refPng);
        }
        // Checked after --sky-ref, so when both flags are given this image is the one that gets
        // sent.
        if (Arg("--from-image") is { } fromImage)
        {
            // an arbitrary image as the starting point
            refPng = Image.LoadFromFile(BaselineService.Abs(fromImage)).SavePngToBuffer();
        }
        // Starts one concurrent job per sky named in --only; names that SkyPrompts does not
        // contain are ignored.
        var jobs = BaselineService.SkyPrompts.Where(s => only.Contains(s.Name)).Select(async s =>
        {
            // A flag such as --prompt-day=... replaces the stored prompt for that sky only.
            var prompt = Arg("--prompt-" + s.Name) ?? s.Prompt;
            string op = refPng != null
                ? await gen.WorldLabs.GenerateFromImage("raltafen sky " + s.Name + tag, refPng, prompt, model)
                : await gen.WorldLabs.GenerateFromText("raltafen sky " + s.Name + tag, prompt, model);
            var world = await gen.WorldLabs.WaitForWorld(op, timeout: TimeSpan.FromMinutes(15));
            // A finished world that has no panorama URL becomes an AiException, which fails the
            // whole step.
            var url = WorldLabsClient.PanoUrl(world) ?? throw new AiException("WorldLabs", "no pano", 0);
            var bytes = await AiHttp.Download("WorldLabs", url);
            // The extension comes from the downloaded bytes, not from the URL.
            var path = Path.Combine(dir, $"sky_{s.Name}{tag}.{BaselineService.DetectImageExt(bytes)}");
            File.WriteAllBytes(path, bytes);
            // The sidecar JSON is what ApproveSky copies into the manifest. image_prompt is null
            // when the sky was made from text alone.
            File.WriteAllText(Path.Combine(dir, "sky_" + s.Name + tag + ".json"), new JsonObject
            {
                ["prompt"] = prompt,
                ["model"] = model,
                ["world_id"] = WorldLabsClient.WorldId(world),
                ["image_prompt"] = Arg("--from-image") ?? (Arg("--sky-ref") is { } r ? "sky_" + r + " crop" : null),
            }.ToJsonString());
            GD.Print($"[gencli] sky {s.Name}{tag} -> {path}");
        });
        // If any sky fails, the exception reaches _Ready. Skies that had already finished keep
        // their files.
        await Task.WhenAll(jobs);
    }

    // ----------------------------------------------------------- sky concepts
    async Task SkyConcepts()
    {
        // With the defaults (day and night, two each) this makes four images.
        var only = (Arg("--only") ?? "day,night").Split(',');
        var n = int.Parse(Arg("--n") ?? "2");
        var dir = ReviewDir("skies");
        Directory.CreateDirectory(dir);
        // SelectMany builds n jobs per sky. k starts at 1, so files are named concept_day_1,
        // concept_day_2 and so on.
        var jobs = BaselineService.SkyConceptPrompts.Where(s => only.Contains(s.Name)).SelectMany(s => Enumerable.Range(1, n).Select(async k =>
        {
            var prompt = Arg("--prompt-" + s.Name) ?? s.Prompt;
            // Called with an empty reference list, so these concepts come from text alone.
            var (_, png) = await BaselineService.ConceptImage(prompt, new());
            var img = new Image();
            // PNG, JPEG and WebP decoders are tried in turn, and the result is always saved as
            // PNG.
            if (img.LoadPngFromBuffer(png) != Error.Ok && img.LoadJpgFromBuffer(png) != Error.Ok) img.LoadWebpFromBuffer(png);
            var path = Path.Combine(dir, $"concept_{s.Name}_{k}.png");
            img.SavePng(path);
            File.WriteAllText(Path.ChangeExtension(path, ".json"), new JsonObject { ["prompt"] = prompt }.ToJsonString());
            GD.Print($"[gencli] sky concept {s.Name} {k} ({img.GetWidth()}x{img.GetHeight()}) -> {path}");
        }));
        await Task.WhenAll(jobs);
    }

    // ------------------------------------------------------------- inspect glb
    static void InspectGlb(string path)
    {
        // Throws when GlbLoader cannot build a node from the file, which _Ready reports as a
        // failure.
        var node = GlbLoader.LoadBuffer(File.ReadAllBytes(BaselineService.Abs(path))) ?? throw new System.Exception("cannot load " + path);
        PrintTree(node, 0);
        GD.Print($"[gencli] LocalAabb = {GlbLoader.LocalAabb(node)}");
        var sk = GlbLoader.FindSkeleton(node);
        // Bone names are printed in index order, only when the model has a skeleton.
        if (sk != null) GD.Print($"[gencli] bones: {string.Join(", ", Enumerable.Range(0, sk.GetBoneCount()).Select(b => sk.GetBoneName(b)))}");

        // Prints the node tree depth first, indented two spaces per level.
        static void PrintTree(Node n, int depth)
        {
            var info = n is Node3D n3 ? $" pos={n3.Position} scale={n3.Scale} rot={n3.RotationDegrees}" : "";
            if (n is MeshInstance3D mi)
                info += $" mesh_aabb={mi.Mesh?.GetAabb()} skin={mi.Skin != null} skeleton='{mi.Skeleton}' resolves={(mi.Skeleton.IsEmpty ? "-" : (string)(mi.GetNodeOrNull(mi.Skeleton)?.Name ?? "NULL"))}";
            GD.Print($"{new string(' ', depth * 2)}{n.Name} [{n.GetClass()}]{info}");
            foreach (var child in n.GetChildren()) PrintTree(child, depth + 1);
        }
    }

    /// <summary>
    /// reviewName is the review file's suffix, e.g. "day_v2". Its text before the first underscore
    /// ("day") becomes the published sky name.
    /// </summary>
    static void ApproveSky(string reviewName)
    {
        var dir = ReviewDir("skies");
        var name = reviewName.Split('_')[0];
        // Takes the image, not the JSON sidecar that shares its base name.
        var src = Directory.GetFiles(dir, "sky_" + reviewName + ".*").First(f => !f.EndsWith(".json"));
        // Deletes every old sky_<name> file first, so an older file with a different extension
        // cannot stay beside the new one.
        foreach (var old in Directory.GetFiles(BaselineService.Abs("res://assets/generated"), "sky_" + name + ".*")) File.Delete(old);
        var dst = Path.Combine(BaselineService.Abs("res://assets/generated"), "sky_" + name + Path.GetExtension(src));
        File.Copy(src, dst, true);
        var meta = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "sky_" + reviewName + ".json")))!;
        BaselineService.UpdateManifest(m =>
        {
            // Creates the skies object when the manifest has none yet; the sidecar metadata is
            // stored under the sky name.
            var sky = m["skies"] as JsonObject ?? new JsonObject();
            sky[name] = meta.DeepClone();
            m["skies"] = sky;
        });
        GD.Print($"[gencli] approved sky {name} -> {dst}");
    }

    // ------------------------------------------------------------ keys/bundle
    static readonly string[] KeyVars = { "TRIPO_API_KEY", "WLT_API_KEY", "GEMINI_API_KEY", "PIXVERSE_API_KEY" };

    /// <summary>
    /// Copies the chosen API keys from the environment into the bundled config. The World Labs key
    /// is added only with --worldlabs, and keys that are missing are reported but not written.
    /// </summary>
    void BundleKeys()
    {
        var cfg = new ConfigFile();
        var names = new List<string> { "TRIPO_API_KEY", "GEMINI_API_KEY" };
        if (Has("--worldlabs")) names.Add("WLT_API_KEY");
        foreach (var k in names)
        {
            var v = ApiKeys.FromEnvironment(k);
            if (v.Length > 0) cfg.SetValue("keys", k, v);
            GD.Print($"[gencli] {k}: {(v.Length > 0 ? "bundled" : "missing from the environment, not bundled")}");
        }
        // Required: if it is missing, an ArgumentException is thrown after the key report and
        // before anything is written. The message defines -1 as no limit.
        var live = double.Parse(Arg("--tripo-per-day") ?? throw new System.ArgumentException("--tripo-per-day=N is required (approved daily cap, -1 = no limit)"), System.Globalization.CultureInfo.InvariantCulture);
        cfg.SetValue("live", "tripo_per_day", live);
        var err = ApiKeys.WriteBundle(cfg);
        // Any negative cap is printed as "no limit".
        GD.Print(err == Error.Ok ? $"[gencli] wrote res://api_keys.cfg (Tripo live cap per day: {(live < 0 ? "no limit" : live.ToString(System.Globalization.CultureInfo.InvariantCulture))})" : $"[gencli] could not write res://api_keys.cfg: {err}");
    }

    /// <summary>
    /// Diagnostic only: for each known key it prints where ApiKeys found it, and it prints the
    /// daily live caps SpendGuard reports.
    /// </summary>
    static void KeySources()
    {
        foreach (var k in KeyVars) GD.Print($"[gencli] {k}: {ApiKeys.Source(k)}");
        foreach (var s in new[] { "Tripo", "WorldLabs" }) GD.Print($"[gencli] live cap {s}: {SpendGuard.LiveCapPerDay(s)} per day");
    }

    /// <summary>
    /// The pictures under res://assets/baseline that each get a cut-out icon as
    /// res://assets/baseline/icons/&lt;name&gt;.png.
    /// </summary>
    public static readonly string[] IconNames = { "pig_reference", "friend", "truffle", "pot", "dish",
                                                  "food_macaroni", "food_cheese", "food_butter", "food_dish" };

    /// <summary>
    /// A comma list limits the run to those names. A bare --icons or an empty value processes every
    /// entry in IconNames.
    /// </summary>
    static void Icons(string? only)
    {
        var outDir = ProjectSettings.GlobalizePath("res://assets/baseline/icons");
        Directory.CreateDirectory(outDir);
        var names = only is { Length: > 0 } ? only.Split(',') : IconNames;
        foreach (var name in names)
        {
            var srcPath = ProjectSettings.GlobalizePath($"res://assets/baseline/{name}.png");
            var src = Image.LoadFromFile(srcPath);
            // A missing or empty picture is logged and skipped, so one absent file does not stop
            // the other icons.
            if (src == null || src.IsEmpty()) { GD.PrintErr($"[gencli] icons: no picture {srcPath}"); continue; }
            var t = Time.GetTicksMsec();
            // Each icon's time is measured in milliseconds around this call alone.
            var cut = IconCutout.Make(src, 1024, 512);
            cut.SavePng(Path.Combine(outDir, name + ".png"));
            GD.Print($"[gencli] icon {name}: {Time.GetTicksMsec() - t} ms");
        }
    }

    // -------------------------------------------------------------- style crop
    static void StyleCrop(string spec)
    {
        // The spec is either "name" or "name,x,y,w,h" with pixel values. Any other number of parts
        // falls back to the centre crop.
        var p = spec.Split(',');
        var name = p[0];
        var src = Directory.GetFiles(BaselineService.Abs("res://assets/generated"), "sky_" + name + ".*").First();
        var img = Image.LoadFromFile(src);
        Rect2I rect = p.Length == 5
            ? new Rect2I(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4]))
            : new Rect2I(img.GetWidth() * 3 / 8, img.GetHeight() / 4, img.GetWidth() / 4, img.GetHeight() / 2);
        var crop = img.GetRegion(rect);
        // Overwrites the single style reference whose existence Concepts checks to decide whether
        // to use style in its prompt.
        var path = BaselineService.Abs("res://assets/baseline/style_reference.png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        crop.SavePng(path);
        GD.Print($"[gencli] style reference {rect} -> {path}");
    }

    // ---------------------------------------------------------------- concepts
    private JsonObject LoadState(string slot)
    {
        // A missing file or JSON that is not an object gives an empty state, so callers never see
        // null.
        var path = Path.Combine(ReviewDir(slot), "state.json");
        return File.Exists(path) ? (JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()) : new JsonObject();
    }

    private void SaveState(string slot, JsonObject state)
    {
        Directory.CreateDirectory(ReviewDir(slot));
        // Written indented so the file is easy to read when reviewed by hand.
        File.WriteAllText(Path.Combine(ReviewDir(slot), "state.json"), state.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    async Task Concepts()
    {
        var slotId = Arg("--slot")!;
        var slot = AssetLibrary.Slots[slotId];
        var n = int.Parse(Arg("--n") ?? "4");
        // Prompt precedence: --prompt, then the prompt in the slot's entry, then the slot's
        // built-in prompt.
        var prompt = Arg("--prompt") ?? AiHttp.Str(AssetLibrary.SlotEntry(slotId), "prompt") ?? slot.Prompt;
        if (Arg("--feedback") is { } fb) prompt = prompt + ". " + fb;
        // refs may already hold the style image, so the pig-derived flag below is set only when
        // more than that is present. With a style image and one ref the flag is false.
        var refs = await BaselineService.StyleReferences(slot.DerivedFromPig);
        var hasStyle = File.Exists(BaselineService.Abs("res://assets/baseline/style_reference.png"));
        var full = BaselineService.ConceptPrompt(prompt, hasStyle, slot.DerivedFromPig && refs.Count > (hasStyle ? 1 : 0));
        // Each --ref path is uploaded and appended. The Replace inserts a sentence before the
        // style text that points at that image's 1-based index, which equals refs.Count after the
        // Add.
        foreach (var path in (Arg("--ref") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            refs.Add(await GenerationService.Instance.Tripo.UploadImage(File.ReadAllBytes(BaselineService.Abs(path)), Path.GetFileName(path)));
            full = full.Replace(". " + AssetLibrary.Style, $". Same character design, shape, proportions and colors as the character in image[{refs.Count}]. {AssetLibrary.Style}");
        }
        GD.Print($"[gencli] {slotId}: {n} concepts\n  prompt: {full}");
        // Starts n generations at once with the same prompt and references.
        var jobs = Enumerable.Range(0, n).Select(_ => BaselineService.ConceptImage(full, refs)).ToList();
        // A failure is only logged here; the step goes on and saves whatever succeeded.
        try { await Task.WhenAll(jobs); } catch (System.Exception e) { GD.PrintErr($"[gencli] {slotId}: some concepts failed: {e.Message}"); }
        // Only tasks that completed successfully are kept, so results can hold fewer than n
        // images, or none.
        var results = jobs.Where(j => j.IsCompletedSuccessfully).Select(j => j.Result).ToArray();
        SaveConcepts(slotId, results, prompt, full, append: Has("--append"));
    }

    /// <summary>
    /// --from lists concept numbers such as "2,3". Each one is uploaded in turn as a reference for
    /// n new images.
    /// </summary>
    async Task Edit()
    {
        var slotId = Arg("--slot")!;
        var from = Arg("--from")!.Split(',').Select(int.Parse).ToArray();
        var n = int.Parse(Arg("--n") ?? "4");
        var instruction = Arg("--instruction")!;
        var refs = new System.Collections.Generic.List<TripoFile>();
        foreach (var k in from) refs.Add(await GenerationService.Instance.Tripo.UploadImage(File.ReadAllBytes(Path.Combine(ReviewDir(slotId), $"concept_{k}.png")), "concept.png"));
        // A single source asks to keep image[1] as it is and change only what the instruction
        // says. Several sources only share their art style.
        var full = from.Length == 1
            ? instruction + ". Keep everything else in image[1] the same: same object, same art style. Plain white background."
            : instruction + ". Same art style as the reference images. Single object centered, three-quarter view, plain white background.";
        GD.Print($"[gencli] {slotId}: {n} edits of concept {string.Join("+", from)}\n  prompt: {full}");
        var jobs = Enumerable.Range(0, n).Select(_ => BaselineService.ConceptImage(full, refs)).ToList();
        try { await Task.WhenAll(jobs); } catch (System.Exception e) { GD.PrintErr($"[gencli] {slotId}: some edits failed: {e.Message}"); }
        var results = jobs.Where(j => j.IsCompletedSuccessfully).Select(j => j.Result).ToArray();
        var state = LoadState(slotId);
        // Keeps the slot's original prompt from state and records the edit instruction as
        // full_prompt.
        SaveConcepts(slotId, results, AiHttp.Str(state, "prompt") ?? "", full, append: Has("--append"));
    }

    /// <summary>
    /// With append, numbering continues from the number of existing concept files: 4 files plus 3
    /// results give concept_5 to concept_7 and a count of 7. Without append, old concepts are
    /// deleted first.
    /// </summary>
    private void SaveConcepts(string slotId, (string TaskId, byte[] Png)[] results, string prompt, string full, bool append = false)
    {
        var dir = ReviewDir(slotId);
        Directory.CreateDirectory(dir);
        int next = 1;
        if (append) next = Directory.GetFiles(dir, "concept_*.png").Length + 1;
        else foreach (var old in Directory.GetFiles(dir, "concept_*.png")) File.Delete(old);
        for (int i = 0; i < results.Length; i++) SaveImage(results[i].Png, Path.Combine(dir, $"concept_{next + i}.png"));
        // Replaces the whole state object, so any pick and model_task recorded earlier are dropped
        // until Model or RecoverModel runs again.
        SaveState(slotId, new JsonObject { ["prompt"] = prompt, ["full_prompt"] = full, ["concepts"] = next - 1 + results.Length });
        GD.Print($"[gencli] saved {results.Length} concepts in {dir} ({next - 1 + results.Length} total)");
    }

    /// <summary>
    /// Decodes PNG, JPEG or WebP bytes, whichever works, and always writes a PNG.
    /// </summary>
    private static void SaveImage(byte[] bytes, string path)
    {
        var img = new Image();
        if (img.LoadPngFromBuffer(bytes) != Error.Ok && img.LoadJpgFromBuffer(bytes) != Error.Ok) img.LoadWebpFromBuffer(bytes);
        img.SavePng(path);
    }

    /// <summary>
    /// Resumes a Tripo task already started by its id, waiting up to five minutes. It records the
    /// result as Model would, but --pick is optional here.
    /// </summary>
    async Task RecoverModel()
    {
        var slotId = Arg("--slot")!;
        var taskId = Arg("--task")!;
        var tripo = GenerationService.Instance.Tripo;
        var task = await tripo.WaitForTask(taskId, timeout: TimeSpan.FromMinutes(5));
        var url = TripoClient.OutputUrl(task) ?? throw new System.Exception("no model url");
        var glb = await AiHttp.Download("Tripo", url);
        File.WriteAllBytes(Path.Combine(ReviewDir(slotId), "model.glb"), glb);
        var state = LoadState(slotId);
        // Only overwrites the pick when --pick is given; otherwise the pick already in state
        // stays.
        if (Arg("--pick") is { } pk) state["pick"] = int.Parse(pk);
        state["model_task"] = taskId;
        SaveState(slotId, state);
        GD.Print($"[gencli] recovered {slotId} model {glb.Length / 1024} KB (task {taskId})");
    }

    /// <summary>
    /// Fetches each task once without waiting, so tasks that are still running print their status
    /// and are skipped.
    /// </summary>
    static async Task RecoverImages(string ids)
    {
        var tripo = GenerationService.Instance.Tripo;
        var dir = ReviewDir("_recovered");
        Directory.CreateDirectory(dir);
        foreach (var id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var task = await tripo.GetTask(id);
            var url = TripoClient.OutputUrl(task);
            // The prompt is read from input.prompt, then from a top-level prompt, and is "?" when
            // neither exists.
            var prompt = AiHttp.Str(task, "input", "prompt") ?? AiHttp.Str(task, "prompt") ?? "?";
            if (url == null) { GD.Print($"[gencli] recover {id}: no output ({AiHttp.Str(task, "status")})"); continue; }
            SaveImage(await AiHttp.Download("Tripo", url), Path.Combine(dir, id + ".png"));
            // Prompts longer than 70 characters are cut to 70 for the log line.
            GD.Print($"[gencli] recovered {id}: {prompt.Substring(0, System.Math.Min(70, prompt.Length))}");
        }
    }

    async Task Model()
    {
        var slotId = Arg("--slot")!;
        // --pick is the concept number N from concept_N.png and is required.
        var pick = int.Parse(Arg("--pick")!);
        var png = File.ReadAllBytes(Path.Combine(ReviewDir(slotId), $"concept_{pick}.png"));
        var token = await GenerationService.Instance.Tripo.UploadImage(png, "concept.png");
        // The face limit depends on the slot, the default argument is passed unchanged, and
        // progress reports are discarded.
        var (taskId, glb) = await BaselineService.Model(token, BaselineService.FaceLimit(slotId), default, _ => { });
        File.WriteAllBytes(Path.Combine(ReviewDir(slotId), "model.glb"), glb);
        var state = LoadState(slotId);
        // Approve and Rig both rely on pick and model_task being recorded here.
        state["pick"] = pick;
        state["model_task"] = taskId;
        SaveState(slotId, state);
        GD.Print($"[gencli] {slotId}: model {glb.Length / 1024} KB (task {taskId})");
    }

    /// <summary>
    /// Impostor images of the approved static assets: an orthographic side view of each model,
    /// rendered at 512×512 on a transparent background into res://assets/generated.
    /// </summary>
    async Task Impostors()
    {
        var list = Arg("--impostors");
        // With no list, only the four tree slots are rendered.
        var ids = list is { Length: > 0 } ? list.Split(',') : new[] { "tree_round_a", "tree_round_b", "tree_pine_a", "tree_pine_b" };
        foreach (var id in ids)
        {
            // Each asset gets its own viewport and its own 3D world, so models never share a
            // scene; the transparent background leaves only the model opaque.
            var vp = new SubViewport { Size = new Vector2I(512, 512), OwnWorld3D = true,
                                       TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            AddChild(vp);
            vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.ClearColor, AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = Colors.White, AmbientLightEnergy = 0.75f,
            } });
            vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, 25, 0), LightEnergy = 0.55f });
            var model = AssetLibrary.Instantiate(id);
            vp.AddChild(model);
            // the camera looks at the centre of the model's box from the front
            var box = GlbLoader.LocalAabb(model);
            // The largest box extent plus 2%: a box of 3×5×2.8 m gives a 5.1 m orthographic frame
            // on the square viewport.
            var square = Mathf.Max(box.Size.Y, Mathf.Max(box.Size.X, box.Size.Z)) * 1.02f;
            var center = box.GetCenter();
            var cam = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Size = square, Near = 0.05f, Far = 200f };
            vp.AddChild(cam);
            // The camera stands 60 m in front on +Z, well within the 200 m far plane, looking at
            // the box centre.
            cam.LookAtFromPosition(new Vector3(center.X, center.Y, center.Z + 60), center, Vector3.Up);
            // Waits eight drawn frames so the render target holds the finished scene before it is
            // read back.
            for (int i = 0; i < 8; i++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = vp.GetTexture().GetImage();
            img.Convert(Image.Format.Rgba8);
            var path = BaselineService.Abs($"res://assets/generated/impostor_{id}.png");
            img.SavePng(path);
            // Freed only after the image is saved, because the texture belongs to the viewport.
            vp.QueueFree();
            GD.Print($"[gencli] impostor {id} ({square:0.0} m square) -> {path}");
        }
    }

    async Task Lineup()
    {
        var list = Arg("--lineup");
        // With no list, every slot for which AssetLibrary.HasGenerated is true is shown.
        var ids = list is { Length: > 0 } ? list.Split(',') : AssetLibrary.Slots.Keys.Where(AssetLibrary.HasGenerated).ToArray();
        var vp = new SubViewport { Size = new Vector2I(2600, 900), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(vp);
        vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0.86f, 0.9f, 0.95f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = Colors.White, AmbientLightEnergy = 0.6f,
        } });
        vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-40, 30, 0) });
        // tallest starts at 1 so the camera frame is never shorter than 1.25 m.
        float x = 0; float tallest = 1;
        // Assets are ordered from shortest to tallest fitted height.
        foreach (var id in ids.OrderBy(AssetLibrary.HeightFor))
        {
            var node = AssetLibrary.Instantiate(id);
            var box = GlbLoader.LocalAabb(node);
            // x moves half the width in, places the asset, then moves the other half plus a 0.6 m
            // gap. Widths 1 and 2 put centres at 0.5 and 2.6, and x ends at 4.2.
            x += box.Size.X * 0.5f;
            // horizontally centre each asset within its own slot
            node.Position = new Vector3(x - box.GetCenter().X, 0, 0);
            vp.AddChild(node);
            // each slot is labelled with its name and the height it was fit to
            vp.AddChild(new Label3D { Text = $"{id}\n{AssetLibrary.HeightFor(id):0.0#} m", Position = new Vector3(x, -0.35f, 0.5f),
                FontSize = 48, PixelSize = 0.006f, Modulate = new Color(0.2f, 0.15f, 0.25f), OutlineSize = 0 });
            x += box.Size.X * 0.5f + 0.6f;
            tallest = Mathf.Max(tallest, box.Size.Y);
        }
        // Orthographic size is the frame height. x·900/2600 is the height at which a 2600×900
        // frame is x wide, e.g. x = 26 gives 9.
        var cam = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Size = Mathf.Max(tallest * 1.25f, x * 900f / 2600f) };
        vp.AddChild(cam);
        // centred on the lineup and as wide as the group
        cam.LookAtFromPosition(new Vector3(x * 0.5f, cam.Size * 0.42f - 0.6f, 40), new Vector3(x * 0.5f, cam.Size * 0.42f - 0.6f, 0), Vector3.Up);
        // Eight drawn frames let the scene finish rendering before it is captured.
        for (int i = 0; i < 8; i++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var path = BaselineService.Abs("res://assets/review/lineup.png");
        vp.GetTexture().GetImage().SavePng(path);
        GD.Print($"[gencli] lineup ({ids.Length} assets, {x:0} m wide) -> {path}");
    }

    async Task Turntable(string? slotId)
    {
        // Reads the slot's review model, not the approved one, so a model can be checked before
        // Approve.
        var glbPath = Path.Combine(ReviewDir(slotId!), "model.glb");
        var model = GlbLoader.LoadBuffer(File.ReadAllBytes(glbPath)) ?? throw new System.Exception("cannot load model.glb");
        float height = AssetLibrary.HeightFor(slotId!);
        // Yaw precedence: --yaw, then the yaw in the slot's entry, then 0, parsed with the
        // invariant culture.
        float yaw = float.Parse(Arg("--yaw") ?? AiHttp.Str(AssetLibrary.SlotEntry(slotId!), "yaw") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        var vp = new SubViewport { Size = new Vector2I(640, 640), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(vp);
        vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0.86f, 0.9f, 0.95f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = Colors.White, AmbientLightEnergy = 0.55f,
        } });
        vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50, 35, 0), LightEnergy = 1.0f });
        // The model is fitted to the slot's height and yaw under a pivot node, and the pivot goes
        // into the scene.
        var pivot = GlbLoader.Fit(model, height, yaw, "ModelPivot");
        vp.AddChild(pivot);
        // A bare --anim has no value and seeks to 0.3 s; "--anim=1.2" seeks to 1.2 s. The first
        // clip that is not RESET is used.
        if (Has("--anim"))
        {
            var player = GlbLoader.FindAnimationPlayer(model);
            var clip = player?.GetAnimationList().FirstOrDefault(a => a != "RESET");
            if (player != null && clip != null)
            {
                player.Play(clip);
                // update: true applies the pose at once; the Pause that follows keeps that pose
                // for every view.
                player.Seek(double.Parse(Arg("--anim") ?? "0.3", System.Globalization.CultureInfo.InvariantCulture), update: true);
                player.Pause();
                GD.Print($"[gencli] posing '{clip}'");
            }
        }
        // translucent grass-coloured ground plane
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(6, 6) } };
        // Alpha 0.6 keeps the ground plane see-through, so feet or parts below the ground stay
        // visible.
        var groundMat = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.75f, 0.45f, 0.6f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha };
        ground.MaterialOverride = groundMat;
        vp.AddChild(ground);
        var cam = new Camera3D { Fov = 35 };
        vp.AddChild(cam);
        // The sheet is three 640-pixel views side by side.
        var sheet = Image.CreateEmpty(640 * 3, 640, false, Image.Format.Rgba8);
        // Distance is never below 2.6 m: a height of 1.5 m gives 4.2 m.
        float dist = Mathf.Max(2.6f, height * 2.8f);
        // The camera goes to (sin a·d, …, −cos a·d): 180° puts it on +Z, 90° on +X, and −35° at
        // about (−0.57d, …, −0.82d).
        float[] angles = { -35, 90, 180 };
        for (int i = 0; i < 3; i++)
        {
            float a = Mathf.DegToRad(angles[i]);
            // The eye is at 0.75·height + 0.5 and aims at 0.45·height, so each view looks slightly
            // down at the middle of the model.
            cam.LookAtFromPosition(new Vector3(Mathf.Sin(a) * dist, height * 0.75f + 0.5f, -Mathf.Cos(a) * dist), new Vector3(0, height * 0.45f, 0), Vector3.Up);
            // Six drawn frames per angle let the new camera position render before the capture.
            for (int f = 0; f < 6; f++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = vp.GetTexture().GetImage();
            img.Convert(Image.Format.Rgba8);
            // View i is copied into column i of the sheet.
            sheet.BlitRect(img, new Rect2I(0, 0, 640, 640), new Vector2I(640 * i, 0));
        }
        var outPath = Path.Combine(ReviewDir(slotId!), "turntable.png");
        sheet.SavePng(outPath);
        vp.QueueFree();
        GD.Print($"[gencli] turntable -> {outPath}");
    }

    void Approve(string? slotId)
    {
        var dir = ReviewDir(slotId!);
        var state = LoadState(slotId!);
        // Falls back to concept 1 when state has no pick.
        int pick = int.Parse(AiHttp.Str(state, "pick") ?? "1");
        var dst = BaselineService.Abs(AssetLibrary.PathFor(slotId!));
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(Path.Combine(dir, "model.glb"), dst, true);
        var concept = Path.Combine(dir, $"concept_{pick}.png");
        var conceptDst = BaselineService.Abs("res://assets/baseline/" + slotId + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(conceptDst)!);
        File.Copy(concept, conceptDst, true);
        // The pig's concept also becomes pig_reference.png, which is the first entry in IconNames.
        if (slotId == "pig") File.Copy(concept, BaselineService.Abs("res://assets/baseline/pig_reference.png"), true);
        BaselineService.UpdateManifest(m =>
        {
            // Expects the manifest to already have a slots object; a missing slot entry is
            // created.
            var slots = (JsonObject)m["slots"]!;
            var o = (slots[slotId!] as JsonObject) ?? new JsonObject();
            o["prompt"] = AiHttp.Str(state, "prompt");
            o["full_prompt"] = AiHttp.Str(state, "full_prompt");
            o["model_task"] = AiHttp.Str(state, "model_task");
            o["height"] = AssetLibrary.HeightFor(slotId!);
            // carry a yaw override through to the manifest
            if (Arg("--yaw") is { } yaw) o["yaw"] = float.Parse(yaw, System.Globalization.CultureInfo.InvariantCulture);
            // Local time in the sortable "s" format, e.g. 2000-01-31T14:05:00.
            o["approved_at"] = DateTime.Now.ToString("s");
            slots[slotId!] = o;
        });
        GD.Print($"[gencli] approved {slotId} -> {dst}");
    }

    // --------------------------------------------------------------- rigging

    async Task Rig()
    {
        // The defaults rig the pig as a quadruped and apply a preset walk.
        var slot = Arg("--slot") ?? "pig";
        var rigType = Arg("--rig-type") ?? "quadruped";
        var animation = Arg("--animation") ?? "preset:quadruped:walk";
        var tripo = GenerationService.Instance.Tripo;
        // model_task must already be in the slot's entry, which Approve writes, so rigging works
        // only on an approved model.
        var modelTask = AiHttp.Str(AssetLibrary.SlotEntry(slot), "model_task") ?? throw new System.Exception("approve " + slot + " first");
        // Rigging and retargeting run one after the other: the retarget starts from the rig task,
        // and each wait allows up to eight minutes.
        var rigTask = await tripo.Rig(modelTask, rigType);
        await tripo.WaitForTask(rigTask, timeout: TimeSpan.FromMinutes(8));
        var animTask = await tripo.Retarget(rigTask, animation);
        var done = await tripo.WaitForTask(animTask, timeout: TimeSpan.FromMinutes(8));
        var url = TripoClient.OutputUrl(done) ?? throw new System.Exception("no animated model url");
        var glb = await AiHttp.Download("Tripo", url);
        var dir = ReviewDir(slot);
        Directory.CreateDirectory(dir);
        // keep the static model as model_static.glb, put the rigged one under review/<slot>/model.glb
        if (File.Exists(Path.Combine(dir, "model.glb")) && !File.Exists(Path.Combine(dir, "model_static.glb")))
            File.Copy(Path.Combine(dir, "model.glb"), Path.Combine(dir, "model_static.glb"));
        // Overwrites the review model.glb; the published file changes only when Approve runs
        // again.
        File.WriteAllBytes(Path.Combine(dir, "model.glb"), glb);
        GD.Print($"[gencli] rigged {slot} ({rigType}, {animation}) -> review/{slot}/model.glb (approve again to use it)");
    }

    // -------------------------------------------------------------- textures

    async Task Textures()
    {
        var dir = ReviewDir("textures");
        Directory.CreateDirectory(dir);
        // Style references without the pig ones; hasStyle decides whether the prompt mentions
        // image[1].
        var refs = await BaselineService.StyleReferences(false);
        var hasStyle = refs.Count > 0;
        var defs = new[]
        {
            ("grass", "seamless tileable top-down texture of stylized cartoon grass"),
            ("path", "seamless tileable top-down texture of a stylized cartoon dirt road"),
            ("rock", "seamless tileable texture of stylized cartoon orange-brown rock cliff"),
        };
        var jobs = defs.Select(async d =>
        {
            // --feedback text goes between the subject and the fixed constraints, and is left out
            // when absent.
            var prompt = $"{d.Item2}{(hasStyle ? ", matching the art style and colors of image[1]" : "")}. {Arg("--feedback") ?? ""} Flat, evenly lit, no shadows, no objects, square.";
            var (_, png) = await BaselineService.ConceptImage(prompt, refs);
            var img = new Image();
            // PNG, JPEG and WebP decoders are tried in turn.
            if (img.LoadPngFromBuffer(png) != Error.Ok && img.LoadJpgFromBuffer(png) != Error.Ok) img.LoadWebpFromBuffer(png);
            img.SavePng(Path.Combine(dir, d.Item1 + ".png"));
            GD.Print($"[gencli] texture {d.Item1}");
        });
        // The three textures run concurrently; one failure reaches _Ready, and textures already
        // saved stay.
        await Task.WhenAll(jobs);
    }
}
