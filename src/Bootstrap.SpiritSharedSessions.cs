/*
 * Tracks shared activities between a living Sim and a visiting ghost, keeping one session per dead
 * Sim id in sSpiritSharedSessions. Each maintenance pass either hands a session to the game,
 * leisure or weather handlers, or checks that both Sims and the target share one lot and asks
 * SpiritSharedActivityPolicy for a decision. Any decision other than Protect ends the session,
 * which releases the ghost's energy hold and can cancel the actions the session owns. Alongside
 * this, a rolling native-call trace is written to an export file before selected native calls.
 * Ghost chess gets a private tuning copy without the stress exit.
 */
using System;
using System.Collections.Generic;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Pools;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.ThoughtBalloons;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using ResourceKey = Sims3.SimIFace.ResourceKey;
using Sims3.SimIFace.Enums;
using Sims3.UI;

namespace ZenneLor {
	public partial class Bootstrap {
		/// <summary>
		/// These two fields throttle checkpoint writes: the first says whether any checkpoint has
		/// been written, the second holds the Environment.TickCount of the last write.
		/// </summary>
		private static bool sHaveSpiritNativeCheckpoint;
		private static int sLastSpiritNativeCheckpoint;
		/// <summary>
		/// Once set, later diagnostic failures are no longer logged, so only the first failure
		/// reaches the log.
		/// </summary>
		private static bool sSpiritNativeDiagnosticWarningLogged;

		/// <summary>
		/// Logs one trace line and adds a timestamped copy to sSpiritNativeTrace, which keeps only
		/// the 16 newest lines. A checkpoint file is written only for the "BEGIN" phase. It is then
		/// written always for TV_, CHESS_ and DANCE_ stages, for the first checkpoint, or once
		/// 60000 ms have passed. For example, another BEGIN stage 10000 ms after the last
		/// checkpoint is skipped, but at 70000 ms it is written.
		/// </summary>
		internal static void LogSpiritNativeStage(string stage, string phase,
			Sim actor, GameObject target) {
			if (sAfterlifeWorldClosing) return;
			string line = "NATIVE_TRACE stage=" + stage + " phase=" + phase;
			// Actor and target details get their own try, so a failure while reading them still
			// leaves the stage and phase line to be logged.
			try {
				line = line + " actor=" + SpiritVisitSimId(actor)
					+ " target=" + (target == null
					? "missing" : target.ObjectId.ToString());
				line += " exit=" + ((actor == null || actor.HasBeenDestroyed)
					? "missing" : actor.ExitReason.ToString());
			} catch (Exception ex) { ReportSpiritNativeDiagnosticFailure("DETAILS", ex); }
			Log(line);
			try {
				sSpiritNativeTrace.Add(DateTime.Now.ToString(
					"yyyy-MM-dd HH:mm:ss.fff") + " " + line);
				// Removes the oldest entries so that a checkpoint carries at most the last 16
				// lines.
				while (sSpiritNativeTrace.Count > 16) {
					sSpiritNativeTrace.RemoveAt(0);
				}
				int now = Environment.TickCount;
				bool unconditional = phase == "BEGIN";
				if (unconditional && (stage.StartsWith("TV_", StringComparison.Ordinal)
					|| stage.StartsWith("CHESS_", StringComparison.Ordinal)
					|| stage.StartsWith("DANCE_", StringComparison.Ordinal)
					|| !sHaveSpiritNativeCheckpoint
					|| now - sLastSpiritNativeCheckpoint >= 60000)) {
					WriteSpiritNativeCheckpoint();
					sLastSpiritNativeCheckpoint = now;
					sHaveSpiritNativeCheckpoint = true;
				}
			} catch (Exception ex) {
				ReportSpiritNativeDiagnosticFailure("CHECKPOINT", ex);
			}
		}

