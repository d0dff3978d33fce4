/*
 * Rebuilds a spirit visit's shared activity session after it was lost, by looking for queued
 * actions whose shared state matches the visit and registering a new SpiritSharedSession in
 * sSpiritSharedSessions under the dead Sim's id. Native run hooks mark a shared action's state as
 * entered or finished, and for the game root or the ghost's chess action they refresh the startup
 * window. Energy holds freeze decay of one ghost motive while an activity runs. They are tracked
 * in sSpiritSharedEnergyHolds and released through the release methods, which restore the saved
 * decay flag. Game selection scans the lot and the living Sim's inventory for a free object, then
 * accepts the first one for which the ghost is a valid partner and the game's interaction test
 * passes.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Toys;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.Metadata;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Tries the restorers in a fixed order: game, leisure, weather, then chess found in the
        /// ghost's queue, then dance found in the living Sim's queue. The first one that rebuilds a
        /// session ends the search. If none does, the visit's energy hold is released.
        /// </summary>
        private static void RestoreSpiritSharedActivitySession(
            SpiritVisitRecord visit,
            Sim living,
            Sim ghost)
        {
            if (RestoreSpiritSharedGame(visit, living, ghost)) return;
            if (RestoreSpiritSharedLeisure(visit, living, ghost)) return;
            if (RestoreSpiritSharedWeather(visit, living, ghost)) return;
            // Chess is looked up through the ghost's queue because the ghost runs the
            // SpiritVisitPlayChess action. The living Sim must also have a chess action on the
            // same table for the session to be rebuilt.
            List<InteractionInstance> queue = SpiritTvQueueSnapshot(ghost);
            for (int index = 0; index < queue.Count; index++)
            {
                SpiritVisitPlayChess action = queue[index] as SpiritVisitPlayChess;
                if (action == null || action.Target == null || action.Target.HasBeenDestroyed)
                {
                    continue;
                }
                if (!SpiritSharedStateMatches(action.Shared, visit))
                {
                    continue;
                }
                // Cancelled actions are skipped, and so are actions that
                // PrepareSpiritGhostChessAction rejects. Only a live, prepared ghost action can
                // become the session's GhostAction.
                if (action.Cancelled || !PrepareSpiritGhostChessAction(action))
                {
                    continue;
                }
                ChessTable.PracticeChess living_action =
                    FindSpiritExistingChess(living, action.Target);
                if (living_action == null)
                {
                    continue;
                }
                SpiritSharedSession restored = NewSpiritSharedSession(
                    visit,
                    living,
                    ghost,
                    action.Target,
                    SpiritSharedKind.Chess);
                // Copies the saved timing from the ghost action's shared state, so the restored
                // session keeps its original schedule instead of starting a new one.
                RestoreSpiritSharedTimes(restored, action.Shared);
                restored.LivingAction = living_action;
                restored.GhostAction = action;
                // OwnsLiving is true only when the living Sim's chess action is itself a
                // SpiritVisitPlayChess tied to this visit. A plain PracticeChess is attached as
                // LivingAction but recorded as not owned.
                restored.OwnsLiving = living_action is SpiritVisitPlayChess &&
                    SpiritSharedStateMatches(
                        ((SpiritVisitPlayChess)living_action).Shared,
                        visit);
                restored.OwnsGhost = true;
                // Indexer assignment replaces any session already stored for this dead id rather
                // than throwing on a duplicate key.
                sSpiritSharedSessions[visit.DeadId] = restored;
                Log("SPIRIT_SHARED Chess SESSION_RESTORED dead=" +
                    visit.DeadId);
                return;
            }
            List<InteractionInstance> living_queue =
                SpiritTvQueueSnapshot(living);
            for (int queue_index = 0; queue_index < living_queue.Count; queue_index++)
            {
                // Each living queue entry is tested as either the dance itself
                // (SpiritVisitDanceTogether) or the music preparation (SpiritVisitDanceMusic).
                // State and stereo come from whichever cast succeeded. An unrelated entry leaves
                // the stereo null and is skipped.
                SpiritVisitDanceTogether together = living_queue[queue_index] as SpiritVisitDanceTogether;
                SpiritVisitDanceMusic prepare = living_queue[queue_index] as SpiritVisitDanceMusic;
                SpiritSharedActionState state = together != null ? together.Shared :
                    prepare == null ? null : prepare.Shared;
                Stereo restored_stereo = together != null ? together.DanceStereo :
                    prepare == null ? null : prepare.Target;
                if (!SpiritSharedStateMatches(state, visit) || restored_stereo == null ||
                    restored_stereo.HasBeenDestroyed || living_queue[queue_index].Cancelled)
                {
                    continue;
                }
                // A together action aimed at any Sim other than this ghost belongs to another
                // pairing, so it is skipped.
                if (together != null && together.Target != ghost) continue;
                SpiritSharedSession restored = NewSpiritSharedSession(
                    visit,
                    living,
                    ghost,
                    restored_stereo,
                    state.SlowDance ?
                        SpiritSharedKind.SlowDance :
                        SpiritSharedKind.Dance);
                RestoreSpiritSharedTimes(restored, state);
                // When only the music preparation was found, LivingAction stays null, OwnsLiving
                // is false and PreparingMusic is true, so the session resumes at the preparation
                // stage.
                restored.LivingAction = together;
                restored.OwnsLiving = together != null;
                restored.Preparation = prepare;
                restored.PreparingMusic = prepare != null;
                CaptureSpiritDanceReceiver(restored);
                // Together is set only when the dance action exists and its saved state says it
                // was already running together. A preparation alone never marks the session as
                // together.
                if (together != null && state.RuntimeTogether)
                {
                    restored.Together = true;
                }
                sSpiritSharedSessions[visit.DeadId] = restored;
                Log("SPIRIT_SHARED " + restored.Kind +
                    " SESSION_RESTORED dead=" + visit.DeadId +
                    " preparingMusic=" + (prepare != null ? "1" : "0"));
                return;
            }
            // Reached only when no queued action could be matched to the visit, so any energy hold
            // kept for this dead Sim is released rather than left frozen.
            ReleaseSpiritVisitEnergyFor(visit.DeadId);
        }

        /// <summary>
        /// Called when a shared action's native run begins. RunEntered is set before the session
        /// lookup, so the state records entry even when no session exists for it.
        /// </summary>
        internal static void SpiritSharedNativeRunEntered(
            SpiritSharedActionState state,
            InteractionInstance action,
            string stage,
            Sim actor,
            GameObject target)
        {
            if (state != null) state.RunEntered = true;
            LogSpiritNativeStage(stage, "BEGIN", actor, target);
            SpiritSharedSession session;
            if (state == null ||
                !sSpiritSharedSessions.TryGetValue(state.DeadId, out session))
            {
                return;
            }
            // When the entered action is the game session's root, the game startup timing is
            // refreshed. The match is by reference, so an equal but different instance does not
            // count.
            if (session.Game != null &&
                object.ReferenceEquals(action, session.Game.Root))
            {
                RefreshSpiritSharedGameStartup(session);
            }
            if (session.Kind == SpiritSharedKind.Chess &&
                object.ReferenceEquals(action, session.GhostAction))
            {
                // The chess startup window is 10 sim minutes from now, capped at the session's
                // end. For example, if EndsAt is only 5 minutes away, StartupUntil equals EndsAt.
                session.StartupUntil = Math.Min(session.EndsAt,
                    SimClock.CurrentTicks +
                    SimClock.ConvertToTicks(10f, TimeUnit.Minutes));
                state.StartupUntil = session.StartupUntil;
                // The same deadline is copied to the living action's shared state, so both sides
                // see one startup window.
                ISpiritSharedTrackedAction living_tracked =
                    session.LivingAction as ISpiritSharedTrackedAction;
                if (living_tracked != null && living_tracked.SharedState != null)
                {
                    living_tracked.SharedState.StartupUntil =
                        session.StartupUntil;
                }
            }
        }

        /// <summary>
        /// Records how a shared action's native run ended. RunSucceeded needs a true result and no
        /// reset. For example, result=1 with reset=1 gives false. The stage is logged even when
        /// state is null.
        /// </summary>
        internal static void SpiritSharedNativeRunFinished(
            SpiritSharedActionState state,
            string stage,
            Sim actor,
            GameObject target,
            bool result,
            bool reset)
        {
            if (state != null)
            {
                state.RunFinished = true;
                state.RunSucceeded = result && !reset;
            }
            LogSpiritNativeStage(stage, "END result=" + (result ? "1" : "0") +
                " reset=" + (reset ? "1" : "0"), actor, target);
        }

        /// <summary>
        /// Freezes the ghost motive stored under key 17774808 for a visit. It returns null when the
        /// ghost is missing, destroyed, has no motives, has a different id than deadId, or lacks
        /// that motive. MaintainSpiritVisitNeeds runs before the motive is read.
        /// </summary>
        private static SpiritVisitEnergyHold HoldSpiritVisitEnergy(
            Sim ghost,
            ulong deadId)
        {
            if (ghost == null || ghost.HasBeenDestroyed ||
                ghost.Motives == null || SpiritVisitSimId(ghost) != deadId)
            {
                return null;
            }
            MaintainSpiritVisitNeeds(ghost, deadId);
            Motive motive;
            if (!ghost.Motives.mMotives.TryGetValue(
                    17774808, out motive) || motive == null)
            {
                return null;
            }
            SpiritVisitEnergyHold hold = new SpiritVisitEnergyHold();
            hold.DeadId = deadId;
            hold.Ghost = ghost;
            hold.Energy = motive;
            // The original value and decay flag are captured before anything is frozen. The
            // release paths restore only the decay flag and keep the current value, and
            // OriginalValue is used here only for logging.
            hold.OriginalValue = ghost.Motives.GetValue(
                (CommodityKind)17774808);
            hold.OriginalDecay = motive.mInstanceHasDecay;
            hold.Active = true;
            if (sSpiritSharedEnergyHolds == null)
            {
                sSpiritSharedEnergyHolds = new List<SpiritVisitEnergyHold>();
            }
            // The hold is added to the list before maintenance, so the catch blocks can find it
            // and remove it again if maintenance throws.
            sSpiritSharedEnergyHolds.Add(hold);
            try
            {
                MaintainSpiritVisitEnergy(hold, ghost);
                Log("SPIRIT_SHARED ENERGY_HOLD dead=" + deadId +
                    " original=" + hold.OriginalValue + " decay=" +
                    (hold.OriginalDecay ? "1" : "0") + " held=" +
                    ghost.Motives.GetValue(
                        (CommodityKind)17774808));
                return hold;
            }
            catch (ResetException)
            {
                ReleaseSpiritVisitEnergyOnReset(hold);
                throw;
            }
            catch
            {
                ReleaseSpiritVisitEnergy(hold, ghost);
                throw;
            }
        }

        /// <summary>
        /// Reapplies the hold and is meant to be called repeatedly. It does nothing if the hold is
        /// inactive, the ghost changed or is gone, or the motive in the dictionary is no longer the
        /// exact instance captured when the hold was taken.
        /// </summary>
        private static void MaintainSpiritVisitEnergy(
            SpiritVisitEnergyHold hold,
            Sim ghost)
        {
            if (hold == null || !hold.Active || ghost == null ||
                ghost.HasBeenDestroyed || ghost.Motives == null ||
                SpiritVisitSimId(ghost) != hold.DeadId)
            {
                return;
            }
            Motive motive;
            if (!ghost.Motives.mMotives.TryGetValue(
                    17774808, out motive) ||
                !object.ReferenceEquals(motive, hold.Energy))
            {
                return;
            }
            ghost.Motives.FreezeDecay(
                (CommodityKind)17774808,
                true);
            // Removes one buff from the ghost, given as a fixed BuffNames value, if the ghost has
            // a buff manager.
            if (ghost.BuffManager != null)
            {
                ghost.BuffManager.RemoveElement(
                    unchecked((BuffNames)(-5175480303478028432L)));
            }
            // Any BuffExhausted.PassOut interaction queued on the ghost is cancelled, so the ghost
            // does not pass out while the hold is active.
            List<InteractionInstance> queue = SpiritTvQueueSnapshot(ghost);
            for (int index = 0; index < queue.Count; index++)
            {
                if (queue[index] is Sims3.Gameplay.ActorSystems
                        .BuffExhausted.PassOut)
                {
                    CancelOwnedSpiritTvInteraction(ghost, queue[index]);
                }
            }
        }

        /// <summary>
        /// The Active flag makes release run at most once per hold; a second call returns at the
        /// first check. The hold is deactivated and removed from the list before the motive is
        /// touched, so the loops that call this always make progress.
        /// </summary>
        internal static void ReleaseSpiritVisitEnergy(
            SpiritVisitEnergyHold hold,
            Sim ghost)
        {
            if (hold == null || !hold.Active) return;
            hold.Active = false;
            if (sSpiritSharedEnergyHolds != null)
            {
                sSpiritSharedEnergyHolds.Remove(hold);
            }
            if (ghost == null) ghost = hold.Ghost;
            Motive motive = hold.Energy;
            if (motive == null) return;
            // The decay flag is restored even while the afterlife world is closing; only the log
            // line is skipped then.
            motive.mInstanceHasDecay = hold.OriginalDecay;
            if (sAfterlifeWorldClosing) return;
            Log("SPIRIT_SHARED ENERGY_RELEASE dead=" +
                hold.DeadId + " kept=" + motive.Value);
        }

        /// <summary>
        /// Walks the list backwards because entries are removed during the walk. A null list gives
        /// a start index of -1, so the loop does not run. Null and inactive entries are pruned, and
        /// every active hold for deadId is released, not just the first.
        /// </summary>
        private static void ReleaseSpiritVisitEnergyFor(ulong deadId)
        {
            for (int index = sSpiritSharedEnergyHolds == null ? -1 :
                 sSpiritSharedEnergyHolds.Count - 1; index >= 0; index--)
            {
                SpiritVisitEnergyHold hold =
                    sSpiritSharedEnergyHolds[index];
                if (hold == null)
                {
                    sSpiritSharedEnergyHolds.RemoveAt(index);
                    continue;
                }
                if (!hold.Active)
                {
                    sSpiritSharedEnergyHolds.RemoveAt(index);
                    continue;
                }
                if (hold.DeadId == deadId)
                {
                    ReleaseSpiritVisitEnergy(hold, hold.Ghost);
                }
            }
        }

        /// <summary>
        /// Variant used on the ResetException path. It restores the decay flag from the hold
        /// without consulting any ghost and logs whether or not the world is closing.
        /// </summary>
        internal static void ReleaseSpiritVisitEnergyOnReset(
            SpiritVisitEnergyHold hold)
        {
            if (hold == null || !hold.Active) return;
            hold.Active = false;
            if (sSpiritSharedEnergyHolds != null)
            {
                sSpiritSharedEnergyHolds.Remove(hold);
            }
            if (hold.Energy != null)
            {
                hold.Energy.mInstanceHasDecay = hold.OriginalDecay;
            }
            Log("SPIRIT_SHARED ENERGY_RELEASE dead=" + hold.DeadId +
                " reason=reset kept=1");
        }

        /// <summary>
        /// Always takes the last entry. An inactive or null entry is removed directly, and an
        /// active one is removed inside ReleaseSpiritVisitEnergy, so each pass shortens the list
        /// and the loop ends when it is empty.
        /// </summary>
        private static void ReleaseAllSpiritVisitEnergy()
        {
            while (sSpiritSharedEnergyHolds != null &&
                   sSpiritSharedEnergyHolds.Count > 0)
            {
                SpiritVisitEnergyHold hold = sSpiritSharedEnergyHolds[
                    sSpiritSharedEnergyHolds.Count - 1];
                if (hold == null || !hold.Active)
                {
                    sSpiritSharedEnergyHolds.RemoveAt(
                        sSpiritSharedEnergyHolds.Count - 1);
                    continue;
                }
                ReleaseSpiritVisitEnergy(hold, hold.Ghost);
            }
        }


        /// <summary>
        /// Returns the localized label for a game kind. Any kind not listed, PillowFight included,
        /// falls through to the pillow fight label.
        /// </summary>
        private static string SpiritSharedGameName(SpiritSharedKind kind)
        {
            switch (kind)
            {
                case SpiritSharedKind.Darts:
                    return AfterlifeText.Detail(
                        "Играть в дартс вместе",
                        "Play Darts Together");
                case SpiritSharedKind.Pool:
                    return AfterlifeText.Detail(
                        "Играть в бильярд вместе",
                        "Play Pool Together");
                case SpiritSharedKind.PingPong:
                    return AfterlifeText.Detail(
                        "Играть в пинг-понг вместе",
                        "Play Table Tennis Together");
                case SpiritSharedKind.Frisbee:
                    return AfterlifeText.Detail(
                        "Бросать фрисби вместе",
                        "Throw a Frisbee Together");
                case SpiritSharedKind.Catch:
                    return AfterlifeText.Detail(
                        "Бросать мяч вместе",
                        "Play Catch Together");
                default:
                    return AfterlifeText.Detail(
                        "Бой подушками",
                        "Pillow Fight");
            }
        }

        /// <summary>
        /// Takes the kind as a raw int. Kind 8 also needs EP4 installed and kind 6 also needs EP9,
        /// while every other kind needs only the general activity check. For example, kind 6
        /// without EP9 returns false.
        /// </summary>
        internal static bool CanOfferSpiritSharedGame(
            Sim living,
            Sim ghost,
            int kind)
        {
            if (!CanOfferSpiritSharedActivity(living, ghost)) return false;
            if (kind == 8 &&
                !GameUtils.IsInstalled(ProductVersion.EP4)) return false;
            return kind != 6 ||
                GameUtils.IsInstalled(ProductVersion.EP9);
        }

        /// <summary>
        /// A pillow fight's target is the ghost itself, so only identity is checked. A catch object
        /// already held by either player or in use is rejected. One in an inventory is accepted
        /// only from the living Sim's inventory, and the lot check is skipped for it.
        /// </summary>
        private static bool SpiritGameTargetAvailable(
            GameObject target,
            Sim living,
            Sim ghost,
            SpiritSharedKind kind)
        {
            if (target == null || target.HasBeenDestroyed) return false;
            if (kind == SpiritSharedKind.PillowFight)
            {
                return target == ghost;
            }
            PlayCatchObject catch_object = target as PlayCatchObject;
            if (catch_object != null)
            {
                if (catch_object.Player1 != null ||
                    catch_object.Player2 != null ||
                    catch_object.InUse) return false;
                if (catch_object.InInventory)
                {
                    return living.Inventory != null &&
                        living.Inventory.Contains(catch_object);
                }
            }
            // Other targets must be out of any inventory, not in use, and on the same physical lot
            // as the living Sim.
            if (target.InInventory || target.InUse ||
                SpiritSharedPhysicalLot(target) !=
                    SpiritSharedPhysicalLot(living)) return false;
            Dartboard dartboard = target as Dartboard;
            // A dartboard with any registered players or teams counts as taken, and so does a pool
            // table that is in use or still expecting players.
            if (dartboard != null && ((dartboard.Players != null && dartboard.Players.Count > 0) || (dartboard.Teams != null && dartboard.Teams.Count > 0))) return false;
            PoolTable pool = target as PoolTable;
            if (pool != null && (pool.IsTableInUse() || (pool.mExpectedPlayers != null && pool.mExpectedPlayers.Count > 0))) return false;
            return true;
        }

        /// <summary>
        /// Frisbee and Catch share the pick-up-ball definition. Any other unlisted kind gets the
        /// pillow fight definition.
        /// </summary>
        private static InteractionDefinition SpiritGameDefinition(SpiritSharedKind kind)
        {
            switch (kind)
            {
                case SpiritSharedKind.Darts:
                    return new Dartboard.PlayWith.Definition();
                case SpiritSharedKind.Pool:
                    return new PoolTable.PlayPoolWith.Definition();
                case SpiritSharedKind.PingPong:
                    return new PingPongTable.PlayPingPong.Definition();
                case SpiritSharedKind.Frisbee:
                case SpiritSharedKind.Catch:
                    return new PlayCatchObject.PlayCatchPickUpBall.Definition();
                default:
                    return new Sim.PillowFight.PillowFightDefinition();
            }
        }

        /// <summary>
        /// Requires the ghost to be among the game's own valid partners. Pool and table tennis
        /// build their candidate lists from the living Sim's physical lot. The cast for Frisbee and
        /// Catch relies on the caller passing only PlayCatchObject targets for those kinds. Pillow
        /// fight always passes.
        /// </summary>
        private static bool SpiritGamePartnerAllowed(
            SpiritSharedKind kind,
            GameObject target,
            Sim living,
            Sim ghost)
        {
            Lot physical_lot = SpiritSharedPhysicalLot(living);
            switch (kind)
            {
                case SpiritSharedKind.Darts:
                    return Dartboard.PlayWith.Definition.IsValidCandidate(ghost);
                case SpiritSharedKind.Pool:
                    return PoolTable.PlayPoolWith.Definition.GetValidCandidates(
                        physical_lot).Contains(ghost);
                case SpiritSharedKind.PingPong:
                    return PingPongTable.GetPotentialPlayers(
                        living,
                        physical_lot,
                        false,
                        false).Contains(ghost);
                case SpiritSharedKind.Frisbee:
                case SpiritSharedKind.Catch:
                    return PlayCatchObject.PlayCatchPickUpBall
                        .GetValidCatchCandidates(
                            living,
                            (PlayCatchObject)target,
                            false)
                        .Contains(ghost);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs the game's interaction test as a user-directed action with the living Sim as actor.
        /// The verdict receives the result's name.
        /// </summary>
        private static bool TestSpiritSharedGameDefinition(
            SpiritSharedKind kind,
            GameObject target,
            Sim living,
            out string verdict,
            out string rejection)
        {
            rejection = string.Empty;
            InteractionInstanceParameters parameters =
                new InteractionInstanceParameters(
                    new InteractionObjectPair(
                        SpiritGameDefinition(kind), target),
                    living,
                    new InteractionPriority(
                        InteractionPriorityLevel.UserDirected),
                    false,
                    true);
            GreyedOutTooltipCallback callback = null;
            InteractionTestResult result = parameters.InteractionObjectPair
                .InteractionDefinition.Test(ref parameters, ref callback);
            verdict = result.ToString();
            // The greyed-out tooltip callback is read only on failure. If it throws, the error is
            // logged and rejection stays empty, but a ResetException is always rethrown.
            if (result != InteractionTestResult.Pass && callback != null)
            {
                try
                {
                    rejection = callback() ?? string.Empty;
                }
                catch (ResetException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    LogException(
                        "SPIRIT_SHARED " + kind + " TOOLTIP",
                        error);
                }
            }
            return result == InteractionTestResult.Pass;
        }

        /// <summary>
        /// Returns the first suitable object for the kind, or null. On failure, detail holds a
        /// per-kind explanation, which is replaced by a game tooltip when one is given.
        /// </summary>
        private static GameObject FindSpiritSharedGameTarget(
            SpiritSharedKind kind,
            Sim living,
            Sim ghost,
            out string detail)
        {
            detail = AfterlifeText.Detail(
                "Для боя подушками нужна кровать на участке и доступное парное действие.",
                "A pillow fight requires a bed on the lot and an available paired interaction.");
            if (kind != SpiritSharedKind.PillowFight)
                detail = AfterlifeText.Detail(
                    "Нужен свободный предмет для этой игры на этом участке.",
                    "An available object for this game is needed on this lot.");
            if (kind == SpiritSharedKind.Frisbee)
                detail = AfterlifeText.Detail(
                    "Нужно фрисби на участке или в багаже живого сима и свободное место для бросков.",
                    "A frisbee is needed on the lot or in the living Sim's inventory, with room to throw it.");
            if (kind == SpiritSharedKind.Catch)
                detail = AfterlifeText.Detail(
                    "Нужен мяч для игры в броски на участке или в багаже живого сима и свободное место.",
                    "A ball is needed on the lot or in the living Sim's inventory, with room to play catch.");
            List<GameObject> candidates = new List<GameObject>();
            // A pillow fight has only one candidate, the ghost, since the fight targets the
            // partner and not an object.
            if (kind == SpiritSharedKind.PillowFight)
            {
                candidates.Add(ghost);
            }
            else
            {
                GameObject[] objects = Sims3.Gameplay.Queries.GetObjects<
                    GameObject>();
                for (int index = 0; objects != null && index < objects.Length;
                     index++)
                {
                    GameObject candidate = objects[index];
                    PlayCatchObject landed_catch = candidate as
                        PlayCatchObject;
                    // Because && binds tighter than ||, each kind is paired only with its own type
                    // check. Catch accepts only catch objects that report IsBaseball.
                    bool matches =
                        kind == SpiritSharedKind.Darts &&
                            candidate is Dartboard ||
                        kind == SpiritSharedKind.Pool &&
                            candidate is PoolTable ||
                        kind == SpiritSharedKind.PingPong &&
                            candidate is PingPongTable ||
                        kind == SpiritSharedKind.Frisbee &&
                            candidate is FlyingDisc ||
                        kind == SpiritSharedKind.Catch &&
                            landed_catch != null &&
                                landed_catch.IsBaseball;
                    if (matches &&
                        SpiritGameTargetAvailable(candidate, living,
                            ghost, kind))
                        candidates.Add(candidate);
                }
                // Items carried by the living Sim are added for throwing games. Contains prevents
                // an object already collected from the lot scan from being added twice.
                if ((kind == SpiritSharedKind.Frisbee ||
                     kind == SpiritSharedKind.Catch) &&
                    living.Inventory != null)
                {
                    List<PlayCatchObject> carried =
                        living.Inventory.FindAll<PlayCatchObject>(false);
                    for (int index = 0;
                         carried != null && index < carried.Count;
                         index++)
                    {
                        PlayCatchObject candidate = carried[index];
                        if (candidate == null ||
                            (kind == SpiritSharedKind.Frisbee &&
                                !(candidate is FlyingDisc)) ||
                            (kind == SpiritSharedKind.Catch &&
                                !candidate.IsBaseball) ||
                            !SpiritGameTargetAvailable(candidate, living,
                                ghost, kind) ||
                            candidates.Contains(candidate))
                        {
                            continue;
                        }
                        candidates.Add(candidate);
                    }
                }
            }
            // Each pass takes the best remaining candidate and removes it before testing, so a
            // rejected one is never retried. Inventory items win outright, and among them the last
            // one in the list. Otherwise the nearest wins. For example, with A on the lot at 5 m,
            // B at 2 m and C carried, the order is C, B, A.
            while (candidates.Count > 0)
            {
                int index = 0;
                for (int i = 1; i < candidates.Count; i++)
                {
                    if (candidates[i].InInventory ||
                        (!candidates[index].InInventory &&
                         (candidates[i].Position -
                            living.Position).Length() <
                            (candidates[index].Position -
                                living.Position).Length()))
                    {
                        index = i;
                    }
                }
                GameObject target = candidates[index];
                candidates.RemoveAt(index);
                // If the partner check fails, the && short-circuits and the test never runs, so
                // the log shows PartnerUnavailable. Otherwise the test's verdict overwrites it.
                string rejection = "PartnerUnavailable";
                string api_rejection = string.Empty;
                bool testable = SpiritGamePartnerAllowed(kind, target,
                    living, ghost) &&
                    TestSpiritSharedGameDefinition(kind, target, living,
                        out rejection, out api_rejection);
                if (!testable)
                {
                    Log("SPIRIT_SHARED " + kind +
                        " TARGET_TEST result=" + rejection + " target=" +
                        target.ObjectId);
                    // Only a non-empty tooltip replaces detail, so the last failing candidate that
                    // gave one decides the message.
                    if (!string.IsNullOrEmpty(api_rejection))
                        detail = api_rejection;
                    continue;
                }
                return target;
            }
            // No candidate passed both checks. The caller gets null, and detail explains why.
            return null;
        }
    }
}
