namespace RaltaFen.Tests;

/// <summary>Job 5: golden hour, the friend, the gift and dragon endings, the end menu, retry.</summary>
public class EndingTests
{
    const string Game = "res://scenes/Game.tscn --quit-after ";

    static dynamic State(InProcRun run) => run.Static("RaltaFen.Game.GameState", "Instance")!;

    // Each day the scene builds prints one "[load] total" line.
    static int Days(string output) => output.Split("[load] total").Length - 1;

    // The friend walks to the gift spot at golden hour; the dish is given (E) -> snapshot, card,
    // end menu; R during the ending is ignored; "Play another day" reloads the day.
    [Fact]
    public void GiftEndingThenPlayAnotherDay()
    {
        using var run = InProcRun.Run(Game + "2700 -- --ai-offline --dev-hour=17.95 --dev-dish --dev-pos=-4,1,136",
            new[] { "22 press interact", "22.1 release interact", "26 press retry", "26.1 release retry",
                "41 click Play another day" });
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.True(File.Exists(run.User("gift_moment.png")), run.ToString());
        // Carrying the dish at 18:00 does not miss golden hour.
        Assert.False(File.Exists(run.User("dragon_moment.png")), run.ToString());
        Assert.DoesNotContain("[input]", run.Out);
        Assert.Equal(2, Days(run.Out));
    }

    // Sunset sends the friend home and captures the dragon moment; night brings the dragon ending;
    // "Change Rosie's wish" goes back to the title.
    [Fact]
    public void SunsetThenDragonEndingThenChangeWish()
    {
        using var run = InProcRun.Run(Game + "3480 -- --ai-offline --dev-hour=18.95 --dev-truffle",
            new[] { "56 click Change Rosie's wish" });
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.True(File.Exists(run.User("dragon_moment.png")), run.ToString());
        Assert.DoesNotContain("[input]", run.Out);
        var friend = run.Static("RaltaFen.Game.GameRoot", "Current")!.Friend;
        Assert.Equal(run.Static("RaltaFen.Game.LevelLayout", "FriendRoadStart"), InProcRun.Get(friend, "_target"));
        Assert.Equal("Dragon", State(run).Ending.ToString());
        Assert.Equal("TitleScreen", InProcRun.Get(State(run).GetTree(), "CurrentScene")!.GetType().Name);
    }

    // GameRoot.WillMissGoldenHour: at 18:00 a pig carrying neither truffle nor dish gets the dragon
    // moment captured at once.
    [Fact]
    public void GoldenHourEmptyHandedCapturesTheDragonMomentAtOnce()
    {
        var run = Host.Run(Game + "600 -- --ai-offline --dev-hour=17.95 --dev-quit=5");
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("captured dragon_moment", run.Out);
        Assert.True(File.Exists(run.User("dragon_moment.png")), run.ToString());
    }

    // R (action "retry") reloads the day.
    [Fact]
    public void RetryReloadsTheDay()
    {
        using var run = InProcRun.Run(Game + "240 -- --ai-offline", new[] { "2 press retry", "2.1 release retry" });
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Equal(2, Days(run.Out));
    }
}
