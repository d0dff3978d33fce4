/*
 * Checks that starting a Play session loads the mod, adding its interactions to every sim and
 * urnstone and its Afterlife command, and that disposing it removes the command and closes the
 * log.
 */
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.StandIn;
using Xunit;

namespace ZenneLor.Tests;

public class StartTests
{
    [Fact]
    public void StartedAsTheGameStartsItTheModAddsItsMenusAndCommandAndAQuitEndsWhatItStarted()
    {
        // Play is disposed by hand rather than with using, so the state after disposal can be
        // checked.
        Play play = new Play();
        foreach (GameObject target in GameWorld.Objects.Where(o => o is Sim || o is Urnstone))
            Assert.Contains(target.Interactions, p => p.InteractionDefinition.GetType().Assembly == typeof(Bootstrap).Assembly);
        Assert.Contains(play.Menu("Gunther", play.First<Urnstone>()), e => e.EndsWith("(50 §)"));
        Assert.NotNull(CommandSystem.ExecuteCommandString("Afterlife"));
        Assert.Contains("WORLD_LOAD READY", play.Log);
        play.Dispose();
        Assert.Null(CommandSystem.ExecuteCommandString("Afterlife"));
        Assert.Contains("AFTERLIFE LOG CLOSED", play.Log);
    }
}
