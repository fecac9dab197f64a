using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using RaltaFen.Ai;

namespace RaltaFen.Game;

/// <summary>One swappable model slot. The fallback (`Func&lt;int, Node3D&gt;`, seed)
/// is the primitive cluster that stands in for models that aren't there —
/// every slot keeps code that builds it.</summary>
public sealed record AssetSlot(string Id, string Label, string Prompt,
    float Height, float DefaultYaw, Func<int, Node3D> Fallback,
    bool DerivedFromPig = false);

/// <summary>
/// Models the game asks for by id. A model is live as soon as
/// res://assets/generated/{id}.glb exists. Every id that's missing falls back
/// to the slot's code fallback — assets never go missing.
/// </summary>
public static class AssetLibrary
{
    public const string GeneratedDir = "res://assets/generated";
    /// <summary>The hand-authored asset pack.</summary>
    public const string BaselineDir = "res://assets/baseline";
    public const string ManifestPath = "res://assets/baseline_manifest.json";
    public const string PigReferenceImage = "res://assets/baseline/pig_reference.png";

    /// <summary>"Like a bright kart-racing game": one palette everywhere, toy-simple
    /// chunky shapes, flat sunlit colors. Used when the manifest names no style.</summary>
    public const string DefaultStyle =
        "stylized 3D game asset like a bright kart-racing game: chunky rounded shapes, " +
        "smooth clean surfaces, simple hand-painted textures with soft gradients, highly " +
        "saturated cheerful colors (grass green, sky blue, warm orange), toy-like " +
        "proportions, slight bevels, no realism, no noise, no text, single object centered, " +
        "three-quarter view, plain white background, soft studio light";

