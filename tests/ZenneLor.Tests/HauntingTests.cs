/*
 * Plays through the forgotten-grave cycle of Cornelia's grave and the Goth household. It covers
 * the family link kept at death, a summer offering that prevents the autumn visit, and the
 * spirit's stay and mischief at the family home. It also covers the grave and family diagnostics
 * and calling a ghost hunter from the home phone. Start marks the cemetery with diagnostics on,
 * and Haunted adds a forced visit and waits until the spirit is home, so most tests begin with a
 * haunted house. WaitFor moves time on in 30-minute steps until a condition holds, and assertions
 * then read Shown, Log and world objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Seasons;
using Sims3.SimIFace.CAS;
using Sims3.StandIn;
using Xunit;
using static ZenneLor.Tests.Play;

namespace ZenneLor.Tests;

// Forgotten graves, their autumn haunting and the afterlife ghost hunter. Cornelia's grave (Old Cemetery) is of the Goths.
public class HauntingTests
{
    /// <summary>
    /// The menu label and the two possible hunt results. The tests wait for either message because
    /// a hunt can end either way.
    /// </summary>
    private const string Call = "Call a Ghost Hunter", Caught = "The ghost hunter caught the spirit. Your home is peaceful again.",
        Lost = "The ghost hunter could not catch the spirit. It has calmed down and is leaving the house.";

    // The world with the Old Cemetery made the mod's cemetery (diagnostics on).
    private static Play Start(Func<string, string> edit = null)
    {
        Play play = new Play(edit);
        play.Run("cheat Afterlife on");
        // The cemetery entry is chosen on Olive with no lot visit first. Two minutes then pass
        // before the test body starts.
        play.Do("Gunther", "Olive", "Add This Lot as a Cemetery");
        play.Wait(2);
        return play;
    }

    /// <summary>
    /// Ghost is Cornelia's sim. It is null while she is not spawned, which the tests treat as the
    /// spirit having left.
    /// </summary>
    private static Sim Ghost(Play p) => p.Sim("Cornelia");
    /// <summary>
    /// The null check comes first, so AtHome is false rather than throwing when no ghost exists.
    /// </summary>
    private static bool AtHome(Play p) => Ghost(p) != null && Ghost(p).LotCurrent == p.Obj("Goth Home");
    private static string Id(Play p, string name) => SimDescription.GetAll().First(d => d.FirstName == name).SimDescriptionId.ToString();

    private static void WaitFor(Play p, Func<bool> done, int minutes)
    {
        // The condition is checked before each wait, so one that is already true costs no time.
        // The budget rounds up to whole 30-minute steps: 60 minutes allows two waits and 7*24*60
        // allows 336.
        for (int t = 0; t < minutes && !done(); t += 30) p.Wait(30);
        // Fails the test if the condition is still false once the budget is used up.
        Assert.True(done());
    }

    // A visit started through the grave's diagnostics; the spirit reaches the family home.
    private static Play Haunted(Func<string, string> edit = null)
    {
        Play play = Start(edit);
        // Forces a visit through the grave's test entry, then gives the spirit up to an hour to
        // reach the Goth home.
        play.Do("Gunther", Grave(), "Тест: начать визит сейчас");
        WaitFor(play, () => AtHome(play), 60);
        return play;
    }

    [Fact]
    public void DeathKeepsTheSimsFormerFamily()
    {
        using Play play = Start();
        play.Run("kill Bella");
        // The expected line ties the dead sim's id to the active household's id, read right after
        // the kill.
        Assert.Contains("MEMBERSHIP FREEZE dead=" + Id(play, "Bella") + " family=" + Household.ActiveHousehold.HouseholdId, play.Log);
    }

    [Fact]
    public void NeglectedGraveSpiritHauntsTheFamilyHomeInAutumnStaysThreeDaysAndComesBackNextYear()
    {
        // Day by day through two autumns (autumn is days 8-14, then again from day 36).
        using Play play = new Play();
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Run("cheat Afterlife on");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        // Diagnostics are on only while the lot is marked as a cemetery and are switched off
        // before the days run. Gunther then goes home.
        play.Run("cheat Afterlife off");
        play.Do("Gunther", "Goth_Home", "Go Home");
        int daysHome = 0;
        // Runs 34 one-day waits through summer, the first autumn and on. Days at home are counted
        // only before day 14.
        for (int day = 1; day <= 34; day++)
        {
            play.Wait(24 * 60);
            if (day == 6) Assert.Null(Ghost(play)); // no visit in summer
            if (day == 14) Assert.Contains("FORGOTTEN RETURN dead=" + Id(play, "Cornelia"), play.Log);
            if (day < 14 && AtHome(play)) daysHome++;
        }
        Assert.Equal(3, daysHome); // the visit keeps her home through the nights, three days
        Assert.Contains("Cornelia Goth feels forgotten. The spirit is angry.", play.Shown);
        Lot home = (Lot)play.Obj("Goth Home");
        // The angry visit leaves at least one broken TV or stereo and at least one trash pile in
        // the home.
        Assert.Contains(home.GetObjects<GameObject>(), o => o.Repairable.Broken && (o is TV || o is Stereo));
        Assert.NotEmpty(home.GetObjects<TrashPile>());
        Assert.Contains("FORGOTTEN APPEARANCE dead=" + Id(play, "Cornelia") + " red=1", play.Log);
        play.Wait(1018);
        // Next autumn (days 36-42) she comes on the night its random draw gives; the grave's call back at 05:00 is cancelled.
        WaitFor(play, () => AtHome(play), 7 * 24 * 60);
        // The return count is taken once she is home again, so the final assertion can demand
        // exactly one more return from this visit.
        int returns = Regex.Matches(play.Log, "FORGOTTEN RETURN dead=").Count;
        // She must still be home 64 hours into the visit.
        play.Wait(64 * 60);
        Assert.True(AtHome(play)); // this visit too lasts its hours
        WaitFor(play, () => Ghost(play) == null, 9 * 60); // the visit's 72 hours end, then she goes back
        Assert.Equal(returns + 1, Regex.Matches(play.Log, "FORGOTTEN RETURN dead=").Count);
    }

    [Fact]
    public void SummerOfferingOfTheFamilyCalmsTheGrave()
    {
        using Play play = Start();
        play.Do("Gunther", Grave(), "Place a Candle (50 §)");
        Assert.Contains("FORGOTTEN CARE dead=" + Id(play, "Cornelia") + " cycle=", play.Log);
        // About two weeks later (two hours short), the family's candle has prevented both the
        // anger notification and a ghost.
        play.Wait(14 * 24 * 60 - 120);
        Assert.DoesNotContain("Cornelia Goth feels forgotten", play.Shown);
        Assert.Null(Ghost(play));
    }

    [Fact]
    public void SpiritWithNothingToPossessWandersAroundTheHouse()
    {
        using Play play = Haunted(w => Regex.Replace(w, @"(?m)^(object \w+) lot=Goth_Home", "$1 lot=Town_Square"));
        var seen = new HashSet<string>();
        // Records four positions one minute apart. More than one distinct position shows that she
        // moves about.
        for (int i = 0; i < 4; i++) { play.Wait(1); seen.Add(Ghost(play).Position.ToString()); }
        Assert.True(AtHome(play));
        Assert.True(seen.Count > 1);
        // No damage or haunt log line may appear.
        Assert.DoesNotMatch("FORGOTTEN (DAMAGE|HAUNT) ", play.Log);
    }

    [Fact]
    public void GraveAndFamilyDiagnosticsRunTheAutumnVisit()
    {
        using Play play = Start();
        Urnstone grave = Grave();
        // The array holds pairs of entry label and expected text. The loop chooses the entry at
        // each even index and checks the string after it.
        string[] steps =
        {
            "Проверить уход и визит", "Осенний визит: ожидание",
            "Тест: весна и лето с подношением", "Тест: подношение весной/летом отмечено.",
            "Тест: начать визит сейчас", "Подношение за весну/лето было: дух задобрен, визита не будет.",
            "Тест: весна и лето без ухода", "Тест: весна и лето заданы без ухода.",
            "Тест: проверить осень", "Проверка осени: визит назначен через игровой час.",
            "Тест: навредить сейчас", "Дождитесь прибытия духа в дом.",
        };
        for (int i = 0; i < steps.Length; i += 2)
        {
            play.Do("Gunther", grave, steps[i]);
            // Searches only the text after the last separator in Shown, so a message from an
            // earlier step cannot satisfy a later one.
            Assert.Contains(steps[i + 1], play.Shown.Split("осенний визит — ").Last());
        }
        // Right after the steps the spirit is not spawned yet; she then has 90 minutes to reach
        // the home.
        Assert.Null(Ghost(play));
        WaitFor(play, () => AtHome(play), 90);
        play.Do("Gunther", "Gunther", "Проверить забытые могилы семьи");
        Assert.Contains("Cornelia Goth\nУход за весну и лето: не отмечен\nМогила активной семьи: да\nОсенний визит: гостит", play.Shown);
        // Damage and haunt lines are counted before the forced prank, so the wait can detect a new
        // one.
        int damage = Regex.Matches(play.Log, "FORGOTTEN (DAMAGE|HAUNT) ").Count;
        play.Do("Gunther", grave, "Тест: навредить сейчас");
        Assert.Contains("Назначена ближайшая проделка духа.", play.Shown);
        WaitFor(play, () => Regex.Matches(play.Log, "FORGOTTEN (DAMAGE|HAUNT) ").Count > damage, 60);
        play.Do("Gunther", grave, "Тест: уход через минуту");
        WaitFor(play, () => Ghost(play) == null, 120);
        // Each stop entry is tried on a fresh visit. The entry containing все is chosen on
        // Gunther, the other on the grave, and each has its own confirmation.
        foreach (string stop in new[] { "Тест: завершить визит", "Тест: завершить все осенние визиты" })
        {
            play.Do("Gunther", grave, "Тест: начать визит сейчас");
            WaitFor(play, () => AtHome(play), 60);
            play.Do("Gunther", stop.Contains("все") ? (GameObject)play.Sim("Gunther") : grave, stop);
            Assert.Contains(stop.Contains("все") ? "Осенние визиты завершены." : "Дух возвращается в могилу.", play.Shown);
            WaitFor(play, () => Ghost(play) == null, 120);
        }
    }

    /// <summary>
    /// Finds the first in-world phone in the home that is not a cell phone. First throws if the
    /// home has none.
    /// </summary>
    private static Phone HomePhone(Play p) => ((Lot)p.Obj("Goth Home")).GetObjects<Phone>().First(x => x.InWorld && !(x is PhoneCell));
    /// <summary>
    /// Returns true when no undestroyed hunter vehicle remains, which includes the case where none
    /// was ever made.
    /// </summary>
    private static bool HunterGone() => !GameWorld.Objects.OfType<AfterlifeHunterVehicle>().Any(c => !c.HasBeenDestroyed);

    [Fact]
    public void PhoneCallBringsTheHunterByCarToSearchRoomByRoomAndBanishTheSpiritThenHeDrivesOff()
    {
        using Play play = Haunted();
        // Diagnostics are off, so the call goes through the phone's normal menu.
        play.Run("cheat Afterlife off");
        Assert.Contains(Call, play.Menu("Gunther", HomePhone(play)));
        play.Do("Gunther", HomePhone(play), Call);
        Assert.Contains("Your call has been accepted. A ghost hunter will come to your home.", play.Shown);
        // While a call is active, the entry leaves the phone menu.
        Assert.DoesNotContain(Call, play.Menu("Gunther", HomePhone(play)));
        AfterlifeHunterVehicle car = null;
        // The lambda assigns car, so after the wait it holds the vehicle that arrived.
        WaitFor(play, () => (car = GameWorld.Objects.OfType<AfterlifeHunterVehicle>().FirstOrDefault()) != null && car.Arrived, 120);
        // The hunter is reached through the car's owner id. He must have a positive request token
        // and a design preset on the car, and the ghost hunter job at level 5.
        Sim hunter = SimDescription.Find(car.OwnerHunterId).CreatedSim;
        Assert.True(car.RequestToken > 0 && car.DesignPreset != null && hunter.Occupation is GhostHunter && hunter.Occupation.Level == 5);
        // Comparing tuples checks both things in one assertion: he wears his first career outfit
        // and stands on the Goth home lot.
        Assert.Equal((hunter.SimDescription.GetOutfit(OutfitCategories.Career, 0).Key, play.Obj("Goth Home")), (hunter.CurrentOutfit.Key, (GameObject)hunter.LotCurrent)); // in uniform
        WaitFor(play, () => play.Shown.Contains(Caught) || play.Shown.Contains(Lost), 6 * 60);
        // The room numbers captured from scanned=1 search lines must include at least two distinct
        // rooms.
        Assert.True(Regex.Matches(play.Log, @"HUNTER SEARCH scanned=1 room=(\d+)").Select(m => m.Groups[1].Value).Distinct().Count() > 1);
        Assert.Contains(" found=1 ", play.Log);
        WaitFor(play, HunterGone, 3 * 60);
        Assert.True(car.Departed);
        // After the car departs, the hunter's sim description can no longer be found.
        Assert.Null(SimDescription.Find(car.OwnerHunterId));
        WaitFor(play, () => Ghost(play) == null, 120);
    }

    [Fact]
    public void ForcedWinningHuntSendsTheSpiritHome()
    {
        using Play play = Haunted();
        play.Do("Gunther", "Gunther", "Тест: охотник победит");
        WaitFor(play, () => play.Shown.Contains(Caught) && Ghost(play) == null, 6 * 60);
        // The reason field records that the return was caused by the hunt.
        Assert.Contains("FORGOTTEN RETURN dead=" + Id(play, "Cornelia") + " reason=hunter-won", play.Log);
        play.Do("Gunther", "Gunther", "Проверить охотника и зимний повтор");
        Assert.Contains("Охота: успех\nЗимний повтор: не назначен", play.Shown);
    }

    [Fact]
    public void LostHuntBringsAWinterRepeatThatACallAlreadyActiveCancelOrSpringEnds()
    {
        using Play play = Haunted();
        play.Do("Gunther", "Gunther", "Тест: охотник не поймает духа");
        // Waits until the lost message has shown, the spirit is gone and the car is gone before
        // checking the winter repeat.
        WaitFor(play, () => play.Shown.Contains(Lost) && Ghost(play) == null && HunterGone(), 6 * 60);
        play.Do("Gunther", "Gunther", "Проверить охотника и зимний повтор");
        Assert.Contains("Охота: неудача\nЗимний повтор: ожидается", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: зимний повтор сейчас");
        Assert.Contains("Зимний повтор запущен.", play.Shown);
        WaitFor(play, () => AtHome(play), 120);
        play.Do("Gunther", "Gunther", "Тест: охотник победит");
        play.Do("Gunther", "Gunther", "Тест: вызвать охотника");
        // With a hunter already on a call, a second call is refused.
        Assert.Contains("Охотник уже выполняет вызов.", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: отменить вызов");
        Assert.Contains("Вызов отменён.", play.Shown);
        WaitFor(play, HunterGone, 3 * 60);
        // Spring ends the winter repeat: the spirit calms down and leaves without the caught
        // message appearing.
        play.Do("Gunther", "Gunther", "Тест: наступление весны");
        Assert.Contains("Cornelia Goth no longer feels forgotten. The spirit has calmed down.", play.Shown);
        WaitFor(play, () => Ghost(play) == null, 120);
        Assert.DoesNotContain(Caught, play.Shown);
    }

    [Theory]
    [InlineData(null, null, "Сейчас в доме нет буйного духа", null)] // no spirit visiting
    [InlineData("content 0x35C6DE574A86FFEC", "#", "MTSGhostGarage-Ecto1-2011.package", "Install MTSModAuthor-Ecto1-2011.package separately for the ghost hunter's vehicle.")] // no Ecto-1 car content: greyed
    [InlineData("expansions EP3 ", "expansions ", "Сейчас в доме нет буйного духа", null)] // no ghost hunters (EP3): the spirit is at home, only the EP3 check refuses
    public void HunterCallIsRefusedWithoutAnAngrySpiritAtHomeTheCarOrTheExpansion(string find, string replace, string message, string greyed)
    {
        using Play play = find == null ? Start() : Haunted(w => w.Replace(find, replace));
        // With no greyed text, FirstOrDefault must give null, meaning no Call entry is in the
        // menu. Otherwise the entry must be the label, GameProgram.Greyed, the reason and a
        // closing bracket.
        Assert.Equal(greyed == null ? null : Call + GameProgram.Greyed + greyed + "]", play.Menu("Gunther", HomePhone(play)).FirstOrDefault(e => e.StartsWith(Call)));
        Assert.False(play.Do("Gunther", HomePhone(play), Call));
        // The output mentions the greyed reason only in the greyed case.
        Assert.Equal(greyed != null, play.Output.ToString().Contains("Greyed out: " + greyed));
        // The diagnostic call then shows this case's refusal message.
        play.Do("Gunther", "Gunther", "Тест: вызвать охотника");
        Assert.Contains(message, play.Shown);
    }
}
