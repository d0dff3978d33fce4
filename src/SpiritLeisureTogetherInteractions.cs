/*
 * Adds player-only interactions between a Sim and a spirit Sim, plus persistable records for held
 * motives and shared leisure sessions. The menu entries start either a shared game or a leisure
 * activity. Each one is identified by an integer kind that its Definition passes to a Bootstrap
 * availability test and that Run passes to the matching Bootstrap start call, so the menu and the
 * start always agree. Run returns whether the activity started, then reports the outcome to the
 * player. The follow-visit and the leisure sit wrap the base game Run in try/finally and always
 * notify Bootstrap of the result and of any reset. This keeps session bookkeeping current however
 * the run ends.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.InteractionsShared;
using Sims3.Gameplay.Objects.Entertainment;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Situations;
using Sims3.SimIFace;
using Sims3.UI;
namespace ZenneLor {
/// <summary>
/// Immediate Sim-to-Sim interaction for a shared pool game. The kind value 4 appears in both Test
/// and Run. Changing one without the other would offer one game in the menu but start another.
/// </summary>
public class SpiritPoolTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	public static readonly InteractionDefinition Singleton = new Definition();
	[DoesntRequireTuning]
	sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritPoolTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		/// <summary>
		/// Same two-level path as every other game and leisure interaction in this file, so they
		/// all group under one submenu.
		/// </summary>
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Player("Играть в бильярд вместе", "Play Pool Together"); }
		/// <summary>
		/// Autonomous requests are always refused, so only a player click can queue this. All other
		/// eligibility checks happen in Bootstrap for kind 4.
		/// </summary>
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 4); }
	}
	public override Boolean Run() {
		// The start call returns success and fills failure with a reason; that reason is only
		// passed on to the report below.
		String failure; Boolean started = Bootstrap.StartSpiritSharedGame(Actor, Target, 4, out failure);
		// The player report is wrapped in an empty catch, so a reporting error cannot turn a
		// started game into a failed or throwing Run. The last argument is the pool-specific hint
		// shown alongside the failure text.
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Бильярд с духом", "Pool with a spirit"), started, failure, AfterlifeText.Detail("Не удалось начать игру. Освободите проход вокруг бильярдного стола.", "Could not start the game. Clear the path around the pool table.")); } catch { }
		return started;
	}
}

/// <summary>
/// Table-tennis variant of the same pattern. It uses kind 5 in both Test and Run and has its own
/// hint text.
/// </summary>
public class SpiritPingPongTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	public static readonly InteractionDefinition Singleton = new Definition();
	[DoesntRequireTuning]
	sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritPingPongTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Player("Играть в пинг-понг вместе", "Play Table Tennis Together"); }
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 5); }
	}
	public override Boolean Run() {
		String failure; Boolean started = Bootstrap.StartSpiritSharedGame(Actor, Target, 5, out failure);
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Настольный теннис с духом", "Table tennis with a spirit"), started, failure, AfterlifeText.Detail("Не удалось начать игру. Рядом нужен доступный стол для настольного тенниса.", "Could not start the game. An accessible table tennis table is needed nearby.")); } catch { }
		return started;
	}
}

/// <summary>
/// Frisbee variant using kind 6. Its hint text is identical to the catch variant's.
/// </summary>
public class SpiritFrisbeeTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	public static readonly InteractionDefinition Singleton = new Definition();
	[DoesntRequireTuning]
	sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritFrisbeeTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Player("Бросать фрисби вместе", "Throw a Frisbee Together"); }
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 6); }
	}
	public override Boolean Run() {
		String failure; Boolean started = Bootstrap.StartSpiritSharedGame(Actor, Target, 6, out failure);
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Фрисби с духом", "Frisbee with a spirit"), started, failure, AfterlifeText.Detail("Не удалось начать игру. Проверьте предметы в багаже и свободное место рядом.", "Could not start the game. Check the inventory and the free space nearby.")); } catch { }
		return started;
	}
}

/// <summary>
/// Catch variant using kind 7; otherwise identical in flow to the other shared-game interactions.
/// </summary>
public class SpiritCatchTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	public static readonly InteractionDefinition Singleton = new Definition();
	[DoesntRequireTuning]
	sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritCatchTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Player("Бросать мяч вместе", "Play Catch Together"); }
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 7); }
	}
	public override Boolean Run() {
		String failure; Boolean started = Bootstrap.StartSpiritSharedGame(Actor, Target, 7, out failure);
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Игра в мяч с духом", "Catch with a spirit"), started, failure, AfterlifeText.Detail("Не удалось начать игру. Проверьте предметы в багаже и свободное место рядом.", "Could not start the game. Check the inventory and the free space nearby.")); } catch { }
		return started;
	}
}

/// <summary>
/// Pillow-fight variant using kind 8. It reuses the same menu path but has its own name and hint.
/// </summary>
public class SpiritPillowFightTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	public static readonly InteractionDefinition Singleton = new Definition();
	[DoesntRequireTuning]
	sealed class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritPillowFightTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		public ResourceKey GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public ResourceKey GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		public InteractionVisualTypes GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Player("Бой подушками", "Pillow Fight"); }
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritSharedGame(actor, target, 8); }
	}
	public override Boolean Run() {
		String failure; Boolean started = Bootstrap.StartSpiritSharedGame(Actor, Target, 8, out failure);
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Бой подушками с духом", "Pillow fight with a spirit"), started, failure, AfterlifeText.Detail("Не удалось начать бой подушками. Освободите место рядом с симами.", "Could not start a pillow fight. Clear the space around the Sims.")); } catch { }
		return started;
	}
}

/// <summary>
/// Persistable lot visit in which a spirit follows the Sim who called it. Availability is checked
/// twice, once in the Definition's Test and again at the start of Run, both times through
/// Bootstrap.SpiritVisitTravelAllowed.
/// </summary>
[Persistable]
public sealed class SpiritVisitTravelFollow : VisitLot {
	[DoesntRequireTuning]
	[Persistable]
	public new sealed class Definition : VisitLotWith.VisitWithDefinition, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		/// <summary>
		/// Caller and DeadId on the Definition feed only Test. Run reads the interaction's own
		/// fields of the same names, which are separate storage.
		/// </summary>
		public Sim Caller;
		public UInt64 DeadId;
		ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public override Boolean Test(Sim actor, Lot target, Boolean isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback) {
			// Refuses autonomous use; otherwise eligibility depends on the Definition's Caller and
			// DeadId together with the destination lot.
			return !isAutonomous && Bootstrap.SpiritVisitTravelAllowed(actor, Caller, DeadId, target);
		}
		public override String GetInteractionName(Sim actor, Lot target, InteractionObjectPair pair) { return AfterlifeText.Player("Следовать за вызвавшим симом", "Follow the Calling Sim"); }
	}
	public Sim Caller;
	public UInt64 DeadId;
	public override Boolean Run() {
		// Rechecks permission at run time. If it fails, Run returns false before logging BEGIN,
		// and OnSpiritFollowRouteFinished is not called either.
		if (!Bootstrap.SpiritVisitTravelAllowed(Actor, Caller, DeadId, Target)) return false;
		// Both flags start false, so if base.Run throws before assigning, the finally block
		// reports a failed, non-reset route.
		Boolean result = false; Boolean reset = false; Bootstrap.LogSpiritNativeStage("FOLLOW", "BEGIN", Actor, Caller);
		// A ResetException sets reset and is rethrown, leaving reset handling to the game. Any
		// other exception is logged and turned into a false result. In every case the finally
		// block passes the final result and reset flag to Bootstrap.
		try {
			// When the destination is the caller's home lot, the spirit is greeted there before
			// the base visit runs. Visits to other lots go straight to the base visit.
			if (Target == Caller.LotHome) {
				Actor.GreetSimOnLot(Target);
			}
			result = base.Run();
			return result;
		} catch (ResetException) { reset = true; throw;
		} catch (Exception ex) { Bootstrap.LogException("SPIRIT_BOND DESTINATION_TRAVEL", ex); return false;
		} finally { Bootstrap.OnSpiritFollowRouteFinished(Actor, Caller, result, reset); }
	}

}
/// <summary>
/// Persistable data record pairing a motive with a stored decay flag and a buffs flag. It holds
/// data only and does nothing to the motive itself.
/// </summary>
[Persistable]
public sealed class SpiritVisitMotiveHold {
	public Motive Motive;
	public Boolean OriginalDecay;
	public Boolean BuffsUpdated;
}
[Persistable]
public sealed class SpiritVisitNeedsHold {
	/// <summary>
	/// Identifies which dead Sim the hold belongs to, next to the live Ghost reference.
	/// </summary>
	public UInt64 DeadId;
	public Sim Ghost;
	/// <summary>
	/// Starts as an empty list on construction, so new holds can be appended without a null check.
	/// </summary>
	public List<SpiritVisitMotiveHold> Motives = new List<SpiritVisitMotiveHold>();
	public Boolean Active;
}
#region Established-lot spirit leisure activities
/// <summary>
/// Persistable state for one shared leisure session between a living Sim and a ghost. It is the
/// object that SpiritLeisureSit reaches through Leisure.
/// </summary>
[Persistable]
public sealed class SpiritSharedLeisureState {
	/// <summary>
	/// Each side is stored both by numeric id and by Sim reference.
	/// </summary>
	public UInt64 LivingId;
	public UInt64 DeadId;
	public Sim Living;
	public Sim Ghost;
	/// <summary>
	/// Holds a leisure kind such as the 9 to 14 values fixed by the definitions below.
	/// </summary>
	public Int32 Kind;
	public GameObject Target;
	public Int32 Phase;
	public Boolean Active;
	public Boolean Together;
	public Boolean LivingPrepared;
	public Boolean GhostPrepared;
	public InteractionInstance LivingAction;
	public InteractionInstance GhostAction;
	public SpiritSharedActionState LivingState;
	public SpiritSharedActionState GhostState;
	/// <summary>
	/// Starts empty; it collects interaction instances associated with the session.
	/// </summary>
	public List<InteractionInstance> Owned = new List<InteractionInstance>();
	/// <summary>
	/// StartedAt, StartupUntil and EndsAt are stored as Int64 values. None of them is computed
	/// here.
	/// </summary>
	public Int64 StartedAt;
	public Int64 StartupUntil;
	public Int64 EndsAt;
	public Vector3 SwimPoint;
	public GameObjectHitType SwimHitType;
	public Boolean OpenWater;
	public Sims3.Gameplay.Pools.ISwimLocation WaterBody;
	public SpiritVisitEnergyHold EnergyHold;
	public Boolean PreparingPicnic;
	public Vector3 LastLivingPosition;
	public Vector3 LastGhostPosition;
	public Boolean HasProgressPositions;
	public GameObject LivingFood;
	public GameObject GhostFood;
	public GameObject LivingFireChair;
	public GameObject GhostFireChair;
	/// <summary>
	/// Per-side flags kept next to the fire chair references above.
	/// </summary>
	public Boolean LivingFireChairReserved;
	public Boolean GhostFireChairReserved;
}


/// <summary>
/// A single interaction class serves six leisure menu entries. Each Definition subclass fixes one
/// kind: meal 9, seat chat 10, picnic 11, fire 12, stars 13, swim 14.
/// </summary>
public class SpiritLeisureTogetherInteraction : ImmediateInteraction<Sim, Sim> {
	/// <summary>
	/// Holds exactly one instance of each of the six Definition subclasses.
	/// </summary>
	public static readonly InteractionDefinition[] Definitions = new InteractionDefinition[] {
		new MealDefinition(), new SeatChatDefinition(), new PicnicDefinition(),
		new FireDefinition(), new StarsDefinition(), new SwimDefinition() };
	[DoesntRequireTuning]
	class Definition : ImmediateInteractionDefinition<Sim, Sim, SpiritLeisureTogetherInteraction>, IHasTraitIcon, IHasMenuPathIcon, IOverridesVisualType {
		/// <summary>
		/// Set only by the constructor, so a Definition's kind never changes after creation.
		/// </summary>
		internal Int32 Kind;
		ResourceKey IHasTraitIcon.GetTraitIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		ResourceKey IHasMenuPathIcon.GetPathIcon(Sim actor, GameObject target) { return AfterlifeMenuIcons.Spirit; }
		InteractionVisualTypes IOverridesVisualType.GetVisualType { get { return InteractionVisualTypes.InSituation; } }
		public Definition(Int32 kind) : base() { Kind = kind; }
		public override String[] GetPath(Boolean isFemale) { return new String[] { AfterlifeText.Player("Привидение...", "Spirit..."), AfterlifeText.Player("Провести время вместе...", "Spend Time Together...") }; }
		/// <summary>
		/// Unlike the game interactions, which use fixed text, the name is looked up from the kind
		/// through Bootstrap.SpiritLeisureName and then passed through AfterlifeText.Menu.
		/// </summary>
		public override String GetInteractionName(Sim actor, Sim target, InteractionObjectPair interaction) { return AfterlifeText.Menu(Bootstrap.SpiritLeisureName(Kind)); }
		/// <summary>
		/// Autonomous use is refused; availability for the specific kind comes from
		/// Bootstrap.CanOfferSpiritLeisure.
		/// </summary>
		public override Boolean Test(Sim actor, Sim target, Boolean autonomous, ref GreyedOutTooltipCallback tooltip) { return !autonomous && Bootstrap.CanOfferSpiritLeisure(actor, target, Kind); }
	}
	[DoesntRequireTuning] sealed class MealDefinition : Definition { public MealDefinition() : base(9) {} }
	[DoesntRequireTuning] sealed class SeatChatDefinition : Definition { public SeatChatDefinition() : base(10) {} }
	[DoesntRequireTuning] sealed class PicnicDefinition : Definition { public PicnicDefinition() : base(11) {} }
	[DoesntRequireTuning] sealed class FireDefinition : Definition { public FireDefinition() : base(12) {} }
	[DoesntRequireTuning] sealed class StarsDefinition : Definition { public StarsDefinition() : base(13) {} }
	[DoesntRequireTuning] sealed class SwimDefinition : Definition { public SwimDefinition() : base(14) {} }
	public override Boolean Run() {
		// The cast yields null if this instance was created with a definition that is not one of
		// the leisure Definitions.
		Definition definition = InteractionDefinition as Definition;
		// With a null definition the && short-circuits: StartSpiritLeisure is skipped, started
		// stays false, and message is reset to the not-found text. Otherwise the out parameter
		// replaces the preset message.
		String message = AfterlifeText.Detail("Приглашение не найдено.", "Invitation not found."); Boolean started = definition != null && Bootstrap.StartSpiritLeisure(Actor, Target, definition.Kind, out message); if (definition == null) message = AfterlifeText.Detail("Приглашение не найдено.", "Invitation not found.");
		// Reports kind -1 when there is no definition. This call sits outside any try, so its
		// exceptions propagate, unlike the player report that follows.
		Bootstrap.ReportSpiritTogetherRequest(false, definition == null ? -1 : definition.Kind, Actor, Target, started, message);
		// As with the shared games, a failing player report is swallowed and does not affect the
		// returned result.
		try { Bootstrap.ReportAfterlifePlayerAction(AfterlifeText.Detail("Совместный отдых с духом", "Relax with a spirit"), started, message, AfterlifeText.Detail("Не удалось начать совместный отдых. Попробуйте выбрать другое место.", "Could not start relaxing together. Try choosing a different place.")); } catch { }
		return started;
	}
}

/// <summary>
/// Persistable Sit subclass that belongs to a shared leisure session. Bootstrap is told when it is
/// entered and when it finishes, and it marks its shared action state once cleanup has run.
/// </summary>
[Persistable]
public sealed class SpiritLeisureSit : Sit, ISpiritLeisureAction, ISpiritSharedTrackedAction {
	public SpiritSharedLeisureState Leisure;
	public SpiritSharedActionState Shared;
	/// <summary>
	/// The explicit interface members let holders of ISpiritLeisureAction assign Leisure and
	/// Shared, while the public Owner below is read-only.
	/// </summary>
	SpiritSharedLeisureState ISpiritLeisureAction.Owner { get { return Leisure; } set { Leisure = value; } }
	SpiritSharedActionState ISpiritLeisureAction.State { get { return Shared; } set { Shared = value; } }
	SpiritSharedActionState ISpiritSharedTrackedAction.SharedState { get { return Shared; } }
	public SpiritSharedLeisureState Owner { get { return Leisure; } }
	public override Boolean Run() {
		// SpiritLeisureEntered runs before the try, so if it throws, SpiritLeisureFinished is not
		// called for this run.
		Boolean result = false; Boolean reset = false; Bootstrap.SpiritLeisureEntered(Leisure, Shared, this);
		try {
			// A false readiness check ends the run without sitting, and the finally block still
			// reports a false result.
			if (!Bootstrap.SpiritLeisureRunReady(Leisure, this)) return false;
			// A ResetException sets reset and is rethrown. Any other exception is logged with the
			// concrete type name and also rethrown, unlike the follow visit, which converts errors
			// to false.
			result = base.Run(); return result;
		} catch (ResetException) { reset = true; throw;
		} catch (Exception ex) { Bootstrap.LogException("SPIRIT_LEISURE NATIVE_RUN " + GetType().FullName, ex); throw;
		} finally { Bootstrap.SpiritLeisureFinished(Leisure, Shared, this, result, reset); }
	}
	/// <summary>
	/// The finally block sets CleanupFinished even if base cleanup throws. When Shared is null,
	/// nothing is marked.
	/// </summary>
	public override void Cleanup() {
		try { base.Cleanup(); }
		finally { if (Shared != null) Shared.CleanupFinished = true; }
	}
}
#endregion
}
