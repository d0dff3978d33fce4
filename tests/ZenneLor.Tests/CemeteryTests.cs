using System;
using System.IO;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Objects;
using Sims3.StandIn;
using Xunit;
using static ZenneLor.Tests.Play;

namespace ZenneLor.Tests;

/// <summary>Death, burial and the cemetery: setup, the keeper, real burial, grave tools, age rules.</summary>
public class CemeteryTests
{
    private const string Graves = "Belrotix SimsLab... › Afterlife... › Расширить кладбище... › Секторы захоронений... › ";

    /// <summary>A world whose cemetery setup (kept by the mod across worlds) is reset through the mod's own menu.</summary>
    private static Play Fresh(Func<string, string> edit = null)
    {
        Play play = new Play(edit);
        play.ResetTown();
        play.Run("cheat Afterlife off");
        GameHost.Shown.Clear();
        return play;
    }

    /// <summary>Gunther becomes the keeper, marks the Old Cemetery and saves section 1 from Cornelia's gravestone.</summary>
    private static Play Cemetery(Func<string, string> edit = null) => SetUp(Fresh(edit));

    private static Play SetUp(Play play)
    {
        play.Do("Gunther", "Gunther", "Assign as Keeper");
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        play.Do("Gunther", Grave("Cornelia"), "Remember");
        play.Answers.Enqueue("1");
        play.Do("Gunther", "Gunther", "Save Section from a Gravestone...");
        return play;
    }


    private static string Where(GameObject o) => o == null ? "none" : o.LotCurrent.Name + " " + o.Position.x + "," + o.Position.z;

    private static int Count(string typeName, string lot) =>
        GameWorld.Objects.Count(o => o.InWorld && !o.HasBeenDestroyed && o.GetType().Name == typeName && o.LotCurrent != null && o.LotCurrent.Name == lot);

    [Fact]
    public void TheKeeperSetsUpTheCemeteryAndASectionAndCanStepDown()
    {
        using Play play = Fresh();
        Assert.DoesNotContain(play.Menu("Gunther", "Gunther"), e => e.EndsWith("Add This Lot as a Cemetery"));
        play.Do("Gunther", "Gunther", "Assign as Keeper");
        play.Answers.Enqueue("1");
        play.Do("Gunther", "Gunther", "Save Section from a Gravestone...");
        Assert.Contains("DIALOG: Cemetery Section — Assign at least one cemetery first.", play.Shown);
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        play.Do("Gunther", Grave("Cornelia"), "Remember");
        play.Answers.Enqueue("0");
        play.Do("Gunther", "Gunther", "Save Section from a Gravestone...");
        Assert.Contains("DIALOG: Cemetery section — Enter a positive whole number: 1, 2, 3...", play.Shown);
        play.Answers.Enqueue("1");
        play.Do("Gunther", "Gunther", "Save Section from a Gravestone...");
        Assert.Contains("DIALOG: Cemetery Section — The burial section has been saved.", play.Shown);
        Assert.Contains("CEMETERY_SECTOR FAST_LAYOUT PASS sector=1 candidates=24", play.Log);
        play.Do("Gunther", "Gunther", "Show Cemetery Settings");
        Assert.Matches(@"Cemeteries: YES\nMain: LotId 3(.|\n)*Keeper: Gunther Goth(.|\n)*numbers: 1\n", play.Shown);
        play.Do("Gunther", "Gunther", "Stop Being the Keeper");
        Assert.Contains("CEMETERY_KEEPER CLEAR oldId=", play.Log);
        Assert.Equal(new[] { "Belrotix SimsLab... › Afterlife... › Assign as Keeper" }, play.Menu("Gunther", "Gunther"));
    }