    /// <summary>
    /// Each key must equal its record's Id; PathFor, FitsLargest and the manifest lookups all use
    /// the key, and the "food_" prefix decides how a model is fitted.
    /// </summary>
    public static readonly Dictionary<string, AssetSlot> Slots = new()
    {
        ["pig"]    = new("pig", "Player pig", "a cute cartoon pig standing on four legs, side view", 1.0f, 0f,
            _ => Placeholders.Pig(Placeholders.Pink)),
        ["friend"] = new("friend", "Friend pig (fallback)", "the same pig wearing a flower crown", 1.0f, 0f,
            _ => Placeholders.Pig(new Color(0.85f, 0.75f, 1.0f)), DerivedFromPig: true),

        ["spring"]    = new("spring", "Spring segment", "a single red metal coil spring", 0.34f, 0f,
            _ => Placeholders.SpringCoil(0.35f, 0.11f)),
        ["mushroom"]  = new("mushroom", "Spring mushroom", "a mushroom with a blue cap and yellow spots", 0.75f, 0f,
            _ => Placeholders.Mushroom()),
        ["truffle"]   = new("truffle", "Truffle", "a black truffle", 0.3f, 0f, _ => Placeholders.Truffle()),
        ["house"]     = new("house", "Pig house", "a small cottage with a red roof", 8f, 0f, _ => Placeholders.House()),
        ["pot"]       = new("pot", "Cooking pot", "a black cooking pot on a small campfire", 2.0f, 0f,
            _ => Placeholders.CookingPot()),
        ["dish"]      = new("dish", "Truffle dish", "a plate of truffle pasta", 0.45f, 0f, _ => Placeholders.Dish()),
        ["bench"]     = new("bench", "Bench", "a wooden bench", 1.4f, 0f, _ => Placeholders.Bench()),
        ["dragon"]    = new("dragon", "Dragon", "a red dragon with big wings", 14f, 0f, _ => Placeholders.Dragon()),

        // Default ingredient and dish ids; their prompts come from FoodPlanner.Default.
        ["food_macaroni"] = new("food_macaroni", "Macaroni (default ingredient)",
            FoodPlanner.Default.Ingredients[0].Prompt, 0.7f, 0f, _ => Placeholders.Truffle()),
        ["food_cheese"]   = new("food_cheese", "Cheese wheel (default ingredient)",
            FoodPlanner.Default.Ingredients[1].Prompt, 0.7f, 0f, _ => Placeholders.Truffle()),
        ["food_butter"]   = new("food_butter", "Butter (default ingredient)",
            FoodPlanner.Default.Ingredients[2].Prompt, 0.7f, 0f, _ => Placeholders.Truffle()),
        ["food_dish"]     = new("food_dish", "Truffle mac & cheese (default dish)",
            FoodPlanner.Default.DishPrompt, 0.75f, 0f, _ => Placeholders.Dish()),

        ["tree_round_a"] = new("tree_round_a", "Round tree A", "a round leafy tree", 7.0f, 0f,
            seed => Placeholders.Tree(seed)),
        ["tree_round_b"] = new("tree_round_b", "Round tree B", "a tall tree with two round leafy crowns", 9.0f, 0f,
            seed => Placeholders.Tree(seed + 7)),
        ["tree_pine_a"]  = new("tree_pine_a", "Pine A", "a pine tree", 9.0f, 0f, seed => Placeholders.Pine(seed, true)),
        ["tree_pine_b"]  = new("tree_pine_b", "Pine B", "a small round pine tree", 6.5f, 0f, seed => Placeholders.Pine(seed, false)),
        ["bush_a"]       = new("bush_a", "Bush A", "a round bush", 1.7f, 0f, seed => Placeholders.Bush(seed)),
        ["bush_b"]       = new("bush_b", "Bush B", "a flowering bush", 1.4f, 0f, seed => Placeholders.Bush(seed + 3)),
        ["boulder_a"]    = new("boulder_a", "Boulder A", "a rounded boulder", 2.2f, 0f, seed => Placeholders.RockLump(seed, 1.0f)),
        ["boulder_b"]    = new("boulder_b", "Boulder B", "a flat mossy rock", 0.8f, 0f, seed => Placeholders.RockLump(seed + 5, 0.7f)),
        ["cliff_rock"]   = new("cliff_rock", "Cliff rock", "a tall stacked rock pillar", 6.0f, 0f,
            seed => Placeholders.CliffRock(seed)),
        ["cliff_rock_b"] = new("cliff_rock_b", "Cliff rock B", "a tall stacked rock pillar", 6.0f, 0f,
            seed => Placeholders.CliffRock(seed + 3)),
        ["border_stone"] = new("border_stone", "Border stone", "a small round road-side stone", 0.45f, 0f,
            seed => Placeholders.BorderStone(seed)),
        ["fence"]        = new("fence", "Fence", "a short wooden fence section", 1.2f, 0f, _ => Placeholders.Fence()),
        ["signpost"]     = new("signpost", "Signpost", "a wooden signpost", 1.8f, 0f, _ => Placeholders.Signpost()),
        ["stump"]        = new("stump", "Stump", "a tree stump", 0.8f, 0f, _ => Placeholders.Stump()),

        // -- Scenic destination pieces ------------------------------------------
        ["giant_tree"]   = new("giant_tree", "Giant tree", "a giant old tree with a twisted trunk", 16f, 0f, seed => Placeholders.Tree(seed)),
        ["summit_flag"]  = new("summit_flag", "Summit flag", "a tall wooden flag pole with a red flag", 4.5f, 0f, seed => Placeholders.Signpost()),
        ["windmill"]     = new("windmill", "Windmill", "a small wooden windmill", 9f, 0f, seed => Placeholders.House()),
        ["bridge"]       = new("bridge", "Bridge", "a short wooden plank bridge with rope railings", 1.4f, 0f, seed => Placeholders.Bench()),
        ["rock_arch"]    = new("rock_arch", "Rock arch", "a natural rock arch", 6f, 0f, seed => Placeholders.CliffRock(seed)),
        ["railing"]      = new("railing", "Rope railing post", "a wooden post with a rope", 0.9f, 0f, seed => Placeholders.Stump()),
        ["post"]         = new("post", "Wooden post", "a plain wooden fence post", 0.95f, 0f, seed => Placeholders.Stump()),
        ["lantern"]      = new("lantern", "Lantern post", "a wooden post with a hanging lantern", 2.2f, 0f, seed => Placeholders.Signpost()),
        ["picnic"]       = new("picnic", "Picnic", "a picnic blanket with a basket", 0.55f, 0f, seed => Placeholders.Stump()),
        ["telescope"]    = new("telescope", "Telescope", "a brass telescope on a tripod", 1.4f, 0f, seed => Placeholders.Signpost()),
        ["hut"]          = new("hut", "Hut", "a tiny wooden hut", 4.5f, 0f, seed => Placeholders.House()),
        ["well"]         = new("well", "Well", "a stone well with a roof", 2.6f, 0f, seed => Placeholders.Stump()),
        ["mailbox"]      = new("mailbox", "Mailbox", "a red mailbox on a post", 1.3f, 0f, seed => Placeholders.Signpost()),
        ["washing_line"] = new("washing_line", "Washing line", "a washing line with clothes", 1.8f, 0f, seed => Placeholders.Fence()),
        ["hay_bale"]     = new("hay_bale", "Hay bale", "a round hay bale", 1.2f, 0f, seed => Placeholders.Stump()),
        ["garden_bed"]   = new("garden_bed", "Garden bed", "a vegetable garden bed", 0.7f, 0f, seed => Placeholders.Bench()),
        ["flower_pot"]   = new("flower_pot", "Flower pot", "a pot with flowers", 0.6f, 0f, seed => Placeholders.Stump()),
        ["log"]          = new("log", "Log", "a fallen hollow log", 0.8f, 0f, seed => Placeholders.Stump()),
        ["campfire"]     = new("campfire", "Campfire", "a campfire ring", 0.7f, 0f, seed => Placeholders.Stump()),
        ["deco_mushrooms"] = new("deco_mushrooms", "Small mushrooms", "small brown mushrooms", 0.45f, 0f, seed => Placeholders.Stump()),
        ["lilypads"]     = new("lilypads", "Lily pads", "floating lily pads", 0.12f, 0f, seed => Placeholders.Stump()),
        ["cattails"]     = new("cattails", "Cattails", "cattail reeds", 1.2f, 0f, seed => Placeholders.Flower(seed)),
        ["grass_tuft"]   = new("grass_tuft", "Grass tuft", "a tuft of grass", 0.55f, 0f, seed => Placeholders.Flower(seed)),
        ["grass_tall"]   = new("grass_tall", "Tall grass", "tall grass", 0.9f, 0f, seed => Placeholders.Flower(seed)),
        ["flower_yellow"] = new("flower_yellow", "Yellow flowers", "yellow flowers", 0.6f, 0f, seed => Placeholders.Flower(seed)),
        ["flower_pink"]  = new("flower_pink", "Pink flowers", "pink flowers", 0.6f, 0f, seed => Placeholders.Flower(seed)),
        ["flower_blue"]  = new("flower_blue", "Blue flowers", "blue flowers", 0.6f, 0f, seed => Placeholders.Flower(seed)),
        ["pebbles"]      = new("pebbles", "Pebbles", "a few pebbles", 0.25f, 0f, seed => Placeholders.RockLump(seed, 0.3f)),
        ["fern"]         = new("fern", "Fern", "a fern", 1.1f, 0f, seed => Placeholders.Flower(seed)),
        // Living creatures
        ["butterfly"] = new("butterfly", "Butterfly", "a butterfly", 0.18f, 0f, seed => Placeholders.Flower(seed)),
        ["bird"]         = new("bird", "Bird", "a small bird", 0.35f, 0f, seed => Placeholders.Flower(seed)),
    };

