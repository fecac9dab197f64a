using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using RaltaFen.Ai;
using Godot;

namespace RaltaFen.Game;

/// <summary>
/// Everything the kitchen sculpts from one letter's food. Each ingredient and the
/// dish is its own set of objects: a quick concept card from Tripo (the same step
/// our tool runs before any model), which IS the thing the pig sees while AI
/// sculpts it in the background.
/// </summary>
public sealed class FoodPipeline
{
    /// <summary>One ingredient as seen on the tile floor — a little cutout standee,
    /// not a dish in a bowl.</summary>
    public const float IngredientHeight = 0.7f;
    /// <summary>The finished dish as it sits on the board — tall enough to read.</summary>
    public const float DishHeight = 0.75f;
    /// <summary>The style reference every AI concept card is matched to.</summary>
    public const string StyleReference = "res://assets/baseline/style_reference.png";

    private readonly string _dir;

    public FoodPipeline(FoodPlan plan)
    {
        Plan = plan;
        _dir = Path.Combine(FoodPlanner.FoodsDir, plan.Slug);
        // The dish is always appended after the ingredients, which is what lets the Dish property
        // read the last slot.
        var parts = plan.Ingredients
            .Select(i => (i.Name, i.Prompt, Dish: false))
            .Append((Name: plan.Dish, Prompt: plan.DishPrompt, Dish: true)).ToArray();
        Items = parts.Select((p, k) => new FoodAsset
        {
            Name = p.Name, Prompt = p.Prompt, IsDish = p.Dish,
            // A classic plan's foods are already modelled — show the readable cards
            // in the delivery, and nothing waits on Tripo for them.
            Slot = plan.IsDefault ? DefaultSlots[k] : null,
        }).ToArray();
        for (var k = 0; k < Items.Length; k++)
        {
            var item = Items[k];
            if (item.Slot != null)
            {
                // Slotted items never touch the cache folder; their card comes from the built-in
                // assets.
                item.Icon = Ui.Icon(item.Slot) ?? LoadIcon($"res://assets/review/{item.Slot}/concept_1.png");
                item.Status = "ready";
                continue;
            }

            // Cached files are keyed by index alone, as k.png and k.glb, so reordering a plan's
            // items would pair them with the wrong pictures.
            item.Icon = LoadIcon(Path.Combine(_dir, $"{k}.png"));
            var glb = Path.Combine(_dir, $"{k}.glb");
            if (File.Exists(glb))
            {
                item.ModelPath = glb;
                item.Status = "ready (cached)";
            }
        }
    }

    private static readonly string[] DefaultSlots =
    {
        "food_macaroni", "food_cheese", "food_butter", "food_dish",
    };

    public FoodPlan Plan { get; }
    public FoodAsset[] Items { get; }
    /// <summary>
    /// This assumes exactly three ingredients; with any other count it reads the wrong item or
    /// throws.
    /// </summary>
    public FoodAsset Dish => Items[3];  // ingredients plus the dish: three plus one
    public bool Started { get; private set; }
    /// <summary>
    /// Pending stays false until Start runs, even if nothing is settled yet.
    /// </summary>
    public bool Pending => Started && Items.Any(i => !i.Settled);
    /// <summary>
    /// A settled item counts as fully done, so failed items still push the bar to the end.
    /// </summary>
    public float Progress => Items.Average(i => i.Settled ? 1f : i.Progress);
    /// <summary>What Tripo is doing right now, in plain words for the sign.</summary>
    public string Activity
    {
        get
        {
            // The sign follows the first unsettled item in list order, not the one that is
            // furthest along.
            var current = Items.FirstOrDefault(i => !i.Settled);
            if (current == null)
                return "Everything is ready";
            var name = current.Name.ToLowerInvariant();
            // A model path wins over the status text, since a downloaded model only waits on
            // loading.
            return current.ModelPath != null ? $"Unpacking the {name}"
                : current.Status.Contains("sculpting") ? $"Tripo is sculpting the {name} in 3D"
                : current.Status.Contains("sketching") ? $"Tripo is sketching the {name}"
                : $"Getting the {name} ready";
        }
    }

