// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The death of a sim (Urnstone.KillSim and the game program's `kill`): dead, out of the world, a grave where it stood.
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;

namespace Sims3.StandIn
{
    public static class Death
    {
        public static Urnstone Kill(Sim sim, SimDescription.DeathType type)
        {
            if (sim == null || sim.HasBeenDestroyed) return null;
            SimDescription dead = sim.SimDescription;
            if (dead.IsDead) return Urnstone.FindGhostsGrave(dead);
            dead.SetDeathStyle(type == SimDescription.DeathType.None ? SimDescription.DeathType.OldAge : type, false);
            Vector3 at = sim.Position, forward = sim.ForwardVector;
            sim.mDying = true;
            sim.InteractionQueue.CancelAllInteractions();
            sim.RemoveFromWorld();
            Urnstone grave = MakeGrave(dead, at);
            grave.SetForward(forward);
            EventTracker.SendEvent(new SimDescriptionEvent(EventTypeId.kSimDied, dead));
            // A listener may have brought the sim back (as a ghost); otherwise the body is gone.
            sim.mDying = false;
            if (!sim.InWorld && !sim.HasBeenDestroyed) sim.Destroy();
            return grave;
        }

        /// <summary>The grave of a dead sim, placed in the world.</summary>
        public static Urnstone MakeGrave(SimDescription dead, Vector3 position)
        {
            Urnstone grave = new Urnstone();
            grave.DeadSimsDescription = dead;
            grave.SetPosition(position);
            grave.AddToWorld();
            return grave;
        }
    }
}
