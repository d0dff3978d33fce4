/*
 * Keeps dead Sims in the afterlife dead and decides which living Sims can see or talk to them.
 * EnforceAfterlifeGhostRules works through a snapshot of Sims from GetAfterlifeSimSnapshot. It
 * keeps dead Sims unselectable and out of the active household, and kills again any Sim registered
 * as permanently dead who is alive. EnforceGhostPerceptionRules uses the same kind of snapshot to
 * set each ghost's opacity for the selected Sim and to cancel any current living–dead interaction
 * that the rules or an active spirit visit forbid. The viewer's state decides perception: dead,
 * cemetery keeper, animal, child, occult or career. Shared statics hold a guard against nested
 * death enforcement, a per-ghost opacity cache and a per-actor log throttle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.CookingObjects;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Abstracts;
using Sims3.SimIFace;
using Sims3.UI;
using Sims3.UI.Hud;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Start of the ghost night, minutes after midnight (22:00); it ends at GhostNightEndMinutes.
        internal const int GhostNightStartMinutes = 1320;

        /// <summary>
        /// Makes a dead Sim unselectable and takes it out of the active household. It is a no-op
        /// for invalid Sims, Sims that are not dead, Sims whose native death is still running, and
        /// the configured keeper.
        /// </summary>
        private static void EnforceGhostNonSelectable(Sim sim, string reason)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
            {
                return;
            }

            SimDescription description = sim.SimDescription;
            if (!IsAfterlifeDead(description))
            {
                return;
            }

            // While the game's own death sequence is running, this leaves the Sim alone so that
            // the sequence is not disturbed halfway.
            if (IsNativeDeathInProgress(sim))
            {
                return;
            }

            // The second test stops a keeper id of 0 (no keeper configured) from matching a
            // description whose id is also 0.
            if (description.SimDescriptionId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL)
            {
                return;
            }

            // The prior state is read before it is changed, only to decide whether to log. A
            // failed read leaves the value false.
            bool wasSelectable = false;
            bool wasNeverSelectable = false;
            try { wasSelectable = sim.IsSelectable; } catch { }
            try { wasNeverSelectable = description.IsNeverSelectable; } catch { }

            try { description.IsNeverSelectable = true; } catch { }
            RemoveGhostFromActiveHousehold(description, reason);

            // Logs only when something changed. A Sim that was already unselectable and already
            // flagged never-selectable (wasSelectable 0, wasNeverSelectable 1) produces no line,
            // so repeated audits stay quiet.
            if (wasSelectable || !wasNeverSelectable)
            {
                Log("GHOST_RULE NONSELECTABLE simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " wasSelectable=" + (wasSelectable ? "1" : "0") + " reason=" + SafeName(reason));
            }
        }

        /// <summary>
        /// Kills a Sim again so that the death stays permanent. It marks the Sim never-selectable,
        /// sets the death style, destroys the live instance, removes the Sim from its household,
        /// finalizes the death and makes sure a grave exists. It returns true only when the whole
        /// sequence finishes without an exception, and false when it is skipped or fails.
        /// </summary>
        private static bool ForcePermanentDeath(SimDescription description, SimDescription.DeathType storedDeathType, string reason)
        {
            if (description == null || description.SimDescriptionId == 0UL)
            {
                return false;
            }

            if (IsNativeDeathInProgress(description.CreatedSim))
            {
                return false;
            }

            ulong simId = description.SimDescriptionId;
            if (simId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL)
            {
                return false;
            }

            // Acts as a reentrancy guard. While one enforcement is running, any other call returns
            // false at once, including calls made by code that this sequence triggers.
            if (sPermanentDeathEnforcementSimId != 0UL)
            {
                return false;
            }

            // A stored None is replaced with Drown, so SetDeathStyle always gets a real death
            // type.
            SimDescription.DeathType deathType = storedDeathType;
            if (deathType == SimDescription.DeathType.None)
            {
                deathType = SimDescription.DeathType.Drown;
            }

            // The household is captured before the Sim is destroyed and removed, so the original
            // household can be passed to FinalizeSimDeath afterwards.
            Household household = null;
            try { household = description.Household; } catch { }

            sPermanentDeathEnforcementSimId = simId;
            try
            {
                Log("GHOST_RULE RESURRECTION_BLOCK_BEGIN simId=" + simId.ToString(CultureInfo.InvariantCulture) + " deathType=" + deathType.ToString() + " reason=" + SafeName(reason));

                try { description.IsNeverSelectable = true; } catch { }
                description.SetDeathStyle(deathType, false);

                Sim createdSim = null;
                try { createdSim = description.CreatedSim; } catch { }
                // The interactions are cancelled before the Sim object is destroyed. The cancel is
                // looked up by method name, and each step is in its own try so that a failure in
                // one still lets the other run.
                if (createdSim != null && !createdSim.HasBeenDestroyed)
                {
                    try { InvokeFirstNoArgMethod(createdSim, "CancelAllInteractions"); } catch { }
                    try { createdSim.Destroy(); } catch { }
                }

                if (household != null)
                {
                    try { household.Remove(description); } catch { }
                }

                Urnstone.FinalizeSimDeath(description, household);
                Urnstone graveStone = null;
                string findMode = "";
                // An existing urnstone is preferred. A new grave is created only when none is
                // found or the search throws.
                try { graveStone = FindRealUrnstoneForSim(description, out findMode); } catch { graveStone = null; }
                if (graveStone == null)
                {
                    try { graveStone = Urnstone.CreateGrave(description, false, true); } catch { graveStone = null; }
                }

                // The flag is set again after the finalize and grave steps, so it holds at the end
                // whatever those calls did.
                try { description.IsNeverSelectable = true; } catch { }
                // Burial is queued only when a grave exists and the Sim is a human townie.
                if (graveStone != null && IsHumanTownieDescription(description))
                {
                    QueueRealUrnstoneBurial(description, "resurrection-block");
                }

                Log("GHOST_RULE RESURRECTION_BLOCK_END simId=" + simId.ToString(CultureInfo.InvariantCulture) + " grave=" + (graveStone == null ? "null" : graveStone.ObjectId.ToString()) + " find=" + SafeName(findMode));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the sequence with false. The finally block still clears the
                // guard.
                LogException("GHOST_RULE RESURRECTION_BLOCK", ex);
                return false;
            }
            finally
            {
                // The guard is cleared on every path, including early returns inside try and
                // exceptions. Otherwise every later enforcement would be refused.
                sPermanentDeathEnforcementSimId = 0UL;
            }
        }

        /// <summary>
        /// Audits the permanent-death registry against Sims that are instantiated. The keeper and
        /// any Sim with id 0 are skipped.
        /// </summary>
        private static void EnforceAfterlifeGhostRules()
        {
            // The timing and profiling scopes opened here are closed in the finally block in
            // reverse order, so they are closed even on the early return.
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("EnforceAfterlifeGhostRules");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "EnforceAfterlifeGhostRules");
            try
            {
                try
                {
                    Sim[] sims = GetAfterlifeSimSnapshot();
                    if (sims == null)
                    {
                        return;
                    }

                    for (int i = 0; i < sims.Length; i++)
                    {
                        Sim sim = sims[i];
                        if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
                        {
                            continue;
                        }

                        SimDescription description = sim.SimDescription;
                        ulong simId = description.SimDescriptionId;
                        if (simId == 0UL)
                        {
                            continue;
                        }

                        // Keeper is intentionally alive/administrative. Never resurrect or freeze the guardian.
                        if (simId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL)
                        {
                            continue;
                        }

                        // A Sim counts here if it is dead or registered as dead, and it is skipped
                        // while its native death runs. Otherwise the audit would race the game's
                        // own death flow.
                        SimDescription.DeathType registeredDeath;
                        bool registered = TryGetPermanentDeathType(simId, out registeredDeath);
                        bool actuallyDead = IsAfterlifeDead(description);
                        if (actuallyDead || registered)
                        {
                            if (IsNativeDeathInProgress(sim))
                            {
                                continue;
                            }
                        }

                        // There are four cases. Dead and registered: made unselectable. Dead and
                        // not registered: registered first, then made unselectable. Alive but
                        // registered: killed again with the stored death type. Neither: left
                        // alone.
                        if (actuallyDead)
                        {
                            if (!registered)
                            {
                                RegisterPermanentDead(description, "audit-register-instantiated");
                            }

                            EnforceGhostNonSelectable(sim, "audit");
                        }
                        else if (registered)
                        {
                            ForcePermanentDeath(description, registeredDeath, "audit-resurrection-instantiated");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException("GHOST_RULE AUDIT", ex);
                }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Builds a searchable text of an object's full type name plus its ToString, separated by a
        /// space. It returns an empty string for null or when either call throws.
        /// </summary>
        private static string GhostPerceptionObjectText(object value)
        {
            if (value == null)
            {
                return "";
            }

            string text = "";
            try
            {
                Type type = value.GetType();
                text = (type.FullName ?? type.Name ?? "") + " " + (value.ToString() ?? "");
            }
            catch { }
            return text;
        }

        /// <summary>
        /// Returns true when any non-empty marker occurs in the object's text, compared by ordinal
        /// rules and ignoring case. For example, the marker "mystic" matches the text
        /// "…MysticCareer …".
        /// </summary>
        private static bool GhostPerceptionTextHas(object value, params string[] markers)
        {
            string text = GhostPerceptionObjectText(value);
            if (string.IsNullOrEmpty(text) || markers == null)
            {
                return false;
            }

            for (int i = 0; i < markers.Length; i++)
            {
                string marker = markers[i];
                if (!string.IsNullOrEmpty(marker) && text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the Sim's occupation. A ResetException is rethrown so that a game reset still
        /// unwinds through here, while any other failure yields null.
        /// </summary>
        private static object GhostPerceptionCareerObject(Sim sim)
        {
            if (sim == null || sim.SimDescription == null)
            {
                return null;
            }

            try { return sim.SimDescription.Occupation; }
            catch (ResetException) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Searches three places in turn for any marker: the occupation object itself, its level,
        /// then its branch. Each is read by trying the listed member names until one resolves.
        /// </summary>
        private static bool GhostPerceptionCareerHas(Sim sim, params string[] markers)
        {
            object occupation = GhostPerceptionCareerObject(sim);
            if (GhostPerceptionTextHas(occupation, markers))
            {
                return true;
            }

            object level = ReadMember(occupation, "CurLevel", "CurrentLevel", "mCurLevel", "mCurrentLevel", "CareerLevel", "mCareerLevel");
            if (GhostPerceptionTextHas(level, markers))
            {
                return true;
            }

            object branch = ReadMember(occupation, "BranchName", "mBranchName", "Branch", "mBranch");
            return GhostPerceptionTextHas(branch, markers);
        }

        /// <summary>
        /// Treats a Sim as occult if it is an alien, if it has any current occult type, or if the
        /// occult list holds at least one non-null entry.
        /// </summary>
        private static bool GhostPerceptionIsOccult(Sim sim)
        {
            if (sim == null || sim.SimDescription == null)
            {
                return false;
            }

            SimDescription description = sim.SimDescription;
            if (description.IsAlien)
            {
                return true;
            }

            OccultManager manager = description.OccultManager;
            if (manager == null)
            {
                return false;
            }

            if (manager.CurrentOccultTypes != OccultTypes.None)
            {
                return true;
            }

            if (manager.mOccultList != null)
            {
                foreach (OccultBaseClass occult in manager.mOccultList)
                {
                    if (occult != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses ChildOrBelow. If that throws, it falls back to reading baby, toddler and child
        /// members by name, and counts only values that are booleans and true.
        /// </summary>
        private static bool GhostPerceptionIsChildOrBelow(Sim sim)
        {
            if (sim == null || sim.SimDescription == null)
            {
                return false;
            }

            try { return sim.SimDescription.ChildOrBelow; }
            catch
            {
                object baby = ReadMember(sim.SimDescription, "Baby", "mBaby");
                object toddler = ReadMember(sim.SimDescription, "Toddler", "mToddler");
                object child = ReadMember(sim.SimDescription, "Child", "mChild");
                return (baby is bool && (bool)baby) || (toddler is bool && (bool)toddler) || (child is bool && (bool)child);
            }
        }

        /// <summary>
        /// Treats any non-human Sim as an animal. If IsHuman throws, it falls back to the townie
        /// check on the description, and with no description it answers false.
        /// </summary>
        private static bool GhostPerceptionIsAnimal(Sim sim)
        {
            if (sim == null)
            {
                return false;
            }

            try { return !sim.IsHuman; }
            catch
            {
                if (sim.SimDescription == null)
                {
                    return false;
                }
                return !IsHumanTownieDescription(sim.SimDescription);
            }
        }

        private static bool GhostPerceptionIsMagician(Sim sim)
        {
            return GhostPerceptionCareerIs(sim, OccupationNames.Magician);
        }

        /// <summary>
        /// Matches by name markers in the career text rather than by occupation id. This lets
        /// career variants whose name or branch contains any of these words match too.
        /// </summary>
        private static bool GhostPerceptionIsFortuneTeller(Sim sim)
        {
            return GhostPerceptionCareerHas(sim, "FortuneTellerCareer", "FortuneTeller", "Mystic", "ScamArtist", "Scam Artist");
        }

        private static bool GhostPerceptionIsGhostHunter(Sim sim)
        {
            return GhostPerceptionCareerIs(sim, OccupationNames.GhostHunter);
        }

        /// <summary>
        /// Decides whether a living or dead Sim can see ghosts at all. The first match wins. Dead
        /// Sims and the keeper always see, and so do animals, children and below, occult Sims,
        /// magicians and ghost hunters. Other Sims do not.
        /// </summary>
        internal static bool CanAfterlifeSimSeeGhost(Sim viewer)
        {
            if (viewer == null || viewer.HasBeenDestroyed || viewer.SimDescription == null)
            {
                return false;
            }

            if (IsAfterlifeDead(viewer.SimDescription))
            {
                return true;
            }

            // The cemetery keeper controls the place, not the security rules. He is the one Sim
            // who must always see and address the administrative dead.
            if (IsConfiguredCemeteryKeeper(viewer))
            {
                return true;
            }

            // Animals and children are default perceivers.
            if (GhostPerceptionIsAnimal(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsChildOrBelow(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsOccult(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsMagician(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsGhostHunter(viewer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether a Sim can hold social interactions with ghosts. Dead Sims and the keeper
        /// always can. Animals, children and ghost hunters are refused before occult and magician
        /// are checked. So an occult ghost hunter sees ghosts but cannot talk to them, while an
        /// occult adult can do both.
        /// </summary>
        internal static bool CanAfterlifeSimTalkToGhost(Sim viewer)
        {
            if (viewer == null || viewer.HasBeenDestroyed || viewer.SimDescription == null)
            {
                return false;
            }

            if (IsAfterlifeDead(viewer.SimDescription))
            {
                return true;
            }

            // A keeper can reach a dead resident even when the usual perception rules
            // would block contact.
            if (IsConfiguredCemeteryKeeper(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsAnimal(viewer))
            {
                return false;
            }

            if (GhostPerceptionIsChildOrBelow(viewer))
            {
                return false;
            }

            if (GhostPerceptionIsGhostHunter(viewer))
            {
                return false;
            }

            if (GhostPerceptionIsOccult(viewer))
            {
                return true;
            }

            if (GhostPerceptionIsMagician(viewer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a user-facing report in Russian on how the viewer perceives the given ghost, and
        /// logs a diagnostic line. The category label takes the first match in this order: keeper,
        /// dead, animal, child, ghost hunter, magician, occult.
        /// </summary>
        internal static string DescribeGhostPerception(Sim viewer, Sim ghost)
        {
            if (viewer == null || viewer.SimDescription == null)
            {
                return "Активный сим не найден.";
            }
            if (!IsGhostRuleTestTarget(ghost))
            {
                return "Цель не является активным духом Afterlife.";
            }

            string category = "обычный сим";
            if (IsConfiguredCemeteryKeeper(viewer)) category = "смотритель кладбища";
            else if (IsAfterlifeDead(viewer.SimDescription)) category = "дух";
            else if (GhostPerceptionIsAnimal(viewer)) category = "животное";
            else if (GhostPerceptionIsChildOrBelow(viewer)) category = "ребёнок или младше";
            else if (GhostPerceptionIsGhostHunter(viewer)) category = "охотник за привидениями";
            else if (GhostPerceptionIsMagician(viewer)) category = "маг";
            else if (GhostPerceptionIsOccult(viewer)) category = "оккульт";

            bool sees = CanAfterlifeSimSeeGhost(viewer);
            bool talks = CanAfterlifeSimTalkToGhost(viewer);
            SpiritVisitRecord visit = FindActiveSpiritVisitForDead(SpiritVisitSimId(ghost));
            // With no personal visit, the viewer actually sees the ghost only if the general rule
            // allows it and the ghost is visible on the current lot. During a visit, only the
            // living Sim recorded in the visit sees it, whatever the general rule says.
            bool actualSees = visit == null
                ? sees && IsCemeteryGhostVisibleAtCurrentLot(ghost)
                : SpiritVisitSimId(viewer) != 0UL && SpiritVisitSimId(viewer) == visit.LivingId;
            Log("GHOST_PERCEPTION TEST " + GhostPerceptionDiagnostic(viewer)
                + " ghost=" + SpiritVisitSimId(ghost).ToString(CultureInfo.InvariantCulture)
                + " mode=" + (visit == null ? "default" : "personal-visit")
                + " actualSees=" + (actualSees ? "1" : "0"));
            return "Сим: " + (viewer.FullName ?? viewer.SimDescription.FullName ?? "?")
                + "\nКатегория: " + category
                + "\n\nОбычное правило: видит духа — " + (sees ? "ДА" : "НЕТ")
                + "\nОбычное правило: может разговаривать — " + (talks ? "ДА" : "НЕТ")
                + "\n\nСейчас видит этого духа: " + (actualSees ? "ДА" : "НЕТ")
                + (visit == null ? "\nРежим: обычный дух." : "\nРежим: личный визит к плакавшему — только вызвавший.");
        }

        /// <summary>
        /// Bit 1 of the type flags marks an interaction or its definition as one of the afterlife's
        /// own interactions. The perception audit never cancels these. Any exception is treated as
        /// not internal.
        /// </summary>
        private static bool GhostPerceptionInteractionIsAfterlifeInternal(InteractionInstance interaction)
        {
            if (interaction == null)
            {
                return false;
            }

            try
            {
                return (GhostPerceptionTypeFlags(interaction.GetType()) & 1) != 0
                    || (interaction.InteractionDefinition != null && (GhostPerceptionTypeFlags(interaction.InteractionDefinition.GetType()) & 1) != 0);
            }
            catch { return false; }
        }

        /// <summary>
        /// These three game interaction types make up the native death flow, which the perception
        /// audit leaves running.
        /// </summary>
        private static bool GhostPerceptionInteractionIsNativeDeath(InteractionInstance interaction)
        {
            return interaction is Urnstone.KillSim
                || interaction is Sim.DeathReaction
                || interaction is GrimReaperSituation.ReapSoul;
        }

        /// <summary>
        /// Treats an interaction as social if its IsSocialInteraction member reads true, if its own
        /// type has flag bit 2, or if its definition type has flag bit 4. Each probe swallows its
        /// own errors, so one failing probe does not stop the next.
        /// </summary>
        private static bool GhostPerceptionInteractionLooksSocial(InteractionInstance interaction)
        {
            if (interaction == null)
            {
                return false;
            }

            try
            {
                object direct = ReadMember(interaction, "IsSocialInteraction", "mIsSocialInteraction");
                if (direct is bool && (bool)direct)
                {
                    return true;
                }
            }
            catch { }

            try
            {
                if ((GhostPerceptionTypeFlags(interaction.GetType()) & 2) != 0)
                {
                    return true;
                }

                if (interaction.InteractionDefinition != null && (GhostPerceptionTypeFlags(interaction.InteractionDefinition.GetType()) & 4) != 0)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Cancels an actor's interaction that breaks the perception rules, then logs it. The ghost
        /// and living arguments are used only for ids in the log.
        /// </summary>
        private static void CancelGhostPerceptionInteraction(Sim actor, InteractionInstance interaction, Sim ghost, Sim living, string reason)
        {
            if (actor == null || interaction == null || actor.InteractionQueue == null)
            {
                return;
            }

            // MustRun and CancellableByPlayer are relaxed first, each in its own try, so that a
            // failure to set one does not stop the cancel.
            try { interaction.MustRun = false; } catch { }
            try { interaction.CancellableByPlayer = true; } catch { }

            bool cancelled = false;
            try
            {
                actor.InteractionQueue.CancelInteraction(interaction, false);
                cancelled = true;
            }
            catch { }

            ulong actorId = 0UL, ghostId = 0UL, livingId = 0UL;
            try { actorId = actor.SimDescription.SimDescriptionId; } catch { }
            try { ghostId = ghost.SimDescription.SimDescriptionId; } catch { }
            try { livingId = living.SimDescription.SimDescriptionId; } catch { }

            long nowTicks = 0L;
            try { nowTicks = SimClock.CurrentTicks; } catch { }
            long lastTicks;
            bool shouldLog = true;
            // Logging is throttled per actor to once per 0.25 sim-minutes. The timestamp is
            // updated only when a line is written. An actor with id 0 is never recorded, so it is
            // logged every time.
            if (actorId != 0UL && sGhostPerceptionLastCancelTicks.TryGetValue(actorId, out lastTicks))
            {
                try { shouldLog = (nowTicks - lastTicks) >= SimClock.ConvertToTicks(0.25f, TimeUnit.Minutes); }
                catch { }
            }

            if (actorId != 0UL && shouldLog)
            {
                sGhostPerceptionLastCancelTicks[actorId] = nowTicks;
            }
            if (shouldLog)
            {
                Log("GHOST_PERCEPTION CANCEL reason=" + SafeName(reason) + " cancelled=" + (cancelled ? "1" : "0") + " actor=" + actorId.ToString(CultureInfo.InvariantCulture) + " living=" + livingId.ToString(CultureInfo.InvariantCulture) + " ghost=" + ghostId.ToString(CultureInfo.InvariantCulture) + " interaction=" + SafeName(interaction.GetType().FullName ?? interaction.GetType().Name));
            }
        }

        /// <summary>
        /// Compares the occupation's Guid with the given career id. A Sim with no occupation never
        /// matches.
        /// </summary>
        private static bool GhostPerceptionCareerIs(Sim sim, OccupationNames careerGuid)
        {
            Occupation occupation = GhostPerceptionCareerObject(sim) as Occupation;
            return occupation != null && occupation.Guid == careerGuid;
        }

        /// <summary>
        /// Formats the viewer's age, species, occult mask, alien flag, career, keeper flag and the
        /// computed see/talk results as one log fragment.
        /// </summary>
        private static string GhostPerceptionDiagnostic(Sim viewer)
        {
            if (viewer == null || viewer.SimDescription == null)
            {
                return "viewer=0";
            }

            SimDescription d = viewer.SimDescription;
            Occupation occupation = GhostPerceptionCareerObject(viewer) as Occupation;
            OccultManager om = d.OccultManager;
            return "viewer=" + d.SimDescriptionId.ToString(CultureInfo.InvariantCulture)
                + " age=" + d.Age.ToString()
                + " species=" + d.Species.ToString()
                + " occultMask=" + (om == null ? "None" : om.CurrentOccultTypes.ToString())
                + " alien=" + (d.IsAlien ? "1" : "0")
                + " career=" + (occupation == null ? "None" : occupation.Guid.ToString())
                + " keeper=" + (IsConfiguredCemeteryKeeper(viewer) ? "1" : "0")
                + " sees=" + (CanAfterlifeSimSeeGhost(viewer) ? "1" : "0")
                + " talks=" + (CanAfterlifeSimTalkToGhost(viewer) ? "1" : "0");
        }

        /// <summary>
        /// Event handler run when the selected Sim changes. It returns Keep in all cases so that
        /// the listener stays registered, and it does nothing while the afterlife world is closing.
        /// </summary>
        private static ListenerAction OnGhostViewerSelected(Event e)
        {
            if (sAfterlifeWorldClosing)
            {
                return ListenerAction.Keep;
            }

            try
            {
                RememberActiveLivingHouseholds();
                // Clearing the cache forces UpdateGhostScreenVisibility to re-apply opacity for
                // every ghost against the newly selected viewer, instead of skipping ghosts whose
                // cached state matched the previous viewer.
                sGhostScreenHidden.Clear();
                UpdateGhostScreenVisibility(GetAfterlifeSimSnapshot());
                Log("GHOST_VIEWER SELECT " + GhostPerceptionDiagnostic(PlumbBob.SelectedActor));
            }
            catch (ResetException) { throw; }
            catch (Exception ex)
            {
                LogException("GHOST_VIEWER SELECT", ex);
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Sets each dead ghost's opacity (0 hidden, 1 shown) for the currently selected Sim. It
        /// calls SetOpacity only when the computed state or the ghost's object differs from the
        /// cache.
        /// </summary>
        private static void UpdateGhostScreenVisibility(Sim[] sims)
        {
            if (sims == null)
            {
                return;
            }

            Sim viewer = null;
            try { viewer = PlumbBob.SelectedActor; } catch { }
            bool hasViewer = viewer != null && !viewer.HasBeenDestroyed && viewer.SimDescription != null;
            bool viewerCanGenerallySeeGhosts = hasViewer && CanAfterlifeSimSeeGhost(viewer);

            for (int i = 0; i < sims.Length; i++)
            {
                Sim sim = sims[i];
                if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || !IsAfterlifeDead(sim.SimDescription) || IsNativeDeathInProgress(sim))
                {
                    continue;
                }

                ulong simId = 0UL;
                try { simId = sim.SimDescription.SimDescriptionId; } catch { }
                SpiritVisitRecord visit = FindActiveSpiritVisitForDead(simId);
                // During a personal visit the ghost is visible as far as the world is concerned,
                // and the visit decides who sees it: only the living Sim recorded in the visit.
                // Without a visit, the viewer must be able to see ghosts and the ghost must be
                // visible on the current lot.
                bool baseVisible = visit != null || IsCemeteryGhostVisibleAtCurrentLot(sim);
                bool viewerCanSeeThis = false;
                if (hasViewer)
                {
                    if (visit != null)
                    {
                        ulong viewerId = SpiritVisitSimId(viewer);
                        viewerCanSeeThis = viewerId != 0UL && viewerId == visit.LivingId;
                    }
                    else
                    {
                        viewerCanSeeThis = viewerCanGenerallySeeGhosts && baseVisible;
                    }
                }
                // With no selected viewer, only the world rule applies. A visiting ghost is then
                // shown, and a non-visiting ghost is shown only if it is visible on the lot.
                bool hiddenByWorldRule = visit == null && !baseVisible;
                bool hiddenByViewerRule = hiddenByWorldRule || (hasViewer && !viewerCanSeeThis);

                bool cachedHidden;
                ObjectGuid cachedGhostId;
                // The cache is skipped only when both the hidden state and the ObjectId match. A
                // Sim instantiated again under the same description gets a new ObjectId, so it
                // gets its opacity set again.
                if (simId != 0UL && sGhostScreenHidden.TryGetValue(simId, out cachedHidden) && sGhostScreenObjectIds.TryGetValue(simId, out cachedGhostId) && cachedGhostId == sim.ObjectId && cachedHidden == hiddenByViewerRule)
                {
                    continue;
                }

                try
                {
                    sim.SetOpacity(hiddenByViewerRule ? 0f : 1f, 0f);
                    if (simId != 0UL)
                    {
                        sGhostScreenHidden[simId] = hiddenByViewerRule;
                        sGhostScreenObjectIds[simId] = sim.ObjectId;
                    }
                    ulong viewerIdForLog = 0UL;
                    try { if (hasViewer) viewerIdForLog = viewer.SimDescription.SimDescriptionId; } catch { }
                    Log("GHOST_SCREEN " + (hiddenByViewerRule ? "HIDE" : "SHOW") + " ghost=" + simId.ToString(CultureInfo.InvariantCulture) + " viewer=" + viewerIdForLog.ToString(CultureInfo.InvariantCulture) + " viewerCanSee=" + (viewerCanSeeThis ? "1" : "0") + " baseCanSee=" + (viewerCanGenerallySeeGhosts ? "1" : "0") + " mode=" + (visit == null ? "default" : "personal-visit") + " ghostObj=" + sim.ObjectId.ToString());
                }
                catch (Exception opacityEx)
                {
                    LogException("GHOST_SCREEN OPACITY", opacityEx);
                }
            }
        }

        /// <summary>
        /// Main perception audit. If no Sim in the snapshot is dead, it returns straight away.
        /// Otherwise it maintains cemetery ghosts, updates screen visibility and applies
        /// spirit-bond visit control, then checks each Sim's current interaction that targets
        /// another Sim where at least one side is dead.
        /// </summary>
        private static void EnforceGhostPerceptionRules()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("EnforceGhostPerceptionRules");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "EnforceGhostPerceptionRules");
            try
            {
                if (sAfterlifeWorldClosing)
                {
                    return;
                }

                try
                {
                    Sim[] allSims = GetAfterlifeSimSnapshot();
                    if (allSims == null || allSims.Length == 0)
                    {
                        return;
                    }

                    // This early exit avoids all of the following work whenever no dead Sim is
                    // instantiated.
                    bool anyActiveAfterlifeDead = false;
                    for (int ghostScan = 0; ghostScan < allSims.Length; ghostScan++)
                    {
                        Sim candidate = allSims[ghostScan];
                        if (candidate != null && !candidate.HasBeenDestroyed && candidate.SimDescription != null && IsAfterlifeDead(candidate.SimDescription))
                        {
                            anyActiveAfterlifeDead = true;
                            break;
                        }
                    }
                    if (!anyActiveAfterlifeDead)
                    {
                        return;
                    }

                    MaintainCemeteryGhosts(allSims);
                    UpdateGhostScreenVisibility(allSims);
                    EnforceSpiritBondVisitControl(allSims);

                    for (int i = 0; i < allSims.Length; i++)
                    {
                        Sim actor = allSims[i];
                        if (actor == null || actor.HasBeenDestroyed || actor.SimDescription == null)
                        {
                            continue;
                        }

                        InteractionInstance interaction = null;
                        try { interaction = actor.CurrentInteraction; } catch { }
                        if (interaction == null || GhostPerceptionInteractionIsNativeDeath(interaction))
                        {
                            continue;
                        }

                        Sim target = null;
                        try { target = interaction.Target as Sim; } catch { }
                        if (target == null || target.HasBeenDestroyed || target.SimDescription == null)
                        {
                            continue;
                        }

                        bool actorIsDead = IsAfterlifeDead(actor.SimDescription);
                        bool targetIsDead = IsAfterlifeDead(target.SimDescription);
                        if (!actorIsDead && !targetIsDead)
                        {
                            continue;
                        }

                        if (GhostPerceptionInteractionIsAfterlifeInternal(interaction))
                        {
                            continue;
                        }

                        // Native lifecycle interactions are protected above. If one still reaches here,
                        // we let the game finish it rather than reopening the ghost/living path.
                        if ((actorIsDead && IsNativeDeathInProgress(actor)) || (targetIsDead && IsNativeDeathInProgress(target)))
                        {
                            continue;
                        }

                        // An active visit limits a ghost to the living Sim who called it. Any
                        // interaction between that ghost and another Sim, dead or alive, is
                        // cancelled, whichever side started it.
                        if (actorIsDead)
                        {
                            ulong actorVisitSimId = SpiritVisitSimId(actor);
                            SpiritVisitRecord actorVisit = FindActiveSpiritVisitForDead(actorVisitSimId);
                            if (actorVisit != null && SpiritVisitSimId(target) != actorVisit.LivingId)
                            {
                                CancelGhostPerceptionInteraction(actor, interaction, actor, target, "bond-visit-only-caller");
                                continue;
                            }
                        }

                        if (targetIsDead)
                        {
                            ulong targetVisitSimId = SpiritVisitSimId(target);
                            SpiritVisitRecord targetVisit = FindActiveSpiritVisitForDead(targetVisitSimId);
                            if (targetVisit != null && SpiritVisitSimId(actor) != targetVisit.LivingId)
                            {
                                CancelGhostPerceptionInteraction(actor, interaction, target, actor, "bond-visit-only-caller");
                                continue;
                            }
                        }

                        // Two dead Sims, or two living Sims, are not subject to the perception
                        // rules. Only mixed pairs go on.
                        if (actorIsDead == targetIsDead)
                        {
                            continue;
                        }

                        Sim living = actorIsDead ? target : actor;
                        Sim ghost = actorIsDead ? actor : target;
                        // An allowed bond visit overrides both checks. Otherwise the living Sim's
                        // general rules apply. A Sim that cannot see the ghost loses any
                        // interaction with it. A Sim that can see but not talk loses only social
                        // ones. For example, a ghost hunter's social interaction with a ghost is
                        // cancelled as see-but-no-talk.
                        bool bondVisitAllowed = SpiritBondVisitAllows(living, ghost);
                        bool visible = bondVisitAllowed || CanAfterlifeSimSeeGhost(living);
                        bool social = GhostPerceptionInteractionLooksSocial(interaction);
                        bool canTalk = bondVisitAllowed || CanAfterlifeSimTalkToGhost(living);

                        if (!visible)
                        {
                            CancelGhostPerceptionInteraction(actor, interaction, ghost, living, "cannot-see");
                        }
                        else if (social && !canTalk)
                        {
                            CancelGhostPerceptionInteraction(actor, interaction, ghost, living, "see-but-no-talk");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException("GHOST_PERCEPTION AUDIT", ex);
                }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// The ghost night spans midnight, so a time qualifies when it is at or after the start or
        /// before the end. For example, 1410 (23:30) passes the first test, and times after
        /// midnight can pass only the second. A negative value means the clock could not be read,
        /// and this returns false.
        /// </summary>
        private static bool IsGhostNightTime()
        {
            int m = CurrentSimMinutesOfDay();
            if (m < 0) return false;
            return m >= GhostNightStartMinutes || m < GhostNightEndMinutes;
        }

        /// <summary>
        /// A ghost's queue is free when it has no current interaction and its queue snapshot is
        /// empty. If the current-interaction read throws, it is ignored. If the snapshot throws,
        /// the queue counts as free.
        /// </summary>
        private static bool GhostNightQueueIsFree(Sim ghost)
        {
            if (ghost == null || ghost.HasBeenDestroyed || ghost.InteractionQueue == null) return false;
            try { if (ghost.CurrentInteraction != null) return false; } catch { }
            try { return (CeremonyQueueSnapshot(ghost).Count == 0); } catch { return true; }
        }

        /// <summary>
        /// Matches a definition by its type's full name, ignoring case. At least one include marker
        /// must occur, unless include is null or empty, in which case every name passes. Any
        /// exclude marker that occurs rejects the definition. If the type name cannot be read it is
        /// empty, so any non-empty include list fails.
        /// </summary>
        private static bool GhostNightDefinitionMatches(InteractionDefinition definition, string[] include, string[] exclude)
        {
            if (definition == null) return false;
            string name = "";
            try
            {
                System.Type type = definition.GetType();
                name = (type.FullName ?? type.Name ?? "");
            }
            catch { }

            if (include != null && include.Length > 0)
            {
                bool matches = false;
                for (int i = 0; i < include.Length; i++)
                {
                    if (!string.IsNullOrEmpty(include[i]) && name.IndexOf(include[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches) return false;
            }

            if (exclude != null)
            {
                for (int i = 0; i < exclude.Length; i++)
                {
                    if (!string.IsNullOrEmpty(exclude[i]) && name.IndexOf(exclude[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first interaction definition on the target that matches, in the order of the
        /// target's interaction list. It returns null for a missing or destroyed target, when
        /// nothing matches, or when enumeration throws.
        /// </summary>
        private static InteractionDefinition FindGhostNightDefinition(GameObject target, string[] include, string[] exclude)
        {
            if (target == null || target.HasBeenDestroyed) return null;

            try
            {
                foreach (InteractionObjectPair pair in target.Interactions)
                {
                    if (pair == null || pair.InteractionDefinition == null) continue;
                    if (GhostNightDefinitionMatches(pair.InteractionDefinition, include, exclude)) return pair.InteractionDefinition;
                }
            }
            catch { }
            return null;
        }
    }
}
