using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;

namespace RaltaFen.Tests;

/// <summary>Wish planning, the food pipeline, generated models and the memory panorama, against the AI stand-in.</summary>
public class AiFoodTests(AiServer ai) : IClassFixture<AiServer>
{
    /// <summary>
    /// Used as a base URL that answers nothing, so any request to a service pointed here fails.
    /// </summary>
    const string Dead = "http://127.0.0.1:9/gone";
    /// <summary>
    /// A plan already in the Gemini shape, seeded as foods/plans/pizza.json so the pipeline tests
    /// start from a known dish and three ingredients; those tests expect four items, indices 0 to
    /// 3, from it.
    /// </summary>
    const string PizzaPlan = """
        {"Input":"pizza","Dish":"Truffle pizza","DishPrompt":"a round pizza on a board with black truffle shavings",
         "Ingredients":[{"Name":"Dough ball","Prompt":"a ball of pizza dough"},{"Name":"Tomatoes","Prompt":"three red tomatoes"},
         {"Name":"Mozzarella","Prompt":"a ball of mozzarella"}],"Source":"gemini","Note":""}
        """;

    Dictionary<string, string> Env(params (string k, string v)[] over)
    {
        var e = ai.Env();
        foreach (var (k, v) in over) e[k] = v;
        return e;
    }

    /// <summary>A user:// folder holding the given files.</summary>
    static string Xdg(params (string rel, string text)[] files)
    {
        var xdg = Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        foreach (var (rel, text) in files)
        {
            var f = Path.Combine(xdg, "godot", "app_userdata", "RaltaFen", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, text);
        }
        return xdg;
    }

    /// <summary>The wish typed on the title; returns the plan the reveal page shows.</summary>
    static (InProcRun run, object? plan) Wish(string wish, Dictionary<string, string> env, string? xdg = null)
    {
        // The wish arrives as a dev flag instead of typed input, and the run ends after at most
        // 8000 main-loop iterations.
        var run = InProcRun.Run($"res://scenes/Title.tscn --quit-after 8000 -- --dev-food={wish}", env: env, xdg: xdg);
        Assert.True(run.ExitCode == 0, run.ToString());
        // The title scene is still the current scene after the run, so its private fields can be
        // read.
        var title = InProcRun.Get(run.Static("Godot.EngineLoop", "Tree")!, "CurrentScene")!;
        // A hidden reveal page means planning never finished; the run's text is passed along to
        // explain the failure.
        Assert.True((bool)InProcRun.Get(InProcRun.Get(title, "_reveal")!, "Visible")!, run.ToString());
        return (run, InProcRun.Get(title, "_plan"));
    }

    static string S(object o, string member) => InProcRun.Get(o, member)!.ToString()!;

    /// <summary>
    /// Resolves the type through the assembly of a live game object, because the game's types are
    /// loaded by the in-process host rather than referenced by the test project.
    /// </summary>
    static object Call(object anyGameObject, string type, string method, params object[] args) =>
        anyGameObject.GetType().Assembly.GetType(type)!.GetMethod(method, BindingFlags.Static | BindingFlags.Public)!.Invoke(null, args)!;

    [Fact]
    public void GeminiPlansTheWishAndTheSameWordingIsCached()
    {
        var (run, plan) = Wish("mango", Env());
        using var _ = run;
        Assert.Equal("gemini", S(plan!, "Source"));
        var items = (Array)InProcRun.Get(plan!, "Ingredients")!;
        Assert.Equal(3, items.Length);
        // A plan is saved under the wish's wording, here foods/plans/mango.json, with the same
        // dish and ingredient order that the reveal page shows.
        var saved = JsonNode.Parse(File.ReadAllText(run.User("foods/plans/mango.json")))!;
        Assert.Equal(S(plan!, "Dish"), (string)saved["Dish"]!);
        Assert.Equal(S(items.GetValue(2)!, "Name"), (string)saved["Ingredients"]![2]!["Name"]!);

        // Gemini unreachable now: only the cached plan can still say "gemini".
        var (again, cached) = Wish("mango", Env(("GEMINI_BASE_URL", Dead)), Path.GetFullPath(Path.Combine(run.UserDir, "../../..")));
        using var __ = again;
        Assert.Equal("gemini", S(cached!, "Source"));
        Assert.Equal(S(plan!, "Dish"), S(cached!, "Dish"));
    }

    [Theory]
    [InlineData("rock", "isn't something Rosie can eat")]
    [InlineData("poison", "Rosie would rather have her favourite")]
    public void NotFoodOrBlockedGivesTheDefaultWithItsNote(string wish, string note)
    {
        var (run, plan) = Wish(wish, Env());
        using var _ = run;
        // A wish that is not food, or that is blocked, still reports Gemini as its source; the
        // dish falls back to the default, and only the note tells the two cases apart.
        Assert.Equal("Truffle mac & cheese", S(plan!, "Dish"));
        Assert.Equal("gemini", S(plan!, "Source"));
        Assert.Contains(note, S(plan!, "Note"));
    }

