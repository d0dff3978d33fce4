/*
 * Runs a scripted play session through menu entries on graves and checks what results: objects
 * placed in the world, household funds, notifications in Shown and lines in Log. The tests cover
 * grave decorations, weeding, leaf raking, grave memories, the spirit bond, cemetery status, ghost
 * summoning and the season turnover. Each test builds its own Play and acts as Gunther through Do
 * and Menu. It moves game time on with Wait and then makes its assertions. The helpers here find
 * objects by resource key near a grave, count weeds, read funds and turn first names into sim ids
 * for the expected log text.
 */
using System;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.SimIFace;
using Sims3.StandIn;
using Xunit;
using static ZenneLor.Tests.Play;

namespace ZenneLor.Tests;

/// <summary>Jobs on graves: decorations, grave care, grave memories and the spirit bond.</summary>
public class GraveTests
{
    /// <summary>
    /// This is the start of the nested diagnostics menu path. Each test entry is reached by adding
    /// its own label after the last separator.
    /// </summary>
    private const string Diag = "Belrotix SimsLab... › Afterlife... › Диагностика... › ";


    /// <summary>
    /// Gives the distance on the x/z plane only and ignores height. For example, points at (0,0)
    /// and (3,4) are 5 apart.
    /// </summary>
    private static float Distance(GameObject a, GameObject b) =>
        (float)Math.Sqrt((a.Position.x - b.Position.x) * (a.Position.x - b.Position.x) + (a.Position.z - b.Position.z) * (a.Position.z - b.Position.z));

    /// <summary>The objects made from a resource that stand at the grave.</summary>
    private static GameObject[] At(Urnstone grave, ulong key) =>
        GameWorld.Objects.Where(o => o.InWorld && !o.HasBeenDestroyed && o.ResourceKeyMadeFrom.InstanceId == key && Distance(o, grave) < 1.5f).ToArray();

    /// <summary>
    /// Counts in-world, undestroyed Weeds across the whole world, not just near one grave, so a
    /// result of zero means every weed is gone.
    /// </summary>
    private static int Weeds() => GameWorld.Objects.OfType<Weeds>().Count(o => o.InWorld && !o.HasBeenDestroyed);

    /// <summary>
    /// Reads the active household's funds again on each call, so a value taken before a purchase
    /// can be compared with one taken after.
    /// </summary>
    private static int Funds() => Household.ActiveHousehold.FamilyFunds;

    /// <summary>
    /// Returns the SimDescriptionId as text so it can be put into expected log lines. First throws
    /// if no sim has that first name, and if two sims share it the first match wins.
    /// </summary>
    private static string Id(string name) => SimDescription.GetAll().First(d => d.FirstName == name).SimDescriptionId.ToString();