    [Fact]
    public void ADeadTownieIsBuriedInTheSectionWithAPortrait()
    {
        using Play play = Cemetery();
        play.Run("kill Tom");
        play.Wait(5);
        Assert.Equal("Old Cemetery 107,5", Where(Grave("Tom")));
        Assert.Equal(0, Count("Urnstone", "Smith House"));
        Assert.Contains("REAL_BURIAL PASS sim=Tom Smith; sector=1; lotId=3; position=107.00,0.00,5.00", play.Log);
        Assert.Contains(GameWorld.Objects, o => o.InWorld && o.GetType().Name == "Photograph" && Where(o) == "Old Cemetery 107,5");
        string trace = Directory.GetFiles(play.Folder, "Afterlife_*").Select(f => File.ReadAllText(f)).First(t => t.Contains("PORTRAIT_TRACE"));
        Assert.Contains("PORTRAIT_LOAD_END attempt=1", trace); // the portrait load audit alarm ran
    }

    [Fact]
    public void OfTwoPendingBurialsTheSecondKeepsItsOwnAttempts()
    {
        using Play play = Fresh();
        play.Run("kill Tom");
        play.Run("kill Jane");
        play.Wait(34); // no cemetery: Tom's 30 attempts run out
        Assert.Contains("NOTIFICATION: Could not prepare a burial place for Tom Smith.", play.Shown);
        Assert.DoesNotContain("Could not prepare a burial place for Jane Smith.", play.Shown);
        SetUp(play).Wait(5);
        Assert.Equal("Old Cemetery 107,5", Where(Grave("Jane")));
    }

    [Fact]
    public void WhenTheLastPlaceIsTakenTheKeeperIsToldToExpandAndAddsASecondCemetery()
    {
        // Town Square has an old grave inside a fence too, and the Smiths a third member.
        using Play play = Cemetery(w => w.Replace("fence Old_Cemetery box=2,2,14,10", "fence Old_Cemetery box=4,4,8,7") +
            "\nfence Town_Square box=4,4,8,7\nsim Ada Vane age=Elder gender=Female dead=OldAge lot=Town_Square at=5,5" +
            "\nsim Ann Smith age=Adult gender=Female household=Smith lot=Smith_House at=7,5\n");
        Assert.Contains("CEMETERY_SECTOR FAST_LAYOUT PASS sector=1 candidates=2", play.Log);
        play.Run("kill Tom");
        play.Wait(5);
        Assert.Contains("NOTIFICATION: The cemeteries have no free spaces left. The keeper now has an \"Expand the Cemetery\" menu.", play.Shown);
        play.Run("kill Jane");
        play.Wait(40);
        Assert.Contains("NOTIFICATION: Could not prepare a burial place for Jane Smith.", play.Shown);
        Assert.Equal("Smith House 6,105", Where(Grave("Jane")));
        // The keeper's visit to Town Square ends with him there: the player adds it before he is sent back to work.
        play.Do("Gunther", "Town_Square", "Visit Lot");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        Assert.Contains("CEMETERY_LOT SET PASS role=additional lotId=4 number=2", play.Log);
        Assert.Contains("detail=Lot added as an ADDITIONAL cemetery #2.", play.Log);
        play.Do("Gunther", Grave("Ada"), "Remember");
        play.Answers.Enqueue("2");
        play.Do("Gunther", "Gunther", "Save Section from a Gravestone...");
        play.Run("kill Ann");
        play.Wait(40);
        Assert.Equal("Town Square 207,5", Where(Grave("Ann")));
        Assert.Empty(GameHost.ScriptErrors);
    }

    [Fact]
    public void TheKeeperIsKeptAtWorkUnagedAndAliveWhileOthersAgeAndDie()
    {
        using Play play = Fresh(w => w.Replace("sim Gunther Goth ", "sim Gunther Goth agesIn=1 ").Replace("sim Tom Smith ", "sim Tom Smith agesIn=1 "));
        play.Run("cheat Afterlife on");
        play.Do("Bella", "Old_Cemetery", "Visit Lot");
        play.Do("Bella", "Bella", "Add This Lot as a Cemetery");
        play.Run("cheat Afterlife off");
        play.Do("Bella", "Gunther", "Assign as Keeper");
        play.Wait(90);
        Assert.Equal("Old Cemetery", play.Sim("Gunther").LotCurrent.Name);
        Assert.Contains("CEMETERY_KEEPER TRAVEL_PUSH simId=", play.Log);
        Assert.Equal(("Adult", "Elder"), (play.Sim("Gunther").SimDescription.Age.ToString(), play.Sim("Tom").SimDescription.Age.ToString()));
        play.Run("kill Gunther");
        Assert.False(play.Sim("Gunther").SimDescription.IsDead);
        Assert.True(play.Sim("Gunther").InWorld);
        Assert.Null(Grave("Gunther"));
        Assert.Contains("CEMETERY_KEEPER DEATH_INTERCEPT simId=", play.Log);
    }