    /// <summary>Kick off the concept cards and 3D models with Tripo. Idempotent.</summary>
    public void Start()
    {
        // Repeated calls return here, so the Tripo jobs are launched only once per pipeline.
        if (Started)
            return;
        Started = true;
        PreloadModels();
        // With every model cached or built in, no folder is created and no Tripo call is made.
        if (Items.All(i => i.ModelReady || i.Slot != null))
            return;
        Directory.CreateDirectory(_dir);
        // Not awaited: the work runs in the background, and failures surface through each item's
        // Failed flag.
        Run();
    }

    private async Task Run()
    {
        // The house's own look: every card matches the hand-painted exhibit.
        Image styleImage = null;
        TripoFile? style = null;
        var gen = GenerationService.Instance;
        try
        {
            if (ResourceLoader.Exists(StyleReference)
                && GD.Load<Texture2D>(StyleReference)?.GetImage() is { } im
                && !im.IsEmpty())
            {
                styleImage = im;
                // Compressed images cannot be saved as PNG, so it is decompressed first.
                if (styleImage.IsCompressed())
                    styleImage.Decompress();
                var png = styleImage.SavePngToBuffer();
                style = await gen.Run("Food style reference", "Tripo",
                    (_, ct) => gen.Tripo.UploadImage(png, "style_reference.png", ct),
                    TimeSpan.FromSeconds(60));
            }
        }
        catch
        {
            // The cards fall back to the plain style words.
        }
        // Each item runs in parallel; a thrown exception marks only that item failed instead of
        // ending the rest.
        await Task.WhenAll(Items.Select((item, k) =>
            item.ModelReady || item.Slot != null ? Task.CompletedTask
                : Generate(item, k, style).ContinueWith(t => { if (t.IsFaulted) item.Failed = true; })));
    }

    private async Task Generate(FoodAsset item, int k, TripoFile? style)
    {
        var gen = GenerationService.Instance;
        var pngPath = Path.Combine(_dir, $"{k}.png");
        string? url = null;
        // A cached concept skips sketching and goes straight to sculpting from the local bytes.
        var png = File.Exists(pngPath) ? File.ReadAllBytes(pngPath) : null;
        if (png == null)
        {
            item.Status = "Tripo is sketching...";
            item.Progress = 0.05f;
            var result = await gen.Run("Food concept: " + item.Name, "Tripo", async (job, ct) =>
            {
                // For example "A wedge of cheese." becomes "A wedge of cheese. " plus the style
                // line and the shared style words.
                string prompt = item.Prompt.TrimEnd('.') + ". " + (style.HasValue
                    ? "Match the art style, colors and rendering of image[1]. " : "") + AssetLibrary.Style;
                TripoFile[] refs = style.HasValue ? new[] { style.Value } : Array.Empty<TripoFile>();
                var taskId = await gen.Tripo.GenerateImage(prompt: prompt, references: refs, model: "gemini_2.5_flash_image_preview", ct: ct);
                // Sketching fills progress from 0.05 to 0.25; at p = 0.5 the item shows 0.15.
                var task = await gen.Tripo.WaitForTask(taskId, p => { job.Progress = p; item.Progress = 0.05f + 0.2f * p; },
                    TimeSpan.FromSeconds(120), ct);
                var imageUrl = TripoClient.OutputUrl(task) ?? throw new AiException("Tripo", "concept has no url", 0);
                return (Url: imageUrl, Png: await AiHttp.Download("Tripo", imageUrl, ct));
            }, TimeSpan.FromSeconds(150));
            // A null result is read as a failed run, and the item keeps its placeholder.
            if (result.Png == null)
            {
                item.Status = "unavailable (using a placeholder)";
                item.Failed = true;
                return;
            }
            url = result.Url;
            png = result.Png;
            File.WriteAllBytes(pngPath, png);
            item.Icon = LoadIcon(pngPath);
        }

        item.Status = "Tripo is sculpting...";
        item.Progress = 0.25f;
        var glb = await gen.Run("Food model: " + item.Name, "Tripo", async (job, ct) =>
        {
            // A fresh sketch is passed to Tripo by its own URL; a cached picture has no URL and
            // must be uploaded.
            TripoFile file = url is not null
                ? TripoFile.FromUrl(url, "png") : await gen.Tripo.UploadImage(png!, $"food_{k}.png", ct);
            // The dish gets a higher face limit than an ingredient.
            var taskId = await gen.Tripo.ImageToModel(file, faceLimit: item.IsDish ? 30000 : 20000, model: "v3.1-20260211", ct: ct);
            // Sculpting fills progress from 0.25 to 0.9; at p = 1 the item reads 0.9.
            var task = await gen.Tripo.WaitForTask(taskId, p => { job.Progress = p; item.Progress = 0.25f + 0.65f * p; },
                TimeSpan.FromMinutes(8), ct);
            var modelUrl = TripoClient.OutputUrl(task) ?? throw new AiException("Tripo", "model has no url", 0);
            return await AiHttp.Download("Tripo", modelUrl, ct);
        }, TimeSpan.FromMinutes(9));
        if (glb == null)
        {
            item.Status = "unavailable (using its picture)";
            item.Failed = true;
            return;
        }
        var glbPath = Path.Combine(_dir, $"{k}.glb");
        File.WriteAllBytes(glbPath, glb);
        item.ModelPath = glbPath;
        item.Status = "ready";
        // Progress stays below 1 here; the Settled flag is what reports completion.
        item.Progress = 0.92f;
        // Every model is preloaded again, including ones loaded before, so the new one gets picked
        // up.
        PreloadModels();
    }

