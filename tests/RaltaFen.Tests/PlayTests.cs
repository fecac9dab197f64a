/*
 * Runs the Game scene in-process with the AI offline and dev flags that place the pig, set the
 * hour and script input. After each run it reads the static GameRoot.Current and
 * GameState.Instance through dynamic access to check state, HUD labels and toasts. Day starts each
 * run and fails on a nonzero exit or any "ERROR" in the output. DayWithToasts runs Day on a worker
 * task while the test thread hooks the pig's Toast event. Hold flags take the form
 * action@start-end in simulated seconds, and each test's quit time bounds how long play lasts.
 */
using System.Runtime.Loader;
using System.Text.RegularExpressions;

namespace RaltaFen.Tests;

/// <summary>The day's play (Game.tscn, offline), driven by the game's DevHooks and the host's --input.</summary>
public class PlayTests
{
    static InProcRun Day(string dev, string[]? input = null)
    {
        // The scene path goes first and everything after "--" reaches the game, so dev flags are
        // appended after --ai-offline.
        var run = InProcRun.Run("res://scenes/Game.tscn -- --ai-offline " + dev, input);
        // A run that exits with 0 but prints ERROR anywhere still fails; the run's ToString is the
        // failure message.
        Assert.True(run.ExitCode == 0 && !run.Out.Contains("ERROR"), run.ToString());
        return run;
    }

    /// <summary>A day whose pig's toasts are collected: a watcher subscribes to PigController.Toast as
    /// soon as the run's GameRoot.Current appears (play has started by then).</summary>
    static (InProcRun, List<string>) DayWithToasts(string dev)
    {
        // A concurrent queue, because the handler enqueues on the run's thread while this thread
        // reads the queue after the run ends.
        var toasts = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Contexts that exist before the run are excluded, so only the run's freshly loaded game
        // assembly is searched for GameRoot.
        var before = AssemblyLoadContext.All.ToHashSet();
        var day = Task.Run(() => Day(dev));
        // If the run ends before Current ever appears, the loop stops and the toasts list comes
        // back empty.
        while (!day.IsCompleted)
        {
            var game = AssemblyLoadContext.All.Except(before).SelectMany(c => c.Assemblies)
                .Select(a => a.GetType("RaltaFen.Game.GameRoot")).FirstOrDefault(t => t != null)?
                .GetProperty("Current")!.GetValue(null);
            if (game != null)
            {
                object pig = ((dynamic)game).Pig;
                // Reflection is needed because the event lives in the run's own load context. The
                // handler is the queue's Enqueue, so toasts raised before this line are not
                // captured.
                pig.GetType().GetEvent("Toast")!.AddEventHandler(pig, (Action<string>)toasts.Enqueue);
                break;
            }
            Thread.Sleep(1);
        }
        // GetResult rethrows Day's assertion failure directly instead of wrapping it in an
        // AggregateException.
        return (day.GetAwaiter().GetResult(), toasts.ToList());
    }

    static dynamic Game(InProcRun run) => run.Static("RaltaFen.Game.GameRoot", "Current")!;
    static dynamic State(InProcRun run) => run.Static("RaltaFen.Game.GameState", "Instance")!;

    /// <summary>A text HUD label (a field of Hud) or the wish card's ticks (ingredients, then the truffle).</summary>
    static string Label(InProcRun run, string field) => ((dynamic)InProcRun.Get(Game(run).Hud, field)!).Text;
    /// <summary>
    /// One bool per row of the HUD's private _rows, read from each row's Item3.Done. With three
    /// ingredients and the truffle that gives four entries, so finding ingredient 1 yields false,
    /// true, false, false.
    /// </summary>
    static bool[] Ticks(InProcRun run) =>
        ((System.Collections.IEnumerable)InProcRun.Get(Game(run).Hud, "_rows")!).Cast<dynamic>().Select(r => (bool)r.Item3.Done).ToArray();

    /// <summary>
    /// Shared by the cooking tests: puts the pig at a fixed position and holds interact for 0.05 s
    /// starting at 2 s.
    /// </summary>
    const string Pot = "--dev-pos=8,1,151 --dev-hold=interact@2-2.05";

