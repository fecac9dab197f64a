/*
 * Drives the title scene in-process and inspects the live scene tree on every frame. Watch starts
 * a background thread that waits for the run's Godot EngineLoop to have a tree. It then posts a
 * callback onto the main loop, which reschedules itself on each process_frame until the test's
 * predicate returns true and the run quits. Shown flattens the visible texts, Reveal types a wish
 * and captures the page once "Let's go!" appears, and AssertReveal checks that page against the
 * planner's log line. All tests in the class share one AiServer fixture, and temporary XDG
 * directories hold user data such as cached plans and settings.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaltaFen.Tests;

public class TitleTests : IClassFixture<AiServer>
{
    /// <summary>
    /// Covers static members of any visibility, because EngineLoop's Tree, Elapsed and Post are
    /// looked up whatever access they have.
    /// </summary>
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    readonly AiServer _ai;

    public TitleTests(AiServer ai) => _ai = ai;

    /// <summary>An in-process run whose scene tree <paramref name="frame"/> sees on the main loop after
    /// every frame (with the simulated seconds); the run quits when it returns true.</summary>
    internal static InProcRun Watch(string args, string[]? input, Func<double, dynamic, bool> frame,
        IDictionary<string, string>? env = null, string? xdg = null, string? project = null)
    {
        // Snapshot of the existing contexts, so only contexts loaded by this run are searched.
        var before = AssemblyLoadContext.All.ToHashSet();
        // Set once the run returns, so the polling thread stops even if no tree ever appeared.
        var stop = false;
        var armer = new Thread(() =>
        {
            Type? loop = null;
            while (!stop && loop == null)
            {
                Thread.Sleep(1);
                try
                {
                    // Polls every millisecond for a new load context holding Godot.EngineLoop
                    // whose static Tree is already set. An InvalidOperationException during the
                    // search is swallowed, and the next pass retries.
                    loop = AssemblyLoadContext.All.Except(before).SelectMany(c => c.Assemblies)
                        .Select(a => a.GetType("Godot.EngineLoop")).FirstOrDefault(t => t?.GetProperty("Tree", Any)!.GetValue(null) != null);
                }
                catch (InvalidOperationException) { }
            }
            if (loop == null) return;
            dynamic tree = loop.GetProperty("Tree", Any)!.GetValue(null)!;
            var elapsed = loop.GetProperty("Elapsed", Any)!;
            void Frame()
            {
                // Runs on the main loop and passes the simulated seconds and the tree to the
                // predicate. On true the run quits with code 0. Otherwise Frame awaits the tree's
                // next process_frame signal with itself as the continuation, so the predicate sees
                // each frame once.
                if (frame((double)elapsed.GetValue(null)!, tree)) tree.Quit(0);
                else tree.ToSignal(tree, "process_frame").OnCompleted((Action)Frame);
            }
            // Post hands the first Frame to the main loop, so the predicate never runs on this
            // helper thread.
            loop.GetMethod("Post", Any, new[] { typeof(Action) })!.Invoke(null, new object[] { (Action)Frame });
        });
        armer.Start();
        // The run executes on the calling thread, and finally ensures the watcher thread has ended
        // before Watch returns or throws.
        try { return InProcRun.Run(args, input, env, project, xdg); }
        finally { stop = true; armer.Join(); }
    }

    /// <summary>The texts of the visible labels, buttons and fields under a node, in tree order.</summary>
    static List<string> Shown(dynamic node, List<string>? into = null)
    {
        into ??= new();
        object n = node;
        // A hidden node prunes its whole subtree, while nodes with no Visible property are walked
        // through.
        if (n.GetType().GetProperty("Visible")?.GetValue(n) is false) return into;
        // Only non-empty string Text values are kept, collected in depth-first pre-order.
        if (n.GetType().GetProperty("Text")?.GetValue(n) is string { Length: > 0 } s) into.Add(s);
        foreach (var c in node.GetChildren()) Shown(c, into);
        return into;
    }

    /// <summary>Types the wish on the title and runs until the reveal page shows (or 1000 s of play).</summary>
    static (InProcRun Run, List<string>? Page) Reveal(string wish, IDictionary<string, string>? env, string? xdg = null, string user = "")
    {
        List<string>? page = null;
        // The run ends on the first frame in which "Let's go!" is among the shown texts. The
        // assignment inside the condition is never null, so it only stores the page. If the text
        // never shows, page stays null and the caller's assertion reports the run.
        var run = Watch("res://scenes/Title.tscn --quit-after 60000 " + user, new[] { "1 type " + wish },
            (t, tree) => Shown(tree.Root) is var s && s.Contains("Let's go!") && (page = s) != null, env, xdg);
        return (run, page);
    }

    /// <summary>The reveal page names the dish and ingredients the planner logged for this wish, and the truffle.</summary>
    static void AssertReveal(List<string> page, string log, string wish, string source)
    {
        // Matches a log line such as 'pizza' -> Dish [builtin] (A, B, C): group 1 is the dish and
        // groups 2 to 4 are the three ingredients. Each of these, plus Truffle, must appear as a
        // whole text on the page.
        var m = Regex.Match(log, $@"'{wish}' -> (.+) \[{source}\] \((.+), (.+), (.+)\)");
        Assert.True(m.Success, log);
        Assert.Contains("Let's go!", page);
        foreach (var name in new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, "Truffle" })
            Assert.Contains(name, page);
    }

    /// <summary>
    /// Output lines starting with [input]; the tests that type or click require there to be none.
    /// </summary>
    static string[] Complaints(string output) => output.Split('\n').Where(l => l.StartsWith("[input]")).ToArray();

    [Fact]
    public void TypedWishAndChipRevealTheBuiltInPlanAndChangeGoesBack()
    {
        // No Gemini key: the built-in list plans the wish.
        var pages = new Dictionary<double, List<string>>();
        var heights = new Dictionary<double, float>();
        using var run = Watch("res://scenes/Title.tscn --quit-after 360", new[] { "2 type pizza", "4 click Change", "4.5 click Sushi" },
            (t, tree) =>
            {
                // Each checkpoint is sampled once, on the first frame at or after its time. That
                // captures the page 0.5 s after typing, during the first reveal, after Change and
                // after the Sushi chip.
                foreach (var at in new[] { 2.5, 3.5, 4.2, 5.9 })
                    if (t >= at && !pages.ContainsKey(at))
                    {
                        pages[at] = Shown(tree.Root);
                        dynamic card = InProcRun.Get(InProcRun.Get(tree, "CurrentScene")!, "_card")!;
                        // Card height from its offsets, compared below between the two reveals.
                        heights[at] = card.OffsetBottom - card.OffsetTop;
                    }
                return false;
            });
        Assert.True(run.ExitCode == 0 && Complaints(run.Out).Length == 0, run.ToString());
        Assert.Contains(pages[2.5], s => s.StartsWith("Asking the chef"));
        AssertReveal(pages[3.5], run.Out, "pizza", "builtin");
        // "Change" shows the question again with the wish still in the field.
        Assert.Contains("What does Rosie love to eat?", pages[4.2]);
        Assert.Contains("pizza", pages[4.2]);
        AssertReveal(pages[5.9], run.Out, "Sushi", "builtin");
        // The second reveal card is sized to its own page, not to the old one's leftovers too.
        Assert.Equal(heights[3.5], heights[5.9]);
        // Only Gemini's answers are cached.
        Assert.False(Directory.Exists(run.User("foods/plans")));
    }

    [Fact]
    public void GeminiPlansTheWishAndTheCachedPlanServesItOffline()
    {
        // A fresh XDG directory shared by both runs, so the second run sees the first run's user
        // data, including the cached plan.
        var xdg = Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        var (run, page) = Reveal("ramen", _ai.Env(), xdg);
        using (run)
        {
            Assert.True(page != null, run.ToString());
            AssertReveal(page, run.Out, "ramen", "gemini");
        }
        // The plan cached by the online run is read back as JSON to check its Source and, later,
        // its Dish.
        var plan = JsonDocument.Parse(File.ReadAllText(run.User("foods/plans/ramen.json"))).RootElement;
        Assert.Equal("gemini", plan.GetProperty("Source").GetString());

        (run, page) = Reveal("ramen", null, xdg, "-- --ai-offline");
        using (run)
        {
            Assert.True(page != null, run.ToString());
            Assert.Contains(plan.GetProperty("Dish").GetString()!, page);
            Assert.DoesNotContain("Gemini", run.Out);
        }
    }

    [Fact]
    public void GeminiNotFoodVerdictGivesHerFavouriteWithANote()
    {
        var (run, page) = Reveal("rock", _ai.Env());
        using var _ = run;
        Assert.True(page != null, run.ToString());
        // Before a run begins, the game state holds the favourite (default) plan.
        Assert.Contains(run.Static("RaltaFen.Game.GameState", "Instance")!.Food.Dish, page);
        Assert.Contains(page, s => s.Contains("isn't something Rosie can eat"));
        Assert.True(File.Exists(run.User("foods/plans/rock.json")));
    }

    [Fact]
    public void FailedGeminiCallFallsBackToTheBuiltInListUncached()
    {
        // A key is set but the base URL points at a path under the fixture server, so the call
        // fails and planning falls back to the built-in list.
        var env = new Dictionary<string, string> { ["GEMINI_API_KEY"] = "test-key", ["GEMINI_BASE_URL"] = _ai.Url + "/no-such-api" };
        var (run, page) = Reveal("pizza", env);
        using var _ = run;
        Assert.True(page != null, run.ToString());
        Assert.Contains("Gemini call failed", run.Out);
        AssertReveal(page, run.Out, "pizza", "builtin");
        Assert.False(Directory.Exists(run.User("foods/plans")));
    }

    [Fact]
    public void BlankWishLetsGoThroughTheLoadingScreenIntoPlay()
    {
        var seen = new HashSet<string>();
        using var run = Watch("res://scenes/Title.tscn --quit-after 1200 -- --ai-offline", new[] { "2 click Go!", "4 click Let's go!" },
            (t, tree) =>
            {
                seen.UnionWith(Shown(tree.Root));
                // Stops on the first frame after a "Rosie wishes for ...!" text has appeared,
                // since seen accumulates texts across frames.
                return seen.Any(s => s.StartsWith("Rosie wishes for") && s.EndsWith('!'));
            });
        Assert.True(run.ExitCode == 0 && Complaints(run.Out).Length == 0, run.ToString());
        var state = run.Static("RaltaFen.Game.GameState", "Instance")!;
        Assert.True(state.Food.IsDefault);
        Assert.Contains("Leave it blank for her favourite: " + state.Food.Dish, seen);
        // The default dish is modelled already: the pipeline starts with nothing to wait for.
        Assert.True(state.FoodAssets.Started);
        Assert.False(state.FoodAssets.Pending);
        Assert.DoesNotContain("waiting for Rosie's ingredients", run.Out);
        Assert.False(state.IntroSeen);
        // The loading screen showed every stage the build logged.
        Assert.Contains("Today: " + state.Food.Dish, seen);
        // Stage names come from "[load] name: N ms" log lines, with the first one left out. Each
        // remaining stage must have been shown on screen with an ellipsis appended.
        var stages = Regex.Matches(run.Out, @"\[load\] (.+): \d+ ms").Select(m => m.Groups[1].Value).Skip(1).ToList();
        Assert.Contains("Burying Rosie's ingredients", stages);
        foreach (var stage in stages) Assert.Contains(stage + "…", seen);
        Assert.Contains("[load] total", run.Out);
        Assert.True(run.Static("RaltaFen.Game.GameRoot", "Current")!.Started);
        Assert.Contains($"Rosie wishes for {state.Food.Dish}!", seen);
    }

    [Fact]
    public void LoadingScreenWaitsForIngredientsStillInTheMaking()
    {
        // A Tripo that takes the requests and never answers keeps the new dish's ingredients pending.
        var tripo = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port. Nothing ever accepts from the listener, so
        // connections queue but no request gets an answer.
        tripo.Start();
        try
        {
            var xdg = Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
            var user = Directory.CreateDirectory(Path.Combine(xdg, "godot/app_userdata/RaltaFen")).FullName;
            // Written into the Godot user directory under this XDG root, so the run starts with
            // tripo_per_day set to 100.
            File.WriteAllText(Path.Combine(user, "ai_budget.cfg"), "[live]\ntripo_per_day=100\n");
            var env = new Dictionary<string, string> { ["TRIPO_API_KEY"] = "test-key", ["TRIPO_BASE_URL"] = $"http://{tripo.LocalEndpoint}" };
            var seen = new HashSet<string>();
            using var run = Watch("res://scenes/Title.tscn --quit-after 3000", new[] { "1 click Sushi", "3 click Let's go!" },
                (t, tree) => { seen.UnionWith(Shown(tree.Root)); return seen.Any(s => s.StartsWith("Tripo is sketching the")); }, env, xdg);
            Assert.Contains("[load] waiting for Rosie's ingredients (Tripo is sketching the", run.Out);
            Assert.True(run.Static("RaltaFen.Game.GameState", "Instance")!.FoodAssets.Pending);
            // Current may be null when the run quits on the loading screen; a null Current and a
            // false Started both pass.
            Assert.False(run.Static("RaltaFen.Game.GameRoot", "Current")?.Started ?? false);
        }
        finally { tripo.Stop(); }
    }

    [Fact]
    public void IntroVideoPlaysBeforeTheLoadingScreenWhenPresent()
    {
        var project = Host.NewProject();
        Directory.CreateDirectory(Path.Combine(project, "assets/video"));
        // Writes a 64-byte intro.ogv into a fresh project copy, which Watch then runs as its
        // project.
        File.WriteAllBytes(Path.Combine(project, "assets/video/intro.ogv"), new byte[64]);
        var seen = new HashSet<string>();
        using var run = Watch("res://scenes/Title.tscn --quit-after 600 -- --ai-offline", new[] { "1 click Go!", "3 click Let's go!" },
            (t, tree) => { seen.UnionWith(Shown(tree.Root)); return seen.Contains("Packing the snacks…"); }, project: project);
        Assert.True(seen.Contains("Packing the snacks…"), run.ToString());
        Assert.True(run.Static("RaltaFen.Game.GameState", "Instance")!.IntroSeen);
        Assert.Contains(seen, s => s.StartsWith("Every night, the dragon wakes"));
    }

    [Fact]
    public void MusicLoopsOnceAcrossTheSceneChangeOfTheDevFoodHooks()
    {
        var music = new List<object>();
        bool loops = false, inGame = false;
        using var run = Watch("res://scenes/Title.tscn --quit-after 600 -- --ai-offline --dev-food=pizza --dev-food-go", null,
            (t, tree) =>
            {
                // Each frame gathers the root children named Music and adds any new instance to
                // music, so a second player created at the scene change would make the list grow.
                // loops is recomputed on every frame, so it reflects the last one.
                var root = (IEnumerable<dynamic>)tree.Root.GetChildren();
                inGame = root.Any(n => ((object)n).GetType().Name == "GameRoot");
                var players = root.Where(n => (string)n.Name.ToString() == "Music").ToList();
                music.AddRange(players.Cast<object>().Except(music));
                loops = players.Count == 1 && players[0].GetChild(0).Stream.Loop;
                return inGame;
            });
        Assert.True(run.ExitCode == 0 && inGame, run.ToString());
        Assert.Single(music);
        Assert.True(loops);
        // Exactly one start message appears in the whole output, so the theme did not restart
        // across the scene change.
        Assert.Single(Regex.Matches(run.Out, @"\[music\] main theme started"));
        Assert.Equal("pizza", run.Static("RaltaFen.Game.GameState", "Instance")!.Food.Input);
    }

    [Fact]
    public void PanoramaToggleSavesTheSettingOnlyWithAWorldLabsKeyOnline()
    {
        var seen = new HashSet<string>();
        var env = new Dictionary<string, string> { ["WLT_API_KEY"] = "test-key" };
        // Online with a World Labs key, the click turns the toggle ON and writes memory_panorama =
        // true to settings.cfg.
        using (var run = Watch("res://scenes/Title.tscn --quit-after 120", new[] { "1 click Memory panorama (World Labs): OFF" },
                   (t, tree) => { seen.UnionWith(Shown(tree.Root)); return false; }, env))
        {
            Assert.True(Complaints(run.Out).Length == 0, run.ToString());
            Assert.Contains("Memory panorama (World Labs): ON", seen);
            Assert.Matches(@"memory_panorama\s*=\s*true", File.ReadAllText(run.User("settings.cfg")));
        }
        using (var run = InProcRun.Run("res://scenes/Title.tscn --quit-after 120 -- --ai-offline",
                   new[] { "1 click Memory panorama: unavailable (no World Labs key)" }, env))
            // The click waits for the disabled button, which never becomes clickable.
            Assert.False(File.Exists(run.User("settings.cfg")));
    }
}
