/*
 * Persistable data holders for visit state. One records a hold on a spirit's energy motive, with
 * its Active flag and stored value and decay setting. The other tracks one shared activity pair:
 * participants, target, root action, timestamps and the action lists. Neither has behaviour of its
 * own.
 */
using System.Collections.Generic;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;

namespace ZenneLor
{
    /// <summary>
    /// Visit-lifetime hold on a resident spirit's energy motive.
    /// </summary>
    [Persistable]
    public sealed class SpiritVisitEnergyHold
    {
        public ulong DeadId;
        public Sim Ghost;
        public Motive Energy;
        public float OriginalValue;
        public bool OriginalDecay;
        /// <summary>
        /// This is the flag the dance fun and stress exits check before refusing to end a slow
        /// dance.
        /// </summary>
        public bool Active;
    }

    [Persistable]
    public sealed class SpiritSharedGameState
    {
        public ulong LivingId;
        public ulong DeadId;
        public Sim Ghost;
        public int Kind;
        public GameObject Target;
        public InteractionInstance Root;
        public SpiritSharedActionState RootState;
        public long StartedAt;
        public long StartupUntil;
        public long EndsAt;
        public bool Together;
        public bool Active;
        // Visit-wide energy hold.
        public SpiritVisitEnergyHold EnergyHold;
        public long HandoffUntil;
        /// <summary>
        /// Every list is created with the instance, so a new state never holds null lists.
        /// </summary>
        public List<InteractionInstance> LivingActions = new List<InteractionInstance>();
        public List<InteractionInstance> GhostActions = new List<InteractionInstance>();
        // Ghost queue members that existed before accept admission.
        public List<InteractionInstance> GhostBefore = new List<InteractionInstance>();
        public List<ulong> Groups = new List<ulong>();
    }
}
