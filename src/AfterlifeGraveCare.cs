/*
 * Adds player-started grave care interactions for urnstones and a follow interaction for spirit
 * sims. Rake Leaves on a grave picks the leaf tile nearest that grave and builds a GraveLeafRake
 * aimed at the terrain with that point. It hands the rake the grave and a one-grave list, then
 * pushes it as a continuation of itself. The rake plays timed raking passes and clears leaves
 * after each one, walking to the next nearest leaf tile until none are left, routing fails or a
 * pass is cancelled. Pull Weeds and Summon Ghost run at once and hand the work to Bootstrap,
 * showing a notification on the outcome. The follow interaction routes a spirit toward another sim
 * and reports the result back to Bootstrap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    /// <summary>
    /// Raw enum casts kept in one place so every interaction in this file uses the same values.
    /// </summary>
    internal static class GraveCareTuning
    {
        /// <summary>
        /// Visual type returned by every definition here through IOverridesVisualType.
        /// </summary>
        internal const InteractionVisualTypes VisualType = InteractionVisualTypes.Trait;
        /// <summary>
        /// Jig slot the sim routes to, both before the first raking pass and before each later
        /// pass.
        /// </summary>
        internal const Slot RakeRouteSlot = (Slot)824351308;
        internal const ProductVersion RakeProductVersion = (ProductVersion)32768;
        /// <summary>
        /// Sent once after each pass that runs its full timed loop.
        /// </summary>
        internal const EventTypeId RakedLeavesEvent = (EventTypeId)1161;
        /// <summary>
        /// Hit type of the GameObjectHit that RakeGraveLeavesInteraction builds before pushing the
        /// rake.
        /// </summary>
        internal const GameObjectHitType RakeHitType = (GameObjectHitType)5;
        /// <summary>
        /// Chosen when the summon test succeeds; FailureStyle is used otherwise.
        /// </summary>
        internal const StyledNotification.NotificationStyle SuccessStyle = (StyledNotification.NotificationStyle)3;
        internal const StyledNotification.NotificationStyle FailureStyle = (StyledNotification.NotificationStyle)4;
    }

    /// <summary>
    /// Leaf rake that keeps working on one grave's leaf tiles, moving between tiles on its own
    /// instead of stopping after one spot.
    /// </summary>
    public sealed class GraveLeafRake : LeafPile.Rake
    {
        /// <summary>
        /// Created by RakeGraveLeavesInteraction with the terrain as target, so this definition is
        /// not what puts the grave menu entry up.
        /// </summary>
        public static readonly InteractionDefinition GraveSingleton = new GraveDefinition();

        [DoesntRequireTuning]
        private sealed class GraveDefinition : InteractionDefinition<Sim, GameObject, GraveLeafRake>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public InteractionVisualTypes GetVisualType { get { return GraveCareTuning.VisualType; } }

            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Сгребать листву", "Rake Leaves");
            }

            /// <summary>
            /// Only player-queued runs pass; any autonomous request is refused.
            /// </summary>
            public override bool Test(Sim actor, GameObject target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                return !isAutonomous && actor != null && target != null;
            }
        }

        /// <summary>
        /// Set by RakeGraveLeavesInteraction before queueing; when null, the first pass still runs
        /// but no further tile is looked for and the log shows -1 remaining.
        /// </summary>
        public Urnstone mGrave;
        /// <summary>
        /// Used only in log lines.
        /// </summary>
        public int mSector;
        /// <summary>
        /// Passed to Bootstrap with mGrave to list the tiles still holding leaves;
        /// RakeGraveLeavesInteraction fills it with just the selected grave.
        /// </summary>
        public List<Urnstone> mSectorGraves;

        /// <summary>
        /// Returns true only when the last pass that ran finished its timed loop and no further
        /// tile could be reached; a cancelled pass, a failed jig or first route, or an exception
        /// returns false.
        /// </summary>
        public override bool Run()
        {
            // Stays false if the loop never completes a pass, which is what Run returns after a
            // break.
            bool finished = false;
            try
            {
                if (!CreateAndPlaceJig())
                {
                    Bootstrap.Log("GRAVE_CARE NATIVE_RAKE JIG_FAIL");
                    return false;
                }
                // The first route goes to wherever CreateAndPlaceJig put the jig; later passes
                // reposition it in TryFindNextGraveLeafAndRoute.
                if (!Actor.RouteToSlot(mJig, GraveCareTuning.RakeRouteSlot, false, mJig.ObjectId))
                {
                    Bootstrap.Log("GRAVE_CARE NATIVE_RAKE ROUTE_FAIL");
                    return false;
                }

                // The state machine and actor are set up once and reused by every pass below.
                mCurrentStateMachine = StateMachineClient.Acquire(Actor, "LeafPile");
                SetActor("x", Actor);
                // Child-sized or adult-sized rake prop, chosen by the sim's age.
                string name = Actor.SimDescription.ChildOrBelow ? "accessoryRakeChild" : "accessoryRakeAdult";
                mRakeGuid = GlobalFunctions.CreateProp(name, GraveCareTuning.RakeProductVersion, Vector3.OutOfWorld, 0, Vector3.UnitZ);
                // If the prop can't be made, the animation still runs without a rake attached.
                if (mRakeGuid != ObjectGuid.InvalidObjectGuid)
                {
                    mCurrentStateMachine.SetPropActor("rake", mRakeGuid);
                }

                // Counts passes only for the log line.
                int pass = 0;
                // Each pass enters the state machine again, loops the rake animation for the base
                // rake time, then exits.
                do
                {
                    pass++;
                    BeginCommodityUpdates();
                    mCurrentStateMachine.EnterState("x", "Enter");
                    AnimateSim("Loop Rake");
                    // False means the timed loop ended early, for example on cancel.
                    finished = DoTimedLoop((float)LeafPile.kRakeTime);
                    AnimateSim("Exit");
                    // Commodity updates end with the pass result before the cancel check, so they
                    // are closed even on the break path.
                    EndCommodityUpdates(finished);
                    if (!finished)
                    {
                        break;
                    }

                    // Event and leaf removal happen only after a finished pass.
                    EventTracker.SendEvent(GraveCareTuning.RakedLeavesEvent, Actor);
                    RemoveLeavesFromArea();
                    // The remaining count calls Bootstrap again, so it shows tiles left after this
                    // pass's removal.
                    Bootstrap.Log("GRAVE_CARE NATIVE_RAKE PASS grave="
                        + (mGrave == null ? "null" : mGrave.ObjectId.ToString())
                        + " pass=" + pass.ToString(CultureInfo.InvariantCulture)
                        + " remaining=" + (mGrave == null ? "-1" : Bootstrap.GetGraveRakeSectorLeafTiles(mGrave, mSectorGraves).Count.ToString(CultureInfo.InvariantCulture))
                        + " sector=" + mSector.ToString(CultureInfo.InvariantCulture));
                }
                while (TryFindNextGraveLeafAndRoute());
                return finished;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("GRAVE_CARE NATIVE_RAKE", ex);
                return false;
            }
        }

        /// <summary>
        /// Chooses the leaf tile nearest the sim and moves the jig and sim there; any false stops
        /// the raking loop in Run.
        /// </summary>
        private bool TryFindNextGraveLeafAndRoute()
        {
            // A missing or destroyed grave ends the loop.
            if (mGrave == null || mGrave.HasBeenDestroyed)
            {
                return false;
            }
            List<LotLocation> leaves = Bootstrap.GetGraveRakeSectorLeafTiles(mGrave, mSectorGraves);
            if (leaves == null || leaves.Count == 0)
            {
                return false;
            }

            LotLocation simLoc = LotLocation.Invalid;
            // currentLotId is 0 when the sim's position gives no lot; then the level and room
            // filters below are skipped.
            ulong currentLotId = World.GetLotLocationAtFloor(Actor.Position, ref simLoc);
            LotLocation best = LotLocation.Invalid;
            int bestDist = int.MaxValue;
            // Closest by squared tile distance on X and Z; for example the sim at (3,4) and a tile
            // at (5,7) gives 2*2 + 3*3 = 13. Ties keep the first tile in list order.
            for (int i = 0; i < leaves.Count; i++)
            {
                LotLocation loc = leaves[i];
                // On a lot, tiles on another floor or in another room are passed over, so leaves
                // there are left for a later interaction.
                if (currentLotId != 0uL && loc.mLevel != simLoc.mLevel)
                {
                    continue;
                }
                if (currentLotId != 0uL && loc.mRoom != simLoc.mRoom)
                {
                    continue;
                }
                int dx = loc.mX - simLoc.mX;
                int dz = loc.mZ - simLoc.mZ;
                int dist = (dx * dx) + (dz * dz);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = loc;
                }
            }
            // Happens when every tile was filtered out by level or room.
            if (best == LotLocation.Invalid)
            {
                return false;
            }

            // The inherited lot id and location are set to the chosen tile before the jig moves,
            // so they refer to this tile during the next pass.
            mCurrentPuddleLotID = currentLotId;
            mCurrentPuddleLotLoc = best;
            Vector3 pos = Vector3.Invalid;
            World.GetWorldPosition(mCurrentPuddleLotID, best, ref pos);
            if (!TryPlaceJig(pos))
            {
                return false;
            }
            // The pass after this one runs only if the sim reaches the jig's slot.
            return Actor.RouteToSlot(mJig, GraveCareTuning.RakeRouteSlot, false, mJig.ObjectId);
        }
    }

    /// <summary>
    /// Grave menu entry that finds where raking should start and queues the GraveLeafRake that does
    /// the work.
    /// </summary>
    public class RakeGraveLeavesInteraction : Interaction<Sim, Urnstone>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : InteractionDefinition<Sim, Urnstone, RakeGraveLeavesInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public InteractionVisualTypes GetVisualType { get { return GraveCareTuning.VisualType; } }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Сгребать листву", "Rake Leaves");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Unlike GraveLeafRake's own test, this also asks Bootstrap whether the grave can
                // be raked.
                return !isAutonomous && actor != null && target != null && Bootstrap.CanRakeGraveLeaves(target);
            }
        }

        /// <summary>
        /// Returns whether the rake was queued, not whether any leaves were raked.
        /// </summary>
        public override bool Run()
        {
            try
            {
                List<LotLocation> leaves = Bootstrap.GetGraveLeafTiles(Target);
                // No leaf tiles around the grave means nothing is queued.
                if (leaves == null || leaves.Count == 0)
                {
                    return false;
                }

                int sector = 0;
                List<Urnstone> sectorGraves;
                // Its result is not checked; sector keeps 0 unless the call sets it.
                Bootstrap.TryGetGraveRakeSector(Target, out sector, out sectorGraves);
                // The rake receives a list holding only the selected grave, matching the
                // mode=SELECTED_ONLY tag in the log line below.
                List<Urnstone> sectorResult = new List<Urnstone>();
                sectorResult.Add(Target);
                Lot currentLot = LotManager.GetLotAtPoint(Target.Position);
                string graveKind = "UNKNOWN";
                Bootstrap.TryGetSeasonalHumanGraveKind(Target, out graveKind);
                Bootstrap.Log("GRAVE_CARE RAKE LOT grave=" + Target.ObjectId
                    + " type=" + graveKind
                    + " lot=" + (currentLot != null ? currentLot.LotId.ToString(CultureInfo.InvariantCulture) : "null")
                    + " world=" + (currentLot != null && currentLot.IsWorldLot ? "1" : "0")
                    + " tiles=" + leaves.Count.ToString(CultureInfo.InvariantCulture)
                    + " sector=" + sector.ToString(CultureInfo.InvariantCulture)
                    + " sectorGraves=" + sectorResult.Count.ToString(CultureInfo.InvariantCulture)
                    + " mode=SELECTED_ONLY");

                // Targets the terrain rather than the grave, matching the base rake's terrain
                // target.
                GraveLeafRake rake = GraveLeafRake.GraveSingleton.CreateInstance(Terrain.Singleton, Actor, GetPriority(), Autonomous, CancellableByPlayer) as GraveLeafRake;
                if (rake == null)
                {
                    Bootstrap.Log("GRAVE_CARE NATIVE_RAKE CREATE_FAIL");
                    return false;
                }
                GameObjectHit hit = new GameObjectHit(GraveCareTuning.RakeHitType);
                Vector3 nearestPoint = Vector3.Invalid;
                ulong gravePresenceLotId = 0uL;
                LotLocation graveFrontLoc;
                LotLocation graveCellLoc;
                Vector3 graveFrontPos;
                Vector3 graveCellPos;
                // The lot id from this call is needed to turn leaf tiles into world positions
                // below; without it nothing is queued.
                if (!Bootstrap.TryGetGraveCareCells(Target, out gravePresenceLotId, out graveFrontLoc, out graveCellLoc, out graveFrontPos, out graveCellPos))
                {
                    return false;
                }
                // Picks the tile whose world position is closest to the grave on X and Z, compared
                // by squared distance; for example offsets of 1 and 2 give 5 and beat offsets of 2
                // and 2, which give 8.
                float nearestDistance = float.MaxValue;
                for (int p = 0; p < leaves.Count; p++)
                {
                    Vector3 candidate = Vector3.Invalid;
                    World.GetWorldPosition(gravePresenceLotId, leaves[p], ref candidate);
                    float dx = candidate.x - Target.Position.x;
                    float dz = candidate.z - Target.Position.z;
                    float d = (dx * dx) + (dz * dz);
                    if (d < nearestDistance)
                    {
                        nearestDistance = d;
                        nearestPoint = candidate;
                    }
                }
                // The hit point tells the rake where to start; it is the grave-nearest tile, while
                // later passes use the sim-nearest tile.
                hit.mPoint = nearestPoint;
                rake.Hit = hit;
                rake.mGrave = Target;
                rake.mSector = sector;
                rake.mSectorGraves = sectorResult;
                // Queued as a continuation of this interaction, so the rake runs right after it in
                // the sim's queue.
                bool pushed = Actor.InteractionQueue.TryPushAsContinuation(this, rake);
                Bootstrap.Log("GRAVE_CARE NATIVE_RAKE QUEUE pushed=" + (pushed ? "1" : "0") + " point=" + nearestPoint.ToString() + " sector=" + sector.ToString(CultureInfo.InvariantCulture));
                return pushed;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("GRAVE_CARE RAKE_QUEUE", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Immediate interaction that asks Bootstrap to clear weeds on the selected grave and tells the
    /// player when that fails.
    /// </summary>
    public class CleanGraveWeedsInteraction : ImmediateInteraction<Sim, Urnstone>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, CleanGraveWeedsInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public InteractionVisualTypes GetVisualType { get { return GraveCareTuning.VisualType; } }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Прополоть сорняки", "Pull Weeds");
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Offered only to the player, and only while Bootstrap reports weeds on the grave.
                return !isAutonomous && actor != null && target != null && Bootstrap.HasGraveWeeds(target);
            }
        }

        public override bool Run()
        {
            string reason;
            // Bootstrap sets reason; the player is told only when cleaning failed and a reason was
            // given.
            bool cleaned = Bootstrap.CleanGraveWeeds(Actor, Target, out reason);
            // A failure with an empty reason returns false without any message.
            if (!cleaned && !string.IsNullOrEmpty(reason))
            {
                Bootstrap.ReportAfterlifePlayerAction(
                    AfterlifeText.Detail("Уход за могилой", "Grave care"),
                    false,
                    reason,
                    AfterlifeText.Detail("Не удалось убрать сорняки. Проверьте, свободен ли подход к могиле.", "Could not clear the weeds. Check that the grave is accessible."));
            }
            return cleaned;
        }
    }

    /// <summary>
    /// Diagnostics-only action that runs Bootstrap's ghost summon test on a grave and shows the
    /// result in a notification.
    /// </summary>
    public class SummonGhostFromGraveInteraction : ImmediateInteraction<Sim, Urnstone>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : ImmediateInteractionDefinition<Sim, Urnstone, SummonGhostFromGraveInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public InteractionVisualTypes GetVisualType { get { return GraveCareTuning.VisualType; } }

            public override string[] GetPath(bool isFemale)
            {
                // Places the entry under nested diagnostic submenus built by Bootstrap.MenuPath.
                return Bootstrap.MenuPath(new string[] { "Диагностика...", "Призраки..." });
            }

            public override string GetInteractionName(Sim actor, Urnstone target, InteractionObjectPair interaction)
            {
                return "Вызвать призрака";
            }

            public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Checked here and again in Run, so turning diagnostics off after the menu opens
                // still blocks the action.
                if (!Bootstrap.AfterlifeDiagnosticsEnabled)
                {
                    return false;
                }
                if (isAutonomous || actor == null || target == null || target.HasBeenDestroyed)
                {
                    return false;
                }
                // Any exception while reading the dead sim's description hides the entry instead
                // of breaking the menu.
                try
                {
                    SimDescription sim = target.DeadSimsDescription;
                    return sim != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        public override bool Run()
        {
            if (!Bootstrap.AfterlifeDiagnosticsEnabled)
            {
                return false;
            }
            string reason;
            // The reason text goes into the notification whether the test passed or failed.
            bool ok = Bootstrap.TestSummonGhostFromGrave(Actor, Target, out reason);
            // A failed notification is ignored so the return value still reflects the summon
            // result.
            try
            {
                StyledNotification.Show(new StyledNotification.Format("Afterlife: " + reason,
                    ok ? GraveCareTuning.SuccessStyle : GraveCareTuning.FailureStyle));
            }
            catch
            {
            }
            return ok;
        }
    }

    /// <summary>
    /// Routes a spirit sim toward another sim and always reports the routing result back to
    /// Bootstrap once routing has started.
    /// </summary>
    public class SpiritVisitFollowInteraction : Interaction<Sim, Sim>
    {
        public static readonly InteractionDefinition Singleton = new Definition();

        [DoesntRequireTuningAttribute]
        private sealed class Definition : InteractionDefinition<Sim, Sim, SpiritVisitFollowInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
            public InteractionVisualTypes GetVisualType { get { return GraveCareTuning.VisualType; } }

            public override string GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction)
            {
                return AfterlifeText.Player("Afterlife: следовать за связанным симом", "Afterlife: Follow the Bonded Sim");
            }

            public override bool Test(Sim actor, Sim target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
            {
                // Autonomous requests are allowed here, unlike the grave interactions.
                return actor != null && target != null && !actor.HasBeenDestroyed && !target.HasBeenDestroyed;
            }
        }

        public override bool Run()
        {
            // The world-closing check runs only here, not in Test; an early return skips both the
            // begin log and the finish report.
            if (Bootstrap.IsAfterlifeWorldClosing || Actor == null || Target == null || Actor.HasBeenDestroyed || Target.HasBeenDestroyed)
            {
                return false;
            }
            bool routeOk = false;
            bool reset = false;
            Bootstrap.LogSpiritNativeStage("FOLLOW", "BEGIN", Actor, Target);
            try
            {
                int actorRoom = Actor.RoomId;
                int targetRoom = Target.RoomId;
                // In different rooms the sim is routed close, between 0.75 and 1.25 from the
                // target; in the same room it stops between 1.75 and 4.
                if (actorRoom != targetRoom)
                {
                    routeOk = Actor.RouteToObjectRadialRange(Target, 0.75f, 1.25f);
                }
                else
                {
                    routeOk = Actor.RouteToObjectRadialRange(Target, 1.75f, 4f);
                }
                return routeOk;
            }
            catch (ResetException)
            {
                reset = true;
                throw;
            }
            catch (Exception ex)
            {
                Bootstrap.LogException("SPIRIT_BOND DIRECT_FOLLOW_INTERACTION", ex);
                return false;
            }
            finally
            {
                // Called on success, failure, exception and reset alike, with routeOk still false
                // unless a route call returned true.
                Bootstrap.OnSpiritFollowRouteFinished(Actor, Target, routeOk, reset);
            }
        }
    }
}