    // --- Overrides read from baseline_manifest.json at runtime -------------
    // id -> { "height": float, "yaw": float } replaces the code defaults whenever
    // a manifest entry exists.
    private static JsonObject _manifest;
    /// <summary>
    /// The manifest is parsed on first access and then cached; ReloadManifest drops it so the next
    /// read parses the file again.
    /// </summary>
    public static JsonObject Manifest => _manifest ??= LoadManifest();
    public static void ReloadManifest() => _manifest = null;

    private static JsonObject LoadManifest()
    {
        // This default is kept when the file is missing, unparsable, or not a JSON object, so
        // Manifest is never null.
        JsonObject manifest = new()
        {
            ["style"] = DefaultStyle,
            ["slots"] = new JsonObject(),
        };
        if (Godot.FileAccess.FileExists(ManifestPath))
        {
            try
            {
                // A top-level value that is not an object (an array, for example) is ignored
                // silently; only a parse exception logs a warning.
                if (JsonNode.Parse(Godot.FileAccess.GetFileAsString(ManifestPath)) is JsonObject j)
                    manifest = j;
            }
            catch (Exception ex) { GD.PushWarning($"Bad manifest: {ex.Message}"); }
        }
        return manifest;
    }

    /// <summary>The manifest's style, or the default palette ("Like a bright
    /// kart-racing game") when it names none.</summary>
    public static string Style => Ai.AiHttp.Str(Manifest, "style") ?? DefaultStyle;

