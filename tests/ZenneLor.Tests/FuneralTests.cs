using System;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Misc;
using Sims3.Gameplay.Objects.Seating;
using Sims3.StandIn;
using Xunit;
using static ZenneLor.Tests.Play;

namespace ZenneLor.Tests;

/// <summary>The funeral: home mourning, the booking call, the chapel, the ceremony day and the funeral tools.</summary>
public class FuneralTests
{
    private const ulong Table = 0xD0F7997A1D44F8BA, Closed1 = 0xF3C572F47A0AF87B, Open1 = 0x195D0F6A45C0982F;
    private const BuffNames Mourning = (BuffNames)0x37F012A0581B1C95;
    /// <summary>A coffin table with an open coffin on display in the chapel, as a player builds it.</summary>
    private const string DisplayPair = "\nobject 0xD0F7997A1D44F8BA lot=Old_Cemetery at=33,27\nobject 0x195D0F6A45C0982F lot=Old_Cemetery at=33,27\n";

    /// <summary>The cemetery setup of earlier worlds reset through the mod's menu; the diagnostic menus on.</summary>
    private static Play Fresh(Func<string, string> edit = null)
    {
        Play play = new Play(edit);
        play.ResetTown();
        GameHost.Shown.Clear();
        return play;
    }

    /// <summary>Tom keeps the Old Cemetery (section 1 by Cornelia's grave); Gunther marks the chapel and saves its
    /// one-coffin scene from the display pair, or from the test coffin the mod places, or only the place where he sits.</summary>
    private static Play Chapel(bool display = false, Func<string, string> edit = null, bool point = false)
    {
        Play play = Fresh(w => (edit == null ? w : edit(w)) + (display ? DisplayPair : ""));
        play.Do("Gunther", "Tom", "Assign as Keeper");
        play.Do("Gunther", "Old_Cemetery", "Visit Lot");
        play.Do("Gunther", "Gunther", "Add This Lot as a Cemetery");
        play.Do("Tom", "Old_Cemetery", "Visit Lot");
        play.Do("Tom", Grave("Cornelia"), "Remember");
        play.Answers.Enqueue("1");
        play.Do("Gunther", "Tom", "Save Section from a Gravestone...");
        play.Do("Gunther", Sofas().First(), "Sit");
        play.Do("Gunther", "Gunther", "Отметить эту комнату как собор");
        if (point) { play.Do("Gunther", "Gunther", "Сохранить место здесь"); GameHost.Shown.Clear(); return play; }
        if (!display) play.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
        play.Do("Gunther", "Gunther", "Сохранить сцену: 1 гроб");
        if (!display) play.Do("Gunther", "Gunther", "Тест: убрать гроб после прощания");
        GameHost.Shown.Clear();
        return play;
    }


    private static Sofa[] Sofas() => GameWorld.Objects.OfType<Sofa>().Where(s => s.LotCurrent != null && s.LotCurrent.Name == "Old Cemetery").ToArray();

    /// <summary>The objects in the world made from a content key, on a lot.</summary>
    private static GameObject[] Made(ulong key, string lot) =>
        GameWorld.Objects.Where(o => o.InWorld && !o.HasBeenDestroyed && o.GetResourceKey().InstanceId == key && o.LotCurrent != null && o.LotCurrent.Name == lot).ToArray();

    private static string Id(string firstName) => SimDescription.GetAll().Last(d => d.FirstName == firstName).SimDescriptionId.ToString();

    /// <summary>Bella dies; the 48 hours of mourning pass and the family books the ceremony by phone.</summary>
    private static void MournAndBook(Play play)
    {
        play.Run("kill Bella");
        play.Wait(48 * 60 + 30);
    }

    [Fact]
    public void ADeathInTheFamilyLaysTheCoffinOutAtHomeAndTheFamilyMourns()
    {
        using Play play = Chapel();
        play.Run("kill Bella");
        play.Wait(30);
        GameObject coffin = Assert.Single(Made(Closed1, "Goth Home"));
        Assert.Single(Made(Table, "Goth Home"));
        Assert.True(coffin.RoomId > 0);
        Assert.Contains("DIALOG: Time to Be Together — Give yourself time to be close and say goodbye to Bella Goth.", play.Shown);
        Assert.True(play.Sim("Mortimer").BuffManager.HasElement(Mourning));
        play.Do("Cassandra", coffin, "Mourn");
        Assert.Contains("HOME_MOURNING CRY sim=" + Id("Cassandra"), play.Log);
        play.Wait(180);
        Assert.Contains("HOME_MOURNING CRY_QUEUE sim=" + Id("Mortimer") + ";queued=1", play.Log);
        Assert.DoesNotContain("The mourning period for Bella Goth has ended.", play.Shown);
    }

