/*
 * A persistable TV-watching interaction that wraps the base run and cleanup with Bootstrap calls
 * and stage logging, then lets every exception continue after it is logged. SpiritTvPolicy adds
 * side-effect-free rules for a shared TV session: whether to keep protecting it, whether a
 * participant still counts as outstanding, and how long to wait before a retry.
 */
using System;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using static Sims3.Gameplay.Objects.Electronics.TV;
using Sims3.SimIFace;

namespace ZenneLor
{
    [Persistable]
    public class SpiritVisitWatchTv : WatchTV
    {
        public ulong SharedLivingId;
        public ulong SharedDeadId;

        /// <summary>
        /// When Bootstrap reports that the actor's needs must be held, &amp;&amp; short-circuits
        /// and false is returned without consulting the base.
        /// </summary>
        public override bool DoFunExit()
        {
            return !Bootstrap.SpiritVisitGhostNeedsHeld(Actor) && base.DoFunExit();
        }

        public override bool Run()
        {
            // These early exits happen before SpiritTvRunEntered, so they produce neither an entry
            // notice nor an END log.
            if (Bootstrap.IsAfterlifeWorldClosing || Actor == null || Target == null || Actor.HasBeenDestroyed || Target.HasBeenDestroyed)
            {
                return false;
            }
            bool result = false;
            bool reset = false;
            // Called before the try, so Bootstrap has the entry even when base.Run throws.
            Bootstrap.SpiritTvRunEntered(Actor, Target, this, SharedDeadId);
            try
            {
                result = base.Run();
                return result;
            }
            catch (ResetException)
            {
                // Flags the reset for the END log; throw rethrows the same exception with its
                // stack.
                reset = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED_TV NATIVE_RUN", ex);
                throw;
            }
            finally
            {
                // Runs on every exit from the try, so result=0 is also logged when base.Run threw.
                Bootstrap.LogSpiritNativeStage("TV_RUN", "END result=" + (result ? "1" : "0") + " reset=" + (reset ? "1" : "0"), Actor, Target);
            }
        }

        public override void Cleanup()
        {
            Bootstrap.LogSpiritNativeStage("TV_CLEANUP", "BEGIN", Actor, Target);
            try
            {
                base.Cleanup();
            }
            catch (ResetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_SHARED_TV NATIVE_CLEANUP", ex);
                throw;
            }
            finally
            {
                // Placed in finally, so the cleanup notice with SharedDeadId is sent even when
                // base.Cleanup throws or resets.
                Bootstrap.SpiritTvCleanupFinished(this, SharedDeadId);
                Bootstrap.LogSpiritNativeStage("TV_CLEANUP", "END", Actor, Target);
            }
        }
    }

    internal static class SpiritTvPolicy
    {
        /// <summary>
        /// Conditions are checked in priority order, so missing participants outrank every other
        /// reason. Example: valid participants, a normal visit, now before endsAt, both sides
        /// outstanding, watchedTogether false and now at or past startupUntil give StartupTimedOut.
        /// Once watchedTogether is true, the startupUntil deadline no longer applies.
        /// </summary>
        internal static SpiritTvDecision Decide(long now, long startupUntil, long endsAt,
            bool participantsValid, bool normalVisit, bool livingOutstanding, bool ghostOutstanding,
            bool watchedTogether)
        {
            if (!participantsValid)
            {
                return SpiritTvDecision.ParticipantsMissing;
            }
            if (!normalVisit)
            {
                return SpiritTvDecision.VisitEnding;
            }
            if (now >= endsAt)
            {
                return SpiritTvDecision.Expired;
            }
            if (!livingOutstanding)
            {
                return SpiritTvDecision.LivingEnded;
            }
            if (!ghostOutstanding)
            {
                return SpiritTvDecision.GhostEnded;
            }
            return !watchedTogether && now >= startupUntil
                ? SpiritTvDecision.StartupTimedOut
                : SpiritTvDecision.Protect;
        }

        internal static bool Outstanding(bool valid, bool enteredNativeRun,
            bool cleanupFinished, bool queued)
        {
            // A finished cleanup makes this false regardless. Otherwise, either a started native
            // run or a queued one keeps a valid participant outstanding.
            return valid && !cleanupFinished && (enteredNativeRun || queued);
        }

        internal static int FollowRetryMilliseconds(int failures)
        {
            // After 0 to 2 failures the wait is 2500 ms; from the third failure on it is 6000 ms.
            return failures >= 3 ? 6000 : 2500;
        }
    }
}
