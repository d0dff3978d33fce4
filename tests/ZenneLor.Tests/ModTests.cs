using System;
using System.Linq;
using System.Reflection;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Xunit;

namespace ZenneLor.Tests;

/// <summary>The mod as a whole: diagnostics mode, language, player messages, the log, world load and quit, timing.</summary>
public class ModTests
{
    private const string Diagnostics = "Belrotix SimsLab... › Afterlife... › Диагностика... ›";
    private const string Candle = "Place a Candle (50 §)";

    [Fact]
    public void CheatAfterlifeOnShowsTheDiagnosticMenusAndOffHidesThemAgain()
    {
        using (Play play = new Play())
        {
            Assert.DoesNotContain(play.Menu("Gunther", "Gunther"), e => e.StartsWith(Diagnostics));
            play.Run("cheat Afterlife on");
            Assert.Contains(Diagnostics + " Тест: API для CC-гробов", play.Menu("Gunther", "Gunther"));
            play.Wait(2);
            Assert.Contains("DIAGNOSTICS MODE enabled=1", play.Log);
            play.Run("cheat Afterlife off");
            play.Wait(2);
            Assert.DoesNotContain(play.Menu("Gunther", "Gunther"), e => e.StartsWith(Diagnostics));
            Assert.Contains("DIAGNOSTICS MODE enabled=0", play.Log);
        }
    }

    [Theory]
    [InlineData(false, "Afterlife 1", 1, true)]
    [InlineData(true, "Afterlife false", 1, false)]
    [InlineData(false, "Afterlife maybe", -1, false)]
    [InlineData(true, "Afterlife on off", -1, true)]
    public void TheCheatTakesOneOnOrOffWordAndRefusesAnythingElseChangingNothing(bool startOn, string command, int result, bool on)
    {
        using (Play play = new Play())
        {
            if (startOn) play.Run("cheat Afterlife on");
            play.Run("cheat " + command);
            play.Wait(2);
            Assert.Contains("Command result: " + result, play.Output.ToString());
            Assert.Equal(on, play.Menu("Gunther", "Gunther").Any(e => e.StartsWith(Diagnostics)));
            Assert.Equal(result < 0, play.Log.Contains("DIAGNOSTICS COMMAND_INVALID expected=Afterlife-on-or-off"));
        }
    }

    [Theory]
    [InlineData("en-US", "Place a Candle (50 §)", "Insufficient funds. You need 50 §.")]
    [InlineData("ru-RU", "Поставить свечу (50 §)", "Недостаточно средств. Нужно 50 §.")]
    public void TheGamesLocaleGivesThePlayerMenusAndNoticesInItsLanguage(string locale, string entry, string notice)
    {
        using (Play play = new Play(w => w.Replace("locale en-US", "locale " + locale).Replace("household Goth funds=20000", "household Goth funds=10")))
        {
            Urnstone grave = play.First<Urnstone>();
            Assert.Contains(entry, play.Menu("Gunther", grave));
            play.Do("Gunther", grave, entry);
            Assert.Equal("NOTIFICATION: " + notice, play.Shown);
            Assert.Contains("PLAYER_ACTION", play.Log);
        }
    }

    [Theory]
    [InlineData("ru-RU", true)]
    [InlineData("en-US", false)]
    public void RussianIsChosenForARuLocaleOnly(string locale, bool russian)
    {
        Assert.Equal(russian, AfterlifeText.IsRussianLocale(locale));
    }

    [Fact]
    public void APlayerSeesANoticeOnlyWhenAnActionFailsButWithDiagnosticsEveryResultInRussian()
    {
        using (Play play = new Play())
        {
            Urnstone grave = play.First<Urnstone>();
            play.Do("Gunther", grave, Candle);
            Assert.Equal("", play.Shown);
            Assert.Contains("PLAYER_ACTION action=Grave care ok=1 detail=OK", play.Log);
            play.Run("cheat Afterlife on");
            play.Do("Gunther", grave, Candle);
            Assert.Equal("NOTIFICATION: Уход за могилой: OK", play.Shown);
        }
    }

