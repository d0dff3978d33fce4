/*
 * Runs a player-ordered ghost search on a lot: the sim may first route to a chosen room, then
 * plays a timed scan animation. Every step is tied to a generation number from Bootstrap. Run
 * registers both the search and a native action, and both must return the same generation. It then
 * rechecks that generation and whether the search is still allowed after routing and after the
 * scan, leaving early if either fails. The nested finally blocks undo the entry steps in reverse
 * order only while the generation is current, report the outcome, then end the native action and
 * the search on every path. Cleanup releases the scan state machine too.
 */
using System;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Abstracts;
using Sims3.SimIFace;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;

namespace ZenneLor
{
    [Persistable]
    public sealed class AfterlifeHunterSearch : Interaction<Sim, Lot>
    {
        public long RequestToken;
        public GameObject SearchAnchor;
        public bool MoveBeforeScan;
        public bool UseRoomRouting;
        public int SearchRoom;
        /// <summary>
        /// Generation accepted by the running search; it stays -1 until Run has both registrations,
        /// so an earlier release disposes nothing.
        /// </summary>
        int mScanGeneration = -1;

        /// <summary>
        /// The field is cleared before the check, so a later call from Cleanup after Run's finally
        /// finds null and does nothing. The machine is disposed only while its generation is still
        /// current; otherwise it is just dropped.
        /// </summary>
        void ReleaseScanStateMachine()
        {
            StateMachineClient machine = mCurrentStateMachine;
            mCurrentStateMachine = null;
            if (machine != null && mScanGeneration >= 0 && Bootstrap.IsHunterGenerationCurrent(mScanGeneration))
            {
                machine.Dispose();
            }
        }