    /// <summary>The town's cemetery setup (kept by the mod across worlds) reset, then the Old Cemetery marked, in diagnostics mode.</summary>
    private static Play Cemetery(Func<string, string> edit = null)
    {
        Play play = new Play(edit);
        play.ResetTown();
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        // The lot visit comes first, so Gunther is standing on the Old Cemetery when the entry on
        // himself is chosen. The result is asserted because every test using this helper depends
        // on the lot becoming a cemetery.
        Assert.True(play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery"));
        return play;
    }


    /// <summary>
    /// There are two cases. The candle expects no design preset at all. The wreath chosen as Color
    /// 3 must show preset index 2, so the colour label is one higher than the stored index.
    /// </summary>
    [Theory]
    [InlineData("Place a Candle (50 §)", 0xF4BC1UL, 50, null)]
    [InlineData("Lay a Wreath... › Color 3 (150 §)", 0x5294BC733A176456UL, 150, "2")]
    public void ADecorationIsBoughtAndStandsAtTheGraveInTheColourAsked(string entry, ulong key, int cost, string preset)
    {
        using Play play = new Play();
        Urnstone grave = Grave("Cornelia");
        // Funds are read before buying so the exact charge can be checked afterwards.
        int funds = Funds();
        Assert.True(play.Do("Gunther", grave, entry));
        // Assert.Single fails on zero or several matches; otherwise it returns the one object,
        // whose lot and preset are checked next.
        GameObject placed = Assert.Single(At(grave, key));
        Assert.Equal("Old Cemetery", placed.LotCurrent.Name);
        // When preset is null, no DesignPreset is expected. Otherwise the preset's XML text must
        // contain the Index entry with the given value.
        if (preset == null) Assert.Null(placed.DesignPreset);
        else Assert.Contains("<value key=\"Index\" value=\"" + preset + "\"/>", placed.DesignPreset);
        Assert.Equal(funds - cost, Funds());
        Assert.Contains("GRAVE_DECOR PASS", play.Log);
    }

    [Fact]
    public void WithTooLittleMoneyNothingIsPlacedOrCharged()
    {
        using Play play = new Play(w => w.Replace("household Goth funds=20000", "household Goth funds=100"));
        Urnstone grave = Grave("Cornelia");
        // With 100 § the 150 § wreath is refused with a notification, nothing is placed and funds
        // stay at 100. The 50 § candle is still affordable afterwards, which leaves 50.
        play.Do("Gunther", grave, "Lay a Wreath... › Color 1 (150 §)");
        Assert.Contains("NOTIFICATION: Insufficient funds. You need 150 §.", play.Shown);
        Assert.Empty(At(grave, 0x5294BC733A176456UL));
        Assert.Equal(100, Funds());
        play.Do("Gunther", grave, "Place a Candle (50 §)");
        Assert.Single(At(grave, 0xF4BC1UL));
        Assert.Equal(50, Funds());
    }

    [Fact]
    public void ANewDecorationReplacesTheOlderOneOfItsGroupOnly()
    {
        using Play play = new Play();
        Urnstone grave = Grave("Cornelia");
        play.Do("Gunther", grave, "Place a Candle (50 §)");
        play.Do("Gunther", grave, "Lay a Wreath... › Color 1 (150 §)");
        play.Do("Gunther", grave, "Lay a Wreath... › Color 2 (150 §)");
        play.Do("Gunther", grave, "Place a Vase... › Vase #1... › Color 1 (75 §)");
        play.Do("Gunther", grave, "Place a Vase... › Color 5 (75 §)");
        // The Color 2 wreath (stored index 1) took the place of the Color 1 wreath, so exactly one
        // wreath remains, in the later colour.
        Assert.Contains("value=\"1\"", Assert.Single(At(grave, 0x5294BC733A176456UL)).DesignPreset);
        Assert.Empty(At(grave, 0x7F779323613B5243UL)); // both vases are of one group
        // Only the key of the vase chosen last remains at the grave.
        Assert.Single(At(grave, 0x4417D36D06A4D623UL));
        // The candle is in a different group, so it survives both the wreath and the vase
        // replacements.
        Assert.Single(At(grave, 0xF4BC1UL));
    }

    [Fact]
    public void WinterTakesTheDecorationEntriesAndTheDecorationsAway()
    {
        using Play play = new Play(w => w.Replace("season=Summer seasonDays=7", "season=Fall seasonDays=1"));
        Urnstone grave = Grave("Cornelia");
        play.Do("Gunther", grave, "Place a Candle (50 §)");
        Assert.Single(At(grave, 0xF4BC1UL));
        play.Wait(16 * 60 + 10); // past midnight: the first day of winter
        Assert.Empty(At(grave, 0xF4BC1UL));
        Assert.Contains("GRAVE_DECOR WINTER_CLEANUP removed=1", play.Log);
        // In winter the menu offers no entry priced in §, while the Remember memory entry stays.
        Assert.DoesNotContain(play.Menu("Gunther", grave), e => e.EndsWith("§)"));
        Assert.Contains("Remember", play.Menu("Gunther", grave));
    }

    [Fact]
    public void EveryGraveCarriesTheCoffinPreviewAndNotTheRetiredCall()
    {
        using Play play = new Play();
        play.Run("cheat Afterlife on");
        Assert.All(new[] { Grave("Cornelia"), Grave("Edgar") }, grave =>
        {
            // The entry is matched by its ending because it sits at the end of a nested menu path.
            Assert.Contains(play.Menu("Gunther", grave), e => e.EndsWith("Показать умершего в гробу собора"));
            Assert.DoesNotContain("Call to the Spirit", play.Menu("Gunther", grave));
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TestWeedsGrowAtTheTallGraveAndWeedingEitherTakesThePair(bool fromTheWeed)
    {
        using Play play = new Play();
        play.Run("cheat Afterlife on");
        Urnstone grave = Grave("Edgar");
        play.Do("Gunther", grave, Diag + "Тест: добавить сорняки");
        Assert.Contains("NOTIFICATION: Сорняки появились перед памятником и под ним.", play.Shown);
        // Looks for weeds within 2 units of the grave, a wider radius than At uses. Exactly two
        // are expected, matching the notification.
        Weeds[] pair = GameWorld.Objects.OfType<Weeds>().Where(o => o.InWorld && Distance(o, grave) < 2f).ToArray();
        Assert.Equal(2, pair.Length);
        // Once weeds exist, the test entry that adds them is no longer offered.
        Assert.DoesNotContain(Diag + "Тест: добавить сорняки", play.Menu("Gunther", grave));
        // Whichever route is taken, the weed's own entry or the grave's, both weeds must go,
        // because Weeds() counts the whole world and has to reach zero.
        if (fromTheWeed) Assert.True(play.Do("Gunther", pair[0], "Weed Around the Grave"));
        else Assert.True(play.Do("Gunther", grave, "Pull Weeds"));
        Assert.Equal(0, Weeds());
        Assert.Contains("GRAVE_CARE WEEDS_CLEAN PASS", play.Log);
        Assert.DoesNotContain("Pull Weeds", play.Menu("Gunther", grave));
    }

    [Fact]
    public void InSummerWeedsGrowOnCemeteryGravesButNotForADayAfterWeeding()
    {
        // Adds ten dead sims with wealthy urnstones on the Old Cemetery to the world text. They
        // sit in five columns 2 apart and two rows 3 apart; for example, i=7 gives at=16,18.
        string more = string.Concat(Enumerable.Range(0, 10).Select(i =>
            "\nsim Dead" + i + " Crow age=Adult gender=Male dead=OldAge lot=Old_Cemetery at=" + (12 + 2 * (i % 5)) + "," + (15 + 3 * (i / 5)) + " grave=UrnstoneHumanWealthy"));
        using Play play = Cemetery(w => w + more);
        // A grave counts as weedy when its menu offers Pull Weeds. This ties weeds to particular
        // graves instead of counting weed objects.
        Func<Urnstone[]> weedy = () => GameWorld.Objects.OfType<Urnstone>().Where(g => g.InWorld && play.Menu("Gunther", g).Contains("Pull Weeds")).ToArray();
        Assert.Equal(0, Weeds());
        // After 36 summer hours, at least one grave must have grown weeds.
        play.Wait(36 * 60);
        Urnstone[] grown = weedy();
        Assert.NotEmpty(grown);
        foreach (Urnstone grave in grown) play.Do("Gunther", grave, "Pull Weeds");
        Assert.Equal(0, Weeds());
        play.Wait(23 * 60);
        // Twenty-three hours after weeding, none of the graves that were weeded may offer Pull
        // Weeds again. Other graves are not checked here.
        Assert.Empty(weedy().Intersect(grown));
        play.Wait(3 * 24 * 60);
        // After three more days, some grave is weedy again.
        Assert.NotEmpty(weedy());
        play.ResetTown(); // also at the end, so that no later world starts with the setup
    }

    [Fact]
    public void InTheFallTheLeavesAroundTheGraveAreRaked()
    {
        using Play play = new Play(w => w.Replace("season=Summer", "season=Fall"));
        Urnstone grave = Grave("Edgar");
        ulong lot = grave.LotCurrent.LotId;
        // The fall world starts with 12 leaf tiles on Edgar's lot. The empty result after raking
        // means every tile on the lot was cleared, not just the ones near the grave.
        Assert.Equal(12, World.GetLeavesTiles(lot, LotLocation.Invalid).Length);
        Assert.DoesNotContain("Rake Leaves", play.Menu("Gunther", Grave("Cornelia"))); // a plain gravestone, no leaves
        Assert.True(play.Do("Gunther", grave, "Rake Leaves"));
        Assert.Empty(World.GetLeavesTiles(lot, LotLocation.Invalid));
        Assert.Contains("GRAVE_CARE NATIVE_RAKE PASS", play.Log);
        Assert.DoesNotContain("Rake Leaves", play.Menu("Gunther", grave));
    }

    [Fact]
    public void MemoriesAtTheGraveBringTheSimThereAndGrowTheBondUpToTwentyADayWhichFadesFiveADay()
    {
        using Play play = new Play();
        Urnstone grave = Grave("Cornelia");
        // Five talks in a row, each asking for 5. The third reaches 15, the fourth reaches the
        // daily cap of 20, and the fifth is applied as 0, as the two log lines show.
        foreach (string entry in new[] { "Remember", "Talk About the Family", "Say Goodbye", "Remember", "Remember" })
            Assert.True(play.Do("Gunther", grave, entry));
        // The talks must also have brought Gunther to within 2.5 units of the grave.
        Assert.True(Distance(play.Sim("Gunther"), grave) <= 2.5f);
        Assert.Contains("applied=5 today=15 after=15 reason=grave-talk", play.Log);
        Assert.Contains("before=20 requested=5 applied=0 today=20 after=20", play.Log);
        play.Run("cheat Afterlife on");
        play.Do("Gunther", grave, Diag + "ТЕСТ: статус личной связи");
        Assert.Contains("Личная связь: 20/200\nСегодня набрано: 20/20", play.Shown);
        play.Wait(2 * 24 * 60);
        // The day=1 decay line shows 15 falling to 10. So the bond, which reached 20 on the first
        // day, stood at 15 by then and fades by 5.
        Assert.Contains("SPIRIT_BOND DECAY living=" + Id("Gunther") + " dead=" + Id("Cornelia") + " day=1 before=15 after=10", play.Log);
    }

    [Fact]
    public void TheActiveFamilyLinkedToAGraveCaresForItWithADecoration()
    {
        using Play play = Cemetery();
        Urnstone grave = Grave("Edgar");
        string status = Diag + "ТЕСТ: статус ухода за могилой";
        play.Do("Gunther", grave, status);
        Assert.Contains("Могила активной семьи: нет", play.Shown);
        // This diagnostic saves the active family as the dead sim's former family. The later
        // status then reports the grave as the active family's and the candle as care.
        play.Do("Gunther", grave, Diag + "ТЕСТ: бывшая семья = активная");
        Assert.Contains("Для теста активная семья сохранена как бывшая семья этого умершего.", play.Shown);
        play.Do("Gunther", grave, "Place a Candle (50 §)");
        play.Do("Gunther", grave, status);
        Assert.Contains("Уход за весну и лето: был — дух задобрен\nМогила активной семьи: да", play.Shown);
        play.ResetTown(); // also at the end, so that no later world starts with the setup
    }

    [Fact]
    public void AGhostIsSummonedOnlyFromACemeteryGrave()
    {
        using Play play = new Play();
        // The town is reset without marking a cemetery, so the first summon is refused because
        // Edgar's grave is not on a cemetery lot.
        play.ResetTown();
        play.Do("Gunther", Grave("Edgar"), Diag + "Призраки... › Вызвать призрака");
        Assert.Contains("Обычный дух может появиться только из могилы на кладбище.", play.Shown);
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        play.Do("Gunther", Grave("Edgar"), Diag + "Призраки... › Вызвать призрака");
        // A short wait lets the summoned ghost appear. Then the test checks that he is in the
        // world, dead and within 3 units of his grave.
        play.Wait(5);
        Sim ghost = play.Sim("Edgar");
        Assert.True(ghost.InWorld && ghost.SimDescription.IsDead);
        Assert.True(Distance(ghost, Grave("Edgar")) < 3f);
        play.ResetTown(); // also at the end, so that no later world starts with the setup
    }

    [Fact]
    public void TheGraveMemoryTurnsOverWithTheSeason()
    {
        using Play play = new Play(w => w.Replace("season=Summer seasonDays=7", "season=Winter seasonDays=1"));
        play.Wait(17 * 60);
        Assert.Contains("GRAVE_MEMORY SEASON previous=Winter current=Spring", play.Log);
        Assert.Contains("FORGOTTEN SPRING new-care-window anger=neutral", play.Log);
    }
}