    [Fact]
    public void TheApiCheckWritesTheGamesApiToTheLogAndShowsItsDialog()
    {
        using (Play play = new Play())
        {
            play.Run("cheat Afterlife on");
            play.Do("Gunther", "Gunther", "Тест: API для CC-гробов");
            Assert.StartsWith("DIALOG: Afterlife — API диагностика — ResourceKey constructors: 1", play.Shown);
            Assert.Contains("API_DIAG END constructors=1", play.Log);
            Assert.Contains("DIAGNOSTIC_DIALOG title=Afterlife", play.Log);
        }
    }

    [Fact]
    public void ASimThatAppearsLaterGetsTheModsMenus()
    {
        using (Play play = new Play())
        {
            Sims3.Gameplay.Actors.Sim nina = new SimDescription { FirstName = "Nina", LastName = "Caliente" }.Instantiate(new Vector3(4f, 0f, 4f));
            Assert.Contains("Belrotix SimsLab... › Afterlife... › Assign as Keeper", play.Menu("Gunther", nina));
        }
    }

    [Fact]
    public void AQuitThenANewLoadStartsCleanAndResetsTheCemeterySetupOfTheOtherWorld()
    {
        string alarms; int listeners;
        using (Play first = new Play(w => w.Replace("household=Smith lot=Smith_House at=5,5", "household=Smith lot=Town_Square at=5,5")))
        {
            first.ResetTown();
            first.Do("Gunther", "Tom", "Add This Lot as a Cemetery");
            Assert.Contains("DIALOG: Кладбище — Участок назначен кладбищем.", first.Shown);
            Assert.Contains("SETUP_RESULT title=", first.Log);
        }
        using (Play second = new Play(w => w.Replace("lot Town_Square kind=community x=200 z=0 w=30 d=30", "")))
        {
            Assert.Contains("AFTERLIFE LOG READY version=0.1.93", second.Log);
            Assert.Contains("NOTIFICATION: The cemetery settings belonged to another world. Assign a cemetery and cathedral for this world.", second.Shown);
            alarms = AlarmNames();
            listeners = Listeners();
            Assert.DoesNotContain(second.Menu("Gunther", "Gunther"), e => e.StartsWith(Diagnostics));
            Assert.Equal(second.Menu("Gunther", "Gunther").Distinct().Count(), second.Menu("Gunther", "Gunther").Count);
            second.Run("kill Tom");
            Assert.Single(second.Log.Split('\n'), l => l.Contains("DEATH_EVENT simId=") && l.Contains("name=Tom Smith"));
        }
        using (Play third = new Play())
        {
            Assert.Equal(alarms, AlarmNames());
            Assert.Equal(listeners, Listeners());
        }
    }

    [Fact]
    public void AfterAMinuteOfPlayTheLogReportsTheCallbackTiming()
    {
        using (Play play = new Play())
        {
            play.Wait(2);
            Assert.DoesNotContain("PERF CALLBACK", play.Log);
            // The report waits for a minute of real time (the game's clock): move its due time back by a minute.
            FieldInfo due = typeof(Bootstrap).Assembly.GetType("Talsavel.Performance.AfterlifeCallbackTiming").GetField("sNextReport", BindingFlags.NonPublic | BindingFlags.Static);
            due.SetValue(null, (long)due.GetValue(null) - TimeSpan.TicksPerMinute);
            play.Wait(2);
            Assert.Matches(@"PERF CALLBACK version=0\.1\.93 phase=\w+ calls=[1-9]\d* totalElapsedMs=", play.Log);
        }
    }

    private static string AlarmNames() { return string.Join("\n", AlarmManager.Global.AlarmNames().OrderBy(n => n)); }
    private static int Listeners() { return Enumerable.Range(0, 2000).Sum(id => EventTracker.ListenerCount((EventTypeId)id)); }
}