    [Fact]
    public void AChildCannotDieAndATeenOnlyByAccident()
    {
        using Play play = Fresh();
        play.Run("kill Cassandra Drown");
        play.Run("kill Mortimer OldAge");
        Assert.False(play.Sim("Cassandra").SimDescription.IsDead || play.Sim("Mortimer").SimDescription.IsDead);
        Assert.Contains("AGE_MORTALITY BLOCK simId=" + play.Sim("Cassandra").SimDescription.SimDescriptionId + " age=Child cause=Drown route=native-before-run", play.Log);
        Assert.Contains("age=Teen cause=OldAge route=native-before-run", play.Log);
        play.Run("kill Mortimer Drown");
        Assert.NotNull(Grave("Mortimer"));
    }

    [Theory]
    [InlineData("нет", "Кладбища: ДА")]
    [InlineData("СБРОСИТЬ", "Кладбища: НЕТ")]
    public void ResettingTheTownNeedsTheConfirmationWord(string word, string after)
    {
        using Play play = Cemetery();
        play.Run("cheat Afterlife on");
        play.Answers.Enqueue(word);
        play.Do("Gunther", "Gunther", "Начать настройку города с нуля...");
        GameHost.Shown.Clear();
        play.Do("Gunther", "Gunther", "Show Cemetery Settings");
        Assert.Contains("DIALOG: Настройки кладбища — " + after, play.Shown);
    }

    [Fact]
    public void TestGravesAreLaidInASavedSectionAndRemoved()
    {
        using Play play = Cemetery();
        play.Run("cheat Afterlife on");
        play.Answers.Enqueue("2");
        play.Do("Gunther", "Gunther", Graves + "Тест: поставить 6 разных могил...");
        Assert.Contains("Сектор 2 не сохранён.", play.Shown);
        play.Answers.Enqueue("1");
        play.Do("Gunther", "Gunther", Graves + "Тест: поставить 6 разных могил...");
        Assert.Equal(8, Count("Urnstone", "Old Cemetery"));
        play.Do("Gunther", "Gunther", Graves + "Убрать тестовые могилки");
        Assert.Contains("DIALOG: Afterlife — тестовые могилки — Убрано: 6.", play.Shown);
        Assert.Equal(2, Count("Urnstone", "Old Cemetery"));
    }

    [Fact]
    public void OldGravesOfTheLotAreDeletedOnlyWithTheWord()
    {
        using Play play = Fresh();
        play.Run("cheat Afterlife on");
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Answers.Enqueue("нет");
        play.Do("Gunther", "Gunther", "Удалить старые могилы с этого участка...");
        Assert.Equal(2, Count("Urnstone", "Old Cemetery"));
        play.Answers.Enqueue("УДАЛИТЬ");
        play.Do("Gunther", "Gunther", "Удалить старые могилы с этого участка...");
        Assert.Equal(0, Count("Urnstone", "Old Cemetery"));
        Assert.Contains("CEMETERY_CITY_GRAVES_DELETE COMPLETE lotId=3 found=2 deleted=2 failed=0", play.Log);
    }

