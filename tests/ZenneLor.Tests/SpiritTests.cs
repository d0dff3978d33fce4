/*
 * Drives scripted play sessions through the Play helper to check the mod's spirit and ghost rules.
 * The rules covered are a bonded spirit brought by grave care, her visit to the living sim's home,
 * shared activities and their refusals, and the farewell. Further tests cover the tools that turn
 * back resurrection, remove a ghost added to the family and summon cemetery ghosts. Most tests
 * build on Bonded, which sets the bond and tends the grave, and Visit, which then sends Gunther
 * home. Checks read the shown notices, the mod's log lines and game state such as relationships,
 * funds and current lots.
 */
using System;
using System.Linq;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.StandIn;
using Xunit;
using static ZenneLor.Tests.Play;

namespace ZenneLor.Tests;

/// <summary>Ghost rules, the bonded spirit's visit, the time spent with it and the ghost tools.</summary>
public class SpiritTests
{
    /// <summary>
    /// Notice texts matched against play.Shown: Visited when the spirit manifests, Goodbye when her
    /// visit ends.
    /// </summary>
    private const string Visited = "Cornelia Goth has responded to your care.", Goodbye = "It is time to say goodbye.";


    /// <summary>
    /// Finds a sim's description by first name and returns its id as text for building expected log
    /// lines; First throws if no sim has that name, so a missing world entry fails the test at
    /// once.
    /// </summary>
    private static string Id(string name) => SimDescription.GetAll().First(d => d.FirstName == name).SimDescriptionId.ToString();

    /// <summary>The bond with Cornelia set just below its maximum; grave care brings her spirit (the greeting takes a while).</summary>
    private static Play Bonded(Func<string, string> edit = null, string sim = "Gunther")
    {
        // The edit callback rewrites the world text before it loads, as the theory tests do with
        // Replace.
        Play play = new Play(edit);
        // The grave's test tool runs with the Afterlife cheat on, and the cheat is turned off
        // before Remember so the care that brings the spirit runs without it.
        play.Run("cheat Afterlife on");
        play.Do(sim, Grave(), "ТЕСТ: поставить связь 195/200");
        play.Run("cheat Afterlife off");
        play.Do(sim, Grave(), "Remember");
        // This wait lets the spirit's greeting finish before callers go on.
        play.Wait(40);
        return play;
    }

    /// <summary>The visiting spirit, then Gunther goes home: she follows him there.</summary>
    private static Play Visit(Func<string, string> edit = null)
    {
        Play play = Bonded(edit);
        // Going home is what the spirit follows; the short wait gives her time to reach Goth Home
        // before tests check her lot.
        play.Do("Gunther", "Goth Home", "Go Home");
        play.Wait(10);
        return play;
    }


    [Fact]
    public void GraveCareAtTheBondsMaximumBringsTheSpiritWhoFollowsHerSimHomeThenSaysGoodbyeAndReturnsToHerGrave()
    {
        using Play play = Visit();
        Assert.Contains(Visited, play.Shown);
        Assert.Equal(play.Obj("Goth Home"), play.Sim("Cornelia").LotCurrent);
        // Her travel to his lot is queued under her own description id.
        Assert.Contains("SPIRIT_BOND TRAVEL_QUEUE dead=" + Id("Cornelia"), play.Log);
        Assert.Contains("SPIRIT_SUPPLY BOUGHT", play.Log); // a ball and a frisbee for the games, as the home had none
        // Funds must equal the world's starting amount less exactly 25 for the bought supplies, so
        // any other charge during setup fails this check.
        Assert.Equal(20000 - 25, Household.ActiveHousehold.FamilyFunds); // the Goths' funds in the world file
        // Right after arrival the visit has not ended yet.
        Assert.DoesNotContain(Goodbye, play.Shown);
        SimDescription gunther = play.Sim("Gunther").SimDescription, cornelia = play.Sim("Cornelia").SimDescription;
        // Liking is taken before the farewell so the later check can show that the goodbye chat
        // raised it.
        float liking = Sims3.Gameplay.Socializing.Relationship.Get(gunther, cornelia, false).LTRLiking;
        play.Wait(240); // the visit ends at 12:03; the goodbye chat and hug take some 25 minutes
        Assert.Contains(Goodbye, play.Shown);
        // The visit's end begins the farewell before the ghost upkeep takes her for an ordinary ghost; the goodbye chat
        // (which raises their liking when it runs to its end) and hug are not cancelled.
        string log = play.Log, id = cornelia.SimDescriptionId.ToString();
        // The farewell must begin at or after the manifestation; the slice of log between them is
        // where the ghost upkeep must neither recover nor hide her.
        int manifest = log.IndexOf("SPIRIT_BOND MANIFEST "), farewell = log.IndexOf("SPIRIT_BOND FAREWELL_BEGIN");
        Assert.InRange(farewell, manifest, int.MaxValue);
        Assert.DoesNotContain("CEMETERY_GHOST RECOVER dead=" + id, log.Substring(manifest, farewell - manifest));
        Assert.DoesNotContain("GHOST_SCREEN HIDE ghost=" + id, log.Substring(manifest, farewell - manifest));
        // The stage numbers show the farewell queued the chat first and then the hug.
        Assert.Contains("SPIRIT_BOND FAREWELL stage=2 detail=queued exact=Chat", log);
        Assert.Contains("SPIRIT_BOND FAREWELL stage=3 detail=queued exact=Friendly Hug", log);
        // No perception cancel in the log means neither farewell step was interrupted.
        Assert.DoesNotContain("GHOST_PERCEPTION CANCEL", log);
        Assert.True(Sims3.Gameplay.Socializing.Relationship.Get(gunther, cornelia, false).LTRLiking > liking);
        Assert.Contains("SPIRIT_BOND FAREWELL_RETURN", log);
        // A null sim means she is no longer walking the world, having gone back to her grave.
        Assert.Null(play.Sim("Cornelia"));
    }

