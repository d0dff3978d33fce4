/*
 * Builds and tears down the mourning display: a coffin table with a closed coffin placed indoors
 * near a sim, chosen from a tier derived from household wealth. It also locates the cemetery lot
 * and an indoor chapel anchor on it, reports mourning progress as text, and clears all mourning
 * and ceremony state through ResetMourningState. It also includes a test-death entry point and a
 * probe that creates each funeral object out of world to confirm it loads. Most helpers share the
 * partial class's static fields, catch their own exceptions, and return a bool with a detail
 * string that is logged or shown to the player.
 */
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Utilities;
using Sims3.Metadata;
using Sims3.Gameplay.CAS;
using Sims3.SimIFace.Enums;
using Sims3.Gameplay.Abstracts;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Coffin tier for the current mourning; MourningStatus turns it into a model number
        /// through CoffinModelNumber, and ResetMourningState sets it back to 0.
        /// </summary>
        private static int sMourningTier;
        /// <summary>
        /// In this file it is only reset to 0 by ResetMourningState, together with the rest of the
        /// family-gathering state.
        /// </summary>
        private static long sCeremonyFamilyControllerDeadlineTicks;

        /// <summary>
        /// A lot counts as a graveyard if its id is registered as a cemetery, or else if its
        /// commercial subtype text contains "graveyard" in any letter case; a null lot or a subtype
        /// read that throws gives false.
        /// </summary>
        private static bool IsGraveyardLot(Lot lot)
        {
            if (lot == null)
            {
                return false;
            }
            if (IsRegisteredCemeteryLotId(lot.LotId))
            {
                return true;
            }
            try
            {
                // Concatenating with an empty string turns the subtype value into text without
                // calling a method on it, so the IndexOf below always has a string to search.
                string subtype = lot.CommercialLotSubType + "";
                return subtype.IndexOf("graveyard", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so it cannot clash with the comma
        /// separator; for example (1.5, 2, -0.333) becomes "1.50,2.00,-0.33".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return
                value.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "," +
                value.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "," +
                value.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks in two stages: a cemetery marked by the player wins outright, and only when none
        /// is configured does it take the first lot whose commercial subtype contains "graveyard".
        /// On failure, detail holds a player-facing message or the exception text.
        /// </summary>
        private static bool TryFindCityGraveyard(out Lot graveyard, out string detail)
        {
            graveyard = null;
            detail = "";
            try
            {
                // A configured mark is final: if that lot can no longer be fetched, the search
                // fails rather than falling back to the subtype scan, so a stale mark is reported
                // instead of quietly replaced.
                if (sCemeteryLotConfigured && sCemeteryLotId != 0UL)
                {
                    Lot exact = LotManager.GetLot(sCemeteryLotId);
                    if (exact != null)
                    {
                        graveyard = exact;
                        detail = "player-marked-main-cemetery";
                        return true;
                    }
                    detail = "Главное отмеченное кладбище больше не найдено в мире.";
                    Log("GRAVEYARD_FIND FAIL reason=marked-lot-missing lotId=" + sCemeteryLotId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return false;
                }

                // Returns the first match in LotManager.AllLots order, so if several lots match,
                // the one chosen depends on that enumeration.
                foreach (Lot lot in LotManager.AllLots)
                {
                    if (lot == null)
                    {
                        continue;
                    }
                    string subtype = "";
                    try { subtype = lot.CommercialLotSubType + ""; } catch { }
                    if (subtype.IndexOf("graveyard", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        graveyard = lot;
                        detail = "legacy-commercial-subtype:" + subtype;
                        Log("GRAVEYARD_FIND PASS source=legacy-subtype lotId=" + lot.LotId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " subtype=" + SafeName(subtype));
                        return true;
                    }
                }

                detail = "Кладбище не отмечено. Приведите сима на нужный участок и выберите «Отметить этот участок как кладбище».";
                Log("GRAVEYARD_FIND FAIL reason=no-player-marker");
                return false;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVEYARD_FIND", ex);
                return false;
            }
        }

        /// <summary>
        /// Picks a point inside a room on the lot and returns the position, facing, room id and a
        /// detail string. It fails with "lot-null", with "no-indoor-room-anchor" when no room
        /// qualifies, or with the exception text. The out values keep their defaults (zero
        /// position, UnitZ forward, room 0) on every failure.
        /// </summary>
        private static bool TryFindLotIndoorAnchor(Lot lot, out Vector3 position, out Vector3 forward, out int roomId, out string detail)
        {
            position = Vector3.Zero;
            forward = Vector3.UnitZ;
            roomId = 0;
            detail = "";
            if (lot == null)
            {
                detail = "lot-null";
                return false;
            }

            try
            {
                // Choose the room with the most indoor objects.
                Dictionary<int, int> roomCounts = new Dictionary<int, int>();
                // First non-portal object seen in each room; its position and facing become the
                // anchor if that room wins.
                Dictionary<int, GameObject> roomAnchors = new Dictionary<int, GameObject>();
                // Scans every game object in the world and filters by lot, so cost grows with the
                // world's object count rather than the lot's.
                GameObject[] all = Queries.GetObjects<GameObject>();
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        GameObject candidate = all[i];
                        if (candidate == null || candidate.HasBeenDestroyed || candidate is Sim)
                        {
                            continue;
                        }
                        // Room id 0 or below is treated as outdoors, so outdoor objects never
                        // count toward a room.
                        if (candidate.LotCurrent != lot || candidate.RoomId <= 0)
                        {
                            continue;
                        }
                        string typeName = "";
                        try { typeName = candidate.GetType().FullName + ""; } catch { }
                        string lower = typeName.ToLowerInvariant();
                        // Portal detection is a substring test on the full type name, so any type
                        // whose name contains one of these words is treated as a portal.
                        bool portal =
                            lower.IndexOf("door") >= 0 ||
                            lower.IndexOf("arch") >= 0 ||
                            lower.IndexOf("stair") >= 0 ||
                            lower.IndexOf("elevator") >= 0;
                        int count;
                        roomCounts.TryGetValue(candidate.RoomId, out count);
                        // Portals still add to the room's count, but they cannot become its
                        // anchor.
                        roomCounts[candidate.RoomId] = count + 1;
                        if (!portal && !roomAnchors.ContainsKey(candidate.RoomId))
                        {
                            roomAnchors[candidate.RoomId] = candidate;
                        }
                    }
                }

                int bestRoom = 0;
                int bestCount = -1;
                // Only rooms with a non-portal anchor can win, and the strict greater-than keeps
                // the first room enumerated on a tie. For example, counts {3:5, 7:9} where room 7
                // holds only doors gives room 3.
                foreach (KeyValuePair<int, int> pair in roomCounts)
                {
                    if (roomAnchors.ContainsKey(pair.Key) && pair.Value > bestCount)
                    {
                        bestRoom = pair.Key;
                        bestCount = pair.Value;
                    }
                }

                GameObject anchor;
                if (bestRoom > 0 && roomAnchors.TryGetValue(bestRoom, out anchor) && anchor != null)
                {
                    position = anchor.Position;
                    forward = anchor.ForwardVector;
                    roomId = bestRoom;
                    detail =
                        "largest-indoor-room:" + bestRoom.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ";objects=" + bestCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ";anchor=" + SafeName(anchor.GetType().FullName);
                    Log("CEREMONY_CHAPEL PASS lotId=" + lot.LotId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " room=" + bestRoom.ToString(System.Globalization.CultureInfo.InvariantCulture) + " objects=" + bestCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                }

                detail = "no-indoor-room-anchor";
                return false;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("CEREMONY_CHAPEL", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns a multi-line status text for the player. The stage uses the first true flag in a
        /// fixed order, from a skipped ceremony down to ready-for-ceremony, so a later phase's flag
        /// hides the earlier ones; with no flag set it stays at the default mourning-days stage.
        /// </summary>
        internal static string MourningStatus()
        {
            if (!sMourningActive)
            {
                return "Активного траура сейчас нет.";
            }

            // Remaining mourning time is clamped at zero, so a deadline that has already passed
            // shows 0 rather than a negative count.
            long left = sMourningEndTicks - SimClock.CurrentTicks;
            if (left < 0L)
            {
                left = 0L;
            }

            string stage = "траурные дни";
            if (sCeremonySkippedNoChapel)
            {
                stage = "прощальная церемония пропущена — собор не настроен";
            }
            else if (sCeremonyStarted)
            {
                stage = "прощальная церемония началась";
            }
            else if (sCeremonyScheduled)
            {
                stage = "церемония назначена на " + sCeremonyScheduledDayText + " в 12:00";
            }
            else if (sCoffinAtCeremonyLot)
            {
                stage = "гроб доставлен в собор на кладбище";
            }
            else if (sCeremonyCallInProgress)
            {
                stage = "звонок по организации прощания";
            }
            else if (sCeremonyCallQueued)
            {
                stage = "звонок поставлен в очередь";
            }
            else if (sMourningReadyForCeremony)
            {
                stage = "готово к прощальной церемонии";
            }

            // The start-ticks and family-count lines appear only once a ceremony is scheduled or
            // the family gathering has begun.
            return
                "Умерший: " + sMourningDeceasedName +
                "\nSimId: " + sMourningDeceasedSimId.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "\nМодель: Coffin #" + CoffinModelNumber(sMourningTier).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "\nСтадия: " + stage +
                "\nОсталось ticks траура: " + left.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (sCeremonyScheduled ? ("\nCeremony startTicks: " + sCeremonyStartTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "") +
                (sCeremonyFamilyGatherStarted ? ("\nСемья на церемонии: " + sCeremonyFamilyIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " чел.") : "");
        }

        /// <summary>
        /// The references are copied and the fields cleared before any Destroy call, so a throw
        /// cannot leave a field pointing at a half-destroyed object. Each object also has its own
        /// try, so a failure on the coffin still lets the table be destroyed.
        /// </summary>
        private static void DestroyMourningDisplay(string reason)
        {
            ClearFuneralSceneObjects();
            GameObject oldCoffin = sMourningCoffin;
            GameObject oldTable = sMourningTable;
            sMourningCoffin = null;
            sMourningTable = null;
            try
            {
                if (oldCoffin != null && !oldCoffin.HasBeenDestroyed)
                {
                    oldCoffin.Destroy();
                }
            }
            catch (Exception ex)
            {
                LogException("MOURNING_CLEANUP_COFFIN reason=" + SafeName(reason), ex);
            }
            try
            {
                if (oldTable != null && !oldTable.HasBeenDestroyed)
                {
                    oldTable.Destroy();
                }
            }
            catch (Exception ex)
            {
                LogException("MOURNING_CLEANUP_TABLE reason=" + SafeName(reason), ex);
            }
        }

        /// <summary>
        /// Returns all mourning and ceremony state to its idle values: it calls the sub-phase
        /// resets first, then clears the scalar fields and every per-sim collection. It logs only
        /// when there was something to reset, so repeated calls on idle state stay quiet.
        /// </summary>
        private static void ResetMourningState(string reason)
        {
            ResetCeremonyDelivery(true);
            ResetCeremonyEveningFarewell();
            ResetCeremonyFinale();
            ResetCeremonySpeakingClock();
            ResetHomeMourning();
            sFuneralMembers.Clear();
            if (sMourningActive || sMourningDeceasedSimId != 0UL)
            {
                Log("MOURNING_RESET reason=" + SafeName(reason));
            }
            sMourningDeceasedSimId = 0UL;
            sMourningDeceasedName = "";
            sMourningTier = 0;
            sMourningEndTicks = 0L;
            sMourningActive = false;
            sMourningReadyForCeremony = false;
            sCeremonyCallQueued = false;
            sCeremonyCallInProgress = false;
            sCoffinAtCeremonyLot = false;
            sCeremonyLotId = 0UL;
            sCeremonyScheduled = false;
            sCeremonyStarted = false;
            sCeremonyStartTicks = 0L;
            sCeremonyScheduledDayText = "";
            // Runs before the family collections below are cleared, so it still sees the family
            // ids, seats and locks filled in by the gathering.
            ReleaseAllCeremonyFamilyDiscipline("mourning-reset");
            sCeremonyFamilyGatherStarted = false;
            sCeremonyFamilyControllerDeadlineTicks = 0L;
            sCeremonyFamilyAllSeatedNoticeShown = false;
            sCeremonyScriptReleasedSimId = 0UL;
            sCeremonySpeechStage = 0;
            sCeremonySpeechStageEndTicks = 0L;
            sCeremonySpeechFamilySpeakerId = 0UL;
            sCeremonySpeechActiveSpeakerId = 0UL;
            sCeremonySpeechPodium = null;
            sCeremonySpeechWaitingForStandClear = false;
            sCeremonySpeechExitStartedTicks = 0L;
            // Each collection clear has its own try, so one failing clear does not stop the ones
            // after it.
            try { sCeremonyFamilyIds.Clear(); } catch { }
            try { sCeremonyFamilySeats.Clear(); } catch { }
            try { sCeremonyFamilyNextSitRetryTicks.Clear(); } catch { }
            try { sCeremonyFamilyAutonomyLock.Clear(); } catch { }
            try { sCeremonyFamilyPhoneChanged.Clear(); } catch { }
            try { sCeremonyFamilyNextGriefTicks.Clear(); } catch { }
            try { sCeremonyFamilyGriefCount.Clear(); } catch { }
            try { sCeremonyFamilySeatStage.Clear(); } catch { }
            try { sCeremonyFamilySeatStageAt.Clear(); } catch { }
            try { sCeremonyFamilyWasSeated.Clear(); } catch { }
            ResetCeremonyGuestPlan();
            try { sCeremonyHouseholdParticipantIds.Clear(); } catch { }
            try { sCeremonyGuestEverInvitedIds.Clear(); } catch { }
            try { sCeremonyGuestInvitedAtTicks.Clear(); } catch { }
            try { sCeremonyGuestReachedLot.Clear(); } catch { }
            try { sCeremonyGuestLiveRelation.Clear(); } catch { }
            try { sCeremonyGuestSeatRouteFails.Clear(); } catch { }
            try { sCeremonyTravelIssuedIds.Clear(); sCeremonyTravelRetryTicks.Clear(); ClearCeremonyBenchCache(); } catch { }
            sCeremonyFollowWatchActive = false;
            sCeremonyOneHourGoalLogged = false;
            sCeremonySkippedNoChapel = false;
        }

        /// <summary>
        /// Starts a real in-game death for a sim of the active household, as a test. It refuses
        /// sims whose age forbids the chosen cause, sims outside the active household, and a
        /// household with no other live member. It returns whether the game accepted the death,
        /// with a player-facing message in detail.
        /// </summary>
        internal static bool TryStartTestDeath(Sim target, out string detail)
        {
            detail = "";
            if (target == null || target.SimDescription == null)
            {
                detail = "Сим не найден.";
                Log("TEST_DEATH FAIL reason=target-missing");
                return false;
            }

            SimDescription.DeathType cause = AgeAppropriateTestDeathCause(target.SimDescription);
            if (!AgeAllowsDeathCause(target.SimDescription, cause))
            {
                detail = "Новорождённые, малыши и дети защищены от смерти.";
                ReportBlockedAgeDeath(target.SimDescription, cause, "active-test");
                return false;
            }

            Household active = null;
            Household simHousehold = null;
            try { active = Household.ActiveHousehold; } catch { }
            try { simHousehold = target.SimDescription.Household; } catch { }
            if (active == null || simHousehold != active)
            {
                detail = "Тест смерти разрешён только для сима активной семьи.";
                Log("TEST_DEATH FAIL reason=not-active-household");
                return false;
            }

            // The count includes the target itself, so fewer than 2 means no other live member
            // would remain. If the scan throws, the count keeps whatever was tallied so far and
            // the check below uses it.
            int liveActiveHouseholdSims = 0;
            try
            {
                Sim[] sims = Queries.GetObjects<Sim>();
                if (sims != null)
                {
                    for (int i = 0; i < sims.Length; i++)
                    {
                        Sim candidate = sims[i];
                        if (candidate == null || candidate.HasBeenDestroyed || candidate.SimDescription == null)
                        {
                            continue;
                        }
                        Household h = null;
                        try { h = candidate.SimDescription.Household; } catch { }
                        if (h == active)
                        {
                            liveActiveHouseholdSims++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("TEST_DEATH COUNT_ACTIVE", ex);
            }

            if (liveActiveHouseholdSims < 2)
            {
                detail = "В активной семье нужен хотя бы ещё один живой сим.";
                Log("TEST_DEATH FAIL reason=only-one-active-sim");
                return false;
            }

            try
            {
                // Kill's result is passed straight through as the return value: false means the
                // game declined, which is reported as a failure and not as an exception.
                bool queued = target.Kill(cause);
                detail = queued
                    ? ("Запущена штатная игровая смерть: " + cause + ".")
                    : "Игра не разрешила запустить смерть для этого сима.";
                Log("TEST_DEATH NATIVE simId=" + target.SimDescription.SimDescriptionId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " cause=" + cause + " queued=" + (queued ? "1" : "0"));
                return queued;
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("TEST_DEATH", ex);
                return false;
            }
        }

        // Funeral Parlor CC (object resources). The instances of the CC package are written nowhere in src/:
        // these are placeholders (FNV-64 of each constant's name) until the real instances are filled in.
        internal const uint ObjdResourceType = 0x319E4F1Du; // OBJD
        /// <summary>
        /// ProbeRequiredCc checks all seven of these instances, the table included.
        /// </summary>
        internal const ulong Coffin1Closed = 0xF3C572F47A0AF87BUL;
        internal const ulong Coffin1Open = 0x195D0F6A45C0982FUL;
        internal const ulong Coffin2Closed = 0x1B5948F4DB9E6528UL;
        internal const ulong Coffin2Open = 0xC1DBCF50FFE1DFA0UL;
        internal const ulong Coffin3Closed = 0x589810F507D8B5D5UL;
        internal const ulong Coffin3Open = 0x83079B5BAD02F5CDUL;
        internal const ulong CoffinTable = 0xD0F7997A1D44F8BAUL;

        /// <summary>
        /// Builds an OBJD resource key with group 0 for a funeral object instance; every create
        /// call in this file goes through it.
        /// </summary>
        internal static ResourceKey FuneralKey(ulong instance)
        {
            return new ResourceKey(instance, ObjdResourceType, 0);
        }

        /// <summary>
        /// Creates the object out of world only to prove the resource loads, and puts the runtime
        /// type name or the failure reason in detail. The finally block destroys whatever was
        /// created, so a probe leaves no object behind whether it passes or throws.
        /// </summary>
        internal static bool ProbeFuneralObject(ulong instance, string label, out string detail)
        {
            detail = "";
            GameObject created = null;
            try
            {
                ResourceKey key = FuneralKey(instance);
                created = GlobalFunctions.CreateObjectOutOfWorld(key) as GameObject;
                if (created == null)
                {
                    detail = "create-null";
                    Log("CC_PROBE FAIL label=" + label + " key=0x" + instance.ToString("X16") + " reason=create-null");
                    return false;
                }

                detail = created.GetType().FullName;
                Log("CC_PROBE PASS label=" + label + " key=0x" + instance.ToString("X16") + " runtimeType=" + SafeName(detail));
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("CC_PROBE " + label + " key=0x" + instance.ToString("X16"), ex);
                return false;
            }
            finally
            {
                if (created != null)
                {
                    try { created.Destroy(); } catch { }
                }
            }
        }

        /// <summary>
        /// Probes all required funeral objects in turn and returns a PASS line when every one
        /// loads, otherwise a FAIL line with a count and one "label — reason" line per missing
        /// object.
        /// </summary>
        internal static string ProbeRequiredCc()
        {
            // The instance array and the label array are parallel: index i in one must name index
            // i in the other, and both must keep the same length.
            ulong[] all = new ulong[] { Coffin1Closed, Coffin1Open, Coffin2Closed, Coffin2Open, Coffin3Closed, Coffin3Open, CoffinTable };
            string[] labels = new string[] { "Coffin1Closed", "Coffin1Open", "Coffin2Closed", "Coffin2Open", "Coffin3Closed", "Coffin3Open", "CoffinTable" };
            int pass = 0;
            string failures = "";
            Log("CC_CHECK BEGIN");
            for (int i = 0; i < all.Length; i++)
            {
                string detail;
                if (ProbeFuneralObject(all[i], labels[i], out detail))
                {
                    pass++;
                }
                else
                {
                    if (failures.Length > 0) failures += "\n";
                    failures += labels[i] + " — " + detail;
                }
            }
            Log("CC_CHECK END pass=" + pass.ToString(System.Globalization.CultureInfo.InvariantCulture) + " total=" + all.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (pass == all.Length)
            {
                return "PASS: найден весь обязательный Funeral Parlor CC (" + pass.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + all.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").";
            }
            return "FAIL: найдено " + pass.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + all.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".\n\nНе найдено:\n" + failures;
        }

        /// <summary>
        /// Builds the funeral display next to the target sim: it estimates household wealth, maps
        /// it to a coffin tier, places a table indoors and then puts the matching closed coffin on
        /// it. On success it stores the table, coffin and tier in the test-coffin fields; on any
        /// failure it returns null with failure set, and destroys the table it created.
        /// </summary>
        internal static GameObject CreateSelectedClosedCoffinNearSim(Sim target, out int tier, out long wealth, out string wealthDetail, out string failure)
        {
            // The out values are set before any check, so callers read tier 1, zero wealth and
            // empty strings when the target is missing.
            tier = 1;
            wealth = 0L;
            wealthDetail = "";
            failure = "";
            if (target == null || target.SimDescription == null)
            {
                failure = "target-missing";
                return null;
            }

            Household household = null;
            try { household = target.SimDescription.Household; } catch { }
            wealth = EstimateHouseholdWealth(household, out wealthDetail);
            tier = SelectCoffinTier(wealth);

            try
            {
                // Removes any earlier test display first, so at most one table and coffin pair is
                // tracked by the test-coffin fields.
                DestroyTestCoffin("new-funeral-display");

                // A persistent dynamic table is created first.
                GameObject table = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(CoffinTable)) as GameObject;
                if (table == null)
                {
                    failure = "Coffin Table: CreateObjectOutOfWorld returned null";
                    Log("FUNERAL_DISPLAY FAIL reason=table-create-null");
                    return null;
                }

                Vector3 tablePos;
                Vector3 tableForward;
                string placementDetail;
                // The table is created out of world before placement because the location search
                // below is run for this object.
                if (!TryFindIndoorEmptyPlacement(target, table, out tablePos, out tableForward, out placementDetail))
                {
                    try { table.Destroy(); } catch { }
                    failure = "Не найдено свободное место в комнате. " + placementDetail;
                    Log("FUNERAL_DISPLAY FAIL reason=no-good-location detail=" + SafeName(placementDetail));
                    return null;
                }

                try
                {
                    // Position and facing are set before AddToWorld, so the table enters the world
                    // already at its final spot.
                    table.SetPosition(tablePos);
                    table.SetForward(tableForward);
                    table.AddToWorld();
                }
                catch (Exception ex)
                {
                    try { table.Destroy(); } catch { }
                    failure = "Не удалось поставить Coffin Table: " + ex.GetType().FullName + ": " + ex.Message;
                    LogException("FUNERAL_DISPLAY TABLE_ADD_TO_WORLD", ex);
                    return null;
                }

                // The table is stored before the coffin is made so that the exception path's
                // DestroyTestCoffin can reach it; it is cleared again below if the coffin cannot
                // be placed.
                sTestCoffinTable = table;
                string coffinPlacement;
                GameObject coffin = CreateCoffinOnTable(table, ClosedCoffinInstance(tier), out coffinPlacement);
                if (coffin == null)
                {
                    try { table.Destroy(); } catch { }
                    sTestCoffinTable = null;
                    failure = "Стол поставлен, но гроб не удалось разместить на нём. " + coffinPlacement;
                    Log("FUNERAL_DISPLAY FAIL reason=coffin-on-table detail=" + SafeName(coffinPlacement));
                    return null;
                }

                sTestCoffin = coffin;
                sTestCoffinTier = tier;
                Log(
                    "FUNERAL_DISPLAY PASS simId=" + target.SimDescription.SimDescriptionId +
                    " tier=" + tier.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " model=" + CoffinModelNumber(tier).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " wealth=" + wealth.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " placement=" + SafeName(placementDetail) +
                    " coffinPlacement=" + SafeName(coffinPlacement));
                return coffin;
            }
            catch (Exception ex)
            {
                failure = ex.GetType().FullName + ": " + ex.Message;
                LogException("FUNERAL_DISPLAY CREATE", ex);
                DestroyTestCoffin("create-exception");
                return null;
            }
        }

        /// <summary>
        /// Searches for a routable, preferably empty spot in the sim's room near the sim. If the
        /// spot is within 2.5 units of a portal, it searches once more from a point 3 units behind
        /// the sim. The target must not be null: its position is read before the try block.
        /// </summary>
        private static bool TryFindIndoorEmptyPlacement(Sim target, GameObject table, out Vector3 position, out Vector3 forward, out string detail)
        {
            // Position and forward are set to the sim's own values up front, so a failure still
            // leaves the out parameters defined.
            position = target.Position;
            forward = target.ForwardVector;
            detail = "";

            try
            {
                World.FindGoodLocationParams constrained = new World.FindGoodLocationParams(target.Position);
                constrained.BooleanConstraints = constrained.BooleanConstraints
                    | FindGoodLocationBooleans.StayInRoom
                    | FindGoodLocationBooleans.PreferEmptyTiles
                    | FindGoodLocationBooleans.Routable;
                Vector3 p, f;
                bool ok = GlobalFunctions.FindGoodLocation(table, constrained, out p, out f);
                if (!ok)
                {
                    detail = "FindGoodLocation=false; StayInRoom+PreferEmptyTiles+Routable";
                    Log("PLACEMENT_SEARCH FAIL " + detail);
                    return false;
                }

                // The first spot is written to the outputs before the portal check; if both tries
                // fail, the caller sees these values but gets false.
                position = p;
                forward = f;
                string portalDetail;
                if (IsTooCloseToPortal(position, table, out portalDetail))
                {
                    detail = "good-location найден, но слишком близко к проходу: " + portalDetail;
                    Log("PLACEMENT_SEARCH REJECT portal=" + SafeName(portalDetail));

                    // Retry once from a point behind the sim, still constrained to the room.
                    Vector3 fallbackPoint = target.Position + target.ForwardVector * -3.0f;
                    World.FindGoodLocationParams fallbackParams = new World.FindGoodLocationParams(fallbackPoint);
                    fallbackParams.BooleanConstraints = fallbackParams.BooleanConstraints
                        | FindGoodLocationBooleans.StayInRoom
                        | FindGoodLocationBooleans.PreferEmptyTiles
                        | FindGoodLocationBooleans.Routable;
                    ok = GlobalFunctions.FindGoodLocation(table, fallbackParams, out p, out f);
                    if (!ok)
                    {
                        detail = "первая точка у прохода; повторный FindGoodLocation=false";
                        Log("PLACEMENT_SEARCH FAIL " + detail);
                        return false;
                    }
                    if (IsTooCloseToPortal(p, table, out portalDetail))
                    {
                        detail = "обе найденные точки слишком близко к двери/лестнице/лифту: " + portalDetail;
                        Log("PLACEMENT_SEARCH FAIL portal-second=" + SafeName(portalDetail));
                        return false;
                    }
                    position = p;
                    forward = f;
                }

                detail = "indoor-good-location; room constrained; empty+routable";
                Log("PLACEMENT_SEARCH PASS detail=" + detail);
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("PLACEMENT_SEARCH", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first portal-like object within 2.5 units of the position, which
        /// need not be the nearest one, and names it in detail with its distance. When none is that
        /// close, detail names the nearest portal found, or stays empty if there are none. The
        /// ignored object, normally the table itself, is skipped.
        /// </summary>
        private static bool IsTooCloseToPortal(Vector3 position, GameObject ignore, out string detail)
        {
            detail = "";
            try
            {
                GameObject[] all = Queries.GetObjects<GameObject>();
                if (all == null)
                {
                    return false;
                }
                // 99999 is a marker for "no portal seen": detail for the not-too-close case is
                // filled only when nearest has dropped below it.
                float nearest = 99999f;
                string nearestName = "";
                for (int i = 0; i < all.Length; i++)
                {
                    GameObject candidate = all[i];
                    if (candidate == null || candidate == ignore || candidate.HasBeenDestroyed)
                    {
                        continue;
                    }
                    string typeName = "";
                    try { typeName = candidate.GetType().FullName + ""; } catch { }
                    string lower = typeName.ToLowerInvariant();
                    bool portal =
                        lower.IndexOf("door") >= 0 ||
                        lower.IndexOf("arch") >= 0 ||
                        lower.IndexOf("stair") >= 0 ||
                        lower.IndexOf("elevator") >= 0;
                    if (!portal)
                    {
                        continue;
                    }
                    // Distance is measured across the whole world's objects in 3D, including
                    // height, with no filter by lot or room.
                    Vector3 delta = candidate.Position - position;
                    float d = delta.Length();
                    if (d < nearest)
                    {
                        nearest = d;
                        nearestName = typeName;
                    }
                    if (d < 2.5f)
                    {
                        detail = typeName + ";distance=" + d.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                        return true;
                    }
                }
                if (nearest < 99999f)
                {
                    detail = nearestName + ";nearest=" + nearest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                }
                return false;
            }
            catch (Exception ex)
            {
                // A failed scan answers false, not too close, so an exception here lets the
                // placement go ahead.
                LogException("PLACEMENT_PORTAL_CHECK", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the coffin, places it at the table's best slot or, without one, 0.82 units above
        /// the table's position, faces it the same way as the table, adds it to the world and then
        /// tries to parent it to the slot. It returns null with detail when the table is gone,
        /// creation fails or a step throws; in the throw case a created coffin is destroyed.
        /// </summary>
        private static GameObject CreateCoffinOnTable(GameObject table, ulong coffinInstance, out string detail)
        {
            detail = "";
            if (table == null || table.HasBeenDestroyed)
            {
                detail = "table-missing";
                return null;
            }

            GameObject coffin = null;
            try
            {
                coffin = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(coffinInstance)) as GameObject;
                if (coffin == null)
                {
                    detail = "CreateObjectOutOfWorld(coffin)=null";
                    return null;
                }

                object slot;
                Vector3 slotPos;
                string findDetail;
                bool hasSlot = TryGetBestTableSlot(table, out slot, out slotPos, out findDetail);
                Vector3 fallback = table.Position + new Vector3(0.0f, 0.82f, 0.0f);
                coffin.SetPosition(hasSlot ? slotPos : fallback);
                // The coffin takes the table's facing so that the two line up in either the slot
                // or the fallback case.
                coffin.SetForward(table.ForwardVector);
                coffin.AddToWorld();

                string appearanceDetail;
                // A failed appearance is only logged; the coffin is still kept and returned.
                if (!TryApplyFuneralObjectAppearance(coffin, null, out appearanceDetail))
                {
                    Log("COFFIN_APPEARANCE DEFAULT_FAILED " + SafeName(appearanceDetail));
                }

                bool parented = false;
                string parentDetail;
                if (hasSlot && slot != null)
                {
                    // Parenting is tried only when a slot object was found; a failed parent still
                    // keeps the coffin at the slot position, and the outcome is recorded in detail
                    // as parented=0 or 1.
                    parented = TryParentObjectToSlot(coffin, table, slot, out parentDetail);
                    findDetail += ";parent=" + parentDetail;
                }
                // sTestTableSlot is overwritten every time, and it becomes null when no slot was
                // found.
                sTestTableSlot = slot;

                detail = (hasSlot ? "slot" : "fallback-height") + ";parented=" + (parented ? "1" : "0") + ";" + findDetail;
                Log("COFFIN_ON_TABLE PASS key=0x" + coffinInstance.ToString("X16") + " " + SafeName(detail));
                return coffin;
            }
            catch (Exception ex)
            {
                if (coffin != null)
                {
                    try { coffin.Destroy(); } catch { }
                }
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("COFFIN_ON_TABLE key=0x" + coffinInstance.ToString("X16"), ex);
                return null;
            }
        }
    }
}
