/*
 * Chooses and prepares targets for shared activities between a living sim and a ghost: seats and
 * lighting at a fire pit, and the weather activities (rain walks, puddles, snowmen, igloos,
 * snowball fights, skating, snow angels). For weather, CanOfferSpiritWeather and
 * SpiritWeatherMenuConditions gate the menu through SpiritWeatherPolicy.
 * PrepareSpiritWeatherTarget later picks a place, either on ice through FindSpiritWeatherIce or on
 * the ground through FindSpiritWeatherGroundPair, and may create a snowman, igloo or fight area
 * there. Every candidate spot is checked by running the game's own interaction Test for each sim
 * via TestSpiritWeatherNative. Results are written into the shared state's Target, HitType,
 * LivingPoint, GhostPoint, IcePond and NewConstruction fields.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Environment;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Seasons;
using Sims3.SimIFace;
using Sims3.SimIFace.Enums;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Finds a fire pit chair for the living sim or the ghost. It first reuses that sim's own
        /// reservation if the chair still exists and is still parented to this fire pit. Otherwise
        /// it takes the nearest free chair, or adds one if none is free. It then reserves the chair
        /// on the fire pit and records it in the owner's slot for that sim. Returns null when the
        /// target is not a live FirePit or the actor is neither of the owner's two sims.
        /// </summary>
        static GameObject ReserveSpiritLeisureFireSeat(SpiritSharedLeisureState owner, Sim actor)
        {
            FirePit fireplace = owner == null ? null : owner.Target as FirePit;
            if (fireplace == null || fireplace.HasBeenDestroyed || (actor != owner.Living && actor != owner.Ghost)) return null;
            bool ghostSlot = actor == owner.Ghost;
            GameObject existing = ghostSlot ? owner.GhostFireChair : owner.LivingFireChair;
            bool alreadyReserved = ghostSlot ? owner.GhostFireChairReserved : owner.LivingFireChairReserved;
            // A reserved chair that was destroyed or moved off this fire pit falls through to a
            // fresh search rather than being returned.
            if (alreadyReserved && existing != null && !existing.HasBeenDestroyed && existing.Parent == fireplace) return existing;

            // The partner's recorded chair is excluded so that the two sims never pick the same
            // seat.
            GameObject opposite = ghostSlot ? owner.LivingFireChair : owner.GhostFireChair;
            GameObject chair = null;
            float bestDistance = float.MaxValue;
            foreach (GameObject candidate in fireplace.GetChairs())
            {
                // Any referrer, user or contained actor on a chair means it is occupied, so it is
                // skipped.
                if (candidate == null || candidate == opposite || candidate.HasBeenDestroyed || candidate.Parent != fireplace || candidate.GetReferrersUsersAndContainedActors().Count != 0) continue;
                if (fireplace.mFreeChairsReserved != null && fireplace.mFreeChairsReserved.Contains(candidate)) continue;
                // Squared distance is enough here because it is only compared, so no square root
                // is taken.
                float distance = (candidate.Position - actor.Position).LengthSqr();
                if (distance < bestDistance) { chair = candidate; bestDistance = distance; }
            }
            // A new chair is added only when no existing chair qualified and the fire pit reports
            // room for one.
            if (chair == null && fireplace.HasRoomForAnotherChair()) chair = fireplace.AddFreeChair();
            // The added chair goes through the same checks as the others, since AddFreeChair may
            // return null or an unsuitable object.
            if (chair == null || chair == opposite || chair.HasBeenDestroyed || chair.Parent != fireplace) return null;

            // The reservation is held both on the fire pit and in the owner's slot;
            // ReleaseSpiritLeisureFireSeat undoes both.
            fireplace.ReserveChair(chair);
            if (ghostSlot) { owner.GhostFireChair = chair; owner.GhostFireChairReserved = true; }
            else { owner.LivingFireChair = chair; owner.LivingFireChairReserved = true; }
            Log("SPIRIT_LEISURE FirePit SEAT_RESERVED actor=" + SpiritVisitSimId(actor) + " chair=" + chair.ObjectId);
            return chair;
        }

        /// <summary>
        /// The slot's reserved flag is cleared before the chair is unreserved. A repeated call
        /// therefore returns early at the flag check and never unreserves twice.
        /// </summary>
        internal static void ReleaseSpiritLeisureFireSeat(SpiritSharedLeisureState owner, Sim actor)
        {
            if (owner == null || actor == null || (actor != owner.Living && actor != owner.Ghost)) return;
            bool ghostSlot = actor == owner.Ghost;
            bool reserved = ghostSlot ? owner.GhostFireChairReserved : owner.LivingFireChairReserved;
            if (!reserved) return;
            GameObject chair = ghostSlot ? owner.GhostFireChair : owner.LivingFireChair;
            if (ghostSlot) owner.GhostFireChairReserved = false;
            else owner.LivingFireChairReserved = false;
            FirePit fireplace = owner.Target as FirePit;
            // While sAfterlifeWorldClosing is set, or once the fire pit is gone, the fire pit is
            // not touched; the owner's flag is already cleared either way.
            if (!sAfterlifeWorldClosing && fireplace != null && !fireplace.HasBeenDestroyed && chair != null)
            {
                // ResetException is rethrown so a script reset still propagates, while any other
                // failure is only logged and the release never throws.
                try { fireplace.UnreserveChair(chair); }
                catch (ResetException) { throw; }
                catch (Exception ex) { LogException("SPIRIT_LEISURE FirePit SEAT_RELEASE", ex); }
            }
        }

        /// <summary>
        /// Runs the game's LightFire interaction on the fire pit as a user-directed action, after
        /// registering it in the owner's Owned list and applying the shared tuning. It succeeds
        /// only if the interaction finishes successfully and the fire is actually lit afterwards.
        /// root.Lighting exposes the running instance only while it runs; the finally block clears
        /// it even when an exception occurs.
        /// </summary>
        internal static bool RunSpiritLeisureFireLight(SpiritLeisureFireLight root)
        {
            InteractionInstance lighting = Sims3.Gameplay.Objects.Fireplaces.Fireplace.LightFire.Singleton.CreateInstance(root.Target, root.Actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
            root.Lighting = lighting;
            root.Owner.Owned.Add(lighting);
            ApplySpiritSharedGameTuning(lighting, false);
            try { return lighting.RunInteraction() && root.Target.IsLit; }
            finally { root.Lighting = null; }
        }

        /// <summary>
        /// Keeps the actor idling at the fire in one-second waits for as long as the run stays
        /// ready, the actor stays on the target and the fire stays lit. Both an exit reason and the
        /// loop ending, for example when the fire goes out, return success unless the action was
        /// cancelled.
        /// </summary>
        internal static bool RunSpiritLeisureFireWait(SpiritLeisureFireWait action)
        {
            if (!SpiritLeisureOnTarget(action.Actor, action.Owner)) return false;
            action.Actor.PostureIdle();
            while (SpiritLeisureRunReady(action.Owner, action) && SpiritLeisureOnTarget(action.Actor, action.Owner) && ((FirePit)action.Owner.Target).IsLit)
            {
                // WaitForExitReason returns true when an exit reason arrived within the one-second
                // wait, which ends the wait early.
                if (action.Actor.WaitForExitReason(1f, ExitReason.Default)) return !action.Cancelled;
            }
            return !action.Cancelled;
        }

        static void AddSpiritWeatherInteractions(Sim sim)
        {
            foreach (InteractionDefinition definition in SpiritWeatherTogetherInteraction.Definitions) AddInteraction(sim, definition);
        }

        /// <summary>
        /// Maps the activity kind to its menu label. Any value without a named case, including
        /// SnowAngels, gets the snow angels label.
        /// </summary>
        internal static string SpiritWeatherName(int kind)
        {
            SpiritSharedKind value = (SpiritSharedKind)kind;
            switch (value)
            {
                case SpiritSharedKind.RainWalk: return AfterlifeText.Detail("Погулять под дождём вместе", "Walk in the Rain Together");
                case SpiritSharedKind.Puddles: return AfterlifeText.Detail("Попрыгать в лужах вместе", "Splash in Puddles Together");
                case SpiritSharedKind.Snowman: return AfterlifeText.Detail("Слепить снеговика вместе", "Build a Snowman Together");
                case SpiritSharedKind.Igloo: return AfterlifeText.Detail("Построить иглу вместе", "Build an Igloo Together");
                case SpiritSharedKind.Snowballs: return AfterlifeText.Detail("Играть в снежки вместе", "Have a Snowball Fight Together");
                case SpiritSharedKind.IceSkate: return AfterlifeText.Detail("Кататься на коньках вместе", "Ice Skate Together");
                default: return AfterlifeText.Detail("Сделать снежных ангелов рядом", "Make Snow Angels Side by Side");
            }
        }

        internal static bool CanOfferSpiritWeather(Sim living, Sim ghost, int kind)
        {
            // Kinds outside the numeric range from RainWalk to SnowAngels are rejected, as is
            // every kind when EP8 is not installed. These cheap checks run before any sim is
            // examined.
            if (kind < (int)SpiritSharedKind.RainWalk || kind > (int)SpiritSharedKind.SnowAngels || !GameUtils.IsInstalled(ProductVersion.EP8)) return false;
            // Both sims must pass the general shared-activity rule, must be different sims, must
            // be human and must be child or older. Only then are the weather conditions for the
            // kind checked.
            if (!CanOfferSpiritSharedActivity(living, ghost) || living == ghost) return false;
            if (!living.SimDescription.IsHuman || !ghost.SimDescription.IsHuman) return false;
            if (!living.SimDescription.ChildOrAbove || !ghost.SimDescription.ChildOrAbove) return false;
            return SpiritWeatherMenuConditions(living, kind);
        }

        /// <summary>
        /// Collects the weather flags that SpiritWeatherPolicy needs. The costly puddle and ice
        /// scans run only for the kind that needs them, so for every other kind those flags stay
        /// false.
        /// </summary>
        static bool SpiritWeatherMenuConditions(Sim living, int kind)
        {
            bool raining = SpiritWeatherRaining(),
                 winter = SeasonsManager.CurrentSeason == Season.Winter,
                 heavySnow = SeasonsManager.CurrentSnowLevel == SnowLevel.Heavy,
                 minimumPuddles = false, iceNearby = false;
            Lot lot = SpiritSharedPhysicalLot(living);
            if (kind == (int)SpiritSharedKind.Puddles && raining && lot != null)
            {
                // A throwaway SplashInPuddle instance is created only to ask the game for valid
                // puddle tiles around the living sim.
                Vector3[] tiles = new Terrain.SplashInPuddle().GetValidTiles(lot.LotId, living.Position);
                int count = 0;
                if (tiles != null)
                    foreach (Vector3 point in tiles)
                        if ((point - living.Position).LengthSqr() <= 900f && SpiritWeatherOutdoorPoint(point, lot)) minimumPuddles = ++count >= 2;
            }
            if (kind == (int)SpiritSharedKind.IceSkate && winter)
            {
                // Any frozen pond is enough. Otherwise a rink on the same lot needs at least two
                // free skater places; a rink with 6 places and 5 skaters leaves 1 and does not
                // count.
                iceNearby = PondManager.ArePondsFrozen();
                if (!iceNearby) foreach (SkatingRink rink in Queries.GetObjects<SkatingRink>()) if (rink != null && !rink.HasBeenDestroyed && !rink.InInventory && rink.IsIceRink && SpiritSharedPhysicalLot(rink) == lot && rink.MaxSkatersTotal - rink.GetTotalNumberOfSkaters() >= 2) { iceNearby = true; break; }
            }
            return SpiritWeatherPolicy.MenuAllowed(kind, GameUtils.IsInstalled(ProductVersion.EP8), raining, winter, heavySnow, minimumPuddles, iceNearby);
        }

        static bool SpiritWeatherRaining()
        {
            PrecipitationIntensity intensity;
            return SeasonsManager.IsRaining(out intensity);
        }

        /// <summary>
        /// Re-checks conditions during the activity without rescanning puddles. Ice counts when the
        /// target is an ice rink and either it is not a pond (IcePond is null) or ponds are still
        /// frozen.
        /// </summary>
        static bool SpiritWeatherConditions(SpiritSharedWeatherState state)
        {
            ISkatableObject rink = state.Target as ISkatableObject;
            bool ice = rink != null && rink.IsIceRink && (state.IcePond == null || PondManager.ArePondsFrozen());
            return SpiritWeatherPolicy.Conditions(state.Kind, GameUtils.IsInstalled(ProductVersion.EP8), SpiritWeatherRaining(), SeasonsManager.CurrentSnowLevel == SnowLevel.Heavy, ice);
        }

        /// <summary>
        /// Gives the game's own interaction for each kind, used both to test candidate points and
        /// as the native action. The snowman and snowball cases build a new definition on every
        /// call.
        /// </summary>
        static InteractionDefinition SpiritWeatherNativeDefinition(SpiritSharedKind kind)
        {
            switch (kind)
            {
                case SpiritSharedKind.RainWalk: return Terrain.GoHere.SameLotSingleton;
                case SpiritSharedKind.Puddles: return Terrain.SplashInPuddle.Singleton;
                case SpiritSharedKind.Snowman: return new Snowman.MakeSnowman.Definition(Snowman.SnowmanType.Baby, false, false);
                case SpiritSharedKind.Igloo: return Terrain.MakeIgloo.Singleton;
                case SpiritSharedKind.Snowballs: return new SnowWaterFight.PlayWith.Definition(SnowWaterFight.BallFightType.Snow);
                case SpiritSharedKind.IceSkate: return SkatingRink.Skate.Singleton;
                default: return SnowAngel.MakeSnowAngel.Singleton;
            }
        }

        /// <summary>
        /// Builds user-directed parameters whose hit carries the chosen point. An object id is
        /// added only for GameObject hits, so terrain and pond hits carry just the point.
        /// </summary>
        static InteractionInstanceParameters SpiritWeatherParameters(InteractionDefinition definition, IGameObject target, Sim actor, Vector3 point, GameObjectHitType hitType)
        {
            GameObjectHit hit = new GameObjectHit(hitType);
            hit.mPoint = point;
            if (hitType == GameObjectHitType.GameObject && target != null) hit.mId = target.ObjectId.Value;
            return new InteractionInstanceParameters(new InteractionObjectPair(definition, target), actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true, hit);
        }

        /// <summary>
        /// Asks the game's Test whether this sim could run the interaction at that point. Anything
        /// other than Pass, including a greyed-out result, counts as rejected and is logged with
        /// the definition type and point.
        /// </summary>
        static bool TestSpiritWeatherNative(InteractionDefinition definition, IGameObject target, Sim actor, Vector3 point, GameObjectHitType hitType)
        {
            if (definition == null || target == null || actor == null || actor.HasBeenDestroyed) return false;
            InteractionInstanceParameters parameters = SpiritWeatherParameters(definition, target, actor, point, hitType);
            GreyedOutTooltipCallback tooltip = null;
            InteractionTestResult result = definition.Test(ref parameters, ref tooltip);
            if (result != InteractionTestResult.Pass) Log("SPIRIT_WEATHER NATIVE_TEST_REJECTED actor=" + SpiritVisitSimId(actor) + " type=" + definition.GetType().FullName + " result=" + result + " point=" + point);
            return result == InteractionTestResult.Pass;
        }

        /// <summary>
        /// The point's height is taken from the terrain at the new x and z, not from the centre's
        /// height.
        /// </summary>
        static Vector3 SpiritWeatherGroundPoint(Vector3 center, float x, float z)
        {
            Vector3 point = new Vector3(center.x + x, center.y, center.z + z);
            point.y = World.GetTerrainHeight(point.x, point.z);
            return point;
        }

        /// <summary>
        /// A point qualifies only if it lies on the given lot, is outside, and its terrain has
        /// neither the Water nor the WaterForRain flag. A null lot always fails.
        /// </summary>
        static bool SpiritWeatherOutdoorPoint(Vector3 point, Lot lot)
        {
            TerrainType terrain = World.GetTerrainType(point);
            return lot != null && LotManager.GetLotAtPoint(point) == lot && World.IsPositionOutside(point) && (terrain & (TerrainType.Water | TerrainType.WaterForRain)) == TerrainType.None;
        }

        /// <summary>
        /// Keeps the nearest 48 puddle tiles within 30 units that are outdoors on the lot, tests
        /// each tile for both sims, then pairs one living tile with one ghost tile. A pair must be
        /// between about 1.18 and 5 units apart (squared 1.4 to 25), and the pair with the smallest
        /// sum of squared walking distances wins.
        /// </summary>
        static bool FindSpiritWeatherPuddles(SpiritSharedWeatherState state)
        {
            Terrain.SplashInPuddle splash = new Terrain.SplashInPuddle();
            Vector3[] tiles = splash.GetValidTiles(state.Lot.LotId, state.Living.Position);
            if (tiles == null) return false;
            List<Vector3> candidates = new List<Vector3>();
            foreach (Vector3 point in tiles)
            {
                if ((point - state.Living.Position).LengthSqr() > 900f || !SpiritWeatherOutdoorPoint(point, state.Lot)) continue;
                int i = 0;
                while (i < candidates.Count && (candidates[i] - state.Living.Position).LengthSqr() < (point - state.Living.Position).LengthSqr()) i++;
                // A point whose insertion index is 48 is farther than every kept point and is
                // dropped. Inserting earlier can push the count to 49, and the farthest point is
                // then removed.
                if (i < 48) { candidates.Insert(i, point); if (candidates.Count > 48) candidates.RemoveAt(48); }
            }
            List<Vector3> living = new List<Vector3>();
            List<Vector3> ghost = new List<Vector3>();
            foreach (Vector3 point in candidates)
            {
                if (TestSpiritWeatherNative(Terrain.SplashInPuddle.Singleton, Terrain.Singleton, state.Living, point, GameObjectHitType.Terrain)) living.Add(point);
                if (TestSpiritWeatherNative(Terrain.SplashInPuddle.Singleton, Terrain.Singleton, state.Ghost, point, GameObjectHitType.Terrain)) ghost.Add(point);
            }
            float bestScore = float.MaxValue; bool found = false;
            // With at most 48 tiles per sim, this pairing loop checks at most 2304 pairs.
            foreach (Vector3 first in living) foreach (Vector3 second in ghost)
            {
                Vector3 separation = first - second;
                float separationSqr = separation.LengthSqr();
                if (separationSqr < 1.4f || separationSqr > 25f) continue;
                float score = (first - state.Living.Position).LengthSqr() + (second - state.Ghost.Position).LengthSqr();
                // Because the comparison is ≥, the first pair found keeps a tied score.
                if (score >= bestScore) continue;
                state.LivingPoint = first; state.GhostPoint = second; bestScore = score; found = true;
            }
            return found;
        }

        static bool FindSpiritWeatherGroundPair(SpiritSharedWeatherState state)
        {
            SpiritSharedKind kind = (SpiritSharedKind)state.Kind;
            if (kind == SpiritSharedKind.Puddles) return FindSpiritWeatherPuddles(state);
            InteractionDefinition definition = SpiritWeatherNativeDefinition(kind);
            // Searches three rings around the living sim, with wider rings for the rain walk, in 8
            // directions 45 degrees apart, and returns the first spot that passes. Inner rings are
            // therefore preferred. Each WalkLeg shifts the start by two slots, which is a 90
            // degree turn, so later legs head elsewhere.
            float[] radii = kind == SpiritSharedKind.RainWalk ? new float[] { 8f, 12f, 18f } : new float[] { 3f, 6f, 12f };
            Vector3 center = state.Living.Position;
            for (int ring = 0; ring < radii.Length; ring++)
                for (int slot = 0; slot < 8; slot++)
                {
                    double angle = (slot + state.WalkLeg * 2) * Math.PI / 4d;
                    Vector3 livingPoint = SpiritWeatherGroundPoint(center, radii[ring] * (float)Math.Cos(angle), radii[ring] * (float)Math.Sin(angle));
                    // The ghost's point sits 3 units from the living point, at right angles to the
                    // ring direction. At angle 0 with radius 8, the living point is the centre
                    // plus (8, 0) and the ghost point is the centre plus (8, 3) in x and z.
                    Vector3 ghostPoint = SpiritWeatherGroundPoint(livingPoint, -3f * (float)Math.Sin(angle), 3f * (float)Math.Cos(angle));
                    if (!SpiritWeatherOutdoorPoint(livingPoint, state.Lot) || !SpiritWeatherOutdoorPoint(ghostPoint, state.Lot)) continue;
                    if (!TestSpiritWeatherNative(definition, Terrain.Singleton, state.Living, livingPoint, GameObjectHitType.Terrain)) continue;
                    // Only snow angels and rain walks test the ghost at its own offset point.
                    // Other kinds test the ghost at the living point, where both sims share one
                    // spot.
                    if (!TestSpiritWeatherNative(definition, Terrain.Singleton, state.Ghost, (kind == SpiritSharedKind.SnowAngels || kind == SpiritSharedKind.RainWalk) ? ghostPoint : livingPoint, GameObjectHitType.Terrain)) continue;
                    state.LivingPoint = livingPoint; state.GhostPoint = ghostPoint; return true;
                }
            return false;
        }

        /// <summary>
        /// Prefers the nearest ice rink on the lot that has two free skater places and that both
        /// sims may skate on. Failing that, and only if ponds are frozen, it probes 48 points on 3
        /// rings (12, 30 and 60 units) in 16 directions 22.5 degrees apart.
        /// </summary>
        static bool FindSpiritWeatherIce(SpiritSharedWeatherState state)
        {
            GameObject bestRink = null; float bestDistance = float.MaxValue;
            foreach (SkatingRink rink in Queries.GetObjects<SkatingRink>())
            {
                if (rink == null || !rink.IsIceRink || rink.HasBeenDestroyed || rink.InInventory || SpiritSharedPhysicalLot(rink) != state.Lot || rink.MaxSkatersTotal - rink.GetTotalNumberOfSkaters() < 2) continue;
                if (!TestSpiritWeatherNative(SkatingRink.Skate.Singleton, rink, state.Living, rink.Position, GameObjectHitType.GameObject) || !TestSpiritWeatherNative(SkatingRink.Skate.Singleton, rink, state.Ghost, rink.Position, GameObjectHitType.GameObject)) continue;
                float distance = (rink.Position - state.Living.Position).LengthSqr();
                if (distance < bestDistance) { bestRink = rink; bestDistance = distance; }
            }
            if (bestRink != null) { state.Target = bestRink; state.HitType = GameObjectHitType.GameObject; state.LivingPoint = state.GhostPoint = bestRink.Position; return true; }
            if (!PondManager.ArePondsFrozen()) return false;
            for (int ring = 0; ring < 3; ring++)
                for (int slot = 0; slot < 16; slot++)
                {
                    double angle = slot * Math.PI / 8d;
                    float radius = ring == 0 ? 12f : ring == 1 ? 30f : 60f;
                    Vector3 point = SpiritWeatherGroundPoint(state.Living.Position, radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle));
                    IPond pond = PondManager.GetPondAtPoint(point);
                    // The pond's water height replaces the terrain height before both sims are
                    // tested with the pond's IceSkateHere interaction.
                    if (pond == null || !SpiritWeatherPondSurface(pond, ref point) || !TestSpiritWeatherNative(PondManager.IceSkateHere.Singleton, Terrain.Singleton, state.Living, point, GameObjectHitType.IcePond) || !TestSpiritWeatherNative(PondManager.IceSkateHere.Singleton, Terrain.Singleton, state.Ghost, point, GameObjectHitType.IcePond)) continue;
                    SkatableTerrain terrain = pond.GetSkatableTerrainForActor(state.Living, point, true);
                    // The pond's skatable area at that point must also have two free places and
                    // must pass the Skate test for both sims.
                    if (terrain == null || terrain.HasBeenDestroyed || terrain.MaxSkatersTotal - terrain.GetTotalNumberOfSkaters() < 2 || !TestSpiritWeatherNative(SkatingRink.Skate.Singleton, terrain, state.Living, point, GameObjectHitType.IcePond) || !TestSpiritWeatherNative(SkatingRink.Skate.Singleton, terrain, state.Ghost, point, GameObjectHitType.IcePond)) continue;
                    state.Target = terrain; state.IcePond = pond; state.LivingPoint = state.GhostPoint = point; state.HitType = GameObjectHitType.IcePond; return true;
                }
            return false;
        }

        /// <summary>
        /// Reads the pond's water height into point.y. A WorldPond is looked up with lot id 0 and a
        /// LotPond with its current lot's id; any other pond, or a LotPond without a lot, fails.
        /// </summary>
        static bool SpiritWeatherPondSurface(IPond pond, ref Vector3 point)
        {
            PondInfo info = PondInfo.Invalid;
            WorldPond world = pond as WorldPond;
            LotPond lot = pond as LotPond;
            bool found = world != null ? World.GetPondInfo(world.mWorldPondId, 0UL, ref info) : lot != null && lot.LotCurrent != null && World.GetPondInfo(lot.mPondId, lot.LotCurrent.LotId, ref info);
            if (!found) return false;
            point.y = info.mfWaterHeight;
            return true;
        }

        /// <summary>
        /// Skating goes straight to the ice search. Other kinds start on the terrain, find a ground
        /// pair, and for snowman, igloo and snowballs create an object at the living point that
        /// becomes the target.
        /// </summary>
        static bool PrepareSpiritWeatherTarget(SpiritSharedWeatherState state)
        {
            SpiritSharedKind kind = (SpiritSharedKind)state.Kind;
            if (kind == SpiritSharedKind.IceSkate) return FindSpiritWeatherIce(state);
            state.Target = Terrain.Singleton; state.HitType = GameObjectHitType.Terrain;
            if (!FindSpiritWeatherGroundPair(state)) return false;
            if (kind == SpiritSharedKind.Snowman)
            {
                Snowman snowman;
                // The living sim's LuckyDog trait is passed on to the game's snowman placement.
                if (!Snowman.MakeSnowman.CreateAndPlaceSnowman(Snowman.SnowmanType.Baby, state.LivingPoint, state.Living.ForwardVector, out snowman, state.Living.HasTrait(TraitNames.LuckyDog))) return false;
                state.Target = snowman; state.NewConstruction = true;
            }
            else if (kind == SpiritSharedKind.Igloo)
            {
                Terrain.MakeIgloo tracker = new Terrain.MakeIgloo();
                InteractionInstanceParameters parameters = SpiritWeatherParameters(Terrain.MakeIgloo.Singleton, Terrain.Singleton, state.Living, state.LivingPoint, state.HitType);
                // Initialising the tracker with the living point's parameters lets
                // CreateAndPlaceIgloo place the igloo there. Its hidden flags are then cleared so
                // it shows.
                tracker.Init(ref parameters);
                if (!tracker.CreateAndPlaceIgloo()) return false;
                state.Target = tracker.mIgloo as GameObject; state.NewConstruction = true;
                if (state.Target != null) state.Target.SetHiddenFlags(HiddenFlags.Nothing);
            }
            else if (kind == SpiritSharedKind.Snowballs)
            {
                SnowWaterFight.PlayWith.Definition definition = new SnowWaterFight.PlayWith.Definition(SnowWaterFight.BallFightType.Snow);
                // The game's CanPlay check for the pair runs before any fight area is created.
                if (!definition.CanPlay(state.Living, state.Ghost)) return false;
                state.Target = SnowWaterFight.CreateAndPlaceFightArea(state.LivingPoint, SnowWaterFight.BallFightType.Snow);
            }
            if (state.Target == null || state.Target.HasBeenDestroyed) return false;
            if (state.Target != Terrain.Singleton)
            {
                // A created object must be on the same lot and outdoors. Both sims then target its
                // position with a GameObject hit instead of the ground points.
                if (SpiritSharedPhysicalLot(state.Target) != state.Lot || !World.IsPositionOutside(state.Target.Position)) return false;
                state.HitType = GameObjectHitType.GameObject;
                state.LivingPoint = state.GhostPoint = state.Target.Position;
            }
            return true;
        }
    }
}