    [Fact]
    public void AskedToStayLongerTheSpiritStaysADayAndIsNotAskedTwice()
    {
        using Play play = Visit();
        Assert.True(play.Do("Gunther", "Cornelia", "Ask to Stay Longer"));
        Assert.Contains("Cornelia Goth has agreed to stay nearby for another 24 hours.", play.Shown);
        // Menu entries are full paths, so EndsWith finds the entry; it is gone once used, so she
        // cannot be asked twice.
        Assert.DoesNotContain(play.Menu("Gunther", "Cornelia"), e => e.EndsWith("Ask to Stay Longer"));
        // This wait is longer than the 240 after which the first test sees the goodbye, yet here
        // no goodbye follows.
        play.Wait(300);
        Assert.DoesNotContain(Goodbye, play.Shown);
        Assert.NotNull(play.Sim("Cornelia"));
    }

    /// <summary>
    /// Each row gives the menu entry, a replacement for the world's hour and season text, and the
    /// log line showing both sims took part; star watching needs evening, and the weather rows need
    /// rain or winter.
    /// </summary>
    [Theory]
    [InlineData("Watch TV Together", "hour=8 season=Summer", "SPIRIT_SHARED_TV BOTH_WATCHING")]
    [InlineData("Play Chess Together", "hour=8 season=Summer", "SPIRIT_SHARED Chess BOTH_ACTIVE")]
    [InlineData("Dance Together", "hour=8 season=Summer", "SPIRIT_SHARED Dance BOTH_ACTIVE")]
    [InlineData("Slow Dance Together", "hour=8 season=Summer", "SPIRIT_SHARED SlowDance BOTH_ACTIVE")]
    [InlineData("Play Darts Together", "hour=8 season=Summer", "SPIRIT_SHARED Darts BOTH_ACTIVE")]
    [InlineData("Play Pool Together", "hour=8 season=Summer", "SPIRIT_SHARED Pool BOTH_ACTIVE")]
    [InlineData("Play Table Tennis Together", "hour=8 season=Summer", "SPIRIT_SHARED PingPong BOTH_ACTIVE")]
    [InlineData("Throw a Frisbee Together", "hour=8 season=Summer", "SPIRIT_SHARED Frisbee BOTH_ACTIVE")]
    [InlineData("Play Catch Together", "hour=8 season=Summer", "SPIRIT_SHARED Catch BOTH_ACTIVE")]
    [InlineData("Pillow Fight", "hour=8 season=Summer", "SPIRIT_SHARED PillowFight BOTH_ACTIVE")]
    [InlineData("Eat Together", "hour=8 season=Summer", "SPIRIT_LEISURE Meal BOTH_ACTIVE")]
    [InlineData("Sit and Talk", "hour=8 season=Summer", "SPIRIT_LEISURE SeatChat BOTH_ACTIVE")]
    [InlineData("Have a Picnic Together", "hour=8 season=Summer", "SPIRIT_LEISURE Picnic BOTH_ACTIVE")]
    [InlineData("Sit by the Fire Pit Together", "hour=8 season=Summer", "SPIRIT_LEISURE FirePit BOTH_ACTIVE")]
    [InlineData("Swim Together", "hour=8 season=Summer", "SPIRIT_LEISURE Swim BOTH_ACTIVE")]
    [InlineData("Watch the Stars Together", "hour=20 season=Summer", "SPIRIT_LEISURE Stars BOTH_ACTIVE")]
    [InlineData("Walk in the Rain Together", "hour=8 season=Summer rain=Moderate", "SPIRIT_WEATHER RainWalk BOTH_ACTIVE")]
    [InlineData("Splash in Puddles Together", "hour=8 season=Summer rain=Moderate", "SPIRIT_WEATHER Puddles BOTH_ACTIVE")]
    [InlineData("Build a Snowman Together", "hour=8 season=Winter", "SPIRIT_WEATHER Snowman BOTH_ACTIVE")]
    [InlineData("Build an Igloo Together", "hour=8 season=Winter", "SPIRIT_WEATHER Igloo BOTH_ACTIVE")]
    [InlineData("Have a Snowball Fight Together", "hour=8 season=Winter", "SPIRIT_WEATHER Snowballs BOTH_ACTIVE")]
    [InlineData("Ice Skate Together", "hour=8 season=Winter", "SPIRIT_WEATHER IceSkate BOTH_ACTIVE")]
    [InlineData("Make Snow Angels Side by Side", "hour=8 season=Winter", "SPIRIT_WEATHER SnowAngels BOTH_ACTIVE")]
    public void EachActivityRunsWithTheSpiritThenEndsByItsRule(string entry, string time, string together)
    {
        using Play play = Visit(w => w.Replace("hour=8 season=Summer", time));
        // Dance entries need music, so the stereo is turned on first.
        if (entry.Contains("Dance"))
        {
            play.Do("Gunther", play.First<Stereo>(), "Turn On");
            play.Run("wait 2 1"); // at game speed: the spirit follows him into the stereo's room
        }
        Assert.True(play.Do("Gunther", "Cornelia", entry));
        // The wait covers the activity and the visit's end, so both the session end and the
        // goodbye can be seen.
        play.Wait(300);
        Assert.Contains(together, play.Log);
        // The session end must name a reason and set its together flag to 1; the alternation
        // allows both flag names the log can carry.
        Assert.Matches("SESSION_END dead=" + Id("Cornelia") + " reason=\\S+ (together|watchedTogether)=1", play.Log);
        Assert.Contains(Goodbye, play.Shown);
    }

