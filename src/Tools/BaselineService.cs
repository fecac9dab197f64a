using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RaltaFen.Ai;
using RaltaFen.Game;

namespace RaltaFen.Tools;

/// <summary>
/// One-shot generation of the level's baseline assets via the existing paid services (no plugin):
/// skies through World Labs, models/trees through Tripo. Saved into res://assets/generated — those
/// override the procedural meshes (see AssetLibrary), so the level keeps generating at runtime.
/// </summary>
public static class BaselineService
{
    /// <summary>Style that sky/model bakes were produced with (human-made looking, cheerful).</summary>
    /// Game look (kart-racer style render, palette meshes): bright, smooth, toy CGI; not flat illustration.
    const string SkyLook = "3D CGI render in the style of a bright modern kart racing video game: vivid saturated colors, smooth rounded toy-like shapes, glossy clean surfaces, soft global illumination, rolling vivid green hills, round lollipop trees, colorful rounded mountains in the distance, horizon in the middle of the image, wide landscape view, no characters, no vehicles, no road, no text, no outlines, not flat, not hand-drawn";

    /// <summary>Style reference used for every image concept and model — generated once (Gemini) and
    /// kept as the committed res://assets/baseline/style_reference.png.</summary>
    public const string StyleReferenceImage = "res://assets/baseline/style_reference.png";
    public static string Abs(string resPath) => Godot.ProjectSettings.GlobalizePath(resPath);

    /// <summary>Uploaded references for any generation: the style sheet, plus the pig for pig-aware props.</summary>
    public static async Task<System.Collections.Generic.List<TripoFile>> StyleReferences(bool includePig, CancellationToken ct = default)
    {
        // Order matters: style first, pig second, because ConceptPrompt numbers images by this
        // position. A missing file is skipped silently, so the list may be empty.
        var refs = new System.Collections.Generic.List<TripoFile>();
        var tripo = GenerationService.Instance.Tripo;
        if (File.Exists(Abs(StyleReferenceImage)))
            refs.Add(await tripo.UploadImage(File.ReadAllBytes(Abs(StyleReferenceImage)), "style_reference.png", ct));
        if (includePig && File.Exists(Abs("res://assets/baseline/pig_reference.png")))
            refs.Add(await tripo.UploadImage(File.ReadAllBytes(Abs("res://assets/baseline/pig_reference.png")), "pig_reference.png", ct));
        return refs;
    }

    /// <summary>A full concept prompt in the game style (studio shot; appended to template prompts the same way).</summary>
    public static string ConceptPrompt(string objectPrompt, bool hasStyle, bool hasPig)
    {
        // Trailing periods are stripped so the ". " joins below never produce "..".
        string p = objectPrompt.Trim().TrimEnd('.');
        if (hasStyle) p += ". Match the art style, colors and rendering of image[1]";
        // The pig is image[2] only when the style sheet takes image[1]; with no style reference it
        // becomes image[1]. Callers must pass flags that match the refs list order built by
        // StyleReferences.
        if (hasPig) p += $". Same character design as the pig in image[{(hasStyle ? 2 : 1)}]";
        return p + ". " + AssetLibrary.Style;
    }

    /// <summary>Image concept from text + the same references, via Gemini image-to-image. bytes = PNG/JPEG.</summary>
    public static async Task<(string url, byte[] bytes)> ConceptImage(string prompt,
        System.Collections.Generic.List<TripoFile> refs, CancellationToken ct = default, Action<float>? progress = null)
    {
        var tripo = GenerationService.Instance.Tripo;
        var id = await tripo.GenerateImage(prompt, refs, "gemini_2.5_flash_image_preview", null, ct);
        var task = await tripo.WaitForTask(id, progress, TimeSpan.FromMinutes(3), ct);
        // A task that finishes without an output URL is reported as an error rather than returning
        // empty bytes.
        var url = TripoClient.OutputUrl(task) ?? throw new AiException("Tripo", "no image url", 0);
        return (url, await AiHttp.Download("Tripo", url, ct));
    }

    /// <summary>image-to-model with the same face budget the in-game generator uses (tris = 2 × faces, ≈ one verify poly).</summary>
    public static async Task<(string Id, byte[] Bytes)> Model(TripoFile image, int faceLimit, CancellationToken ct, Action<float>? progress = null)
    {
        var tripo = GenerationService.Instance.Tripo;
        var id = await tripo.ImageToModel(image, faceLimit, "v3.1-20260211", ct);
        var task = await tripo.WaitForTask(id, progress, TimeSpan.FromMinutes(10), ct);
        var url = TripoClient.OutputUrl(task) ?? throw new AiException("Tripo", "no model url", 0);
        // The task id is returned alongside the GLB so callers can record which generation
        // produced the file.
        return (id, await AiHttp.Download("Tripo", url, ct));
    }

    /// <summary>Face budget per slot — doubles as the in-game proc-render poly ladder.</summary>
    public static int FaceLimit(string slot) => slot switch
    {
        "pig" or "friend" or "house" or "dragon" => 40000,
        _ when slot.StartsWith("tree") => 12000,
        "cliff_rock" => 10000,
        "boulder_a" or "boulder_b" or "bush_a" or "bush_b" => 8000,
        "fence" or "stump" or "signpost" => 6000,
        "border_stone" => 4000,
        _ => 10000,
    };