    [Theory]
    [InlineData("sushi", "Truffle sushi platter", "builtin")]
    [InlineData("mango", "Truffle mac & cheese", "fallback")]
    public void WithoutAGeminiKeyTheBuiltInListOrTheDefault(string wish, string dish, string source)
    {
        var env = Env();
        // Without the key, sushi is found in the built-in list and mango falls through to the
        // default. No plan folder appears, because only Gemini's plans are cached.
        env.Remove("GEMINI_API_KEY");
        var (run, plan) = Wish(wish, env);
        using var _ = run;
        Assert.Equal(dish, S(plan!, "Dish"));
        Assert.Equal(source, S(plan!, "Source"));
        Assert.False(Directory.Exists(run.User("foods/plans")));
    }

    [Fact]
    public void AWishSanitisedToNothingGivesTheDefaultWithoutAsking()
    {
        var (run, plan) = Wish("<>", Env());
        using var _ = run;
        Assert.Equal("default", S(plan!, "Source"));
        Assert.Equal("", S(plan!, "Note"));
        // No "[food]" line in the output shows that no request was made for a wish left empty
        // after sanitising.
        Assert.DoesNotContain("[food]", run.Out);
    }

    /// <summary>Let's go with the pizza plan already cached (so the title's --dev-quit can't come first).</summary>
    static InProcRun Go(Dictionary<string, string> env, string xdg)
    {
        // The "[dev] quit" check shows the run ended through --dev-quit after the dish step,
        // rather than through some other exit.
        var run = InProcRun.Run("res://scenes/Title.tscn -- --dev-food=pizza --dev-food-go --gfx-nograss --dev-dish --dev-quit=6", env: env, xdg: xdg);
        Assert.True(run.ExitCode == 0 && run.Out.Contains("[dev] quit"), run.ToString());
        return run;
    }

    static object[] Items(InProcRun run)
    {
        var state = (object)run.Static("RaltaFen.Game.GameState", "Instance")!;
        // Checking the dish first shows that the seeded pizza plan, not a fresh one, drove the
        // run.
        Assert.Equal("Truffle pizza", S(InProcRun.Get(state, "Food")!, "Dish"));
        return ((Array)InProcRun.Get(InProcRun.Get(state, "FoodAssets")!, "Items")!).Cast<object>().ToArray();
    }

    [Fact]
    public void PipelineSculptsTheFoodsForPlayAndTheNextRunUsesTheCache()
    {
        // The budget file lets the Tripo steps run in this first run.
        var xdg = Xdg(("foods/plans/pizza.json", PizzaPlan), ("ai_budget.cfg", "[live]\ntripo_per_day=-1\n"));
        using (var run = Go(Env(), xdg))
        {
            var items = Items(run);
            for (int k = 0; k < 4; k++)
            {
                Assert.Equal("ready", S(items[k], "Status"));
                foreach (var f in new[] { $"{k}.png", $"{k}_icon.png", $"{k}.glb" })
                    Assert.True(File.Exists(run.User("foods/truffle-pizza/" + f)), f);
                Assert.Contains($"[assets] loaded truffle-pizza/{k}.glb in the background", run.Out);
            }
        }
        // Tripo and Gemini are both out of reach for the second run, so every item must come from
        // the files the first run left in the same XDG folder.
        using var again = Go(Env(("TRIPO_BASE_URL", Dead), ("GEMINI_BASE_URL", Dead)), xdg);
        Assert.All(Items(again), i => Assert.Equal("ready (cached)", S(i, "Status")));
        // No "[Tripo]" line at all shows that the cache was used without any attempt at a request.
        Assert.DoesNotContain("[Tripo]", again.Out);
        Assert.Contains("[assets] loaded truffle-pizza/3.glb in the background", again.Out);
    }