    [Fact]
    public void DiggingAtAnIngredientSpotFindsIt()
    {
        // F3 through the host's input (simulated seconds since start; play starts within them).
        using var run = Day("--dev-at-ingredient=1 --dev-hold=interact@1-1.05 --dev-quit=4.5",
            ["3 press debug_ai", "3.1 release debug_ai"]);
        var state = State(run);
        // Of the three ingredients only index 1 is found, matching --dev-at-ingredient=1.
        Assert.Equal(new[] { false, true, false }, (bool[])state.IngredientFound);
        Assert.Equal(new[] { false, true, false, false }, Ticks(run));
        Assert.StartsWith("Golden hour in", Label(run, "_countdown"));
        Assert.Equal("Dig", Label(run, "_promptText"));
        var jobs = InProcRun.Get(Game(run).Hud, "_jobs")!;
        Assert.True(((dynamic)jobs).Visible);
        Assert.StartsWith("AI jobs (OFFLINE)", (string)((dynamic)jobs).Text);
        // The explored-area image must hold at least one nonzero byte after play.
        Assert.Contains((byte[])state.Explored.GetData(), b => b > 0);
    }

    [Fact]
    public void DiggingAwayFromTheTruffleIsJustDirtButTheSniffMarksIt()
    {
        // The summit's lookout holds the input for its first seconds.
        var (run, toasts) = DayWithToasts("--dev-at-truffle=4 --dev-sniff=4.5 --dev-hold=interact@6-6.05 --dev-quit=9");
        using var _ = run;
        Assert.False(State(run).HasTruffle);
        Assert.Contains("Just dirt...", toasts);
        var crosses = (System.Collections.IList)InProcRun.Get(Game(run).Hud.Minimap, "_crosses")!;
        // The sniff at 4.5 s leaves exactly one cross on the minimap, even though the dig found
        // nothing.
        Assert.Single(crosses);
    }

    [Fact]
    public void TheTruffleIsDugOnTheSummit()
    {
        using var run = Day("--dev-at-truffle=0.5 --dev-hold=interact@5-5.05 --dev-quit=8.5");
        Assert.True(State(run).HasTruffle);
        Assert.True(Game(run).Pig.IsOnFloor());
        Assert.Equal(new[] { false, false, false, true }, Ticks(run));
    }