    private void PreloadModels()
    {
        foreach (var item in Items)
            if (item.Slot == null && item.ModelPath != null)
                AssetLibrary.PreloadFileAsync(item.ModelPath, likeSlot: item.IsDish ? "food_dish" : "food_macaroni", maxTexture: 1024);
    }

    /// <summary>The item as the sculpting and delivery screens show it: the Tripo
    /// model, its concept card as a cutout until then.</summary>
    public Node3D Instantiate(int k)
    {
        var item = Items[k];
        if (item.Slot != null)
            return AssetLibrary.Instantiate(item.Slot);
        // A model that has not finished preloading falls through to the cutout.
        if (item.ModelPath != null && AssetLibrary.InstantiateLoaded(item.ModelPath) is { } node)
            return node;
        if (item.Icon != null)
        {
            // the concept image standing up as a cardboard standee, facing the camera
            var height = item.IsDish ? DishHeight : IngredientHeight;
            return new Node3D { Name = "FoodCard" }.WithChild(new Sprite3D
            {
                Texture = item.Icon,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Shaded = false,
                PixelSize = height * 1.6f / Mathf.Max(1, item.Icon.GetHeight()),
                Position = new Vector3(0, height * 0.8f, 0),
                AlphaCut = SpriteBase3D.AlphaCutMode.Disabled,
            });
        }
        // With no picture at all, the dish uses the exhibit's model and an ingredient shows its
        // name.
        return item.IsDish
            ? AssetLibrary.Instantiate("dish")  // the exhibit's own supper, until AI brews ours
            : new Node3D { Name = "FoodName" }.WithChild(new Label3D
            {
                Text = item.Name, FontSize = 64, OutlineSize = 16, PixelSize = 0.006f,
                Modulate = Ui.Gold, OutlineModulate = Ui.Ink,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Position = new Vector3(0, 0.42f, 0),
            });
    }

    private static Texture2D LoadIcon(string path)
    {
        try
        {
            // Packed resources are loaded as they are, without a cutout.
            if (path.StartsWith("res://"))
                return ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
            if (!File.Exists(path))
                return null;
            // The cutout is cached next to the picture, so every later visit is instant.
            var cached = Path.ChangeExtension(path, null) + "_icon.png";
            // A stored cutout is reused only when it loads and holds pixels; otherwise it is
            // rebuilt from the picture.
            if (File.Exists(cached)
                && Image.LoadFromFile(cached) is { } stored && !stored.IsEmpty())
            {
                stored.GenerateMipmaps();
                return ImageTexture.CreateFromImage(stored);
            }
            var image = Image.LoadFromFile(path);
            if (image == null || image.IsEmpty())
                return null;
            var cut = IconCutout.Make(image, 512, 384);
            cut.SavePng(cached);
            cut.GenerateMipmaps();
            return ImageTexture.CreateFromImage(cut);
        }
        catch
        {
            // Any load or save failure yields no icon, and the caller falls back to a label or the
            // exhibit dish.
            return null;
        }
    }
}
