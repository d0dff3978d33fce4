/*
 * Runs practice chess as a tracked spirit-visit action and defines the persisted state it shares
 * with a paired action. Test and Run first call PrepareSpiritGhostChessAction. Run wraps the base
 * Run with entered and finished notifications to Bootstrap, which report whether it returned and
 * whether a ResetException ended it. Cleanup marks Shared as finished once the base cleanup has
 * run, even if it threw.
 */
using System;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.SimIFace;

namespace ZenneLor
{
    // Shared durable control-plane state for the Living/My Sim InteractionInstance and the Ghost
    // InteractionInstance. Volatile Sim/Object references are deliberately not persisted.
    [Persistable]
    public sealed class SpiritSharedActionState
    {
        public ulong LivingId, DeadId;
        public long StartedAt, StartupUntil, EndsAt;
        public bool RunEntered, RunFinished, RunSucceeded, CleanupFinished;
        public bool GhostChessIgnoresStress, SlowDance, RuntimeTogether;
        public SpiritVisitEnergyHold EnergyHold;
    }

    [Persistable]
    public class SpiritVisitPlayChess : ChessTable.PracticeChess, ISpiritSharedTrackedAction
    {
        /// <summary>
        /// Cleanup checks this for null before writing to it.
        /// </summary>
        public SpiritSharedActionState Shared;
        SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }

        /// <summary>
        /// The fun exit is blocked while Bootstrap reports that the ghost's needs are held, and
        /// only otherwise is the base decision used.
        /// </summary>
        public override bool DoFunExit() { return !Bootstrap.SpiritVisitGhostNeedsHeld(Actor) && base.DoFunExit(); }

        public override bool Test()
        {
            if (!Bootstrap.PrepareSpiritGhostChessAction(this)) return false;
            return base.Test();
        }

        public override bool Run()
        {
            // Stops before preparing when the afterlife world is closing or the actor or target is
            // missing or destroyed.
            if (Bootstrap.IsAfterlifeWorldClosing || Actor == null || Target == null ||
                Actor.HasBeenDestroyed || Target.HasBeenDestroyed) return false;
            if (!Bootstrap.PrepareSpiritGhostChessAction(this)) return false;
            // These flags are read in the finally block. exited stays false if base.Run throws,
            // and reset is set only for a ResetException, which is rethrown.
            bool exited = false, reset = false;
            Bootstrap.SpiritSharedNativeRunEntered(Shared, this, "CHESS_RUN", Actor, Target);
            try { exited = base.Run(); return exited; }
            catch (ResetException) { reset = true; throw; }
            catch (Exception e) { Bootstrap.LogException("SPIRIT_SHARED Chess NATIVE_RUN", e); throw; }
            finally { Bootstrap.SpiritSharedNativeRunFinished(Shared, "CHESS_RUN", Actor, Target, exited, reset); }
        }

        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("CHESS_CLEANUP", "BEGIN", Actor, Target);
            // The finally block runs even when the base cleanup throws, so CleanupFinished is set
            // and END is logged either way. A ResetException is rethrown without being logged.
            try { base.Cleanup(); }
            catch (ResetException) { throw; }
            catch (Exception e) { Bootstrap.LogException("SPIRIT_SHARED Chess NATIVE_CLEANUP", e); throw; }
            finally
            {
                if (Shared != null) Shared.CleanupFinished = true;
                Bootstrap.LogSpiritNativeStage("CHESS_CLEANUP", "END", Actor, Target);
            }
        }
    }
}