    [Fact]
    public void AfterTheMourningTheFamilyBooksTheCeremonyByPhoneAndTheCoffinGoesToTheChapel()
    {
        using Play play = Chapel();
        MournAndBook(play);
        Assert.Contains("DIALOG: Farewell Ceremony — The mourning period for Bella Goth has ended.", play.Shown);
        Assert.Contains("CEREMONY_CALL FINISH actor=Gunther Goth", play.Log);
        Assert.Contains("DIALOG: Farewell Ceremony — The farewell for Bella Goth will take place today at 12:00.", play.Shown);
        Assert.Empty(Made(Closed1, "Goth Home").Concat(Made(Table, "Goth Home")));
        Assert.Equal(Sofas()[0].RoomId, Assert.Single(Made(Open1, "Old Cemetery")).RoomId);
        Assert.False(play.Sim("Gunther").BuffManager.HasElement(Mourning));
    }

    [Fact]
    public void TheCeremonyDayGathersTheMournersHoldsTheSpeechesAndEndsAtTheGrave()
    {
        using Play play = Chapel();
        MournAndBook(play);
        Assert.Contains("NOTIFICATION: Family and guests are gathering for the farewell ceremony.", play.Shown);
        play.Wait(270);
        Assert.Contains("NOTIFICATION: The farewell ceremony is beginning.", play.Shown);
        foreach (string mourner in new[] { "Gunther", "Jane" })
            Assert.Contains("CEREMONY_CLOTHES APPLIED simId=" + Id(mourner), play.Log);
        // Seated once: her seat hold lasts the ceremony, it does not end and start again each minute.
        Assert.Single(play.Log.Split('\n'), l => l.TrimEnd().EndsWith("CEREMONY_OWNER SEATED simId=" + Id("Jane")));
        Assert.Contains("CEREMONY_SPEECH STAGE_BEGIN stage=2 speakerId=" + Id("Gunther"), play.Log);
        Assert.Contains("CHAPEL_LIGHTS SWITCH", play.Log);
        Assert.Contains("CEREMONY_GUEST NATIVE_HOME_BEGIN simId=" + Id("Olive") + " reason=closed-ceremony-except-press", play.Log);
        // The closing speech lasts at least 20 real seconds and the finale waits on the camera: game speed 2 there.
        play.Run("wait 70 2");
        Assert.Contains("CEREMONY_SPEECH COMPLETE keeper-family-keeper=1", play.Log);
        play.Wait(360);
        play.Run("wait 40 2");
        Assert.Contains("DIALOG: Remembering Loved Ones — Visit the grave of Bella Goth, bring flowers, and light candles.", play.Shown);
        Urnstone grave = Grave("Bella");
        Assert.Equal("Old Cemetery", grave.LotCurrent.Name);
        foreach (ulong decoration in new ulong[] { 0x5294BC733A176456, 0x4417D36D06A4D623, 0xF4BC1 })
            Assert.Contains(Made(decoration, "Old Cemetery"), d => (d.Position - grave.Position).LengthSqr() < 2f);
        Assert.Empty(Made(Open1, "Old Cemetery"));
        Assert.Contains("CEREMONY_CLOTHES RESTORED simId=" + Id("Gunther"), play.Log);
    }

    [Fact]
    public void WithoutAPodiumTheSpeakersGiveTheEulogyBesideTheCoffin()
    {
        using Play play = Chapel(edit: w => w.Replace("object Podium lot=Old_Cemetery at=35,37\n", ""));
        MournAndBook(play);
        play.Wait(270);
        Assert.Contains("CEREMONY_SPEECH COFFIN_SIDE_FALLBACK", play.Log);
        Assert.Contains("CEREMONY_SPEECH QUEUE simId=" + Id("Gunther") + " name=Gunther Goth podium=", play.Log);
        Assert.Contains("definition=ZenneLor.CeremonyEulogy+Definition", play.Log);
        Assert.Contains("CEREMONY_SPEECH STAGE_BEGIN stage=2 speakerId=" + Id("Gunther"), play.Log);
    }

    [Theory]
    [InlineData(20000, 0xF3C572F47A0AF87B)]
    [InlineData(60000, 0x589810F507D8B5D5)]
    [InlineData(200000, 0x1B5948F4DB9E6528)]
    public void TheHomeCoffinIsTheModelTheHouseholdsWealthBuys(int funds, ulong closedCoffin)
    {
        using Play play = Fresh(w => w.Replace("funds=20000", "funds=" + funds));
        play.Run("kill Bella");
        Assert.Single(Made(closedCoffin, "Goth Home"));
    }

