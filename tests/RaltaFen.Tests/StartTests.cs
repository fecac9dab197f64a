/*
 * Runs the title scene through Host and requires a zero exit plus the AI service and main theme
 * start logs.
 */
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
}
