/*
 * Drives autumn haunting visits from neglected graves of the active household's dead, and also
 * controls access, seating, routing and facing for a funeral ceremony. ForgottenHauntUpdate walks
 * a snapshot of stored grave states through their phases (waiting, arriving, visiting, returning,
 * finished): it spawns ghosts, moves them to the home lot, queues possessions and saves state
 * after changing it. The status and test helpers build Russian-language reports or force schedule
 * changes, then call the update directly so the change applies at once. The ceremony helpers share
 * static fields: ActivateCeremonyAccess records the lot, its rooms and whether it was public, and
 * DeactivateCeremonyAccess needs exactly those to undo it; the speech point stored by the first
 * routed speaker is reused by later speakers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Roles;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Guard held for the whole of ForgottenHauntUpdate, so a call made while an update is
        /// already running returns at once.
        /// </summary>
        private static bool sForgottenHauntBusy;
        /// <summary>
        /// Position and facing of the speech stand, read by RouteClearOfCeremonyStand and
        /// FaceCeremonyAudience after CaptureCeremonyStandPoint has filled them.
        /// </summary>
        private static Vector3 sCeremonyStandPoint;
        private static Vector3 sCeremonyStandForward;
        /// <summary>
        /// Point reached by the first sim routed to speak; once the flag is set, later speakers
        /// route straight here instead of planning around the coffin again.
        /// </summary>
        private static Vector3 sCeremonyFallbackPoint;
        private static bool sCeremonyFallbackPointSet;
        /// <summary>
        /// Lot whose rooms are currently restricted; its id is kept separately so
        /// DeactivateCeremonyAccess can still find the lot through LotManager when the reference is
        /// null.
        /// </summary>
        private static Lot sCeremonyAccessLot;
        private static ulong sCeremonyAccessLotId;
        /// <summary>
        /// Whether the lot was on the autonomy public list before access was restricted, so
        /// deactivation puts it back only in that case.
        /// </summary>
        private static bool sCeremonyAccessWasPublic;

        /// <summary>
        /// One pass over every stored grave state. Only the first manifestation that reports it
        /// must wait is allowed per pass, because `attempted` then blocks later graves. The loop
        /// stops early if the world starts closing or the runtime generation changes mid-pass.
        /// ResetException is rethrown, other errors are logged, and the busy flag is always
        /// cleared.
        /// </summary>
        private static void ForgottenHauntUpdate()
        {
            if (sAfterlifeWorldClosing || sForgottenHauntBusy) return;
            sForgottenHauntBusy = true;
            try
            {
                RememberActiveLivingHouseholds();
                EnsureForgottenHaunts();
                AfterlifeHunterSeasonUpdate(CurrentSeasonName(), false);
                // With no active household or home, the ids become 0, so the equality checks below
                // fail for any state bound to a real family and home.
                Household family = Household.ActiveHousehold; Lot home = family == null ? null : family.LotHome;
                ulong familyId = family == null ? 0UL : family.HouseholdId;
                ulong homeId = home == null ? 0UL : home.LotId;
                long now = SimClock.CurrentTicks;
                bool attempted = false;
                // Copying the values and noting the generation lets the calls below change the
                // dictionary or reset the runtime without breaking the loop.
                int generation = sForgottenRuntimeGeneration;
                var states = new List<ForgottenGraveState>(sForgottenHaunts.Values);
                for (int i = 0; i < states.Count && !sAfterlifeWorldClosing && generation == sForgottenRuntimeGeneration; i++)
                {
                    ForgottenGraveState state = states[i];
                    // States that are finished or were never scheduled (ScheduledCycle 0) are
                    // skipped.
                    if (state.Phase == ForgottenGravePolicy.Finished || state.ScheduledCycle == 0) continue;
                    Urnstone grave = FindCemeteryGhostGrave(state.DeadId);
                    Sim ghost = ForgottenGhost(state, grave);
                    // A Returning state is retried on every pass until BeginForgottenReturn moves
                    // it on.
                    if (state.Phase == ForgottenGravePolicy.Returning) { BeginForgottenReturn(state, grave, ghost, "return-retry"); continue; }
                    // The expiry hook runs only while the visit is still intact: time is up,
                    // family and home are unchanged, the grave exists and the dead sim's former
                    // family still matches.
                    if (state.Phase == ForgottenGravePolicy.Visiting && now >= state.Ends && state.FamilyId == familyId && state.HomeLotId == homeId && grave != null && ForgottenFormerFamily(state.DeadId) == state.FamilyId) OnForgottenVisitExpired(state);
                    // Any of these sends the ghost back: the policy says the visit must end, the
                    // grave is gone or cannot spawn ghosts, or the dead sim's former family
                    // changed.
                    if (ForgottenGravePolicy.MustEnd(state, familyId, homeId, now) || grave == null || !CanOrdinaryGhostSpawnFromGrave(grave) || ForgottenFormerFamily(state.DeadId) != state.FamilyId)
                    {
                        BeginForgottenReturn(state, grave, ghost, "expired-or-family-changed"); continue;
                    }
                    if (state.Phase == ForgottenGravePolicy.Waiting)
                    {
                        // Outside Fall, a non-test waiting state is marked finished and saved; the
                        // only exception is Winter when the hunter repeat applies. For example, a
                        // non-test state still waiting in Spring ends here.
                        if (!state.Test && !IsCurrentSeason("Fall") && (!IsCurrentSeason("Winter") || !IsHunterWinterRepeat(state))) { state.Phase = ForgottenGravePolicy.Finished; SaveForgottenHaunts(); continue; }
                        if (now >= state.Due && FindActiveSpiritVisitForDead(state.DeadId) == null)
                        {
                            // `wait` starts false, so skipping the attempt leaves `attempted`
                            // unchanged.
                            bool wait = false; if (!attempted) TryManifestForgotten(state, grave, out wait); attempted |= wait;
                        }
                        continue;
                    }

                    if (ghost == null)
                    {
                        // A ghost that was seen before and is now missing is not respawned; it is
                        // unlocked and the visit is finished.
                        if (sForgottenGhostSeen.ContainsKey(state.DeadId))
                        {
                            UnlockSpiritVisitGhost(state.DeadId, null);
                            state.Phase = ForgottenGravePolicy.Finished;
                            SaveForgottenHaunts();
                        }
                        else if (!attempted) { bool wait; TryManifestForgotten(state, grave, out wait); attempted |= wait; }
                        continue;
                    }

                    // Marking the ghost as seen makes a later disappearance finish the visit
                    // instead of starting a new manifestation.
                    sForgottenGhostSeen[state.DeadId] = true;
                    // A ghost that can no longer haunt objects is treated as exorcised and sent
                    // back.
                    if (!ghost.CanHauntObjects) { BeginForgottenReturn(state, grave, ghost, "exorcised"); continue; }
                    // These are reapplied on every pass while the ghost is present, so changes
                    // made to it in between are overwritten.
                    EnforceGhostNonSelectable(ghost, "forgotten-stay");
                    LockSpiritVisitGhost(ghost);
                    MaintainSpiritVisitNeeds(ghost, state.DeadId);
                    SetForgottenAngryAppearance(ghost, true);
                    CancelForgottenOtherActions(ghost, state);
                    if (ghost.LotCurrent != home)
                    {
                        // An arriving ghost away from home gets 6 game hours from Started to reach
                        // it before the visit is abandoned as unreachable; until then, travel is
                        // queued again on each pass.
                        if (state.Phase == ForgottenGravePolicy.Arriving && now - state.Started >= SimClock.ConvertToTicks(6f, TimeUnit.Hours)) BeginForgottenReturn(state, grave, ghost, "home-unreachable");
                        else QueueForgottenTravel(ghost, state, home);
                        continue;
                    }
                    if (state.Phase == ForgottenGravePolicy.Arriving)
                    {
                        // The 72-hour stay starts counting only on arrival, and the log line
                        // reports the resulting Ends.
                        ForgottenGravePolicy.Arrive(state, now, SimClock.ConvertToTicks(72f, TimeUnit.Hours));
                        SyncAfterlifeHunterPhones(true);
                        SaveForgottenHaunts(); Log("FORGOTTEN ARRIVED dead=" + state.DeadId + " until=" + state.Ends);
                    }
                    // A prank is queued only when its time has come and the ghost's queue is free.
                    // On success the next one is due 1 game minute later, on failure 5: a failure
                    // at tick t sets NextAction to t plus five minutes.
                    if (now >= state.NextAction && GhostNightQueueIsFree(ghost))
                    {
                        bool done = QueueForgottenPossession(ghost, state, home);
                        state.NextAction = ForgottenGravePolicy.AddTime(now, SimClock.ConvertToTicks(done ? 1f : 5f, TimeUnit.Minutes));
                        SaveForgottenHaunts();
                    }
                }
                // The hunter service update runs once after the loop, unless the world is closing.
                if (!sAfterlifeWorldClosing) UpdateAfterlifeHunterService();
            }
            catch (ResetException) { throw; } catch (Exception error) { LogException("FORGOTTEN UPDATE", error); }
            finally { sForgottenHauntBusy = false; }
        }
        /// <summary>
        /// Builds a multi-line Russian status text for one grave. The grave's former family is
        /// recovered first so the active-family line is current. Care counts only when CareCycle
        /// equals the current cycle. A grave with no record stops after the first two lines.
        /// </summary>
        internal static string ForgottenGraveStatus(Urnstone grave)
        {
            if (grave == null || grave.HasBeenDestroyed) return "Могила недоступна.";
            RecoverGraveFormerFamily(grave);
            ForgottenGraveState state = ForgottenRecord(grave, false);
            bool care = state != null && state.CareCycle == sForgottenHauntCycle;
            var sb = new StringBuilder();
            sb.Append("Уход за весну и лето: ").Append(care ? "был — дух задобрен" : "не отмечен").Append('\n');
            sb.Append("Могила активной семьи: ").Append(FormerHouseholdIsActive(GraveMemorySimId(grave)) ? "да" : "нет").Append('\n');
            if (state == null) return sb.Append("Наблюдение за тёплым сезоном ещё не началось.").ToString();
            // Phase is used directly as the index into these labels.
            string[] names = { "ожидание", "идёт в дом", "гостит", "возвращается", "завершён" };
            string current = sb.Append("Осенний визит: ").Append(names[state.Phase]).Append('\n')
                .Append("Тёплый сезон наблюдался: ").Append(state.WarmCycle == sForgottenHauntCycle ? "да" : "нет")
                .ToString();
            // Hours left are the tick difference divided by ticks per hour, clamped at 0 and
            // printed with one decimal in invariant culture; for example, 90 game minutes left
            // prints "1.5". The due time is shown only for a waiting state scheduled in this
            // cycle.
            if (state.Phase == ForgottenGravePolicy.Waiting && state.ScheduledCycle == sForgottenHauntCycle)
                current += "\nДо прихода игровых часов: " + Math.Max(0, (state.Due - SimClock.CurrentTicks) / (double)SimClock.ConvertToTicks(1, TimeUnit.Hours)).ToString("0.0", CultureInfo.InvariantCulture);
            if (state.Phase == ForgottenGravePolicy.Visiting) current += "\nОсталось игровых часов: " + Math.Max(0, (state.Ends - SimClock.CurrentTicks) / (double)SimClock.ConvertToTicks(1, TimeUnit.Hours)).ToString("0.0", CultureInfo.InvariantCulture);
            return current;
        }
        /// <summary>
        /// With stop set, every active visit and every scheduled waiting state is sent back to its
        /// grave. Otherwise, a report is built for the graves linked to the active household, at
        /// most 20 of them: the 21st match adds a note and ends the loop.
        /// </summary>
        internal static string ForgottenFamilyTest(bool stop)
        {
            EnsureForgottenHaunts(); StringBuilder sb = new StringBuilder();
            if (stop)
            {
                foreach (ForgottenGraveState state in new List<ForgottenGraveState>(sForgottenHaunts.Values))
                    if (ForgottenGravePolicy.Active(state) || (state.Phase == ForgottenGravePolicy.Waiting && state.ScheduledCycle != 0)) { Urnstone g = FindCemeteryGhostGrave(state.DeadId); BeginForgottenReturn(state, g, ForgottenGhost(state, g), "test-stop-all"); }
                return "Осенние визиты завершены. Духам назначено возвращение в могилы.";
            }
            Urnstone[] graves = GetCemeteryGraveSnapshot(); int count = 0;
            for (int i = 0; i < graves.Length; i++)
            {
                RecoverGraveFormerFamily(graves[i]);
                if (!FormerHouseholdIsActive(GraveMemorySimId(graves[i]))) continue;
                if (count++ >= 20) { sb.Append("\nОстальные могилы проверьте отдельно."); break; }
                sb.Append(graves[i].DeadSimsDescription.FullName).Append('\n').Append(ForgottenGraveStatus(graves[i])).Append("\n\n");
            }
            return count == 0 ? "Могилы с подтверждённой связью с активной семьёй не найдены." : sb.ToString();
        }
        /// <summary>
        /// Test entry point chosen by mode: 0 status, 1 visit in one game hour, 3 next prank now, 4
        /// leave in one minute, 5 stop, 6 mark warm-season care, 7 reset to warm season without
        /// care; any other mode starts a visit at once. The home, cemetery, dead-sim and
        /// active-family checks run in order, and each failure returns its own message.
        /// </summary>
        internal static string RunForgottenGraveTest(Urnstone grave, int mode)
        {
            if (mode == 0) return ForgottenGraveStatus(grave);
            Household family = Household.ActiveHousehold; Lot home = family == null ? null : family.LotHome;
            if (home == null) return "У активной семьи должен быть жилой дом.";
            if (!CanOrdinaryGhostSpawnFromGrave(grave)) return "Могила должна стоять на настроенном кладбище вне багажа.";
            if (!IsHumanTownieDescription(grave.DeadSimsDescription) || !IsAfterlifeDead(grave.DeadSimsDescription)) return "Нужна могила умершего сима.";
            RecoverGraveFormerFamily(grave);
            if (!FormerHouseholdIsActive(GraveMemorySimId(grave)))
            {
                if (!HasRecordedFormerFamily(GraveMemorySimId(grave))) return "В старом сохранении нет записи о том, в какой семье жил этот сим.";
                return "Умерший относится к другой семье. Сделайте её активной для проверки визита.";
            }
            ForgottenGraveState state = ForgottenRecord(grave, true);
            // A record left from another family is rebound to this one with all cycle marks
            // cleared, but only while no visit is running.
            if (state.FamilyId != family.HouseholdId && !ForgottenGravePolicy.Active(state)) { state.FamilyId = family.HouseholdId; state.CareCycle = state.WarmCycle = state.ScheduledCycle = state.VisitedCycle = 0; }
            if (mode == 5) { BeginForgottenReturn(state, grave, ForgottenGhost(state, grave), "test-stop"); return "Дух возвращается в могилу."; }
            // Mode 6 calms the spirit and runs an update right away so the change shows in the
            // returned status.
            if (mode == 6) { state.WarmCycle = state.CareCycle = sForgottenHauntCycle; SaveForgottenHaunts(); SetSpiritAngry(grave, false, "test-warm-care"); ForgottenHauntUpdate(); return "Тест: подношение весной/летом отмечено.\n" + ForgottenGraveStatus(grave); }
            // Mode 7 refuses while a visit or a hunter call is running, then leaves only the
            // warm-season mark so a later autumn check schedules a visit.
            if (mode == 7) { if (ForgottenGravePolicy.Active(state)) return "Сначала завершите текущий визит."; if (!ResetHunterHistoryForTest(state.DeadId)) return "Сначала дождитесь завершения вызова охотника."; state.CareCycle = state.ScheduledCycle = state.VisitedCycle = 0; state.WarmCycle = sForgottenHauntCycle; state.Phase = ForgottenGravePolicy.Waiting; state.Test = true; SaveForgottenHaunts(); return "Тест: весна и лето заданы без ухода. Физические подношения не изменены. Теперь можно проверить осень или начать визит."; }
            if (mode == 3 || mode == 4)
            {
                if (state.Phase != ForgottenGravePolicy.Visiting) return "Дождитесь прибытия духа в дом.";
                // Mode 3 makes the prank due now; mode 4 moves the end of the visit to one game
                // minute from now.
                if (mode == 3) state.NextAction = SimClock.CurrentTicks; else state.Ends = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(1f, TimeUnit.Minutes));
                SaveForgottenHaunts(); ForgottenHauntUpdate(); return mode == 3 ? "Назначена ближайшая проделка духа. Снимите игру с паузы." : "Дух уйдёт через одну игровую минуту. Снимите игру с паузы.";
            }
            if (ForgottenGravePolicy.Active(state)) return "Визит уже идёт.\n" + ForgottenGraveStatus(grave);
            // The warm season is marked as observed before the care check, so a grave that was
            // cared for is still recorded.
            state.WarmCycle = sForgottenHauntCycle;
            if (state.CareCycle == sForgottenHauntCycle) return "Подношение за весну/лето было: дух задобрен, визита не будет.";
            if (!ResetHunterHistoryForTest(state.DeadId)) return "Сначала дождитесь завершения вызова охотника.";
            state.ScheduledCycle = state.VisitedCycle = 0;
            // Mode 1 sets the due time 60 game minutes ahead; every other mode reaching here uses
            // 0, which makes the visit due at once.
            long due = ForgottenGravePolicy.AddTime(SimClock.CurrentTicks, SimClock.ConvertToTicks(mode == 1 ? 60f : 0f, TimeUnit.Minutes));
            ForgottenGravePolicy.Schedule(state, family.HouseholdId, sForgottenHauntCycle, due, home.LotId); state.Test = true;
            // Clearing the retry, attempt and seen records keeps the new visit from being taken
            // for a lost ghost and finished by the update.
            sForgottenSpawnRetry.Remove(state.DeadId); sForgottenSpawnAttempts.Remove(state.DeadId); sForgottenGhostSeen.Remove(state.DeadId); SetSpiritAngry(grave, true, "test-forgotten");
            SaveForgottenHaunts(); ForgottenHauntUpdate();
            return (mode == 1 ? "Проверка осени: визит назначен через игровой час." : "Визит запущен: дух направится в дом семьи.") + "\nСнимите игру с паузы. Три дня отсчитываются после прибытия.";
        }
        /// <summary>
        /// Prefixes two fixed root menu entries to the given tail; a null tail yields only those
        /// two. For example, MenuPath("Test") gives three entries, with "Test" last.
        /// </summary>
        internal static string[] MenuPath(params string[] tail)
        {
            int tailCount = tail == null ? 0 : tail.Length;
            string[] path = new string[2 + tailCount];
            path[0] = "Belrotix SimsLab..."; path[1] = "Afterlife...";
            for (int index = 0; index < tailCount; index++) path[index + 2] = tail[index];
            return path;
        }
        /// <summary>
        /// Lowercases the type's full name joined to its catalog name and looks for English or
        /// Russian podium-like words as substrings, so any name containing one of them matches.
        /// </summary>
        private static bool IsCeremonySpeechProp(GameObject obj)
        {
            string text = (obj.GetType().FullName ?? "") + " " + GetObjectCatalogName(obj);
            text = text.ToLowerInvariant();
            return text.IndexOf("podium") >= 0 || text.IndexOf("pulpit") >= 0 || text.IndexOf("lectern") >= 0 ||
                text.IndexOf("кафедр") >= 0 || text.IndexOf("трибун") >= 0 || text.IndexOf("амвон") >= 0;
        }
        /// <summary>
        /// A sim counts as press with a paparazzi role, or with an occupation whose type name
        /// contains "Journalism" or "Journalist". Both are read by trying several member names in
        /// turn.
        /// </summary>
        private static bool IsCeremonyPress(Sim sim)
        {
            if (sim == null || sim.SimDescription == null) return false;
            object role = ReadHierarchyMember(sim.SimDescription, "AssignedRole", "CurrentRole", "mAssignedRole", "mCurrentRole");
            if (role is RolePaparazzi) return true;
            object manager = ReadHierarchyMember(sim.SimDescription, "CareerManager", "mCareerManager");
            object career = manager == null ? null : ReadHierarchyMember(manager, "Occupation", "mOccupation", "Career", "mCareer");
            string type = career == null ? "" : career.GetType().FullName ?? "";
            return type.IndexOf("Journalism", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Journalist", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// The cemetery keeper passes regardless of age; anyone else must be of ceremony age and be
        /// either a seated family member or press.
        /// </summary>
        private static bool CeremonyAccessAllowed(Sim sim)
        {
            if (sim == null || sim.SimDescription == null) return false;
            ulong id = sim.SimDescription.SimDescriptionId;
            if (id == sCemeteryKeeperSimId) return true;
            return IsCeremonyFamilyAge(sim.SimDescription) && (sCeremonyFamilyIds.Contains(id) || IsCeremonyPress(sim));
        }
        /// <summary>
        /// Room callback for the restricted lot. Everyone passes until the family gathering has
        /// started, and whenever the world is closing or no lot is set. Sims already on the lot
        /// also pass, and MaintainCeremonyAccess sends away those not allowed.
        /// </summary>
        private static bool CeremonyRoomAccessAllowed(int room, Sim sim)
        {
            if (!sCeremonyFamilyGatherStarted || sAfterlifeWorldClosing || sCeremonyAccessLot == null) return true;
            return CeremonyAccessAllowed(sim) || (sim != null && sim.LotCurrent == sCeremonyAccessLot);
        }
        /// <summary>
        /// Calling again with the same lot does nothing; switching lots fully deactivates the
        /// previous one first.
        /// </summary>
        private static void ActivateCeremonyAccess(Lot lot)
        {
            if (lot == null || sCeremonyAccessLot == lot) return;
            if (sCeremonyAccessLot != null) DeactivateCeremonyAccess();
            // Once removed, a lot is no longer on the public list, so reactivating the same lot id
            // keeps the flag recorded earlier instead of losing it.
            bool publicBefore = sCeremonyAccessLotId == lot.LotId && sCeremonyAccessWasPublic;
            foreach (IMetaObject publicObject in Autonomy.PublicMetaObjects)
                if (ReferenceEquals(publicObject, lot)) publicBefore = true;
            sCeremonyAccessWasPublic = publicBefore;
            sCeremonyAccessLot = lot; sCeremonyAccessLotId = lot.LotId;
            Autonomy.RemovePublicMetaObject(lot);
            // Room 0 is always restricted, plus every room that holds an object on the lot.
            sCeremonyAccessRooms.Clear(); sCeremonyAccessRooms.Add(0);
            GameObject[] objects = lot.GetObjects<GameObject>();
            if (objects != null)
                foreach (GameObject obj in objects) if (obj != null && !sCeremonyAccessRooms.Contains(obj.RoomId)) sCeremonyAccessRooms.Add(obj.RoomId);
            foreach (int room in sCeremonyAccessRooms)
            {
                Lot.OnAllowedInRoomCheck callback = CeremonyRoomAccessAllowed;
                // Unregistering before registering stops a room from getting the same callback
                // twice.
                lot.UnRegisterRoomRestrictionCheckCallback(room, callback);
                lot.RegisterRoomRestrictionCheckCallback(room, callback);
            }
        }
        private static void DeactivateCeremonyAccess()
        {
            // If the reference was lost, the lot is looked up again by its stored id; an id of 0
            // means there is nothing to undo.
            Lot lot = sCeremonyAccessLot ?? (sCeremonyAccessLotId == 0 ? null : LotManager.GetLot(sCeremonyAccessLotId));
            if (lot != null)
            {
                foreach (int room in sCeremonyAccessRooms)
                    lot.UnRegisterRoomRestrictionCheckCallback(room, CeremonyRoomAccessAllowed);
                if (sCeremonyAccessWasPublic) Autonomy.AddPublicMetaObject(lot);
            }
            // All access state is cleared even when the lot cannot be found, so the next
            // activation starts clean.
            sCeremonyAccessLot = null; sCeremonyAccessLotId = 0; sCeremonyAccessWasPublic = false; sCeremonyAccessRooms.Clear(); sCeremonyAccessSentHome.Clear();
        }
        /// <summary>
        /// Runs repeatedly during the gathering. It re-applies the restriction and removes the lot
        /// from the public list again on every call. It holds needs for allowed sims and sends
        /// others home, at most once per sim every 5 game minutes. Sims in a native death are left
        /// alone.
        /// </summary>
        private static void MaintainCeremonyAccess()
        {
            if (!sCeremonyFamilyGatherStarted) return;
            Lot lot = CeremonyAttendanceLot();
            if (lot == null) return; ActivateCeremonyAccess(lot);
            Autonomy.RemovePublicMetaObject(lot);
            Sim[] sims = lot.GetObjects<Sim>();
            if (sims == null) return;
            foreach (Sim sim in sims)
            {
                if (CeremonyAccessAllowed(sim)) HoldCeremonyParticipantNeeds(sim);
                if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || CeremonyAccessAllowed(sim) || IsNativeDeathInProgress(sim) || GhostPerceptionInteractionIsNativeDeath(sim.CurrentInteraction)) continue;
                ulong id = sim.SimDescription.SimDescriptionId; long until;
                if (!sCeremonyAccessSentHome.TryGetValue(id, out until) || SimClock.CurrentTicks >= until)
                {
                    sCeremonyAccessSentHome[id] = SimClock.CurrentTicks + SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
                    SendCeremonyGuestHome(sim, "closed-ceremony-except-press");
                }
            }
        }
        /// <summary>
        /// Rebuilds the family seating from the world, in this order: the stored seat if that bench
        /// is still listed, then a bench the sim is sitting on, then a queued seat-hold on a listed
        /// bench. Active-household members are placed before visitors. Capacity is kept, and a
        /// bench with two assignments gets no more. It returns false when nobody is seated.
        /// </summary>
        private static bool RestoreCeremonyAttendance(List<GameObject> benches)
        {
            // A copy is used because the stored seats are cleared further down, before the rebuilt
            // list is written back.
            Dictionary<ulong, GameObject> seats = new Dictionary<ulong, GameObject>(sCeremonyFamilySeats);
            List<SimDescription> local = new List<SimDescription>();
            List<SimDescription> visiting = new List<SimDescription>();
            foreach (SimDescription description in SimDescription.GetAll(SimDescription.Repository.Household))
            {
                Sim sim = description == null ? null : description.CreatedSim;
                if (sim == null || sim.HasBeenDestroyed || description.IsDead || !sim.IsHuman || !IsCeremonyFamilyAge(description)) continue;
                GameObject bench = null;
                if (!seats.TryGetValue(description.SimDescriptionId, out bench) || !benches.Contains(bench)) bench = null;
                if (bench == null) foreach (GameObject candidate in benches) if (IsCeremonyFamilySeatedOn(sim, candidate)) { bench = candidate; break; }
                if (bench == null)
                    foreach (InteractionInstance interaction in CeremonyQueueSnapshot(sim))
                        if (interaction is CeremonySeatHold && benches.Contains(interaction.Target as GameObject)) { bench = interaction.Target as GameObject; break; }
                if (bench == null) continue;
                seats[description.SimDescriptionId] = bench;
                if (description.Household == Household.ActiveHousehold) local.Add(description); else visiting.Add(description);
            }
            local.AddRange(visiting);
            sCeremonyFamilyIds.Clear(); sCeremonyFamilySeats.Clear(); sCeremonyHouseholdParticipantIds.Clear();
            foreach (SimDescription description in local)
            {
                if (sCeremonyFamilyIds.Count >= kCeremonyFamilyCapacity) break;
                GameObject bench = seats[description.SimDescriptionId];
                if (CountCeremonyAssignmentsForBench(bench) >= 2) continue;
                sCeremonyFamilyIds.Add(description.SimDescriptionId); sCeremonyFamilySeats[description.SimDescriptionId] = bench;
                if (description.Household == Household.ActiveHousehold) sCeremonyHouseholdParticipantIds.Add(description.SimDescriptionId);
            }
            if (sCeremonyFamilyIds.Count == 0) return false;
            sCeremonyFamilyGatherStarted = true;
            ActivateCeremonyAccess(CeremonyAttendanceLot());
            CeremonyFamilyArrivalUpdate();
            return true;
        }
        /// <summary>
        /// True only for the current speaker during speech stages 1 to 3, while the ceremony and
        /// mourning are running and the stand is not being cleared.
        /// </summary>
        internal static bool CeremonyEulogyActive(Sim sim)
        {
            return sim != null && sim.SimDescription != null && sCeremonyStarted && sMourningActive &&
                !sCeremonySpeechWaitingForStandClear && sCeremonySpeechStage >= 1 && sCeremonySpeechStage <= 3 &&
                sim.SimDescription.SimDescriptionId == sCeremonySpeechActiveSpeakerId;
        }
        /// <summary>
        /// The first call routes the sim into a ring 2.5–3.5 m around the coffin (when the target
        /// is a lot) or around the target, then stores where it stopped and captures the stand.
        /// Later calls route straight to that stored point.
        /// </summary>
        internal static bool RouteToCeremonySpeechPoint(Sim sim, GameObject target)
        {
            if (!sCeremonyFallbackPointSet)
            {
                GameObject reference = target is Lot ? sMourningCoffin : target;
                if (reference == null || reference.HasBeenDestroyed || !sim.RouteToObjectRadialRange(reference, 2.5f, 3.5f)) return false;
                sCeremonyFallbackPoint = sim.Position; sCeremonyFallbackPointSet = true;
                CaptureCeremonyStandPoint(sim);
                return true;
            }
            Route route = sim.CreateRoute();
            return route.PlanToPoint(sCeremonyFallbackPoint).Succeeded() && sim.DoRoute(route);
        }
        /// <summary>
        /// Tries eight points 1.35 m to the side of the stand, the keeper's side first and then the
        /// other, each stepping back 0, 0.25, 0.5 or 0.75 m. A route is taken only if its length is
        /// at most the larger of 4 m and the straight distance plus 2 m; a sim 3 m away may walk up
        /// to 5 m.
        /// </summary>
        internal static bool RouteClearOfCeremonyStand(Sim sim, GameObject target)
        {
            CaptureCeremonyStandPoint(sim);
            Vector3 side = new Vector3(sCeremonyStandForward.z, 0f, -sCeremonyStandForward.x);
            float direction = sim.SimDescription != null && sim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId ? 1f : -1f;
            float maxRouteDistance = (sim.Position - sCeremonyStandPoint).LengthSqr(); maxRouteDistance = (float)Math.Sqrt(maxRouteDistance) + 2f;
            for (int offset = 0; offset < 8; offset++)
            {
                float across = offset < 4 ? direction : -direction;
                Vector3 point = sCeremonyStandPoint + side * (across * 1.35f) - sCeremonyStandForward * ((offset % 4) * 0.25f);
                Route route = sim.CreateRoute();
                if (route.PlanToPoint(point).Succeeded() && route.GetDistanceRemaining() <= Math.Max(4f, maxRouteDistance) && sim.DoRoute(route))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Turns the sim toward the average position of the distinct family seats, or toward a
        /// point 5 m ahead of the stand when there are none. Height is ignored, and no turn is made
        /// when the target is within 0.5 m.
        /// </summary>
        internal static void FaceCeremonyAudience(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || !sCeremonyStandPointSet) return;
            Vector3 target = sCeremonyStandPoint + sCeremonyStandForward * 5f;
            Vector3 average = Vector3.Zero; int count = 0;
            List<GameObject> faced = new List<GameObject>();
            foreach (GameObject seat in sCeremonyFamilySeats.Values)
                if (seat != null && !seat.HasBeenDestroyed && !faced.Contains(seat))
                { faced.Add(seat); average += seat.Position; count++; }
            if (count > 0) target = average * (1f / count);
            target.y = sim.Position.y;
            Vector3 to = target - sim.Position;
            if (to.LengthSqr() > 0.25f) sim.RouteTurnToFace(target);
        }
        /// <summary>
        /// Returns the first family member, in list order, who has a created sim and is not the
        /// active speaker, or null.
        /// </summary>
        internal static Sim CeremonyEulogyListener()
        {
            foreach (ulong id in sCeremonyFamilyIds)
            {
                SimDescription description = FindCeremonyDescription(id);
                if (description != null && description.CreatedSim != null && id != sCeremonySpeechActiveSpeakerId) return description.CreatedSim;
            }
            return null;
        }
        internal static bool IsAfterlifeWorldClosing { get { return sAfterlifeWorldClosing; } }
        /// <summary>
        /// Clears every spirit TV session and trace record; the log line is written only if
        /// sessions existed.
        /// </summary>
        private static void ResetSpiritTvRuntime(string reason)
        {
            int count = sSpiritTvSessions.Count;
            sSpiritTvSessions.Clear(); sSpiritTvRestoreProbed.Clear(); sSpiritNativeTrace.Clear();
            sHaveSpiritNativeCheckpoint = false; sSpiritNativeDiagnosticWarningLogged = false;
            if (count > 0) Log("SPIRIT_SHARED_TV RUNTIME_CLEAR reason=" + reason + " count=" + count);
        }
        /// <summary>
        /// Returns an empty list for a missing sim or queue; otherwise it combines the queued,
        /// running, current and transition interactions into one snapshot.
        /// </summary>
        private static List<InteractionInstance> SpiritTvQueueSnapshot(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.InteractionQueue == null) return new List<InteractionInstance>();
            return AfterlifeRuntimeHelpers.InteractionSnapshot<InteractionInstance>(sim.InteractionQueue.InteractionList, sim.InteractionQueue.mRunningInteractions, sim.CurrentInteraction, sim.InteractionQueue.TransitionInteraction);
        }
    }
}
