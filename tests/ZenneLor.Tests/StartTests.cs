using System.Linq;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Xunit;

namespace ZenneLor.Tests;

public class StartTests
{
    [Fact]
    public void StartedAsTheGameStartsItTheModAddsItsMenusAndCommandAndAQuitEndsWhatItStarted()
    {
        Play play = new Play();
        Assert.Contains("Belrotix SimsLab... › Afterlife... › Assign as Keeper", play.Menu("Gunther", "Gunther"));
        Assert.Contains(play.Menu("Gunther", play.First<Urnstone>()), e => e.EndsWith("(50 §)"));
        Assert.NotNull(CommandSystem.ExecuteCommandString("Afterlife"));
        Assert.Contains("WORLD_LOAD READY", play.Log);
        play.Dispose();
        Assert.Null(CommandSystem.ExecuteCommandString("Afterlife"));
        Assert.Contains("AFTERLIFE LOG CLOSED", play.Log);
    }
}
