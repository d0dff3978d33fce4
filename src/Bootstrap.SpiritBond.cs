/*
 * Tracks a bond score for each pair of a living Sim and the dead Sim of a grave, along with a
 * per-grave anger flag for forgotten spirits. Care actions such as grave talks add points through
 * AddSpiritBondPoints, which enforces a daily gain cap of 20. When a pair reaches the 200 cap,
 * TryStartSpiritBondVisit spawns the ghost, stores a SpiritVisitRecord in the shared
 * sSpiritVisitRecords list and schedules an alarm. That alarm runs SpiritBondVisitUpdate, which
 * applies decay, moves expired visits into farewell and drops finished ones. A separate seasonal
 * pass clears or sets anger in the grave-memory store depending on the season and on whether the
 * former household is active.
 */
using System;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;
using ObjectQueries = Sims3.Gameplay.Queries;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Bond score cap (status text and the test setter show "/200"), the score left
        // after a spirit manifests (logged as "reset=100"), and the extended home visit
        // length ("another 24 hours").
        internal const int SpiritBondMax = 200;
        internal const int SpiritBondManifestReset = 100;
        internal const float SpiritBondHomeVisitHours = 24f;

        /// <summary>
        /// Returns true both when a visit starts and when this exact pair already has one, so
        /// callers treat an existing visit as success. It returns false if the same dead Sim is
        /// visiting anyone else, so this path keeps at most one visit per dead id. On success it
        /// resets the bond score to 100 and marks today as a care day.
        /// </summary>
        private static bool TryStartSpiritBondVisit(Sim living, Urnstone grave, SpiritBondRecord bond, out string detail)
        {
            detail = "";
            if (living == null || living.HasBeenDestroyed || living.SimDescription == null || grave == null || grave.HasBeenDestroyed || bond == null)
            {
                detail = "living/grave/bond missing";
                return false;
            }

            SimDescription dead = null;
            // Reading the grave's dead description can throw, so any exception is treated the same
            // as a grave with no dead Sim.
            try { dead = grave.DeadSimsDescription; } catch { }
            if (dead == null || dead.SimDescriptionId == 0uL)
            {
                detail = "grave has no dead SimDescription";
                return false;
            }

            if (FindSpiritVisitRecord(bond.LivingId, bond.DeadId) != null)
            {
                detail = "visit already active";
                return true;
            }

            // This check runs after the same-pair check, so a visit that already belongs to this
            // living Sim is not reported as busy.
            if (HasAnySpiritVisitForDead(bond.DeadId))
            {
                detail = "this spirit is already visiting someone";
                return false;
            }

            // The ghost factory fills detail itself, so on a null result its failure text is
            // passed back to the caller unchanged.
            Sim ghost = CreateSpiritVisitGhostCemeteryProtected(living, grave, dead, out detail);
            if (ghost == null) return false;

            // Both stage counters start at 0. CanOfferSpiritSharedActivity needs GreetingStage of
            // at least 3, CanAskSpiritStayLonger needs at least 4, and SpiritBondVisitUpdate moves
            // FarewellStage to 1 once EndsAtTicks has passed.
            SpiritVisitRecord rec = new SpiritVisitRecord();
            rec.LivingId = bond.LivingId;
            rec.DeadId = bond.DeadId;
            rec.ExtendedHomeVisit = false;
            rec.GreetingStage = 0;
            rec.FarewellStage = 0;
            rec.FarewellDeadlineTicks = 0L;
            rec.NextScriptedSocialAttemptTicks = 0L;
            rec.GroupStarted = false;
            rec.GroupAttempted = false;
            rec.GroupAttemptCount = 0;
            rec.NextGroupAttemptTicks = 0L;
            // EndsAtTicks holds the real end of the visit. The alarm below only wakes
            // SpiritBondVisitUpdate, which compares this value with the current tick, so the
            // record is registered before the alarm is added.
            rec.EndsAtTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(4f, TimeUnit.Hours);
            sSpiritVisitRecords.Add(rec);
            try
            {
                // The alarm is non-persisted, and any exception from adding it is swallowed
                // without undoing the record.
                AlarmManager.Global.AddAlarm(4f, TimeUnit.Hours, SpiritBondVisitUpdate, "Afterlife spirit grave visit end", AlarmType.NeverPersisted, null);
            }
            catch { }

            // After manifesting, the score sits at 100 of 200. Reaching the cap again needs at
            // least 100 more points, which is five days at the 20-point daily cap before any
            // decay.
            bond.Score = SpiritBondManifestReset;
            bond.LastCareDay = SpiritBondCurrentDay();

            string deadName = SafeName(dead.FullName);
            try
            {
                StyledNotification.Show(new StyledNotification.Format(
                    deadName + AfterlifeText.Player(" откликнулся на вашу заботу. Дух побудет рядом около четырёх часов.", " has responded to your care. The spirit will stay nearby for about four hours."),
                    StyledNotification.NotificationStyle.kGameMessagePositive));
            }
            catch { }
            Log("SPIRIT_BOND MANIFEST living=" + bond.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + bond.DeadId.ToString(CultureInfo.InvariantCulture) + " reset=100 ends=" + rec.EndsAtTicks.ToString(CultureInfo.InvariantCulture));
            // Needs and supplies are set up only after the record exists and the score has been
            // reset.
            MaintainSpiritVisitNeeds(ghost, rec.DeadId);
            EnsureSpiritVisitSupplies(living);
            return true;
        }


        /// <summary>
        /// Returns the points actually applied, not the new score; the out values report today's
        /// total gain and the resulting score. Decay is applied before adding so the score reflects
        /// the days that have passed. Example: with GainToday 18 and a request of 5, allowedByCap
        /// is 2, so 2 is applied and GainToday becomes 20. Any later request that day applies 0.
        /// </summary>
        internal static int AddSpiritBondPoints(Sim living, Urnstone grave, int requestedPoints, string reason, out int gainedToday, out int score)
        {
            gainedToday = 0;
            score = 0;
            // A request of zero or fewer points returns 0 before any record is looked up or
            // touched.
            if (living == null || living.SimDescription == null || grave == null || grave.HasBeenDestroyed || requestedPoints <= 0)
            {
                return 0;
            }

            SimDescription dead = null;
            try { dead = grave.DeadSimsDescription; } catch { }
            if (dead == null)
            {
                return 0;
            }

            ulong livingId = living.SimDescription.SimDescriptionId;
            ulong deadId = dead.SimDescriptionId;
            SpiritBondRecord rec = FindSpiritBondRecord(livingId, deadId, true);
            if (rec == null)
            {
                return 0;
            }

            ApplySpiritBondDecay(rec);
            long today = SpiritBondCurrentDay();
            // The care day is recorded even when the daily cap makes the applied amount 0, so any
            // care attempt counts as care.
            rec.LastCareDay = today;

            int allowedByCap = 20 - rec.GainToday;
            if (allowedByCap < 0) allowedByCap = 0;
            int applied = requestedPoints;
            if (applied > allowedByCap) applied = allowedByCap;
            if (applied < 0) applied = 0;

            int before = rec.Score;
            if (applied > 0)
            {
                // The score is clamped at 200, but GainToday still grows by the full applied
                // amount. Example: a score of 198 plus 5 gives 200, while GainToday rises by 5.
                rec.Score += applied;
                if (rec.Score > SpiritBondMax)
                {
                    rec.Score = SpiritBondMax;
                }
                rec.GainToday += applied;
            }

            gainedToday = rec.GainToday;
            score = rec.Score;
            Log("SPIRIT_BOND ADD living=" + livingId.ToString(CultureInfo.InvariantCulture) + " dead=" + deadId.ToString(CultureInfo.InvariantCulture) + " before=" + before.ToString(CultureInfo.InvariantCulture) + " requested=" + requestedPoints.ToString(CultureInfo.InvariantCulture) + " applied=" + applied.ToString(CultureInfo.InvariantCulture) + " today=" + rec.GainToday.ToString(CultureInfo.InvariantCulture) + " after=" + rec.Score.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));

            // This check does not depend on applied being positive. A pair left at 200 with no
            // visit retries manifestation on every call, for example when the first attempt failed
            // because the spirit was busy elsewhere.
            if (rec.Score >= SpiritBondMax && FindSpiritVisitRecord(livingId, deadId) == null)
            {
                string detail;
                TryStartSpiritBondVisit(living, grave, rec, out detail);
                // A successful start resets the score to 100, so the out value is refreshed after
                // the attempt.
                score = rec.Score;
                Log("SPIRIT_BOND MANIFEST_ATTEMPT living=" + livingId.ToString(CultureInfo.InvariantCulture) + " dead=" + deadId.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(detail));
            }

            return applied;
        }

        /// <summary>
        /// Builds a player-facing status text that is Russian only. It applies decay first so the
        /// shown score is current. The daily cap of 20 and the decay of 5 are printed as literals,
        /// and for an active visit the text says whether it is the extended 24-hour visit or the
        /// first 4-hour one.
        /// </summary>
        internal static string SpiritBondStatus(Sim living, Urnstone grave)
        {
            if (living == null || living.SimDescription == null || grave == null)
            {
                return "Личная связь недоступна.";
            }

            SimDescription dead = null;
            try { dead = grave.DeadSimsDescription; } catch { }
            if (dead == null)
            {
                return "У могилы нет умершего.";
            }

            SpiritBondRecord rec = FindSpiritBondRecord(living.SimDescription.SimDescriptionId, dead.SimDescriptionId, true);
            ApplySpiritBondDecay(rec);
            SpiritVisitRecord visit = FindSpiritVisitRecord(rec.LivingId, rec.DeadId);
            return "Личная связь: " + rec.Score.ToString(CultureInfo.InvariantCulture) + "/" + SpiritBondMax.ToString(CultureInfo.InvariantCulture) +
                "\nСегодня набрано: " + rec.GainToday.ToString(CultureInfo.InvariantCulture) + "/" + 20.ToString(CultureInfo.InvariantCulture) +
                "\nЕжедневное угасание: -" + 5.ToString(CultureInfo.InvariantCulture) +
                "\nДух сейчас рядом: " + (visit == null ? "НЕТ" : "ДА") + (visit == null ? "" : (visit.ExtendedHomeVisit ? " (продлённый визит, 24 часа)" : " (первая встреча, 4 часа)"));
        }

        /// <summary>
        /// Clamps the requested score to the range 0 to 200 and clears today's gain. It marks today
        /// as both the gain day and the care day and sets the last decay day to the day before. It
        /// does not start a visit at 200; the next AddSpiritBondPoints call with a positive request
        /// does.
        /// </summary>
        internal static bool SetSpiritBondForTest(Sim living, Urnstone grave, int score, out string detail)
        {
            detail = "";
            if (living == null || living.SimDescription == null || grave == null)
            {
                detail = "living/grave missing";
                return false;
            }

            SimDescription dead = null;
            try { dead = grave.DeadSimsDescription; } catch { }
            if (dead == null)
            {
                detail = "dead missing";
                return false;
            }

            SpiritBondRecord rec = FindSpiritBondRecord(living.SimDescription.SimDescriptionId, dead.SimDescriptionId, true);
            if (rec == null)
            {
                detail = "bond missing";
                return false;
            }

            if (score < 0) score = 0;
            if (score > SpiritBondMax) score = SpiritBondMax;
            rec.Score = score;
            rec.GainDay = SpiritBondCurrentDay();
            rec.GainToday = 0;
            rec.LastCareDay = SpiritBondCurrentDay();
            rec.LastDecayDay = SpiritBondCurrentDay() - 1L;
            detail = "Связь установлена на " + score.ToString(CultureInfo.InvariantCulture) + "/" + SpiritBondMax.ToString(CultureInfo.InvariantCulture) + ".";
            return true;
        }

        /// <summary>
        /// Hands back the game's ReturnToGrave singleton together with its type name, which is used
        /// only in the log.
        /// </summary>
        private static InteractionDefinition FindHiddenUrnstoneReturnDefinition(out string definitionName)
        {
            definitionName = "Sims3.Gameplay.Objects.Urnstone+ReturnToGrave.Singleton";
            return Urnstone.ReturnToGrave.Singleton;
        }

        /// <summary>
        /// Queues the game's own ReturnToGrave action on the ghost. It first checks that the ghost
        /// and the grave still carry the given dead id. A return that is already running or queued
        /// counts as success, so no duplicate is added. The timing and profile tokens are closed in
        /// the finally block on every exit path.
        /// </summary>
        private static bool TryReturnSpiritToGrave(ulong deadId, Sim ghost, out string detail)
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("TryReturnSpiritToGrave");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "TryReturnSpiritToGrave");
        try
        {
            detail = "";
            // The world-closing flag blocks new queueing while the world is shutting down.
            if (sAfterlifeWorldClosing || deadId == 0uL || ghost == null || ghost.HasBeenDestroyed || ghost.SimDescription == null || ghost.SimDescription.SimDescriptionId != deadId || ghost.InteractionQueue == null)
            {
                detail = "ghost missing or identity changed";
                return false;
            }

            Urnstone grave = FindGraveForDeadId(deadId);
            if (grave == null || grave.HasBeenDestroyed || grave.DeadSimsDescription == null || grave.DeadSimsDescription.SimDescriptionId != deadId)
            {
                detail = "grave missing or identity changed";
                return false;
            }

            if (IsCemeteryReturnAction(ghost.CurrentInteraction))
            {
                detail = "native return already current";
                return true;
            }

            // The queue is read through a snapshot, so the scan does not walk the live queue.
            foreach (InteractionInstance existing in CeremonyQueueSnapshot(ghost))
            {
                if (IsCemeteryReturnAction(existing))
                {
                    detail = "native return already queued";
                    return true;
                }
            }

            string definitionName;
            InteractionDefinition definition = FindHiddenUrnstoneReturnDefinition(out definitionName);
            if (definition == null)
            {
                detail = "EA ReturnToGrave definition not initialized";
                return false;
            }

            // The instance is created with the grave as target and autonomous-request priority.
            // The type check below rejects anything that is not ReturnToGrave before it can be
            // queued.
            InteractionInstance instance = definition.CreateInstance(grave, ghost, new InteractionPriority(InteractionPriorityLevel.AutonomousGameObjectRequest), true, false);
            if (!(instance is Urnstone.ReturnToGrave))
            {
                detail = "EA ReturnToGrave definition produced an unexpected action";
                return false;
            }

            // AddNext puts the return right after the current interaction rather than at the end
            // of the queue.
            bool queued = ghost.InteractionQueue.AddNext(instance);
            detail = queued ? "EA ReturnToGrave queued" : "EA ReturnToGrave queue rejected";
            Log("SPIRIT_BOND RETURN dead=" + deadId.ToString(CultureInfo.InvariantCulture) + " queued=" + (queued ? "1" : "0") + " definition=" + definitionName + " autonomous=1");
            return queued;
        }
        finally
        {
            Talsavel.Performance.ProfileClient.End(profileToken);
            Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
        }
        }

        /// <summary>
        /// A shared activity is offered only during an active visit for this pair, once
        /// GreetingStage has reached 3 and before any farewell has started.
        /// </summary>
        internal static bool CanOfferSpiritSharedActivity(Sim living, Sim ghost)
        {
            if (living == null || ghost == null || living.HasBeenDestroyed || ghost.HasBeenDestroyed || living.SimDescription == null || ghost.SimDescription == null)
            {
                return false;
            }
            if (sAfterlifeWorldClosing || !SpiritBondVisitAllows(living, ghost))
            {
                return false;
            }
            SpiritVisitRecord rec = FindSpiritVisitRecord(living.SimDescription.SimDescriptionId, ghost.SimDescription.SimDescriptionId);
            return rec != null && rec.GreetingStage >= 3 && rec.FarewellStage == 0;
        }

        /// <summary>
        /// The ghost may be asked to stay longer only after GreetingStage 4, with no farewell
        /// started and no earlier extension, so each visit can be extended once.
        /// </summary>
        internal static bool CanAskSpiritStayLonger(Sim living, Sim ghost)
        {
            if (!SpiritBondVisitAllows(living, ghost))
            {
                return false;
            }
            ulong livingId = living.SimDescription.SimDescriptionId;
            ulong deadId = ghost.SimDescription.SimDescriptionId;
            SpiritVisitRecord rec = FindSpiritVisitRecord(livingId, deadId);
            return rec != null && rec.GreetingStage >= 4 && rec.FarewellStage == 0 && !rec.ExtendedHomeVisit;
        }

        /// <summary>
        /// The end time is replaced with now plus 24 hours rather than added to the time left.
        /// Example: asking with one hour left makes the visit end 24 hours from now, not 25. The
        /// earlier four-hour alarm still fires, but the update then finds EndsAtTicks in the future
        /// and does nothing to this visit.
        /// </summary>
        internal static bool AskSpiritStayLonger(Sim living, Sim ghost, out string detail)
        {
            detail = "";
            if (!CanAskSpiritStayLonger(living, ghost))
            {
                detail = AfterlifeText.Detail("Сейчас попросить духа остаться нельзя.", "You cannot ask the spirit to stay right now.");
                return false;
            }

            SpiritVisitRecord rec = FindSpiritVisitRecord(living.SimDescription.SimDescriptionId, ghost.SimDescription.SimDescriptionId);
            if (rec == null)
            {
                detail = AfterlifeText.Detail("Активная встреча не найдена.", "No active visit was found.");
                return false;
            }

            rec.ExtendedHomeVisit = true;
            rec.EndsAtTicks = SimClock.CurrentTicks + SimClock.ConvertToTicks(SpiritBondHomeVisitHours, TimeUnit.Hours);
            try
            {
                AlarmManager.Global.AddAlarm(SpiritBondHomeVisitHours, TimeUnit.Hours, SpiritBondVisitUpdate, "Afterlife spirit home visit end", AlarmType.NeverPersisted, null);
            }
            catch { }

            // Extending counts as care for the bond, so today becomes its last care day.
            SpiritBondRecord bond = FindSpiritBondRecord(rec.LivingId, rec.DeadId, true);
            if (bond != null) bond.LastCareDay = SpiritBondCurrentDay();
            detail = AfterlifeText.Detail("Дух останется с вами ещё на 24 часа.", "The spirit will stay with you for another 24 hours.");
            try
            {
                StyledNotification.Show(new StyledNotification.Format(
                    SafeName(ghost.FullName) + AfterlifeText.Player(" согласился побыть подольше и останется рядом ещё на 24 часа.", " has agreed to stay nearby for another 24 hours."),
                    StyledNotification.NotificationStyle.kGameMessagePositive));
            }
            catch { }
            Log("SPIRIT_BOND EXTEND living=" + rec.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + rec.DeadId.ToString(CultureInfo.InvariantCulture) + " ends=" + rec.EndsAtTicks.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Alarm callback for visit timing. It applies decay to every bond record, then walks the
        /// visit list backwards so that RemoveAt does not skip entries. Any exception inside the
        /// loop is logged and ends the pass, leaving later records for the next run.
        /// </summary>
        private static void SpiritBondVisitUpdate()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("SpiritBondVisitUpdate");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "SpiritBondVisitUpdate");
        try
        {
            if (sAfterlifeWorldClosing)
            {
                return;
            }

            try
            {
                // Makes sure the bond and visit stores exist before they are indexed.
                EnsureSpiritBondStores();

                for (int i = 0; i < sSpiritBondRecords.Count; i++)
                {
                    ApplySpiritBondDecay(sSpiritBondRecords[i]);
                }

                long currentDay = SpiritBondCurrentDay();
                long now = SimClock.CurrentTicks;
                for (int i = sSpiritVisitRecords.Count - 1; i >= 0; i--)
                {
                    SpiritVisitRecord rec = sSpiritVisitRecords[i];
                    if (rec == null)
                    {
                        sSpiritVisitRecords.RemoveAt(i);
                        continue;
                    }

                    // While a visit record exists, its bond is marked as cared for on each pass.
                    SpiritBondRecord bond = FindSpiritBondRecord(rec.LivingId, rec.DeadId, true);
                    if (bond != null) bond.LastCareDay = currentDay;

                    Sim ghostForTick = FindInstantiatedSimByDescriptionId(rec.DeadId);
                    if (ghostForTick != null)
                    {
                        // The ghost is forced back to non-selectable on each pass of the update
                        // while it is instantiated.
                        try { EnforceGhostNonSelectable(ghostForTick, "spirit-bond-visit"); }
                        catch { }
                    }

                    // Farewell stage 4 or higher marks a finished visit, and its record is dropped
                    // here.
                    if (rec.FarewellStage >= 4)
                    {
                        Log("SPIRIT_BOND VISIT_END living=" + rec.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + rec.DeadId.ToString(CultureInfo.InvariantCulture) + " extended=" + (rec.ExtendedHomeVisit ? "1" : "0"));
                        sSpiritVisitRecords.RemoveAt(i);
                        continue;
                    }

                    // The stage check makes the farewell start only once. Starting it ends any TV
                    // or shared-activity session, sets a deadline 45 minutes ahead and sets this
                    // spirit's next-social tick to 0.
                    if (rec.EndsAtTicks <= now && rec.FarewellStage <= 0)
                    {
                        rec.FarewellStage = 1;
                        EndSpiritTvSession(rec.DeadId, "farewell-begin", true);
                        EndSpiritSharedActivitySession(rec.DeadId, "farewell-begin", true);
                        rec.NextScriptedSocialAttemptTicks = 0L;
                        rec.FarewellDeadlineTicks = now + SimClock.ConvertToTicks(45f, TimeUnit.Minutes);
                        sSpiritVisitNextSocialTicks[rec.DeadId] = 0L;
                        try
                        {
                            StyledNotification.Show(new StyledNotification.Format(AfterlifeText.Player("пришло время попрощаться.", "It is time to say goodbye."), StyledNotification.NotificationStyle.kGameMessagePositive));
                        }
                        catch { }
                        Log("SPIRIT_BOND FAREWELL_BEGIN living=" + rec.LivingId.ToString(CultureInfo.InvariantCulture) + " dead=" + rec.DeadId.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("SPIRIT_BOND UPDATE", ex);
            }
        }
        finally
        {
            Talsavel.Performance.ProfileClient.End(profileToken);
            Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
        }
        }

        /// <summary>
        /// Anger is stored as ids in the string store sGraveMemoryAngryStore, keyed by the grave's
        /// memory sim id.
        /// </summary>
        internal static bool IsGraveSpiritAngry(Urnstone grave)
        {
            return StoreContainsId(sGraveMemoryAngryStore, GraveMemorySimId(grave));
        }

        /// <summary>
        /// Does nothing for id 0 or when the flag already has the requested value, so the log and
        /// notification appear only when the state actually changes.
        /// </summary>
        private static void SetSpiritAngry(Urnstone grave, bool angry, string reason)
        {
            ulong simId = GraveMemorySimId(grave);
            if (simId == 0uL) return;

            bool old = StoreContainsId(sGraveMemoryAngryStore, simId);
            if (old == angry) return;

            sGraveMemoryAngryStore = SetIdInStore(sGraveMemoryAngryStore, simId, angry);

            SimDescription dead = null;
            try { dead = grave.DeadSimsDescription; } catch { }
            // If the dead Sim's name cannot be read, a generic label is used in the notification.
            string who = dead == null ? AfterlifeText.Player("умерший", "The deceased") : SafeName(dead.FullName);

            Log("GRAVE_MEMORY ANGER simId=" + simId.ToString(CultureInfo.InvariantCulture) + " angry=" + (angry ? "1" : "0") + " reason=" + SafeName(reason));
            try
            {
                if (angry)
                {
                    StyledNotification.Show(new StyledNotification.Format(who + AfterlifeText.Player(" чувствует себя забытым. Дух рассержен.", " feels forgotten. The spirit is angry."), StyledNotification.NotificationStyle.kGameMessageNegative));
                }
                else
                {
                    StyledNotification.Show(new StyledNotification.Format(who + AfterlifeText.Player(" больше не считается забытым. Дух успокоился.", " no longer feels forgotten. The spirit has calmed down."), StyledNotification.NotificationStyle.kGameMessagePositive));
                }
            }
            catch { }
        }


        /// <summary>
        /// Sets the spirit angry only if the former household is active, a forgotten record exists
        /// for the current family, the grave was warmed in the current haunt cycle and it was not
        /// cared for in that cycle. In every other case it calms the spirit, so this evaluation can
        /// also clear anger.
        /// </summary>
        private static void EvaluateForgottenGrave(Urnstone grave, string reason)
        {
            if (grave == null || grave.HasBeenDestroyed) return;
            ulong simId = GraveMemorySimId(grave);
            ForgottenGraveState state = ForgottenRecord(grave, false);
            bool angry = simId != 0uL && FormerHouseholdIsActive(simId) && state != null && state.FamilyId == ForgottenFormerFamily(simId) && state.WarmCycle == sForgottenHauntCycle && state.CareCycle != sForgottenHauntCycle;
            SetSpiritAngry(grave, angry, reason);
        }

        /// <summary>
        /// Returns an empty string when the season is null or can't be read, and the season update
        /// then skips its whole pass.
        /// </summary>
        private static string CurrentSeasonName()
        {
            try
            {
                object season = Sims3.Gameplay.Seasons.SeasonsManager.CurrentSeason;
                return season == null ? "" : season.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs the season logic for grave memory. On a season change it logs the change, and when
        /// the new season is Spring it also clears all anger. It then calms angry graves whose
        /// former household is not active and runs the haunt assessment on every call. Only during
        /// Fall does it evaluate each grave for being forgotten.
        /// </summary>
        private static void UpdateGraveMemorySeason()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("UpdateGraveMemorySeason");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "UpdateGraveMemorySeason");
        try
        {
            string season = CurrentSeasonName();
            if (string.IsNullOrEmpty(season)) return;

            if (!string.Equals(sGraveMemoryLastSeason, season, StringComparison.OrdinalIgnoreCase))
            {
                string previous = sGraveMemoryLastSeason;
                sGraveMemoryLastSeason = season;
                Log("GRAVE_MEMORY SEASON previous=" + SafeName(previous) + " current=" + SafeName(season));
                if (string.Equals(season, "Spring", StringComparison.OrdinalIgnoreCase))
                {
                    // The store is cleared only on the change into Spring, not on each update
                    // during Spring.
                    sGraveMemoryAngryStore = "";
                    Log("FORGOTTEN SPRING new-care-window anger=neutral");
                }
            }

            // The grave list is fetched once and reused by the calm-down loop, the haunt
            // assessment and the autumn check.
            Urnstone[] graves = ObjectQueries.GetObjects<Urnstone>();
            if (graves == null) return;
            for (int i = 0; i < graves.Length; i++)
            {
                Urnstone grave = graves[i];
                if (grave != null && !grave.HasBeenDestroyed && IsGraveSpiritAngry(grave))
                {
                    ulong simId = GraveMemorySimId(grave);
                    if (!FormerHouseholdIsActive(simId)) SetSpiritAngry(grave, false, "former-family-not-active");
                }
            }
            AssessForgottenHauntSeason(graves, season);

            if (!string.Equals(season, "Fall", StringComparison.OrdinalIgnoreCase)) return;
            for (int i = 0; i < graves.Length; i++)
            {
                EvaluateForgottenGrave(graves[i], "autumn-check");
            }
        }
        catch (Exception ex)
        {
            LogException("GRAVE_MEMORY UPDATE", ex);
        }
        finally
        {
            Talsavel.Performance.ProfileClient.End(profileToken);
            Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
        }
        }
        /// <summary>
        /// Shows a medium-length speech balloon with the given icon, with both axes set to active
        /// energy. A Sim without a balloon manager or an empty icon is skipped, and errors are
        /// logged without stopping the calling talk.
        /// </summary>
        private static void ShowGraveSpeechBalloon(Sim actor, string balloonIcon, string label)
        {
            if (actor == null || string.IsNullOrEmpty(balloonIcon)) return;
            try
            {
                if (actor.ThoughtBalloonManager == null) return;

                ThoughtBalloonManager.BalloonData balloon = new ThoughtBalloonManager.BalloonData(balloonIcon);
                balloon.BalloonType = ThoughtBalloonTypes.kSpeechBalloon;
                balloon.Duration = ThoughtBalloonDuration.Medium;
                balloon.LowAxis = ThoughtBalloonAxis.kAxisActiveEnergy;
                balloon.HighAxis = ThoughtBalloonAxis.kAxisActiveEnergy;
                actor.ThoughtBalloonManager.ShowBalloon(balloon);
                Log("GRAVE_MEMORY TALK_BALLOON label=" + SafeName(label) + " icon=" + SafeName(balloonIcon) + " ok=1");
            }
            catch (Exception ex)
            {
                LogException("GRAVE_MEMORY TALK_BALLOON " + SafeName(label), ex);
            }
        }

        /// <summary>
        /// Runs a grave talk for a living Sim. It routes to the grave, turns the Sim to face it,
        /// shows the balloon, plays the animations and then adds 5 bond points. Only a missing Sim
        /// or grave, a dead actor or a failed route returns false. Failures in facing, the balloon
        /// or the animations are logged and the talk still succeeds.
        /// </summary>
        internal static bool RunGraveMemoryTalk(Sim actor, Urnstone grave, string label, string animation, string followupAnimation, string balloonIcon, out string detail)
        {
            detail = "";
            if (actor == null || grave == null || grave.HasBeenDestroyed || actor.SimDescription == null)
            {
                detail = AfterlifeText.Detail("Сим или могила недоступны.", "The Sim or grave is unavailable.");
                return false;
            }
            try
            {
                // If reading IsDead throws, the actor is treated as living and the talk continues.
                if (actor.SimDescription.IsDead)
                {
                    detail = AfterlifeText.Detail("Это действие только для живых.", "Only living Sims can do this.");
                    return false;
                }
            }
            catch { }

            bool routed = false;
            string mode = "radial";
            try
            {
                // Tries to stop within 0.75 to 2.5 units of the grave first. The slot route below
                // is used only when this returns false or throws, and the log records which mode
                // was used.
                routed = actor.RouteToObjectRadialRange(grave, 0.75f, 2.50f);
            }
            catch (Exception ex)
            {
                LogException("GRAVE_MEMORY TALK_ROUTE_RADIAL " + SafeName(label), ex);
            }
            if (!routed)
            {
                mode = "slot-fallback";
                try
                {
                    routed = actor.RouteToSlot(grave, (Slot)824351308u, false, grave.ObjectId);
                }
                catch (Exception ex)
                {
                    LogException("GRAVE_MEMORY TALK_ROUTE_SLOT " + SafeName(label), ex);
                }
            }
            Log("GRAVE_MEMORY TALK_ROUTE label=" + SafeName(label) + " ok=" + (routed ? "1" : "0") + " mode=" + mode + " graveId=" + grave.ObjectId.ToString());
            if (!routed)
            {
                detail = AfterlifeText.Detail("Не удалось подойти к могиле.", "Could not reach the grave.");
                return false;
            }

            try
            {
                bool turned = actor.RouteTurnToFace(grave.Position);
                Log("GRAVE_MEMORY TALK_FACE label=" + SafeName(label) + " ok=" + (turned ? "1" : "0"));
            }
            catch (Exception ex)
            {
                LogException("GRAVE_MEMORY TALK_FACE " + SafeName(label), ex);
            }

            ShowGraveSpeechBalloon(actor, balloonIcon, label);

            try
            {
                // Bounded grief emote: start -> loop -> stop. No indefinite cry loop.
                if (!string.IsNullOrEmpty(animation))
                {
                    Log("GRAVE_MEMORY TALK_ANIM label=" + SafeName(label) + " clip=" + SafeName(animation) + " stage=primary");
                    actor.PlaySoloAnimation(animation, true);
                }
                if (!string.IsNullOrEmpty(followupAnimation))
                {
                    Log("GRAVE_MEMORY TALK_ANIM label=" + SafeName(label) + " clip=" + SafeName(followupAnimation) + " stage=loop");
                    actor.PlaySoloAnimation(followupAnimation, true);
                }
                // The stop clip plays if either the cry start clip or the cry loop clip was
                // passed, so the stop clip runs even when only one of them was given.
                if (string.Equals(animation, "a_react_cry_start", StringComparison.Ordinal) || string.Equals(followupAnimation, "a_react_cry_loop", StringComparison.Ordinal))
                {
                    Log("GRAVE_MEMORY TALK_ANIM label=" + SafeName(label) + " clip=a_react_cry_stop stage=stop");
                    actor.PlaySoloAnimation("a_react_cry_stop", true);
                }
            }
            catch (Exception ex)
            {
                LogException("GRAVE_MEMORY TALK_ANIM " + SafeName(label), ex);
            }

            int gainedToday;
            int scoreNow;
            // At 5 points per talk under the 20-point daily cap, four talks fill the day and a
            // fifth applies 0. The text hardcodes the limits 200 and 20 instead of using the
            // constants.
            int applied = AddSpiritBondPoints(actor, grave, 5, "grave-talk:" + label, out gainedToday, out scoreNow);
            detail = label + "." + AfterlifeText.Detail("\nЛичная связь: +", "\nPersonal bond: +") + applied.ToString(CultureInfo.InvariantCulture) + AfterlifeText.Detail(", сейчас ", ", now ") + scoreNow.ToString(CultureInfo.InvariantCulture) + "/200" + AfterlifeText.Detail(" (сегодня ", " (today ") + gainedToday.ToString(CultureInfo.InvariantCulture) + "/20).";
            return true;
        }

        internal static string GraveMemoryStatus(Urnstone grave)
        {
            return ForgottenGraveStatus(grave);
        }
    }
}