    [Fact]
    public void WithoutAChapelTheFarewellIsSkippedAndTheCoffinStaysHome()
    {
        using Play play = Fresh();
        MournAndBook(play);
        Assert.Contains("NOTIFICATION: The farewell period at home has ended. A cathedral must be assigned before the ceremony can take place.", play.Shown);
        Assert.Contains("CEREMONY SKIPPED NO_CHAPEL deceased=Bella Goth detail=cemetery-lot-not-configured", play.Log);
        Assert.Single(Made(Closed1, "Goth Home"));
    }

    [Fact]
    public void AChapelSceneSavedOnlyByItsPlaceIsRefusedAndTheCoffinStaysHome()
    {
        using Play play = Chapel(point: true);
        play.Do("Gunther", "Gunther", "Проверить сцену: 1 гроб");
        Assert.Contains("Не найдена сохранённая позиция гроба #1", play.Shown);
        Assert.Empty(Made(Table, "Old Cemetery"));
        MournAndBook(play);
        Assert.Contains("DIALOG: Farewell Ceremony — Could not deliver the coffin to the cathedral yet. It will remain at home.", play.Shown);
        Assert.Contains("CEREMONY_TRANSFER FAIL detail=" + new string(ZenneLor.AfterlifeRuntimeHelpers.NativeTextBuffer("Не найдена сохранённая позиция гроба.")).TrimEnd('\0'), play.Log);
        play.Wait(6 * 60);
        Assert.Single(Made(Closed1, "Goth Home"));
        Assert.DoesNotContain(GameWorld.Objects, o => o.InWorld && !o.HasBeenDestroyed && (o.GetResourceKey().InstanceId == Open1 || (o.Position.x == 0f && o.Position.z == 0f)));
    }