    [Fact]
    public void DiagnosticToolsBuryTowniesAndStartDeaths()
    {
        using Play play = Fresh();
        play.Run("cheat Afterlife on");
        play.Do("Gunther", "Gunther", "Тест: умертвить горожанина → похоронить");
        Assert.Contains("Сначала сохраните хотя бы один сектор захоронений", play.Shown);
        play.Run("kill Tom");
        Play buried = SetUp(play);
        buried.Answers.Enqueue("Tom");
        buried.Do("Gunther", "Gunther", "Найти и похоронить уже умершего...");
        Assert.Contains("Tom Smith — родная могилка найдена и перенесена.", buried.Shown);
        buried.Do("Gunther", "Gunther", "Тест: умертвить горожанина → похоронить");
        Assert.Contains("Горожанин Jane Smith умер штатно; могила в секторе 1.", buried.Shown);
        Assert.Equal("Old Cemetery", Grave("Jane").LotCurrent.Name);
        buried.Do("Gunther", "Cassandra", "Тест: запустить смерть этого сима");
        Assert.Contains("DIALOG: Возрастная защита", buried.Shown);
        buried.Do("Gunther", "Bella", "Тест: запустить смерть этого сима");
        buried.Wait(15);
        Assert.NotNull(Grave("Bella"));
    }

    [Fact]
    public void SmallGravesAreDeletedAndTheOthersRebuilt()
    {
        using Play play = Cemetery(w => w.Replace("grave=UrnstoneHumanWealthy", "grave=UrnstoneHumanPoor"));
        play.Run("cheat Afterlife on");
        Urnstone cornelia = Grave("Cornelia");
        string edgarSpot = Where(Grave("Edgar"));
        play.Do("Gunther", "Gunther", "Поставить портреты всем могилам на участке");
        Func<int> photosThere = () => GameWorld.Objects.Count(o => o.InWorld && !o.HasBeenDestroyed && o.GetType().Name == "Photograph" && Where(o) == edgarSpot);
        Assert.Equal(1, photosThere());
        play.Do("Gunther", "Gunther", "УДАЛИТЬ маленькие человеческие могилы");
        Assert.Contains("Маленьких: 1.\nУдалено: 1.", play.Shown);
        Assert.Null(Grave("Edgar"));
        Assert.Equal(0, photosThere());
        play.Do("Gunther", "Gunther", "Пересобрать человеческие могилы 50/50");
        Assert.Contains("Пересобрано: 1. Ошибок: 0.", play.Shown);
        Assert.NotSame(cornelia, Grave("Cornelia"));
        Assert.Equal("Old Cemetery 105,5", Where(Grave("Cornelia")));
    }

    [Fact]
    public void PortraitToolsFrameTheGravesOfTheLot()
    {
        using Play play = Fresh();
        play.Run("cheat Afterlife on");
        play.Run("kill Bella");
        play.Run("kill Mortimer Drown");
        play.Do("Gunther", "Gunther", "Запомнить цвет текущей рамки");
        Assert.Contains("DIALOG: Afterlife — цвет рамки — FAIL.", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: портрет на ближайшую могилу");
        Assert.Contains("Портрет поставлен: Bella Goth", play.Shown);
        play.Do("Gunther", "Gunther", "Запомнить цвет текущей рамки");
        Assert.Contains("DIALOG: Afterlife — цвет рамки — PASS.", play.Shown);
        play.Do("Gunther", "Gunther", "Поставить портреты всем могилам на участке");
        Assert.Contains("Портретов создано: 1\nУже были на месте: 1", play.Shown);
        Assert.Equal(2, Count("Photograph", "Goth Home"));
    }

    [Fact]
    public void BuriedGhostsComeOutAtNightButCannotLeaveTheCemetery()
    {
        using Play play = Fresh();
        play.Wait(1); // a minute with no cemetery set: the graves' ghost spawners are blocked
        SetUp(play);
        Assert.Contains("CEMETERY_GHOST SPAWNER_RESTORE grave=", play.Log);
        play.Wait(960);
        Assert.Equal("Old Cemetery", play.Sim("Edgar").LotCurrent.Name);
        play.Do("Edgar", "Town_Square", "Visit Lot");
        Assert.Equal("Old Cemetery", play.Sim("Edgar").LotCurrent.Name);
        Assert.Contains("CEMETERY_GHOST ROUTE_BLOCK dead=" + play.Sim("Edgar").SimDescription.SimDescriptionId + " cemetery=3", play.Log);
        Assert.Empty(GameHost.ScriptErrors);
    }
}
