// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The plain use of a game object by a sim, and the object namespaces the mod imports but takes no type from.
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;

namespace Sims3.StandIn
{
    /// <summary>A game interaction's plain job on an object: the actor goes there and uses it for some game minutes.</summary>
    public abstract class ObjectJob<TTarget> : Interaction<Sim, TTarget> where TTarget : class, IGameObject
    {
        internal virtual float Minutes { get { return 30f; } }
        public override bool Run() { return Use(Target, Minutes); }

        /// <summary>Uses the object (it is in use meanwhile); false when cancelled.</summary>
        internal bool Use(IGameObject target, float minutes)
        {
            GameObject o = target as GameObject;
            if (o != null) o.AddToUseList(Actor);
            try { return DoPlainJob(target, minutes); }
            finally { if (o != null) o.RemoveFromUseList(Actor); }
        }

        /// <summary>The sim the player picked to join (the selected objects of the interaction).</summary>
        internal Sim SelectedSim { get { return mSelectedObjects == null ? null : mSelectedObjects.OfType<Sim>().FirstOrDefault(s => s != Actor); } }

        /// <summary>Queues an interaction of the same game for another sim (or the actor), linked to this one.</summary>
        internal InteractionInstance Push<TJob>(Sim sim, IGameObject target) where TJob : InteractionInstance, new()
        {
            if (sim == null || sim.HasBeenDestroyed) return null;
            InteractionInstance next = new JobDefinition<TJob>().CreateInstance(target, sim, GetPriority(), false, true);
            next.LinkedInteractionInstance = this;
            return sim.InteractionQueue.AddNext(next) ? next : null;
        }
    }

    /// <summary>The definition of a game interaction that is only pushed, never offered in a menu.</summary>
    public sealed class JobDefinition<TJob> : InteractionDefinition<Sim, IGameObject, TJob> where TJob : InteractionInstance, new() { }
}
