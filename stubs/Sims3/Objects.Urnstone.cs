// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The grave (Urnstone): its dead sim, the ghost it lets out at night and the game's grave interactions.
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Objects
{
    public class Urnstone : GameObject
    {
        private static readonly System.Collections.Generic.Dictionary<ulong, ulong> sFormerHouseholds = new System.Collections.Generic.Dictionary<ulong, ulong>();
        private SimDescription mDead;
        private Sim mGhost;
        internal SimDescription.DeathType mDeathType;
        public ulong mOriginalHouseholdId;
        public AlarmHandle mGhostAlarm = AlarmHandle.kInvalidHandle;

        public SimDescription DeadSimsDescription
        {
            get { return mDead; }
            set
            {
                mDead = value;
                if (value == null) return;
                mDeathType = value.DeathStyle;
                ulong former;
                mOriginalHouseholdId = value.Household != null ? value.Household.HouseholdId : sFormerHouseholds.TryGetValue(value.SimDescriptionId, out former) ? former : 0UL;
                if (InWorld && mGhostAlarm == AlarmHandle.kInvalidHandle) CreateAlarmSpawnGhost();
            }
        }

        public void SetDeadSimDescription(SimDescription dead) { DeadSimsDescription = dead; }

        public bool IsOutside { get { return RoomId == 0; } }

        public static Urnstone FindGhostsGrave(SimDescription description) { return description == null ? null : FindGhostsGrave(description.SimDescriptionId); }

        public static Urnstone FindGhostsGrave(ulong simDescriptionId)
        {
            return GameWorld.Objects.OfType<Urnstone>().FirstOrDefault(u => !u.HasBeenDestroyed && u.mDead != null && u.mDead.SimDescriptionId == simDescriptionId);
        }

        /// <summary>A grave for a dead sim: beside its body if it is in the world, else made out of the world; with unique, an existing grave is reused.</summary>
        public static Urnstone CreateGrave(SimDescription dead, bool addToInventory, bool unique)
        {
            if (dead == null) return null;
            Urnstone grave = unique ? FindGhostsGrave(dead) : null;
            if (grave != null) return grave;
            grave = new Urnstone();
            grave.DeadSimsDescription = dead;
            Sim body = dead.CreatedSim;
            if (body != null && !body.HasBeenDestroyed && body.InWorld)
            {
                grave.SetPosition(body.Position);
                grave.SetForward(body.ForwardVector);
                grave.AddToWorld();
            }
            return grave;
        }

        public static Urnstone CreateGrave(SimDescription.DeathType deathType) { return new Urnstone { mDeathType = deathType }; }

        /// <summary>The dead sim leaves its household; the grave made for it remembers the household.</summary>
        public static void FinalizeSimDeath(SimDescription dead, Household household)
        {
            if (dead == null) return;
            Household from = household ?? dead.Household;
            if (from != null) sFormerHouseholds[dead.SimDescriptionId] = from.HouseholdId;
            if (dead.Household != null) dead.Household.Remove(dead);
        }

        public override bool AddToWorld()
        {
            if (!base.AddToWorld()) return false;
            if (mDead != null && mGhostAlarm == AlarmHandle.kInvalidHandle) CreateAlarmSpawnGhost();
            return true;
        }

        public override void Destroy()
        {
            RemoveAlarm(mGhostAlarm);
            mGhostAlarm = AlarmHandle.kInvalidHandle;
            base.Destroy();
        }

        /// <summary>Arms the alarm that lets the dead sim's ghost out of the grave at the next midnight.</summary>
        public void CreateAlarmSpawnGhost()
        {
            RemoveAlarm(mGhostAlarm);
            float hours = 24f - SimClock.HoursPassedOfDay;
            mGhostAlarm = AlarmManager.Global.AddAlarm(hours, TimeUnit.Hours, OnGhostAlarm, "Urnstone ghost " + ObjectId, AlarmType.DeleteOnReset, this);
        }

        private void OnGhostAlarm()
        {
            mGhostAlarm = AlarmHandle.kInvalidHandle;
            Sim ghost = SpawnGhostNow();
            if (ghost == null) { if (InWorld && !HasBeenDestroyed) CreateAlarmSpawnGhost(); return; }
            AlarmManager.Global.AddAlarm(5f, TimeUnit.Hours, () => SendGhostHome(ghost), "Urnstone ghost returns " + ObjectId, AlarmType.DeleteOnReset, this);
        }

        private void SendGhostHome(Sim ghost)
        {
            if (ghost == null || ghost.HasBeenDestroyed || ghost != mGhost) return;
            ghost.InteractionQueue.AddNext(ReturnToGrave.Singleton.CreateInstance(this, ghost, new InteractionPriority(InteractionPriorityLevel.High), true, false));
        }

        /// <summary>The dead sim's ghost comes out beside the grave (none if it is already out or the grave is not in the world).</summary>
        internal Sim SpawnGhostNow()
        {
            if (mDead == null || !mDead.IsDead || !InWorld || HasBeenDestroyed) return null;
            if (mDead.CreatedSim != null && !mDead.CreatedSim.HasBeenDestroyed && mDead.CreatedSim.InWorld) return null;
            Sim ghost = mDead.Instantiate(Position + ForwardVector);
            GhostSetup(ghost, false);
            return ghost;
        }

        public void GhostSetup(Sim ghost, bool forced)
        {
            if (ghost == null) return;
            mGhost = ghost;
            if (!ghost.InWorld) { ghost.SetPosition(Position + ForwardVector); ghost.AddToWorld(); }
        }

        /// <summary>The ghost goes back into its grave: it leaves the world, and the grave may let it out again another night.</summary>
        public void ReturnToGraveCleanup(Sim ghost)
        {
            if (ghost != null && !ghost.HasBeenDestroyed) ghost.Destroy();
            if (ghost == mGhost) mGhost = null;
            if (InWorld && !HasBeenDestroyed && mGhostAlarm == AlarmHandle.kInvalidHandle) CreateAlarmSpawnGhost();
        }

        /// <summary>Somebody at the grave calls its ghost out.</summary>
        public class SpawnGhost : ObjectJob<Urnstone>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Urnstone, SpawnGhost>
            {
                public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.mDead != null && target.mDead.IsDead; }
            }
            public override bool Run() { return Use(Target, 2f) && Target.SpawnGhostNow() != null; }
        }

        /// <summary>The ghost walks back to its grave and goes in.</summary>
        public class ReturnToGrave : ObjectJob<Urnstone>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Urnstone, ReturnToGrave>
            {
                public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.mDead == actor.SimDescription; }
            }
            public override bool Run()
            {
                // The walk back takes a while: cancelled on the way, the ghost stays where it is.
                if (!DoTimedLoop(1f)) return false;
                Actor.RouteToObjectRadius(Target, 1f);
                Target.ReturnToGraveCleanup(Actor);
                return true;
            }
        }

        /// <summary>A living sim sends the grave's ghost back into it.</summary>
        public class Unsummon : ObjectJob<Urnstone>
        {
            public static InteractionDefinition Singleton = new Definition();
            public class Definition : InteractionDefinition<Sim, Urnstone, Unsummon>
            {
                public override bool Test(Sim actor, Urnstone target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) { return target.mGhost != null && !target.mGhost.HasBeenDestroyed; }
            }
            public override bool Run()
            {
                if (!Use(Target, 2f)) return false;
                Target.ReturnToGraveCleanup(Target.mGhost);
                return true;
            }
        }

        /// <summary>The actor dies (the Grim Reaper's visit takes a few minutes; cancelled before, the sim lives).</summary>
        public class KillSim : Interaction<Sim, Sim>
        {
            public static InteractionDefinition Singleton = new Definition();
            public SimDescription.DeathType simDeathType = SimDescription.DeathType.OldAge;
            public bool CancelDeath;
            public class Definition : SoloSimInteractionDefinition<KillSim> { }
            public override bool Run()
            {
                if (CancelDeath) return false;
                Actor.mDying = true;
                try { if (!DoTimedLoop(10f) || CancelDeath) return false; }
                finally { Actor.mDying = false; }
                return Death.Kill(Actor, simDeathType) != null;
            }
        }
    }
}