        public override bool Run()
        {
            // A negative value means the search was refused.
            int acceptedGeneration = Bootstrap.BeginHunterSearch(Actor, RequestToken, Target);
            if (acceptedGeneration < 0)
            {
                return false;
            }
            // The native action must come back under the same generation; on a mismatch the search
            // begun above is ended so it is not left open.
            if (Bootstrap.BeginHunterNativeAction(Actor, this, RequestToken) != acceptedGeneration)
            {
                Bootstrap.EndHunterSearch(RequestToken, acceptedGeneration);
                return false;
            }
            mScanGeneration = acceptedGeneration;
            // These flags tell the finally block which entry steps to undo. scanResult stays false
            // on every early return, so an abort is reported as failure.
            bool standardEntered = false;
            bool commodityUpdatesBegan = false;
            bool scanResult = false;
            try
            {
                // An explicit SearchRoom wins when UseRoomRouting is set; otherwise the anchor's
                // room is used, falling back to the sim's own room when the anchor is null or
                // destroyed.
                int targetRoom = UseRoomRouting
                    ? SearchRoom
                    : (SearchAnchor == null || SearchAnchor.HasBeenDestroyed ? Actor.RoomId : SearchAnchor.RoomId);
                if (SearchAnchor != null || MoveBeforeScan)
                {
                    float scanRange = 8f;
                    if (SearchAnchor != null && !SearchAnchor.HasBeenDestroyed && SearchAnchor.LotCurrent == Target)
                    {
                        // Widens the range to reach the anchor with a 4-unit margin: an anchor 10
                        // away gives 14, one 3 away gives 7, which stays at 8.
                        scanRange = Math.Max(scanRange, (SearchAnchor.Position - Actor.Position).Length() + 4f);
                    }
                    Bootstrap.Log("HUNTER SEARCH_ROUTE room=" + targetRoom + " token=" + RequestToken);
                    Bootstrap.LogSpiritNativeStage("HUNTER_SEARCH_ROUTE", "BEGIN", Actor, Actor);
                    bool movementIssued = Actor.Wander(0.5f, scanRange, RouteDistancePreference.PreferNearestToRouteOrigin, new int[] { targetRoom }, false);
                    Bootstrap.LogSpiritNativeStage("HUNTER_SEARCH_ROUTE", "END result=" + (movementIssued ? "1" : "0"), Actor, Actor);
                    // Routing takes game time, so cancellation, generation and permission are
                    // checked again before going on.
                    if (Cancelled || !Bootstrap.IsHunterGenerationCurrent(acceptedGeneration) || !Bootstrap.HunterSearchAllowed(Actor, RequestToken, Target))
                    {
                        return false;
                    }
                    // If the sim did not reach the room, the room is reported as skipped,
                    // UserCanceled is removed, and the sim does a short 4-unit wander in its
                    // current room instead; failing that aborts.
                    if (!movementIssued || Actor.RoomId != targetRoom)
                    {
                        Bootstrap.SkipHunterSearchRoom(Actor, RequestToken, Target, acceptedGeneration, targetRoom);
                        Actor.RemoveExitReason(ExitReason.UserCanceled);
                        if (!Actor.Wander(0.5f, 4f, RouteDistancePreference.PreferNearestToRouteOrigin, new int[] { Actor.RoomId }, false))
                        {
                            return false;
                        }
                    }
                }
                // This check also covers the path that skips routing entirely.
                if (Cancelled || !Bootstrap.IsHunterGenerationCurrent(acceptedGeneration) || !Bootstrap.HunterSearchAllowed(Actor, RequestToken, Target))
                {
                    return false;
                }
                StandardEntry();
                // Each flag is set right after its call, so the finally block undoes exactly the
                // steps that ran.
                standardEntered = true;
                BeginCommodityUpdates();
                commodityUpdatesBegan = true;
                Bootstrap.LogSpiritNativeStage("HUNTER_SCAN", "BEGIN", Actor, SearchAnchor == null ? Actor : SearchAnchor);
                EnterStateMachine("GhostHunter", "Enter Scan", "x");
                AnimateSim("Scan");
                // The scan lasts at least 5, even if kTimeToScan is lower.
                bool scanCompleted = DoTimedLoop(Math.Max(5f, GhostHunter.ScanForGhosts.kTimeToScan));
                // A superseded generation skips the exit animation; the finally block's undo is
                // gated on the same check.
                if (!Bootstrap.IsHunterGenerationCurrent(acceptedGeneration))
                {
                    return false;
                }
                AnimateSim("Exit Scan");
                EndCommodityUpdates(scanCompleted);
                // Reset after the normal exit so the finally block does not end them twice.
                commodityUpdatesBegan = false;
                StandardExit();
                standardEntered = false;
                Bootstrap.LogSpiritNativeStage("HUNTER_SCAN", "END", Actor, SearchAnchor == null ? Actor : SearchAnchor);
                // Success needs a completed loop, no cancellation, and a search that is still
                // allowed.
                scanResult = scanCompleted && !Cancelled && Bootstrap.HunterSearchAllowed(Actor, RequestToken, Target);
                return scanResult;
            }
            catch (ResetException)
            {
                // Resets are passed on unlogged; other exceptions are logged and count as failure.
                // The finally block runs in both cases.
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("HUNTER SEARCH", ex);
                return false;
            }
            finally
            {
                try
                {
                    if (Bootstrap.IsHunterGenerationCurrent(acceptedGeneration))
                    {
                        bool machineReleaseComplete = false;
                        try
                        {
                            try
                            {
                                if (commodityUpdatesBegan)
                                {
                                    EndCommodityUpdates(false);
                                }
                            }
                            finally
                            {
                                if (standardEntered)
                                {
                                    StandardExit();
                                }
                            }
                        }
                        finally
                        {
                            try
                            {
                                ReleaseScanStateMachine();
                                machineReleaseComplete = true;
                                Bootstrap.LogSpiritNativeStage("HUNTER_SCAN_RELEASE", "END", Actor, Actor);
                            }
                            finally
                            {
                                // Runs even if the release threw, and reports success only when
                                // the scan succeeded and the release finished.
                                Bootstrap.CompleteHunterSearch(Actor, RequestToken, Target, acceptedGeneration, scanResult && machineReleaseComplete);
                            }
                        }
                    }
                }
                finally
                {
                    // These run whatever the generation, each in its own finally, so a throw from
                    // ending the native action still ends the search.
                    try
                    {
                        Bootstrap.EndHunterNativeAction(this, acceptedGeneration);
                    }
                    finally
                    {
                        Bootstrap.EndHunterSearch(RequestToken, acceptedGeneration);
                    }
                }
            }
        }

        /// <summary>
        /// A second release after Run's is harmless because the field is already null.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                ReleaseScanStateMachine();
            }
            finally
            {
                base.Cleanup();
            }
        }

        [DoesntRequireTuning]
        [Persistable]
        public sealed class Definition : InteractionDefinition<Sim, Lot, AfterlifeHunterSearch>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public static readonly InteractionDefinition Singleton = new Definition();

            ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.ShowAsCustomInteraction; } }
            public override string GetInteractionName(Sim actor, Lot target, InteractionObjectPair pair) { return AfterlifeText.Player("Найти привидение", "Find the Ghost"); }
            /// <summary>
            /// Only player-issued, and only with both an actor and a lot.
            /// </summary>
            public override bool Test(Sim actor, Lot target, bool isAutonomous, ref GreyedOutTooltipCallback tooltip) { return !isAutonomous && actor != null && target != null; }
        }
    }
}