    [Fact]
    public void MourningEndedEarlyBooksTheCeremonyAtOnceAndAnAfternoonBookingGathersAtSixNextMorning()
    {
        using Play play = Chapel();
        play.Do("Gunther", "Goth_Home", "Go Home");
        play.Run("kill Bella");
        play.Wait(6 * 60);
        play.Do("Gunther", "Gunther", "Тест: закончить 48 часов траура сейчас");
        play.Wait(30);
        Assert.Contains("MOURNING_PERIOD COMPLETE deceasedId=" + Id("Bella") + " deceased=Bella Goth trigger=manual-test-skip", play.Log);
        Assert.Contains("The farewell for Bella Goth will take place tomorrow at 12:00.", play.Shown);
        play.Wait(14 * 60);
        Assert.DoesNotContain("Family and guests are gathering", play.Shown);
        play.Wait(120);
        Assert.Contains("NOTIFICATION: Family and guests are gathering for the farewell ceremony.", play.Shown);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ASecondDeathWhileTheCoffinIsAtTheChapelJoinsTheFarewellWhenATwoCoffinSceneIsSaved(bool twoCoffinScene)
    {
        using Play play = Chapel(display: true);
        if (twoCoffinScene)
        {
            play.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
            play.Do("Gunther", "Gunther", "Сохранить сцену: 2 гроба");
            play.Do("Gunther", "Gunther", "Тест: убрать гроб после прощания");
        }
        MournAndBook(play);
        Assert.Single(Made(Open1, "Old Cemetery"));
        play.Run("kill Mortimer");
        play.Wait(10);
        Assert.Contains("COFFIN_FUNERAL MEMBER dead=" + Id("Mortimer") + " count=2", play.Log);
        Assert.Equal(twoCoffinScene ? 2 : 1, Made(Open1, "Old Cemetery").Length);
        Assert.Equal(!twoCoffinScene, play.Shown.Contains("Нужна полностью сохранённая сцена собора на 2 гроб(а)."));
        play.Wait(200);
        Assert.Contains("NOTIFICATION: The farewell ceremony is beginning.", play.Shown);
    }

    [Fact]
    public void TheChapelScenesAreSavedPreviewedClearedAndResetAndTheMarkerNeedsARoom()
    {
        using Play play = Chapel();
        play.Do("Gunther", "Gunther", "Проверить сцену: 1 гроб");
        Assert.Single(Made(Table, "Old Cemetery"));
        Assert.Equal(Sofas()[0].RoomId, Assert.Single(Made(Open1, "Old Cemetery")).RoomId);
        play.Do("Gunther", "Gunther", "Проверить сцену: 2 гроба");
        Assert.Contains("Сцена на 2 гроб(а) настроена не полностью.", play.Shown);
        play.Do("Gunther", "Gunther", "Убрать тестовую сцену");
        Assert.Empty(Made(Table, "Old Cemetery"));
        play.Do("Gunther", "Gunther", "Сцена: 2 гроба... › Сохранить место 1 здесь");
        play.Do("Gunther", Sofas()[1], "Sit");
        play.Do("Gunther", "Gunther", "Сцена: 2 гроба... › Сохранить место 2 здесь");
        Assert.Contains("CHAPEL_SCENE SAVE PASS scene=2 point=2 lotId=3 room=1", play.Log);
        play.Do("Gunther", "Gunther", "Сбросить сохранённые сцены");
        play.Do("Gunther", "Gunther", "Показать сохранённые сцены");
        Assert.Contains("Собор отмечен: ДА", play.Shown);
        Assert.Contains("Сцена 1 гроб: не сохранена\nСцена 2 гроба: не сохранена", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: отметить центр собора здесь");
        Assert.Contains("CHAPEL_MARKER SET PASS lotId=3 room=1", play.Log);
        play.Do("Gunther", "Tom", "Тест: отметить центр собора здесь");
        Assert.Contains("CHAPEL_MARKER SET FAIL reason=outdoor", play.Log);
    }

    [Fact]
    public void TheCoffinDisplayToolsPlaceOpenAndRemoveTheTestCoffinAndShowWhyWhenTheContentIsMissing()
    {
        using Play play = Fresh();
        play.Do("Gunther", "Gunther", "Тест: выбрать гроб по достатку");
        Assert.Contains("Модель ATS3: Coffin #1\nClosed: 0xF3C572F47A0AF87B", play.Shown);
        play.Do("Gunther", "Gunther", "Информация");
        Assert.Contains("DIALOG: Afterlife — Belrotix DalveNia — Afterlife 0.1.93", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
        Assert.True(Assert.Single(Made(Closed1, "Goth Home")).RoomId > 0);
        play.Do("Gunther", "Gunther", "Тест: открыть выбранный гроб");
        Assert.Empty(Made(Closed1, "Goth Home"));
        Assert.Single(Made(Open1, "Goth Home"));
        play.Do("Gunther", "Gunther", "Тест: убрать гроб после прощания");
        Assert.Empty(Made(Open1, "Goth Home").Concat(Made(Table, "Goth Home")));
        play.Do("Gunther", "Gunther", "Тест: проверить Funeral Parlor CC");
        Assert.Contains("(7/7)", play.Shown);

        using Play bare = Fresh(w => w.Replace("content 0xD0F7997A1D44F8BA GameObject\n", ""));
        bare.Do("Gunther", "Gunther", "Тест: проверить Funeral Parlor CC");
        Assert.Contains("FAIL: найдено 6/7.", bare.Shown);
        bare.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
        Assert.Contains("Траурная композиция не создана.\nCoffin Table: CreateObjectOutOfWorld returned null", bare.Shown);
    }

    [Fact]
    public void TheMourningToolsTellTheStageAndStartAndEndTheBookedCeremony()
    {
        using Play play = Chapel();
        play.Do("Gunther", "Gunther", "Тест: состояние траура");
        Assert.Contains("Активного траура сейчас нет.", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: начать назначенную церемонию сейчас");
        Assert.Contains("Сначала должна пройти смерть → траур → звонок", play.Shown);
        MournAndBook(play);
        play.Do("Gunther", "Gunther", "Тест: состояние траура");
        Assert.Contains("Стадия: церемония назначена на сегодня в 12:00", play.Shown);
        play.Do("Gunther", "Gunther", "Тест: начать назначенную церемонию сейчас");
        Assert.Contains("NOTIFICATION: The farewell ceremony is beginning.", play.Shown);
        Assert.Contains("CEREMONY_START PASS deceasedId=" + Id("Bella") + " deceased=Bella Goth lotId=3 keeperId=" + Id("Tom") + " trigger=manual-test-now", play.Log);
        play.Do("Gunther", "Gunther", "Тест: закончить церемонию и отпустить семью");
        Assert.Contains("Семья освобождена от церемониальной рассадки.", play.Shown);
        Assert.Contains("CEREMONY_DISCIPLINE RELEASE_ALL reason=manual-test-end", play.Log);
    }

    [Fact]
    public void TheKeeperTriesTheFuneralClothesInTheChapelCoffinAndTheirFitIsSaved()
    {
        using Play play = Chapel();
        Assert.Equal(8, play.Menu("Gunther", "Tom").Count(e => e.Contains("Примерка одежды умерших... › ") && !e.Contains("Подгонка")));
        play.Do("Gunther", "Tom", "Взрослая женщина");
        Assert.Contains("Персонаж не выбран.", play.Shown);
        play.Do("Gunther", "Tom", "Взрослый мужчина");
        Assert.Contains("FUNERAL_CLOTHES PREVIEW name=Gunther Goth group=adult-male realDeath=0", play.Log);
        Mannequin body = GameWorld.Objects.OfType<Mannequin>().Single(m => m.InWorld);
        Assert.Equal(Assert.Single(Made(Open1, "Old Cemetery")), body.Parent);
        play.Do("Gunther", "Tom", "X: вправо (5 см)");
        play.Do("Gunther", "Tom", "Сохранить: Взрослый мужчина");
        Assert.Contains("COFFIN_GROUP_PROFILE group=adult-male profile=CPC1|32FF681FCE7FAAF9|0.05", play.Log);
        play.Do("Gunther", "Tom", "Показать все сохранённые группы");
        Assert.Contains("Взрослый мужчина: сохранена", play.Shown);
        play.Do("Gunther", "Tom", "Примерка одежды умерших... › Закончить примерку");
        Assert.False(body.InWorld);
        Assert.Empty(Made(Open1, "Old Cemetery"));
    }

    [Fact]
    public void TheKeeperLiesInTheCoffinPoseAndTheDeceasedIsShownInTheChapelCoffin()
    {
        using Play play = Chapel();
        play.Do("Gunther", "Gunther", "Проверить сцену: 1 гроб");
        play.Do("Gunther", "Tom", "Положить в гроб: примерка");
        play.Wait(1);
        Assert.Contains("COFFIN_CALIBRATION START sim=" + Id("Tom"), play.Log);
        play.Do("Gunther", "Tom", "Y: поднять (1 см)");
        play.Do("Gunther", "Tom", "Сохранить эталон");
        Assert.Contains("COFFIN_CALIBRATION_PROFILE CPC1|32FF681FCE7FAAF9|0|0.0099999", play.Log);
        play.Do("Gunther", "Tom", "Поза в гробу... › Закончить примерку");
        play.Wait(1);
        Assert.DoesNotContain(play.Menu("Gunther", "Tom"), e => e.EndsWith("Закончить примерку"));
        play.Do("Gunther", "Gunther", "Убрать тестовую сцену");
        play.Do("Gunther", Grave("Cornelia"), "Показать умершего в гробу собора");
        Assert.Contains("Умерший размещён в открытом гробу по авторскому эталону.", play.Shown);
        Assert.Contains("COFFIN_BODY POSE dead=" + Id("Cornelia"), play.Log);
    }

    [Fact]
    public void TheCathedralSettingsTravelInTheLotDescriptionAndComeBackOnRequestAndOnLoad()
    {
        using (Play two = Chapel(display: true))
        {
            two.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
            two.Do("Gunther", "Gunther", "Сохранить сцену: 2 гроба");
        }
        string tag;
        using (Play three = new Play(w => w + DisplayPair + DisplayPair.Replace("at=33,27", "at=36,27")))
        {
            three.Run("cheat Afterlife on");
            three.Do("Gunther", "Old_Cemetery", "Visit Lot");
            three.Do("Gunther", Sofas()[0], "Sit");
            three.Do("Gunther", "Gunther", "Тест: поставить стол + выбранный гроб");
            three.Do("Gunther", "Gunther", "Сохранить сцену: 3 гроба");
            three.Do("Gunther", "Gunther", "Тест: убрать гроб после прощания");
            three.Do("Gunther", "Gunther", "Сохранить настройки для переноса");
            Assert.Contains("PORTABLE_CATHEDRAL SAVE lot=3 scenes=6 sectors=1", three.Log);
            tag = ((Sims3.Gameplay.Core.Lot)three.Obj("Old_Cemetery")).Description.Trim();
            Assert.StartsWith("[ALCH1:", tag);
            three.ResetTown();
            three.Do("Gunther", "Gunther", "Восстановить сохранённые настройки");
            Assert.Contains("Настройки собора восстановлены.", three.Shown);
            three.Do("Gunther", "Gunther", "Показать сохранённые сцены");
            Assert.Contains("Сцена 3 гроба: ГОТОВА", three.Shown);
        }
        // The lot placed elsewhere in a town with its description: its settings come with it when the world loads.
        using Play moved = new Play(w => w.Replace("lot Old_Cemetery kind=community x=100", "lot Old_Cemetery kind=community x=150 description=" + tag));
        Assert.Contains("PORTABLE_CATHEDRAL RESTORE lot=3 main=True sectors=1", moved.Log);
    }
}
