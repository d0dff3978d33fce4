/*
 * Replaces the game's kill interaction with a subclass that first asks Bootstrap whether the dying
 * Sim's age allows the chosen death type. If it does not, the subclass reports the block and
 * returns false without calling the base run. Its definition creates instances of this subclass
 * and shows the funeral icon with the pie visual type. It also hides the entry when the actor's
 * description counts as a protected child age.
 */
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interactions;
using static Sims3.Gameplay.Objects.Urnstone;
using Sims3.SimIFace;

namespace ZenneLor
{
    [Persistable]
    public sealed class AgeProtectedKillSim : KillSim
    {
        public override bool Run()
        {
            // A null Actor gives a null description, which is passed unchanged to both Bootstrap
            // calls below.
            SimDescription dying = (this.Actor == null) ? null : this.Actor.SimDescription;
            if (!Bootstrap.AgeAllowsDeathCause(dying, simDeathType))
            {
                // Clears CancelDeath before the early return, so the flag is false when this
                // instance ends without the base run.
                CancelDeath = false;
                Bootstrap.ReportBlockedAgeDeath(dying, simDeathType, "native-before-run");
                return false;
            }
            // This line is reached only when the age check passes, and the base KillSim run then
            // performs the death.
            return base.Run();
        }

        [Persistable]
        [DoesntRequireTuning]
        public new sealed class Definition :
            KillSim.Definition,
            IHasTraitIcon,
            IHasMenuPathIcon,
            IOverridesVisualType
        {
            public ResourceKey GetTraitIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public ResourceKey GetPathIcon(Sim actor, GameObject target)
            {
                return AfterlifeMenuIcons.Funeral;
            }

            public InteractionVisualTypes GetVisualType
            {
                get { return InteractionVisualTypes.Pie; }
            }

            public override InteractionInstance CreateInstance(ref InteractionInstanceParameters parameters)
            {
                // Building this subclass here, instead of a plain KillSim, is what makes the age
                // check in Run apply to kills started from this definition.
                AgeProtectedKillSim instance = new AgeProtectedKillSim();
                instance.Init(ref parameters);
                return instance;
            }

            public override bool Test(
                Sim actor,
                Sim target,
                bool autonomous,
                ref GreyedOutTooltipCallback tooltip)
            {
                // The check is on the actor, not the target. The && short-circuits, so the base
                // Test is not consulted for a protected actor.
                return !Bootstrap.IsProtectedChildAge((actor == null) ? null : actor.SimDescription)
                    && base.Test(actor, target, autonomous, ref tooltip);
            }
        }
    }
}