    /// <summary>
    /// Each row comments out a needed object's world line with '#', except the food row, which
    /// swaps the Spaghetti recipe for Ambrosia; the trailing space in "object Pool " limits the
    /// match to that exact name.
    /// </summary>
    [Theory]
    [InlineData("object Dartboard", "Play Darts Together", "An available object for this game is needed on this lot.")]
    [InlineData("object Pool ", "Swim Together", "Accessible swimming water is needed nearby")]
    [InlineData("recipe=Spaghetti", "Eat Together", "Fresh ordinary food with at least two servings is needed on this lot.")]
    public void AnActivityIsRefusedWhenItsObjectIsMissing(string removed, string entry, string notice)
    {
        using Play play = Visit(w => w.Replace(removed, removed == "recipe=Spaghetti" ? "recipe=Ambrosia" : "#" + removed));
        // The entry is still offered and runs, but it shows the refusal notice instead of starting
        // a session.
        Assert.True(play.Do("Gunther", "Cornelia", entry));
        Assert.Contains(notice, play.Shown);
        Assert.DoesNotContain("SESSION_END", play.Log);
    }

    [Fact]
    public void WeatherActivitiesAreOfferedOnlyInTheirWeather()
    {
        using Play play = Visit();
        // In the default summer morning with no rain, no snow, rain or skating entries are
        // offered, while swimming is.
        Assert.DoesNotContain(play.Menu("Gunther", "Cornelia"), e => e.Contains("Snow") || e.Contains("Rain") || e.Contains("Skate"));
        Assert.Contains("Spirit... › Spend Time Together... › Swim Together", play.Menu("Gunther", "Cornelia"));
    }

    [Fact]
    public void ASessionEndsWhenTheLivingSimIsGone()
    {
        using Play play = Visit();
        play.Do("Gunther", "Cornelia", "Play Chess Together");
        play.Wait(10);
        Assert.Contains("SPIRIT_SHARED Chess BOTH_ACTIVE", play.Log);
        // Killing Gunther during the game must end the chess session at once, with no wait, and
        // with reason LivingEnded.
        play.Run("kill Gunther");
        Assert.Contains("SPIRIT_SHARED Chess SESSION_END dead=" + Id("Cornelia") + " reason=LivingEnded", play.Log);
    }