    /// <summary>Generate one sky panorama (text + optional reference image), poll to READY, and save it.</summary>
    public static async Task<string> GenerateSky(string name, string prompt, string model, Action<string>? status, CancellationToken ct = default)
    {
        var gen = GenerationService.Instance;
        // The outer timeout (16 min) is one minute longer than the polling wait below (15 min), so
        // WaitForWorld's own timeout fires first with its own error.
        return await gen.Run("Sky panorama (" + name + ")", "WorldLabs", async (job, token) =>
        {
            string op = await gen.WorldLabs.GenerateFromText("raltafen sky " + name, prompt, model, null, token);
            status?.Invoke("generating world…");
            // Status shows elapsed seconds since the job started, e.g. "generating… 42s", rather
            // than the service's own status text.
            var world = await gen.WorldLabs.WaitForWorld(op, s => status?.Invoke($"generating… {(DateTime.UtcNow - job.StartedAt).TotalSeconds:0}s"),
                TimeSpan.FromMinutes(15), token);
            return await SavePano(name, prompt, model, world, job.Seconds, token);
        }, TimeSpan.FromMinutes(16));
    }

    /// <summary>Download a finished world's panorama as res://assets/generated/sky_<name>.png and record it.</summary>
    public static async Task<string> SavePano(string name, string prompt, string model, JsonObject world, double seconds = 0, CancellationToken token = default)
    {
        string url = WorldLabsClient.PanoUrl(world) ?? throw new AiException("WorldLabs", "no pano_url in world", 0);
        var bytes = await AiHttp.Download("WorldLabs", url, token);
        string ext = DetectImageExt(bytes);
        // Every existing extension for this sky is deleted first, so a switch from jpg to png
        // leaves no stale second file for the loader to pick up.
        foreach (var old in new[] { "png", "jpg", "webp" })
        {
            string p = Abs($"res://assets/generated/sky_{name}.{old}");
            if (File.Exists(p)) File.Delete(p);
        }
        string path = Abs($"res://assets/generated/sky_{name}.{ext}");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // The manifest records the actual extension written, so the entry always names the file
        // that exists on disk.
        UpdateManifest(m =>
        {
            var skies = m["skies"] as JsonObject ?? new JsonObject();
            // Seconds are rounded to whole numbers, e.g. 83.6 is stored as 84.
            skies[name] = new JsonObject { ["prompt"] = prompt, ["model"] = model, ["world_id"] = WorldLabsClient.WorldId(world), ["file"] = "sky_" + name + "." + ext, ["seconds"] = Math.Round(seconds) };
            m["skies"] = skies;
        });
        return path;
    }

    public static string DetectImageExt(byte[] b)
    {
        // Signatures are checked by leading bytes only: PNG starts 0x89 'P', JPEG starts FF D8,
        // WebP has "WEB" at offset 8. Anything unrecognised, including short buffers, falls back
        // to "png".
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50) return "png";
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return "jpg";
        if (b.Length > 12 && b[8] == 'W' && b[9] == 'E' && b[10] == 'B') return "webp";
        return "png";
    }

    static readonly object ManifestLock = new();
    public static void UpdateManifest(Action<JsonObject> change)
    {
        // The read-modify-write of the manifest file is serialised so concurrent saves (sky and
        // model jobs) cannot overwrite each other's entries.
        lock (ManifestLock)
        {
            string path = Abs("res://assets/baseline_manifest.json");
            JsonObject m;
            // A missing, unparsable or non-object file starts a fresh manifest instead of failing,
            // which discards whatever the old file held.
            try { m = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch { m = new JsonObject(); }
            // The default style and slots keys are filled only when absent, so existing values are
            // kept across updates.
            m["style"] ??= "stylized 3D game asset like a bright kart-racing game: chunky rounded shapes, smooth clean surfaces, simple hand-painted textures with soft gradients, highly saturated cheerful colors (grass green, sky blue, warm orange), toy-like proportions, slight bevels, no realism, no noise, no text, single object centered, three-quarter view, plain white background, soft studio light";
            m["slots"] ??= new JsonObject();
            change(m);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, m.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Reloading inside the lock means AssetLibrary always sees the file just written.
            AssetLibrary.ReloadManifest();
        }
    }

    /// <summary>Environment presets (text fallback for StubGenerator and manual regeneration).</summary>
    public static readonly (string Name, string Prompt)[] SkyPrompts =
    {
        ("day", "Vibrant 3D cartoon game world: sunny green valley with rolling hills, a tall rocky cliff and a mountain, bright blue sky with fluffy white clouds, saturated colors, cheerful midday light"),
        ("golden", "Vibrant 3D cartoon game world: green valley with rolling hills and a rocky mountain at golden hour, big warm orange sun near the horizon, pink and gold clouds, saturated colors"),
        ("night", "Vibrant 3D cartoon game world: valley with rolling hills and a rocky mountain at night, deep blue sky full of stars, big glowing moon, saturated colors"),
    };

    /// <summary>The landscape-concept prompts (landscape objects in the prompt + the render paragraph) used in the level.</summary>
    public static readonly (string Name, string Prompt)[] SkyConceptPrompts =
    {
        ("day", "Cheerful sunny midday landscape: bright cyan-blue sky with big puffy white rounded clouds, warm sunlight. " + SkyLook),
        ("night", "Magical night landscape: deep blue and purple sky full of twinkling stars, a big glowing round moon, hills and trees lit by cool blue moonlight with soft rim light, cozy and cheerful. " + SkyLook),
    };
}
