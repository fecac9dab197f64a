using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;

namespace RaltaFen.Tests;

/// <summary>ApiSmoke and SkyGen against the AI stand-in, and TripoClient's task wait in-process.</summary>
public class AiServiceTests(AiServer ai) : IClassFixture<AiServer>
{
    /// <summary>
    /// Arguments after the -- go to the script rather than to the engine.
    /// </summary>
    const string ApiSmoke = "--script res://src/Tools/ApiSmoke.cs --", SkyGen = "--script res://src/Tools/SkyGen.cs --";

    /// <summary>A fresh XDG folder whose user:// holds the given files (as the game writes them).</summary>
    static string Xdg(params (string Name, string Text)[] files)
    {
        var xdg = Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        var user = Directory.CreateDirectory(Path.Combine(xdg, "godot", "app_userdata", "RaltaFen")).FullName;
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(user, name), text);
        return xdg;
    }

    /// <summary>
    /// The memory panorama setting is what lets World Labs work run; without it, SkyGen is refused
    /// by the budget guard.
    /// </summary>
    static readonly (string, string) PanoramaOn = ("settings.cfg", "[ai]\n\nmemory_panorama=true\n");

    [Fact]
    public void ApiSmokeReportsKeysFfmpegAndBalances()
    {
        var run = Host.Run(ApiSmoke, env: ai.Env());
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("keys: tripo=set worldlabs=set pixverse=set", run.Out);
        Assert.Contains("ffmpeg: available", run.Out);
        foreach (var check in new[] { "Tripo balance", "WorldLabs credits", "PixVerse credits" })
            Assert.Matches($"OK   {check}: [0-9.]+ credits", run.Out);
        Assert.EndsWith("=== done ===", run.Out.TrimEnd());

        // With keys: false, each service is reported missing, and Tripo's balance check fails with
        // the client's own error.
        var bare = Host.Run(ApiSmoke, env: ai.Env(keys: false));
        Assert.Contains("keys: tripo=MISSING worldlabs=MISSING pixverse=MISSING", bare.Out);
        Assert.Contains("FAIL Tripo balance: [Tripo] TRIPO_API_KEY is not set", bare.Out);
    }

    [Fact]
    public void ApiSmokeTripoSpikeMakesAnImageUnderItsBatchCap()
    {
        var run = Host.Run(ApiSmoke + " --spike-tripo-image", env: ai.Env());
        Assert.Contains("OK   Tripo text-to-image: image ready", run.Out);
        // Each ledger line records the service, the cap it counted against (batch), the job with
        // its task id, and the cost, here 5.
        Assert.Matches(",Tripo,batch,text_to_image [-0-9a-f]+,5", File.ReadAllText(run.User("ai_spend.csv")));
    }

    [Fact]
    public void ApiSmokeWorldLabsAndPixVerseSpikesUnderTheirLiveCaps()
    {
        // The PixVerse daily cap is raised to 100, and the panorama setting lifts the World Labs
        // cap, so both spikes can run.
        var xdg = Xdg(PanoramaOn, ("ai_budget.cfg", "[live]\n\npixverse_per_day=100\n"));
        var run = Host.Run(ApiSmoke + " --spike-worldlabs --spike-pixverse", env: ai.Env(), xdg: xdg);
        Assert.Contains("OK   WorldLabs draft world: pano", run.Out);
        Assert.Contains("OK   PixVerse text-to-video: video ready", run.Out);
        var png = File.ReadAllBytes(run.User("spike_pano.png"));
        // The PNG IHDR width at byte 16 must be twice the height at byte 20, the shape of a
        // panorama.
        Assert.Equal(2 * BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }

    [Fact]
    public void SkyGenSavesSkiesUnderTheWorldLabsCapAndRecoversThem()
    {
        // Without the panorama setting, SkyGen exits with code 1 and names the budget guard.
        var refused = Host.Run(SkyGen + " --only=day", env: ai.Env());
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("budget guard", refused.Out);

        var xdg = Xdg(PanoramaOn);
        var run = Host.Run(SkyGen + " --only=golden,night --model=marble-1.1", env: ai.Env(), xdg: xdg);
        Assert.True(run.ExitCode == 0, run.ToString());
        var skies = Skies(run.ProjectDir);
        // Only the skies named in --only are written to the manifest, each with the model that
        // made it and a file present in assets/generated.
        Assert.Equal(new[] { "golden", "night" }, skies.Select(s => s.Key).Order());
        foreach (var (name, sky) in skies)
        {
            Assert.Equal("marble-1.1", (string?)sky!["model"]);
            Assert.True(File.Exists(run.Res("assets/generated/" + sky["file"])), name);
        }

        // --recover reuses the saved world_id and fetches the picture again instead of asking for
        // a new world.
        var again = Host.Run(SkyGen + " --recover --only=night", env: ai.Env(), xdg: xdg);
        Assert.Contains("night: recovered", again.Out);
        Assert.Equal((string?)skies["night"]!["world_id"], (string?)Skies(again.ProjectDir)["night"]!["world_id"]);
        Assert.True(File.Exists(again.Res("assets/generated/sky_night.png")));
    }

    static JsonObject Skies(string project) =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(project, "assets/baseline_manifest.json")))!["skies"]!;

    [Fact]
    public void ClientsTakeTheirBaseUrlsFromTheEnvironment()
    {
        var clients = new[] { ("TripoClient", "TRIPO_BASE_URL"), ("WorldLabsClient", "WLT_BASE_URL"), ("PixVerseClient", "PIXVERSE_BASE_URL"), ("GeminiClient", "GEMINI_BASE_URL") };
        // With vendorUrls, every *_URL variable is cleared before the assembly loads, so each
        // client keeps its built-in https address.
        using (var vendor = new Game(ai.Env(), vendorUrls: true))
            foreach (var (type, _) in clients)
                Assert.StartsWith("https://", (string)vendor.Static(type, "BaseUrl")!);
        using var game = new Game(ai.Env());
        foreach (var (type, variable) in clients)
            Assert.Equal(ai.Env()[variable], game.Static(type, "BaseUrl"));
    }

    [Fact]
    public async Task WaitForTaskReturnsTheFinishedTaskAndRecordsItsCost()
    {
        using var game = new Game(ai.Env());
        // The cap of 100 leaves room for the task to be held and charged.
        game.Static("SpendGuard", "SetBatchCaps", new Dictionary<string, double> { ["Tripo"] = 100 });
        var seen = new List<float>();
        string id = await game.Tripo.TextToImage("a cute cartoon pig");
        JsonObject task = await game.Tripo.WaitForTask(id, (Action<float>)seen.Add, null, CancellationToken.None);

        Assert.StartsWith("http", (string)game.Static("TripoClient", "OutputUrl", task)!);
        // The progress callback ends at 1 once the task has finished.
        Assert.Equal(1f, seen[^1]);
        var cost = (int)game.Static("TripoClient", "Estimate", "text_to_image", null)!;
        // The hold becomes a real charge equal to the estimate, and the ledger gets the same line
        // that ApiSmoke writes.
        Assert.Equal((double)cost, game.Static("SpendGuard", "SpentThisBatch", "Tripo"));
        Assert.Contains($",Tripo,batch,text_to_image {id},{cost}", File.ReadAllText(game.Ledger));
    }

    [Fact]
    public async Task WaitForTaskThrowsOnAFailedTaskAndReleasesItsHold()
    {
        using var game = new Game(ai.Env());
        // The cap equals one task's estimate, so a second hold fits only if the first one is
        // released.
        var cost = (int)game.Static("TripoClient", "Estimate", "generate_image", "gemini_2.5_flash_image_preview")!;
        game.Static("SpendGuard", "SetBatchCaps", new Dictionary<string, double> { ["Tripo"] = cost });
        object file = await game.Tripo.UploadImage(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, "not_an_image.png");
        dynamic refs = Array.CreateInstance(file.GetType(), 1);
        refs.SetValue(file, 0);
        string id = await game.Tripo.GenerateImage("a pig", refs);

        // The cast is needed because Tripo is dynamic, and the assertion needs a Task<JsonObject>.
        Exception e = await Assert.ThrowsAnyAsync<Exception>(() => (Task<JsonObject>)game.Tripo.WaitForTask(id));
        Assert.Equal("AiException", e.GetType().Name);
        Assert.Contains("failed", e.Message);
        // Nothing is charged for the failed task.
        Assert.Equal(0d, game.Static("SpendGuard", "SpentThisBatch", "Tripo"));
        // Only a released hold leaves room under the cap for the next task.
        Assert.NotEmpty((string)await game.Tripo.GenerateImage("a pig"));
    }

    [Fact]
    public async Task WaitForTaskTimesOutOnATaskStillRunning()
    {
        using var game = new Game(ai.Env());
        game.Static("SpendGuard", "SetBatchCaps", new Dictionary<string, double> { ["Tripo"] = 100 });
        string id = await game.Tripo.TextToImage("a slow pig");
        // A 1 ms timeout expires while the "slow pig" task is still running.
        Exception e = await Assert.ThrowsAnyAsync<Exception>(() => (Task<JsonObject>)game.Tripo.WaitForTask(id, null, TimeSpan.FromMilliseconds(1)));
        Assert.Contains("timed out", e.Message);
    }

    /// <summary>The game's assembly in a load context of its own (fresh statics: base URLs, SpendGuard),
    /// with the environment set as for a host run and user:// made as the host makes it.</summary>
    sealed class Game : IDisposable
    {
        readonly Context _alc = new();
        readonly Dictionary<string, string?> _saved = new();
        readonly Assembly _game;
        public readonly dynamic Tripo;
        public readonly string Ledger;

        public Game(Dictionary<string, string> env, bool vendorUrls = false)
        {
            var xdg = Xdg();
            env = new(env) { ["XDG_DATA_HOME"] = xdg };
            foreach (var (k, v) in env)
            {
                // The previous value of each variable, null if it was unset, is kept so that
                // Dispose can put it back.
                _saved[k] = Environment.GetEnvironmentVariable(k);
                Environment.SetEnvironmentVariable(k, vendorUrls && k.EndsWith("_URL") ? null : v);
            }
            Ledger = Path.Combine(xdg, "godot", "app_userdata", "RaltaFen", "ai_spend.csv");
            _game = _alc.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "RaltaFen.dll"));
            // TripoClient is built with a function that supplies its API key.
            Tripo = Activator.CreateInstance(Type("TripoClient"), (Func<string>)(() => "test-key"))!;
        }

        Type Type(string name) => _game.GetType("RaltaFen.Ai." + name)!;

        /// <summary>A static field or property, or the result of a static method called with the given arguments.</summary>
        public object? Static(string type, string member, params object?[] args)
        {
            var t = Type(type);
            // The lookup tries a method first, then a field, then a property; a method that
            // returns null therefore falls through to the field and property lookups with the same
            // name.
            return t.GetMethod(member)?.Invoke(null, args) ?? t.GetField(member)?.GetValue(null) ?? t.GetProperty(member)?.GetValue(null);
        }

        public void Dispose()
        {
            // The environment is restored before the context is unloaded, so later tests see the
            // variables they started with.
            foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
            _alc.Unload();
        }

        sealed class Context() : AssemblyLoadContext(isCollectible: true)
        {
            /// <summary>
            /// Only the game assembly and GodotSharp get fresh copies in this context; returning
            /// null leaves every other assembly to the default context, where it is shared.
            /// </summary>
            protected override Assembly? Load(AssemblyName name) => name.Name is "GodotSharp" or "RaltaFen"
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }
    }
}