    /// <summary>
    /// Null when the manifest has no "slots" object or no entry for the id, and HeightFor/YawFor
    /// then fall back to the code defaults.
    /// </summary>
    public static JsonObject SlotEntry(string id) =>
        Manifest["slots"]?[id] as JsonObject;

    public static string PathFor(string id) => $"{GeneratedDir}/{id}.glb";
    public static bool HasGenerated(string id) => !NoModels && ResourceLoader.Exists(PathFor(id));

    public static float YawFor(string id)
    {
        // The value is parsed with the invariant culture, so "1.5" reads the same on every system
        // locale; an unparsable value falls back to DefaultYaw.
        if (Ai.AiHttp.Str(SlotEntry(id), "yaw") is { } s &&
            float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float y))
            return y;
        // For an id with an unparsable override or none at all, this throws unless the id is in
        // Slots.
        return Slots[id].DefaultYaw;
    }

    public static float HeightFor(string id)
    {
        // Same rule as YawFor: a valid manifest number such as "2.5" replaces the code height, and
        // anything unparsable keeps Slots[id].Height.
        if (Ai.AiHttp.Str(SlotEntry(id), "height") is { } s &&
            float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float h))
            return h;
        return Slots[id].Height;
    }

    /// <summary>A fresh instance of `id` — generated if available, else the slot's
    /// fallback. `seed` only matters for placeholders (it picks leaf colors etc.).</summary>
    public static Node3D Instantiate(string id, int seed = 0)
    {
        // Duplicating the cached template avoids a fresh GLB parse per spawn; the seed is ignored
        // whenever a generated model exists.
        if (Template(id) is { } template)
            return (Node3D)template.Duplicate();
        // Slots[id] throws for an id with no slot, so callers may only pass ids listed in Slots.
        return Slots[id].Fallback(seed);
    }

    /// <summary>Frees the cached model roots after a scene swap, so templates that
    /// belong to the previous level don't leak.</summary>
    public static void ClearTemplates()
    {
        // Templates and background file templates are both freed; a node already freed elsewhere
        // is skipped by the validity check.
        foreach (Node3D node in Templates.Values.Concat(FileTemplates.Values))
            if (GodotObject.IsInstanceValid(node)) node.Free();
        // The caches are emptied after freeing so no later lookup finds a freed node, and the
        // per-path entries in FileLoads go too, so a later preload loads the file again.
        Templates.Clear();
        FileTemplates.Clear();
        FileLoads.Clear();
    }

    /// <summary>Loads and caches the generated models of the given ids ahead of use.</summary>
    public static void Preload(params string[] ids)
    {
        // Only generated models are loaded here; ids without a .glb are skipped and fall back at
        // spawn time.
        foreach (string id in ids) Template(id);
    }

    /// <summary>The cached, fitted generated model for `id`, loading it on first use;
    /// null when no generated model exists. Animated models (other than the pig)
    /// loop their first non-RESET animation on spawn.</summary>
    private static Node3D Template(string id)
    {
        // The validity check lets a template freed by ClearTemplates or a scene change reload from
        // disk instead of returning a dead node.
        if (Templates.TryGetValue(id, out Node3D cached) && GodotObject.IsInstanceValid(cached))
            return cached;
        // With --dev-no-models HasGenerated is always false, so every id goes to its code
        // fallback.
        if (!HasGenerated(id)) return null;
        Node3D model = Ai.GlbLoader.LoadFile(PathFor(id));
        if (model == null) return null;
        // The pig is excluded from autoplay; every other animated model loops its first animation
        // not named RESET, and a model whose only animation is RESET stays still.
        if (id != "pig" && Ai.GlbLoader.FindAnimationPlayer(model) is { } player &&
            player.GetAnimationList().FirstOrDefault(a => a != "RESET") is { } anim)
        {
            player.GetAnimation(anim).LoopMode = Animation.LoopModeEnum.Linear;
            player.Autoplay = anim;
        }
        // Fitting happens once when the template is cached; every Instantiate duplicates the
        // already scaled and rotated root.
        return Templates[id] = Ai.GlbLoader.Fit(model, HeightFor(id), YawFor(id), id + "_model", FitsLargest(id));
    }

    // --- Ahead-of-time background loading ----------------------------------
    // Model files load on a worker thread into a file-path template cache, so
    // play-time reads find them ready instead of parsing on the main thread.
    // Loaded templates fit the same per-slot height/yaw a baked copy gets.
    // At most two loads run at once.
    private static readonly SemaphoreSlim LightLoadSlots = new(2);
    private static readonly ConcurrentDictionary<string, Task> FileLoads = new();

    /// <summary>Loads a model file on a worker thread, fit to `likeSlot`'s metrics,
    /// and caches it as the template InstantiateLoaded reads later. Completed paths
    /// (including failures) cost one dictionary lookup.</summary>
    public static Task PreloadFileAsync(string path, string likeSlot, int maxTexture = 1024)
    {
        // Slot metrics are read on the calling thread before the worker starts, so the worker
        // never touches the lazily loaded manifest.
        float height = HeightFor(likeSlot);
        float yaw = YawFor(likeSlot);
        bool largest = FitsLargest(likeSlot);
        // GetOrAdd keys the task by path, so each path loads at most once until ClearTemplates; a
        // failed or null load stays recorded as a completed task and is not retried before then.
        return FileLoads.GetOrAdd(path, p => Task.Run(async () =>
        {
            // Waiting inside Task.Run keeps the caller unblocked; the semaphore caps concurrent
            // parses at two, and the finally below releases the slot even when loading throws.
            await LightLoadSlots.WaitAsync();
            try
            {
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                Node3D model = Ai.GlbLoader.LoadFile(p);
                // A null model leaves FileTemplates without an entry, but the completed task still
                // makes IsLoaded report true, so callers must handle InstantiateLoaded returning
                // null.
                if (model == null) return;
                // Textures are shrunk before Fit sees the model.
                Ai.GlbLoader.ShrinkTextures(model, maxTexture);
                // The "_live" suffix matches InstantiateFile, so background and blocking loads of
                // the same file produce identically fitted templates.
                FileTemplates[p] = Ai.GlbLoader.Fit(model, height, yaw, likeSlot + "_live", largest);
                GD.Print($"[assets] loaded {Path.GetFileName(Path.GetDirectoryName(p))}/{Path.GetFileName(p)} in the background ({watch.ElapsedMilliseconds} ms)");
            }
            catch (Exception ex) { GD.PushWarning($"[assets] background load of {p} failed: {ex.Message}"); }
            finally { LightLoadSlots.Release(); }
        }));
    }

    /// <summary>
    /// True once the load has finished, whether it succeeded or not; it does not promise a usable
    /// template.
    /// </summary>
    public static bool IsLoaded(string path) =>
        FileTemplates.ContainsKey(path) || (FileLoads.TryGetValue(path, out Task t) && t.IsCompleted);

    /// <summary>
    /// Returns a duplicate so the cached template stays untouched; null when the load failed, is
    /// still running, or the template was freed.
    /// </summary>
    public static Node3D InstantiateLoaded(string path) =>
        FileTemplates.TryGetValue(path, out Node3D t) && GodotObject.IsInstanceValid(t)
            ? (Node3D)t.Duplicate() : null;

    /// <summary>Load-and-fit for model files that aren't in the background cache.
    /// Blocking GLB parse — not for hot paths.</summary>
    public static Node3D InstantiateFile(string path, string likeSlot)
    {
        // Results are not cached, so every call parses the file again.
        Node3D model = Ai.GlbLoader.LoadFile(path);
        return model == null ? null : Ai.GlbLoader.Fit(model, HeightFor(likeSlot), YawFor(likeSlot),
            likeSlot + "_live", FitsLargest(likeSlot));
    }

    /// <summary>Ids fit with the largest-extent flag: the food items.</summary>
    public static bool FitsLargest(string id) => id.StartsWith("food_");

    private static readonly Dictionary<string, Node3D> Templates = new();
    private static readonly ConcurrentDictionary<string, Node3D> FileTemplates = new();
    /// <summary>
    /// Command-line arguments are read once at type initialisation, so the flag cannot change
    /// during a run.
    /// </summary>
    private static readonly bool NoModels =
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--dev-no-models") >= 0;

}