		/// <summary>
		/// A null exception means the export handle could not be created, not that an exception was
		/// thrown.
		/// </summary>
		private static void ReportSpiritNativeDiagnosticFailure(
			string stage, Exception ex) {
			if (sSpiritNativeDiagnosticWarningLogged || sAfterlifeWorldClosing) return;
			sSpiritNativeDiagnosticWarningLogged = true;
			Log("NATIVE_TRACE DIAGNOSTIC_FAILED stage=" + stage + " type="
				+ (ex == null ? "missing-export-handle" : ex.GetType().FullName));
		}
		/// <summary>
		/// Each checkpoint writes a header plus the whole current trace, joined with CRLF. The
		/// handle is closed in finally whenever it is nonzero, and errors from closing are
		/// swallowed.
		/// </summary>
		private static void WriteSpiritNativeCheckpoint() {
			uint handle = 0;
			try {
				Simulator.CreateExportFile(ref handle, "AfterlifeCrashTrace");
				// With a zero handle nothing was opened, so the finally block skips the close.
				if (handle == 0) {
					ReportSpiritNativeDiagnosticFailure("CREATE_EXPORT", null);
					return;
				}
				string text = "Afterlife 0.1.93 native-call checkpoint\r\n"
					+ "Saved before a native call. Match with the main log; "
					+ "BEGIN alone does not identify the crash cause.\r\n"
					+ string.Join("\r\n", sSpiritNativeTrace.ToArray()) + "\r\n";
				Simulator.AppendToScriptErrorFile(
					handle, AfterlifeRuntimeHelpers.NativeTextBuffer(text));
			} catch (Exception ex) {
				ReportSpiritNativeDiagnosticFailure("WRITE_EXPORT", ex);
			} finally {
				if (handle != 0) {
					try { Simulator.CloseScriptErrorFile(handle); } catch { }
				}
			}
		}