    [Fact]
    public void ASpiritAlreadyVisitingDoesNotComeToASecondSim()
    {
        using Play play = Bonded();
        // Mortimer repeats the bonding steps while Cornelia is already visiting Gunther.
        play.Run("cheat Afterlife on");
        play.Do("Mortimer", Grave(), "ТЕСТ: поставить связь 195/200");
        play.Run("cheat Afterlife off");
        play.Do("Mortimer", Grave(), "Remember");
        // The refused attempt is logged with both ids and the reason.
        Assert.Contains("MANIFEST_ATTEMPT living=" + Id("Mortimer") + " dead=" + Id("Cornelia") + " detail=this spirit is already visiting someone", play.Log);
        // The manifestation notice appears just once, from Gunther's visit.
        Assert.Single(play.Shown.Split('\n'), l => l.Contains(Visited));
    }

    /// <summary>
    /// Both tools, one through the game's own resurrection call and one imitating ambrosia, must be
    /// turned back; mode tags which path the log recorded.
    /// </summary>
    [Theory]
    [InlineData("ТЕСТ: воскресить призрака (EA API)", "mode=api")]
    [InlineData("ТЕСТ: Амброзия — имитация воскрешения", "mode=ambrosia-sim")]
    public void AResurrectionOfThePermanentDeadIsTurnedBack(string tool, string mode)
    {
        using Play play = new Play();
        play.Run("cheat Afterlife on");
        Assert.True(play.Do("Gunther", "Olive", tool));
        Assert.Contains("PASS.", play.Shown);
        Assert.Contains("ВОСКРЕШЕНИЕ ЗАБЛОКИРОВАНО", play.Shown);
        Assert.Contains("GHOST_RULE RESURRECTION_BLOCK_BEGIN simId=" + Id("Olive"), play.Log);
        Assert.Contains(mode + " ", play.Log);
        // Her description still says she is dead.
        Assert.True(SimDescription.GetAll().First(d => d.FirstName == "Olive").IsDead);
        Assert.Null(play.Sim("Olive")); // back in her grave, not walking
    }

    [Fact]
    public void AGhostAddedToTheFamilyIsTakenOutAndCannotBeSelected()
    {
        using Play play = new Play();
        play.Run("cheat Afterlife on");
        // The family tool is run on Tom once he is Keeper; he is released again at the end of the
        // test.
        play.Do("Gunther", "Tom", "Assign as Keeper");
        Assert.True(play.Do("Gunther", "Tom", "ТЕСТ: добавить призрака в активную семью"));
        Assert.Contains("Результат: БЛОК СРАБОТАЛ", play.Shown);
        // The block has taken Olive back out of the active household.
        Assert.DoesNotContain(SimDescription.GetAll().First(d => d.FirstName == "Olive"), Household.ActiveHousehold.SimDescriptions);
        play.Run("select Olive");
        // The refusal goes to the command output, not to the mod's log.
        Assert.Contains("Olive Specter cannot be selected", play.Output.ToString());
        play.Run("select Mortimer");
        // A living teen can still be selected, and the selection is logged as a ghost viewer with
        // his age.
        Assert.Contains("GHOST_VIEWER SELECT viewer=" + Id("Mortimer") + " age=Teen", play.Log);
        play.Do("Gunther", "Tom", "Stop Being the Keeper");
    }

    [Fact]
    public void OnTheCemeteryTheKeeperSummonsAGhostAndGhostsGoOutAtNight()
    {
        using Play play = new Play();
        // The town is reset before and after, as this test registers a cemetery lot and moves sims
        // around.
        play.ResetTown();
        play.Do("Gunther", "Tom", "Assign as Keeper");
        play.Do("Tom", "Old_Cemetery", "Visit Lot");
        play.Do("Tom", "Tom", "Add This Lot as a Cemetery");
        // The tool makes Edgar's ghost from the nearest grave; after the short wait he must be on
        // the cemetery lot.
        Assert.True(play.Do("Gunther", "Tom", "ТЕСТ: создать призрака из ближайшей могилы"));
        play.Wait(5);
        Assert.Equal(play.Obj("Old Cemetery"), play.Sim("Edgar").LotCurrent);
        Assert.True(play.Do("Gunther", "Olive", "ТЕСТ: видимость и разговор"));
        // The visibility check must answer no for Gunther at this point.
        Assert.Contains("Сейчас видит этого духа: НЕТ", play.Shown);
        Assert.True(play.Do("Gunther", "Olive", "ТЕСТ: дать ночное занятие сейчас"));
        Assert.Contains("ночная жизнь духа — PASS", play.Shown);
        play.Run("cheat Afterlife off");
        // Split length is the number of queue lines plus one, so comparing it before and after the
        // 15 * 60 wait shows night activities were queued with the cheat off.
        int queued = play.Log.Split("GHOST_NIGHT QUEUE").Length;
        play.Wait(15 * 60);
        Assert.True(play.Log.Split("GHOST_NIGHT QUEUE").Length > queued);
        play.Do("Gunther", "Tom", "Stop Being the Keeper");
        play.ResetTown();
    }
}
