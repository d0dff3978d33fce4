/*
 * Provides a mourn interaction from a Sim toward an object, available to both the player and
 * autonomy. Test and Run share two Bootstrap gates: a general eligibility check and a ceremony
 * block. Test also adds a tooltip for the player and an extra check for autonomy. Run does its
 * work inside StandardEntry/StandardExit around Bootstrap.RunHomeCoffinMourn.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public sealed class HomeCoffinMourn : Sims3.Gameplay.Interactions.Interaction<Sim, GameObject>
    {
        /// <summary>
        /// One shared definition instance serves every target.
        /// </summary>
        public static readonly InteractionDefinition Singleton = new Definition();
        [Sims3.Gameplay.Autonomy.DoesntRequireTuning] private sealed class Definition : InteractionDefinition<Sim,GameObject,HomeCoffinMourn>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType{ public ResourceKey GetTraitIcon(Sim actor, GameObject target){ return AfterlifeMenuIcons.Funeral; }
            public ResourceKey GetPathIcon(Sim actor, GameObject target){ return AfterlifeMenuIcons.Funeral; } public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.Pie; }}
            public override string GetInteractionName(Sim actor, GameObject target, InteractionObjectPair pair){return AfterlifeText.Player("Скорбеть", "Mourn");}
            /// <summary>
            /// The checks run in order. A failed eligibility check hides the entry. A ceremony
            /// block greys the entry out with a tooltip for the player, and for autonomy it just
            /// returns false. Only after both pass does autonomy need
            /// CanAutonomouslyMournHomeCoffin, while the player passes directly.
            /// </summary>
            public override bool Test(Sim actor, GameObject target, bool autonomous, ref GreyedOutTooltipCallback tip){ if(!Bootstrap.CanMournHomeCoffin(actor, target)){return false;} if(Bootstrap.IsCoffinMournBlockedByCeremony(actor)){ if(!autonomous){tip=new GreyedOutTooltipCallback(delegate(){return AfterlifeText.Player("Сим участвует в церемонии. Скорбеть можно будет после прощальных речей.","This Sim is attending the ceremony. You can mourn after the farewell speeches.");});} return false;} return !autonomous || Bootstrap.CanAutonomouslyMournHomeCoffin(actor,target);}
        }
        /// <summary>
        /// Repeats both gates before StandardEntry, so a blocked run never enters. The finally
        /// block pairs StandardExit with StandardEntry even if the mourn call throws.
        /// </summary>
        public override bool Run(){ if(!Bootstrap.CanMournHomeCoffin(Actor,Target)||Bootstrap.IsCoffinMournBlockedByCeremony(Actor)){return false;} StandardEntry(); try{return Bootstrap.RunHomeCoffinMourn(Actor,Target);} finally{StandardExit();}}
    }
}