		// Follow route completion callback: update follow route backoff
		// state; never perform gameplay work synchronously here.
		internal static void OnSpiritFollowRouteFinished(Sim ghost, Sim caller,
			bool result, bool reset) {
			// Logs the end of the follow route with result and reset flags before any early
			// return, so resets still show in the trace.
			LogSpiritNativeStage("FOLLOW", "END result=" + (result ? "1" : "0")
				+ " reset=" + (reset ? "1" : "0"), ghost, caller);
			if (sAfterlifeWorldClosing || reset) {
				// Do not dereference or mutate Sim state while it is unwinding.
				return;
			}
			if (ghost == null || ghost.HasBeenDestroyed) return;
			ulong deadId = SpiritVisitSimId(ghost);
			// An id of 0 is treated as no usable Sim id, so no backoff state is kept for it.
			if (deadId == 0) return;
			int now = Environment.TickCount;
			// On success the failure count is dropped and the next follow attempt is held back
			// 1000 ms from now.
			if (result) {
				sSpiritFollowFailCount.Remove(deadId);
				sSpiritFollowRetryTick[deadId] = now + 1000;
			} else {
				int fails;
				if (!sSpiritFollowFailCount.TryGetValue(deadId, out fails)) fails = 0;
				// Caps the count at 1000 so repeated failures cannot grow it without bound. For
				// example, a second failure gives fails=2, and the retry tick becomes now plus
				// FollowRetryMilliseconds(2).
				fails = fails >= 1000 ? 1000 : fails + 1;
				sSpiritFollowFailCount[deadId] = fails;
				int backoff = SpiritTvPolicy.FollowRetryMilliseconds(fails);
				sSpiritFollowRetryTick[deadId] = now + backoff;
				Log("SPIRIT_BOND FOLLOW_ROUTE_FAILED dead=" + deadId
					+ " failures=" + fails + " retryMs=" + backoff);
			}
		}
		/// <summary>
		/// Only the "world-quit" reason releases energy holds and clears game, leisure and weather
		/// state. Any other reason just empties the session and restore-probe maps. The count is
		/// taken first because the map is cleared before logging.
		/// </summary>
		private static void ResetSpiritSharedActivityRuntime(string reason) {
			int count = sSpiritSharedSessions.Count;
			if (reason == "world-quit") {
				foreach (SpiritSharedSession item in sSpiritSharedSessions.Values) {
					ReleaseSpiritVisitEnergy(item.EnergyHold, item.Ghost);
				}
				ClearSpiritSharedGamesOnQuit();
				ClearSpiritSharedLeisureOnQuit();
				ClearSpiritSharedWeatherOnQuit();
				ReleaseAllSpiritVisitEnergy();
			}
			sSpiritSharedSessions.Clear();
			// Clearing the probe map lets MaintainSpiritSharedActivitySession try a restore again
			// for each dead id.
			sSpiritSharedRestoreProbed.Clear();
			if (count > 0) {
				Log("SPIRIT_SHARED RUNTIME_CLEAR reason=" + reason
					+ " count=" + count);
			}
		}
		/// <summary>
		/// Prefers the lot under the object's position over LotCurrent. It returns null for
		/// destroyed or carried objects, so they never match another object's lot.
		/// </summary>
		private static Lot SpiritSharedPhysicalLot(GameObject obj) {
			if (obj == null || obj.HasBeenDestroyed || obj.InInventory) return null;
			Lot physical = LotManager.GetLotAtPoint(obj.Position);
			return physical != null ? physical : obj.LotCurrent;
		}
		/// <summary>
		/// Feeds the policy run-entered, run-finished and cleanup flags from the action's shared
		/// state, along with its cancel flag and whether it sits in the actor's queue. Actions that
		/// do not implement ISpiritSharedTrackedAction report all three flags as false.
		/// </summary>
		private static bool SpiritSharedActionOutstanding(Sim actor,
			InteractionInstance action) {
			bool actorValid = actor != null && !actor.HasBeenDestroyed && action != null;
			if (!actorValid) return false;
			ISpiritSharedTrackedAction state =
				action as ISpiritSharedTrackedAction;
			SpiritSharedActionState shared = state == null ? null : state.SharedState;
			bool queued = SpiritTvQueueSnapshot(actor).Contains(action);
			return SpiritSharedActivityPolicy.Outstanding(
				actorValid,
				shared != null && shared.RunEntered,
				shared != null && shared.RunFinished,
				shared != null && shared.CleanupFinished,
				action.Cancelled,
				queued);
		}
		/// <summary>
		/// Startup lasts 30 sim minutes. A slow dance runs until the visit ends, while other kinds
		/// stop at the earlier of visit end or 4 hours after start. For example, a visit ending 6
		/// hours from now gives EndsAt = start + 4 hours, and one ending in 2 hours gives the visit
		/// end.
		/// </summary>
		private static SpiritSharedSession NewSpiritSharedSession(
			SpiritVisitRecord visit, Sim living, Sim ghost, GameObject target,
			SpiritSharedKind kind) {
			SpiritSharedSession session = new SpiritSharedSession();
			session.Kind = kind;
			session.Living = living;
			session.Ghost = ghost;
			session.LivingId = visit.LivingId;
			session.DeadId = visit.DeadId;
			session.Target = target;
			session.StartedAt = SimClock.CurrentTicks;
			session.StartupUntil = session.StartedAt
				+ SimClock.ConvertToTicks(30f, TimeUnit.Minutes);
			session.EndsAt = kind == SpiritSharedKind.SlowDance
				? visit.EndsAtTicks
				: Math.Min(visit.EndsAtTicks, session.StartedAt
					+ SimClock.ConvertToTicks(4f, TimeUnit.Hours));
			return session;
		}
		/// <summary>
		/// Builds the per-action state from the session's ids, time window, slow-dance flag and
		/// energy hold, so the action can check its own window.
		/// </summary>
		private static SpiritSharedActionState NewSpiritSharedActionState(
			SpiritSharedSession session) {
			return new SpiritSharedActionState {
				LivingId = session.LivingId,
				DeadId = session.DeadId,
				StartedAt = session.StartedAt,
				StartupUntil = session.StartupUntil,
				EndsAt = session.EndsAt,
				SlowDance = session.Kind == SpiritSharedKind.SlowDance,
				EnergyHold = session.EnergyHold
			};
		}
		/// <summary>
		/// The action is set to not require running and to be cancellable by the player, so it can
		/// be dropped like an ordinary queued interaction.
		/// </summary>
		private static void InitSpiritSharedNativeAction(
			InteractionInstance action, InteractionDefinition definition,
			IGameObject target, Sim actor, InteractionPriorityLevel priority) {
			InteractionInstanceParameters parameters =
				new InteractionInstanceParameters(
					new InteractionObjectPair(definition, target), actor,
					new InteractionPriority(priority), false, true);
			action.Init(ref parameters);
			action.MustRun = false;
			action.CancellableByPlayer = true;
		}
		/// <summary>
		/// The verdict is "missing" when an input is unusable, and otherwise the test result name.
		/// It returns true only on Pass.
		/// </summary>
		private static bool TestSpiritSharedNativeAction(InteractionDefinition definition,
			IGameObject target, Sim actor, InteractionPriorityLevel priority,
			out string verdict) {
			verdict = "missing";
			if (definition == null || target == null || actor == null
				|| actor.HasBeenDestroyed) return false;
			InteractionInstanceParameters parameters = new InteractionInstanceParameters(
				new InteractionObjectPair(definition, target), actor,
				new InteractionPriority(priority), false, true);
			GreyedOutTooltipCallback tooltip = null;
			InteractionTestResult result = definition.Test(ref parameters, ref tooltip);
			verdict = result.ToString();
			return result == InteractionTestResult.Pass;
		}
		/// <summary>
		/// Copies the tuning field by field into a new InteractionTuning and Tradeoff with
		/// StressExit turned off. The source tuning, which other pairs may use, stays unchanged. It
		/// returns null without a tradeoff.
		/// </summary>
		private static InteractionTuning CopySpiritGhostChessTuning(
			InteractionTuning source) {
			if (source == null || source.mTradeoff == null) return null;
			InteractionTuning copy = new InteractionTuning();
			copy.mFlags = source.mFlags;
			copy.FullInteractionName = source.FullInteractionName;
			copy.FullObjectName = source.FullObjectName;
			copy.ShortInteractionName = source.ShortInteractionName;
			copy.ShortObjectName = source.ShortObjectName;
			copy.CodeVersion = source.CodeVersion;
			copy.ScoringFunctionString = source.ScoringFunctionString;
			copy.ActionTopic = source.ActionTopic;
			copy.ScoringFunction = source.ScoringFunction;
			copy.ScoringFunctionOnlyAppliesToSpecificCommodity =
				source.ScoringFunctionOnlyAppliesToSpecificCommodity;
			copy.AlwaysChooseBest = source.AlwaysChooseBest;
			copy.mChecks = source.mChecks;
			copy.Availability = source.Availability;
			copy.PosturePreconditions = source.PosturePreconditions;
			Tradeoff tradeoff = new Tradeoff();
			tradeoff.mFlags = source.mTradeoff.mFlags;
			tradeoff.mName = source.mTradeoff.mName;
			tradeoff.mNumParameters = source.mTradeoff.mNumParameters;
			tradeoff.TimeEstimate = source.mTradeoff.TimeEstimate;
			tradeoff.mInputs = source.mTradeoff.mInputs;
			tradeoff.mOutputs = source.mTradeoff.mOutputs;
			tradeoff.mVariableRestrictions =
				source.mTradeoff.mVariableRestrictions;
			tradeoff.StressExit = false;
			copy.mTradeoff = tradeoff;
			return copy;
		}
		/// <summary>
		/// Requires the visit to belong to exactly this living/ghost pair and not have expired, the
		/// table to be usable, and all three objects to sit on the same non-null physical lot.
		/// </summary>
		private static bool IsSpiritGhostChessVisit(Sim living, Sim ghost,
			ChessTable table, SpiritVisitRecord visit) {
			if (visit == null || !CanOfferSpiritSharedActivity(living, ghost)
				|| visit.LivingId != SpiritVisitSimId(living)
				|| visit.DeadId != SpiritVisitSimId(ghost)
				|| visit.EndsAtTicks <= SimClock.CurrentTicks
				|| table == null || table.HasBeenDestroyed
				|| table.InInventory) return false;
			Lot lot = SpiritSharedPhysicalLot(living);
			return lot != null && lot == SpiritSharedPhysicalLot(ghost)
				&& lot == SpiritSharedPhysicalLot(table);
		}
		/// <summary>
		/// Returns false unless the pair is PracticeChess with tuning and a tradeoff. When
		/// StressExit is already off nothing changes; otherwise only this pair's tuning reference
		/// is swapped for the copy.
		/// </summary>
		private static bool ApplySpiritGhostChessTuning(InteractionObjectPair pair) {
			if (pair == null || !(pair.InteractionDefinition
				is ChessTable.PracticeChess.Definition)
				|| pair.Tuning == null || pair.Tuning.mTradeoff == null) {
				return false;
			}
			if (!pair.Tuning.mTradeoff.StressExit) return true;
			InteractionTuning copy = CopySpiritGhostChessTuning(pair.Tuning);
			if (copy == null) return false;
			pair.mTuning = copy;
			return true;
		}
		private static bool TestSpiritGhostChessNativeAction(Sim living, Sim ghost,
			ChessTable table, SpiritVisitRecord visit, out string verdict) {
			// "VisitEnded" is reported whenever the visit-scope check fails, before any native
			// test runs.
			verdict = "VisitEnded";
			if (!IsSpiritGhostChessVisit(living, ghost, table, visit)) return false;
			ChessTable.PracticeChess.Definition definition =
				new ChessTable.PracticeChess.Definition();
			InteractionObjectPair pair = new InteractionObjectPair(definition, table);
			InteractionInstanceParameters parameters =
				new InteractionInstanceParameters(pair, ghost,
					new InteractionPriority(InteractionPriorityLevel.Pregnant),
					false, true);
			GreyedOutTooltipCallback tooltip = null;
			InteractionTestResult result = definition.Test(ref parameters, ref tooltip);
			verdict = result.ToString();
			// Ghosts cannot pass the native "not too stressed" check. Keep that
			// native check for living autonomous play, but use a scoped bespoke
			// pair for this single ghost-initiated action if it was the blocker.
			if (result == InteractionTestResult.NotInTree
				&& ApplySpiritGhostChessTuning(pair)) {
				// Resets the tooltip before the second test. The verdict then reads like
				// "NotInTree->Pass", so both outcomes appear in the log.
				tooltip = null;
				result = definition.Test(ref parameters, ref tooltip);
				verdict += "->" + result.ToString();
			}
			return result == InteractionTestResult.Pass;
		}
		/// <summary>
		/// Actions without GhostChessIgnoresStress pass untouched. Others are rejected if the world
		/// is closing, the action is autonomous, cancelled, finished or expired, or if its actor is
		/// not the session's dead Sim. The living Sim comes from the session, or else from a scan
		/// of all Sims by id. The tuning swap is applied to the action's own pair.
		/// </summary>
		internal static bool PrepareSpiritGhostChessAction(SpiritVisitPlayChess action) {
			if (action == null || action.Shared == null) return false;
			SpiritSharedActionState shared = action.Shared;
			if (!shared.GhostChessIgnoresStress) return true;
			if (sAfterlifeWorldClosing || action.Autonomous || action.Cancelled
				|| shared.RunFinished || shared.CleanupFinished
				|| shared.EndsAt <= SimClock.CurrentTicks
				|| shared.DeadId != SpiritVisitSimId(action.Actor)) {
				Log("SPIRIT_SHARED Chess PREPARE_REJECTED reason=action-or-visit-ended dead="
					+ shared.DeadId);
				return false;
			}
			SpiritVisitRecord visit = FindSpiritVisitRecord(shared.LivingId,
				shared.DeadId);
			SpiritSharedSession session;
			Sim living = sSpiritSharedSessions.TryGetValue(shared.DeadId, out session)
				? session.Living
				: FindSpiritVisitSimInSnapshot(Queries.GetObjects<Sim>(),
					shared.LivingId);
			if (!IsSpiritGhostChessVisit(living, action.Actor, action.Target, visit)) {
				Log("SPIRIT_SHARED Chess PREPARE_REJECTED reason=visit-scope dead="
					+ shared.DeadId);
				return false;
			}
			bool prepared = ApplySpiritGhostChessTuning(action.InteractionObjectPair);
			if (!prepared) {
				Log("SPIRIT_SHARED Chess PREPARE_REJECTED reason=native-tuning-missing dead="
					+ shared.DeadId);
			}
			return prepared;
		}
		/// <summary>
		/// The session is removed from the map before teardown, so lookups made during cleanup find
		/// no session. Without a session, the energy hold for deadId is still released. The dance
		/// receiver is captured first so a linked ghost receiver also counts as owned and can be
		/// cancelled.
		/// </summary>
		private static void EndSpiritSharedActivitySession(ulong deadId,
			string reason, bool cancelOwned) {
			SpiritSharedSession session;
			if (!sSpiritSharedSessions.TryGetValue(deadId, out session)) {
				ReleaseSpiritVisitEnergyFor(deadId);
				return;
			}
			sSpiritSharedSessions.Remove(deadId);
			CaptureSpiritDanceReceiver(session);
			Log("SPIRIT_SHARED " + session.Kind + " SESSION_END dead=" + deadId
				+ " reason=" + reason + " together="
				+ (session.Together ? "1" : "0"));
			EndSpiritSharedGame(session, cancelOwned);
			EndSpiritSharedLeisure(session, cancelOwned);
			EndSpiritSharedWeather(session, cancelOwned);
			ReleaseSpiritVisitEnergy(session.EnergyHold, session.Ghost);
			// The preparation action is always cancelled as owned. The living and ghost actions
			// are cancelled only when the session owns them.
			if (cancelOwned) {
				CancelSpiritSharedOwnedAction(session.Living, session.Preparation, true);
				CancelSpiritSharedOwnedAction(session.Living, session.LivingAction,
					session.OwnsLiving);
				CancelSpiritSharedOwnedAction(session.Ghost, session.GhostAction,
					session.OwnsGhost);
			}
		}
		/// <summary>
		/// Cancels only when the policy allows it for this ownership and closing state, and only
		/// while the action is still outstanding.
		/// </summary>
		private static void CancelSpiritSharedOwnedAction(Sim actor,
			InteractionInstance action, bool owns) {
			if (SpiritSharedActivityPolicy.CanCancelOwned(owns, action != null,
				sAfterlifeWorldClosing) && SpiritSharedActionOutstanding(actor, action)) {
				CancelOwnedSpiritTvInteraction(actor, action);
			}
		}
		/// <summary>
		/// For dances, a ghost interaction is adopted only if it is linked both ways with the
		/// living Sim's dance that targets the ghost. On first adoption FunExit is cleared and its
		/// tuning is replaced with a copy; later calls just reassign it.
		/// </summary>
		private static void CaptureSpiritDanceReceiver(SpiritSharedSession session) {
			if (session.Kind == SpiritSharedKind.Chess) return;
			SpiritVisitDanceTogether living =
				session.LivingAction as SpiritVisitDanceTogether;
			if (living == null || living.Target != session.Ghost
				|| living.Actor != session.Living) return;
			InteractionInstance receiver = living.LinkedInteractionInstance;
			if (receiver == null || receiver.InstanceActor != session.Ghost
				|| !object.ReferenceEquals(
					receiver.LinkedInteractionInstance, living)) return;
			if (!object.ReferenceEquals(session.GhostAction, receiver)) {
				SocialInteractionB social = receiver as SocialInteractionB;
				if (social != null) social.FunExit = false;
				InteractionObjectPair receiverPair = receiver.InteractionObjectPair;
				if (receiverPair != null && receiverPair.Tuning != null) {
					InteractionTuning copy = CopySpiritSharedGameTuning(
						receiverPair.Tuning, true);
					if (copy != null) receiverPair.mTuning = copy;
				}
				Log("SPIRIT_SHARED " + session.Kind + " RECEIVER_LINKED dead="
					+ session.DeadId + " type=" + receiver.GetType().FullName);
			}
			session.GhostAction = receiver;
			session.OwnsGhost = true;
		}
		private static bool SpiritSharedParticipantsValid(SpiritSharedSession session,
			Sim living, Sim ghost) {
			return !sAfterlifeWorldClosing && living != null && ghost != null
				&& !living.HasBeenDestroyed && !ghost.HasBeenDestroyed
				&& session.Target != null && !session.Target.HasBeenDestroyed
				&& !session.Target.InInventory
				&& object.ReferenceEquals(session.Living, living)
				&& object.ReferenceEquals(session.Ghost, ghost)
				&& SpiritSharedPhysicalLot(living) != null
				&& SpiritSharedPhysicalLot(living) == SpiritSharedPhysicalLot(ghost)
				&& SpiritSharedPhysicalLot(living) == SpiritSharedPhysicalLot(session.Target);
		}
		/// <summary>
		/// Returns true while the session is kept. A missing session is restored at most once per
		/// dead id until the runtime is reset, and only after greeting stage 3 with no farewell.
		/// Energy upkeep runs only while participants are valid and the visit is still running.
		/// </summary>
		private static bool MaintainSpiritSharedActivitySession(
			SpiritVisitRecord visit, Sim ghost, Sim living) {
			SpiritSharedSession session;
			if (!sSpiritSharedSessions.TryGetValue(visit.DeadId, out session)) {
				if (visit.FarewellStage != 0 || visit.GreetingStage < 3
					|| sSpiritSharedRestoreProbed.ContainsKey(visit.DeadId)) return false;
				sSpiritSharedRestoreProbed[visit.DeadId] = true;
				RestoreSpiritSharedActivitySession(visit, living, ghost);
				if (!sSpiritSharedSessions.TryGetValue(visit.DeadId, out session)) {
					return false;
				}
			}
			try {
				if (session.Game != null) {
					return MaintainSpiritSharedGame(session, visit, living, ghost);
				}
				if (session.Leisure != null) {
					return MaintainSpiritSharedLeisure(
						session, visit, living, ghost);
				}
				if (session.Weather != null) {
					return MaintainSpiritSharedWeather(
						session, visit, living, ghost);
				}
				long now = SimClock.CurrentTicks;
				bool valid = SpiritSharedParticipantsValid(session, living, ghost);
				bool fresh = visit.FarewellStage == 0
					&& visit.EndsAtTicks > now;
				if (valid && fresh) MaintainSpiritVisitEnergy(session.EnergyHold, ghost);
				SpiritSharedDecision decision;
				if (session.PreparingMusic) {
					SpiritSharedActionState action =
						session.Preparation.Shared;
					Stereo stereo = session.Target as Stereo;
					decision = SpiritSharedActivityPolicy.DecideMusic(
						now, session.StartupUntil, session.EndsAt,
						valid, fresh,
						SpiritSharedActionOutstanding(living, session.Preparation),
						action != null && (action.RunFinished
							|| action.CleanupFinished),
						action != null && action.RunSucceeded
							&& !session.Preparation.Cancelled,
						valid && stereo != null && stereo.IsTurnedOn());
					// If queueing the dance fails after the music is ready, the pass is treated as
					// MusicFailed, which ends the session below.
					if (decision == SpiritSharedDecision.MusicReady) {
						if (QueueSpiritSharedDance(session)) return true;
						decision = SpiritSharedDecision.MusicFailed;
					}
				} else {
					CaptureSpiritDanceReceiver(session);
					ChessTable table = session.Target as ChessTable;
					SpiritVisitDanceTogether danceLiving =
						session.LivingAction as SpiritVisitDanceTogether;
					bool acceptedListen = danceLiving != null
						&& danceLiving.Shared != null
						&& danceLiving.Shared.RuntimeTogether
						&& session.GhostAction != null;
					// Together is set only once. That happens when both Sims play at the chess
					// table, when the dance has accumulated time with a ghost action, or when the
					// runtime accepted a listen.
					if (valid && !session.Together) {
						if ((table != null
							&& table.IsSimPlayingAtThisTable(living)
							&& table.IsSimPlayingAtThisTable(ghost))
							|| (danceLiving != null
							&& danceLiving.mCumulativeDanceTime > 0f
							&& session.GhostAction != null)
							|| acceptedListen) {
							session.Together = true;
							Log("SPIRIT_SHARED " + session.Kind
								+ " BOTH_ACTIVE living=" + session.LivingId
								+ " dead=" + session.DeadId + " target="
								+ session.Target.ObjectId
								+ (acceptedListen ? " source=runtime-accepted" : ""));
						}
					}
					bool livingOutstanding = valid && SpiritSharedActionOutstanding(
						living, session.LivingAction);
					// For non-chess kinds with no ghost action yet, the ghost counts as
					// outstanding exactly when the living Sim does.
					bool ghostOutstanding = valid && (session.Kind
						!= SpiritSharedKind.Chess && session.GhostAction == null
						? livingOutstanding
						: SpiritSharedActionOutstanding(ghost,
							session.GhostAction));
					// Seats taken by other players, or a stereo that has been turned off, mark the
					// ghost side as finished.
					if (valid && table != null && !SpiritChessPlayersBelongToPair(
						table, living, ghost)) ghostOutstanding = false;
					if (valid && danceLiving != null && !(session.Target as Stereo
						).IsTurnedOn()) ghostOutstanding = false;
					decision = SpiritSharedActivityPolicy.Decide(
						now, session.StartupUntil, session.EndsAt, valid, fresh,
						livingOutstanding, ghostOutstanding, session.Together);
				}
				// Any decision other than Protect logs a snapshot and ends the session, cancelling
				// the actions it owns.
				if (decision != SpiritSharedDecision.Protect) {
					LogSpiritSharedActivitySession(session, decision.ToString());
					EndSpiritSharedActivitySession(visit.DeadId,
						decision.ToString(), true);
					return false;
				}
				// A single "early" snapshot is logged once the session is half a sim minute old.
				if (!session.EarlyLogged && now - session.StartedAt
					>= SimClock.ConvertToTicks(0.5f, TimeUnit.Minutes)) {
					session.EarlyLogged = true;
					LogSpiritSharedActivitySession(session, "early");
				}
				return true;
			} catch (ResetException) {
				EndSpiritSharedActivitySession(visit.DeadId, "reset", true);
				throw;
			} catch (Exception ex) {
				LogException("SPIRIT_SHARED MAINTAIN", ex);
				EndSpiritSharedActivitySession(visit.DeadId, "exception", true);
				return false;
			}
		}
		/// <summary>
		/// Logs a one-line snapshot of the session: current interactions, cancel and exit reasons,
		/// ghost energy and needs, visit clock and flags.
		/// </summary>
		private static void LogSpiritSharedActivitySession(
			SpiritSharedSession session, string tag) {
			InteractionInstance living = session.Living == null
				|| session.Living.HasBeenDestroyed ? null
				: session.Living.CurrentInteraction;
			InteractionInstance ghost = session.Ghost == null
				|| session.Ghost.HasBeenDestroyed ? null
				: session.Ghost.CurrentInteraction;
			Log("SPIRIT_SHARED " + session.Kind + " CHECK " + tag + " dead="
				+ session.DeadId + " preparingMusic="
				+ (session.PreparingMusic ? "1" : "0")
				+ " living=" + (living == null
				? "none" : living.GetType().FullName)
				+ " ghost=" + (ghost == null
				? "none" : ghost.GetType().FullName)
				+ " livingCancelled=" + (session.LivingAction != null
				&& session.LivingAction.Cancelled ? "1" : "0")
				+ " livingCancelReason=" + (session.LivingAction == null
				? "none" : session.LivingAction.CancelledReason.ToString())
				+ " livingExit=" + (session.Living == null
				|| session.Living.HasBeenDestroyed ? "none"
				: session.Living.ExitReason.ToString())
				+ " ghostCancelled=" + (session.GhostAction != null
				&& session.GhostAction.Cancelled ? "1" : "0")
				+ " ghostCancelReason=" + (session.GhostAction == null
				? "none" : session.GhostAction.CancelledReason.ToString())
				+ " ghostExit=" + (session.Ghost == null
				|| session.Ghost.HasBeenDestroyed ? "none"
				: session.Ghost.ExitReason.ToString())
				+ " ghostEnergy=" + (session.Ghost == null
				|| session.Ghost.HasBeenDestroyed || session.Ghost.Motives == null
				? "none" : session.Ghost.Motives.GetValue(
					CommodityKind.Energy).ToString())
				+ " ghostNeeds=" + SpiritVisitNeedsText(session.Ghost)
				+ " visit="
				+ SpiritSharedVisitClockText(session.LivingId, session.DeadId)
				+ " ownsLiving="
				+ (session.OwnsLiving ? "1" : "0")
				+ " together=" + (session.Together ? "1" : "0"));
		}
	}
}
