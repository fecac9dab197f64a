namespace RaltaFen.Tests;

public class StartTests
{
    [Fact]
    public void TitleStartsWithTheGamesEntryAndAutoloads()
    {
        var run = Host.Run("res://scenes/Title.tscn --quit-after 30");
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("[service] AI", run.Out);
        Assert.Contains("[music] main theme started", run.Out);
    }

    [Fact]
    public void InProcessRunSeesTheGameState()
    {
        using var run = InProcRun.Run("res://scenes/Title.tscn --quit-after 200 -- --ai-offline --dev-food=pizza");
        Assert.True(run.ExitCode == 0, run.ToString());
        var state = run.Static("RaltaFen.Game.GameState", "Instance")!;
        Assert.NotNull(state);
    }
}