    [Theory]
    [InlineData("[live]\ntripo_per_day=20\n", "unavailable (using its picture)")]
    [InlineData(null, "unavailable (using a placeholder)")]
    public void ARefusedStepLeavesThePictureOrThePlaceholder(string? budget, string status)
    {
        // With a Tripo cap of 20, the pictures are made and the models are refused. With no budget
        // file, both steps are refused, so each item falls back to a placeholder and has no icon.
        var xdg = budget == null ? Xdg(("foods/plans/pizza.json", PizzaPlan))
            : Xdg(("foods/plans/pizza.json", PizzaPlan), ("ai_budget.cfg", budget));
        using var run = Go(Env(), xdg);
        Assert.Contains("budget guard", run.Out);
        foreach (var item in Items(run))
        {
            Assert.Equal(status, S(item, "Status"));
            Assert.Equal(budget != null, InProcRun.Get(item, "Icon") != null);
        }
        Assert.Empty(Directory.GetFiles(run.User("foods"), "*.glb", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("", "food_dish_model")]
    [InlineData(" --dev-no-models", null)]
    public async Task AGeneratedModelReplacesItsSlotsPlaceholder(string flag, string? name)
    {
        // The model is written into a fresh project's assets/generated as food_dish.glb, so the
        // slot finds it at start-up.
        var project = Host.NewProject();
        Directory.CreateDirectory(Path.Combine(project, "assets/generated"));
        await File.WriteAllBytesAsync(Path.Combine(project, "assets/generated/food_dish.glb"), await TripoModel());
        using var run = InProcRun.Run("res://scenes/Game.tscn -- --dev-dish --gfx-nograss --dev-quit=1" + flag, project: project);
        Assert.True(run.ExitCode == 0, run.ToString());
        var state = (object)run.Static("RaltaFen.Game.GameState", "Instance")!;
        var dish = Call(state, "RaltaFen.Game.AssetLibrary", "Instantiate", "food_dish", 0);
        Assert.Equal(name != null, (bool)InProcRun.Get(InProcRun.Get(InProcRun.Get(state, "FoodAssets")!, "Dish")!, "ModelReady")!);
        // With --dev-no-models, the slot keeps its placeholder, and the dish is not reported as
        // ModelReady.
        if (name == null) { Assert.NotEqual("food_dish_model", S(dish, "Name")); return; }
        Assert.Equal(name, S(dish, "Name"));
        // GlbLoader.Fit: the food's largest side is the slot's height.
        dynamic box = Call(state, "RaltaFen.Ai.GlbLoader", "LocalAabb", dish);
        float largest = Math.Max(box.Size.X, Math.Max(box.Size.Y, box.Size.Z));
        Assert.Equal((float)Call(state, "RaltaFen.Game.AssetLibrary", "HeightFor", "food_dish"), largest, 0.01f);
    }

    async Task<byte[]> TripoModel()
    {
        using var http = new HttpClient { BaseAddress = new Uri(ai.Url + "/tripo/v2/openapi/") };
        http.DefaultRequestHeaders.Add("Authorization", "Bearer test-key");
        var sent = await http.PostAsJsonAsync("task", new { type = "text_to_model", prompt = "a plate of pasta" });
        var id = (string)JsonNode.Parse(await sent.Content.ReadAsStringAsync())!["data"]!["task_id"]!;
        for (int i = 0; i < 50; i++)
        {
            var data = JsonNode.Parse(await http.GetStringAsync("task/" + id))!["data"]!;
            if ((string?)data["status"] == "success") return await http.GetByteArrayAsync((string)data["output"]!["pbr_model"]!);
            await Task.Delay(200);
        }
        throw new TimeoutException("the stand-in made no model");
    }

    [Fact]
    public void TheGiftBecomesAMemoryPanorama()
    {
        // Turning the memory panorama setting on lets the World Labs step run.
        var xdg = Xdg(("settings.cfg", "[ai]\nmemory_panorama=true\n"));
        // The hour, position and interact presses are set up so the gift leads to the Meal ending,
        // followed by the golden-hour memory world.
        using var run = InProcRun.Run("res://scenes/Game.tscn -- --dev-dish --dev-hour=18.02 --dev-pos=-4,0,140 --gfx-nograss --dev-quit=100",
            input: new[] { "25 press interact", "25.2 release interact", "55 release interact" }, env: Env(), xdg: xdg);
        // The last step keeps the frames at real time (the host does while its input has steps
        // left), so the ending's 60 s wait for World Labs isn't run out by fast frames.
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("Golden-hour memory world: done", run.Out);
        var pano = File.ReadAllBytes(run.User("last_memory_pano.png"));
        // In a PNG, the IHDR width sits at byte 16 and the height at byte 20, so this asserts a
        // panorama twice as wide as it is tall.
        Assert.Equal(2 * ReadBigEndian(pano, 20), ReadBigEndian(pano, 16));
        Assert.Equal("Meal", InProcRun.Get(run.Static("RaltaFen.Game.GameState", "Instance")!, "Ending")!.ToString());
        // ShowPanorama hides the pig for the view and leaves it hidden.
        var game = run.Static("RaltaFen.Game.GameRoot", "Current")!;
        Assert.False((bool)InProcRun.Get(InProcRun.Get(game, "Pig")!, "Visible")!, run.ToString());
    }

    /// <summary>
    /// Reads four bytes, most significant first; for example, bytes 00 00 08 00 give 2048.
    /// </summary>
    static int ReadBigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
}