    [Fact]
    public void PigMovesWhereTheCameraLooksAndBouncesOnSprings()
    {
        // Thirty screenshot times from 2.0 to 4.9 s in 0.1 s steps. They are formatted with the
        // invariant culture so the decimal separator is a point and cannot clash with the commas
        // of the list.
        var shots = string.Join(",", Enumerable.Range(0, 30).Select(i => (2 + i * 0.1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
        using var run = Day("--dev-springs=2 --dev-hold=cam_rotate_left@0.3-1 --dev-hold=move_up@1.5-2.5 " +
            $"--dev-hold=bounce@1.5-5 --dev-shots={shots} --dev-quit=5");
        var game = Game(run);
        Assert.True(game.Camera.Manual);
        Assert.True(Math.Abs((float)game.Camera.Yaw) > 1f);
        // Moved "up" on screen: away from the camera, along its yaw.
        var pig = game.Pig.GlobalPosition;
        // Displacement in the XZ plane from x = 0, z = 146 to the pig's final position.
        var moved = new System.Numerics.Vector2((float)pig.X, (float)pig.Z - 146f);
        var away = new System.Numerics.Vector2((float)(pig.X - game.Camera.GlobalPosition.X), (float)(pig.Z - game.Camera.GlobalPosition.Z));
        // The pig must have moved more than 4 m, and a dot product above 0.8 between the unit
        // vectors keeps its direction within about 37 degrees of the camera-to-pig direction.
        Assert.True(moved.Length() > 4f && System.Numerics.Vector2.Dot(Norm(moved), Norm(away)) > 0.8f, $"{pig}");
        // Takes the second component of each "pig=(x, y, ..." line printed at the shots, so ys
        // holds the pig's height over time.
        var ys = Regex.Matches(run.Out, @"pig=\([^,]+, ([^,]+),").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // Two springs with bounce held: far above the auto-hop.
        Assert.True(ys.Max() - ys.Min() > (float)game.Tuning.BounceHeights[2] * 0.7f, string.Join(" ", ys));
    }

    static System.Numerics.Vector2 Norm(System.Numerics.Vector2 v) => System.Numerics.Vector2.Normalize(v);

    [Fact]
    public void MushroomsGiveSpringsUpToTheCrawl()
    {
        var (run, toasts) = DayWithToasts("--dev-springs=3 --dev-near-mushroom=0 --dev-hold=move_up@1.5-3.5 --dev-quit=5");
        using var _ = run;
        var pig = Game(run).Pig;
        // Springs stop rising at the tuning's crawl level, and reaching it puts the pig into the
        // Crawl state.
        Assert.Equal((int)Game(run).Tuning.CrawlLevel, (int)pig.SpringLevel);
        Assert.Equal("Crawl", $"{pig.State}");
        Assert.Contains(toasts, t => t.StartsWith("Too many springs!"));
        Assert.Equal(4, (int)InProcRun.Get(InProcRun.Get(Game(run).Hud, "_springs")!, "_level")!);
        Assert.True(((dynamic)InProcRun.Get(Game(run).Hud, "_crawlPill")!).Visible);
    }

    [Fact]
    public void MudWashesTheSpringsOff()
    {
        using var run = Day("--dev-springs=2 --dev-at-mud=0 --dev-quit=2");
        Assert.Equal(0, (int)Game(run).Pig.SpringLevel);
        Assert.Equal("Normal", $"{Game(run).Pig.State}");
    }

    [Fact]
    public void MudLeavesAFrozenPigsSprings()
    {
        // Night falls at once (the dragon freezes the pig), then the pig lands in the mud.
        using var run = Day("--dev-springs=2 --dev-hour=19.6 --dev-at-mud=0 --dev-quit=2");
        Assert.Equal("Frozen", $"{Game(run).Pig.State}");
        // The mud that clears two springs in MudWashesTheSpringsOff leaves them in place on a
        // Frozen pig.
        Assert.Equal(2, (int)Game(run).Pig.SpringLevel);
    }

    [Fact]
    public void TheDayClockRunsIntoGoldenHour()
    {
        using var run = Day("--dev-hour=17.99 --dev-quit=2");
        var game = Game(run);
        Assert.Equal("GoldenHour", $"{game.Clock.Phase}");
        Assert.NotNull(game.Friend);
        Assert.StartsWith("GOLDEN HOUR!", Label(run, "_countdown"));
    }

    [Fact]
    public void CookingAtThePotGivesTheDishAndTheBenchWaitsForGoldenHour()
    {
        // Cook 16:30-17:30 (8 s), walk east to the bench, sit until 18:00 (3.6 s).
        using var run = Day($"--dev-ingredients --dev-truffle --dev-hour=16.5 {Pot} --dev-hold=move_right@11-12.8 " +
            "--dev-hold=move_down@11-11.8 --dev-hold=interact@13.5-13.55 --dev-quit=18");
        var (game, state) = (Game(run), State(run));
        Assert.True(state.HasDish && !state.HasTruffle);
        Assert.True(game.Clock.Hour >= game.Tuning.GoldenHourStart);
        Assert.Equal("Normal", $"{game.Pig.State}");
        Assert.NotNull(game.Friend);
    }

    [Fact]
    public void CookingIsRefusedWithoutTheTruffle()
    {
        // Ingredients alone, without --dev-truffle, are not enough for the Pot interaction to
        // cook.
        var (run, toasts) = DayWithToasts($"--dev-ingredients {Pot} --dev-quit=3.5");
        using var _ = run;
        Assert.False(State(run).HasDish);
        Assert.Contains(toasts, t => t.Contains("Now the truffle on the summit"));
    }

    [Fact]
    public void CookingIsRefusedAfterTheDeadline()
    {
        // Starting at hour 17.8, the same Pot interaction at 2 s is refused with a toast instead
        // of giving a dish.
        var (run, toasts) = DayWithToasts($"--dev-ingredients --dev-truffle --dev-hour=17.8 {Pot} --dev-quit=3.5");
        using var _ = run;
        Assert.False(State(run).HasDish);
        Assert.Contains(toasts, t => t.StartsWith("No time left to cook"));
    }
}
