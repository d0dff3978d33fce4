/*
 * Buries dead sims' urnstones in saved cemetery sectors through a retry queue, and kills a living
 * local townie to test that flow. Pending burials are kept in sPendingRealBurials and
 * sPendingRealBurialAttempts, both keyed by SimDescriptionId. A one-shot global alarm drives
 * ProcessPendingRealBurials, which tries one burial per tick and reschedules itself while entries
 * remain. The test path picks a candidate and instantiates it if needed, then kills it through the
 * game's native death steps to get a grave, which it moves into a burial slot; failures fall back
 * to the queue. TryRecoverDeadTownieByName finds one dead townie by name and buries it at once or
 * queues it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.Security.Cryptography;
using Sims3.UI;
using Sims3.SimIFace;
using Sims3.SimIFace.Enums;
using Sims3.Gameplay;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Seasons;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Talsavel.Performance;
using Seasons = Sims3.Gameplay.Seasons;
using ResourceKeys = Sims3.SystemObjects.ResourceKeys;
using Motives = Sims3.Gameplay.ActorSystems.Motives;
namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// True while an alarm for ProcessPendingRealBurials is outstanding, so repeated queue
        /// calls don't stack alarms. It is cleared at the start of each tick and when AddAlarm
        /// throws.
        /// </summary>
        private static bool sPendingRealBurialAlarmScheduled;
        /// <summary>
        /// Sim-clock ticks from when the flag was last set; the stale guard in
        /// ScheduleRealBurialProcessor measures elapsed time from this value.
        /// </summary>
        private static long sPendingRealBurialScheduledTicks;
        /// <summary>
        /// Holds the id of the sim being killed by TryKillTownieNativeWithGrave only while its
        /// death steps run; the finally block there resets it to 0.
        /// </summary>
        private static ulong sNativeDeathSimId;
        // Tries (one a sim-minute) before a pending burial is given up; the fallback placement starts at the 6th.
        private const int kRealBurialMaxAttempts = 30;

        /// <summary>
        /// If an alarm is already flagged, the call is ignored unless the flag is more than 10
        /// sim-minutes old. For example, a second queue call 3 minutes after the first does
        /// nothing, because the pending alarm will pick up the new entry anyway.
        /// </summary>
        private static void ScheduleRealBurialProcessor(float delayMinutes)
        {
            if (sPendingRealBurialAlarmScheduled)
            {
                bool stale = false;
                try
                {
                    long now = SimClock.CurrentTime().Ticks;
                    double elapsedMinutes = SimClock.ConvertFromTicks(now - sPendingRealBurialScheduledTicks, TimeUnit.Minutes);
                    // Example: a flag set 12 sim-minutes ago counts as stale and is rescheduled;
                    // at exactly 10.0 minutes it is not. If the clock read throws, the flag is
                    // treated as fresh and the call returns.
                    stale = elapsedMinutes > 10.0;
                }
                catch { stale = false; }
                if (!stale) return;

                // Safety path: if the flag has stayed set for too long, reset and schedule again.
                Log("REAL_BURIAL SCHEDULE stale-guard reset");
            }
            // The flag is set before AddAlarm so that callers reached during scheduling don't add
            // a second alarm. If reading the clock fails, the previous timestamp stays and
            // staleness is measured from it.
            sPendingRealBurialAlarmScheduled = true;
            try { sPendingRealBurialScheduledTicks = SimClock.CurrentTime().Ticks; } catch { }
            try
            {
                // A one-shot alarm is used, so continued retries depend on
                // ProcessPendingRealBurials rescheduling itself in its finally block.
                AlarmManager.Global.AddAlarm(delayMinutes, TimeUnit.Minutes, ProcessPendingRealBurials, "Afterlife real urnstone burial", AlarmType.DeleteOnReset, null);
            }
            catch (Exception ex)
            {
                // The flag is cleared on failure, so the next queue call can try scheduling again
                // instead of waiting out the 10-minute stale guard.
                sPendingRealBurialAlarmScheduled = false;
                LogException("REAL_BURIAL SCHEDULE", ex);
            }
        }

        /// <summary>
        /// Ignores null descriptions and id 0. Re-queuing an id replaces the stored description but
        /// keeps its existing attempt count, so a requeued sim does not restart its 30 tries. The
        /// first tick comes after 2 sim-minutes unless an alarm is already pending.
        /// </summary>
        private static void QueueRealUrnstoneBurial(SimDescription description, string reason)
        {
            if (description == null || description.SimDescriptionId == 0UL) return;
            ulong id = description.SimDescriptionId;
            sPendingRealBurials[id] = description;
            if (!sPendingRealBurialAttempts.ContainsKey(id)) sPendingRealBurialAttempts[id] = 0;
            Log("REAL_BURIAL QUEUE simId=" + id.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(description.FullName) + " reason=" + SafeName(reason));
            ScheduleRealBurialProcessor(2f);
        }

        /// <summary>
        /// Returns the live description for an id. The fallback is used when its own id matches;
        /// otherwise every repository is searched, and the fallback is returned when nothing
        /// matches or the search throws.
        /// </summary>
        private static SimDescription ResolveRealBurialDescription(ulong simDescriptionId, SimDescription fallback)
        {
            // SimDescriptionId is the real identity. A pending queue can outlive the exact
            // SimDescription object captured at death (load/rebind/re-instantiate).
            if (simDescriptionId == 0UL) return fallback;

            try
            {
                if (fallback != null && fallback.SimDescriptionId == simDescriptionId) return fallback;
            }
            catch { }

            try
            {
                // Linear scan over every repository value; the first description with a matching
                // id wins.
                foreach (SimDescription.Repository repo in Enum.GetValues(typeof(SimDescription.Repository)))
                {
                    IEnumerable<SimDescription> all = SimDescription.GetAll(repo);
                    if (all == null) continue;
                    foreach (SimDescription sd in all)
                    {
                        if (sd != null && sd.SimDescriptionId == simDescriptionId) return sd;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("REAL_BURIAL RESOLVE_DESCRIPTION", ex);
            }

            // Note the fallback may be null here, or carry a different id than the one requested.
            return fallback;
        }

        /// <summary>
        /// Builds a one-line diagnostic such as "isDead=1; deathStyle=Thirst; createdSim=null".
        /// Each property read is guarded on its own, so one throwing getter leaves its default
        /// instead of losing the whole line.
        /// </summary>
        private static string DescribeRealBurialDeathState(SimDescription description)
        {
            if (description == null) return "description=null";

            bool isDead = false;
            SimDescription.DeathType deathType = SimDescription.DeathType.None;
            Sim createdSim = null;
            bool createdSimDestroyed = false;

            try { isDead = description.IsDead; } catch { }
            try { deathType = description.DeathStyle; } catch { }
            try
            {
                createdSim = description.CreatedSim;
                createdSimDestroyed = createdSim != null && createdSim.HasBeenDestroyed;
            }
            catch { }

            return "isDead=" + (isDead ? "1" : "0") +
                "; deathStyle=" + deathType.ToString() +
                "; createdSim=" + (createdSim == null ? "null" : (createdSimDestroyed ? "destroyed" : "present"));
        }

        /// <summary>
        /// Runs once per alarm. It clears the alarm flag first so the finally block can reschedule.
        /// It refreshes stored descriptions through ResolveRealBurialDescription and makes one
        /// burial attempt per tick. From the 6th attempt it allows fallback placement, and at
        /// kRealBurialMaxAttempts it gives up. Timing and profiling scopes wrap the whole body.
        /// </summary>
        private static void ProcessPendingRealBurials()
        {
            long afterlifeCallbackTiming = AfterlifeCallbackTiming.Begin("ProcessPendingRealBurials");
            long afterlifeProfileScope = ProfileClient.Begin("Afterlife", "ProcessPendingRealBurials");
            try
            {
            sPendingRealBurialAlarmScheduled = false;
            Log("REAL_BURIAL TICK pending=" + sPendingRealBurials.Count.ToString(CultureInfo.InvariantCulture));
            try
            {
                if (sPendingRealBurials.Count == 0) return;
                // The keys are copied because entries are removed and replaced inside the loop.
                List<ulong> ids = new List<ulong>(sPendingRealBurials.Keys);
                int attemptedThisTick = 0;
                for (int i = 0; i < ids.Count; i++)
                {
                    ulong id = ids[i];
                    try
                    {
                        SimDescription description;
                        // An entry whose description has gone null is dropped together with its
                        // attempt counter.
                        if (!sPendingRealBurials.TryGetValue(id, out description) || description == null) { sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id); continue; }
                        SimDescription resolved = ResolveRealBurialDescription(id, description);
                        if (resolved != null)
                        {
                            description = resolved;
                            sPendingRealBurials[id] = resolved;
                        }
                        // The check comes after resolving, so the entry following the attempted
                        // one also gets its description refreshed before the loop stops. Entries
                        // after the first attempted one wait for later ticks.
                        if (attemptedThisTick >= 1) break;
                        int attempts = 0;
                        sPendingRealBurialAttempts.TryGetValue(id, out attempts);
                        attempts++;
                        sPendingRealBurialAttempts[id] = attempts;
                        // Death state is logged on attempts 1, 6, 10, 20 and 30, which limits log
                        // volume while still covering the switch to fallback at 6.
                        if (attempts == 1 || attempts == 6 || (attempts % 10) == 0)
                        {
                            Log("REAL_BURIAL DEATH_STATE simId=" + id.ToString(CultureInfo.InvariantCulture) +
                                " attempt=" + attempts.ToString(CultureInfo.InvariantCulture) +
                                " " + DescribeRealBurialDeathState(description));
                        }
                        attemptedThisTick++;
                        string reason;
                        // The second argument becomes true from attempt 6 on; that is where the
                        // fallback placement described at kRealBurialMaxAttempts starts.
                        if (TryBuryRealUrnstone(description, attempts >= 6, out reason))
                        {
                            sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id);
                            ShowAfterlifeDiagnosticNotice(description.FullName + " похоронен на кладбище.", true);
                        }
                        else
                        {
                            Log("REAL_BURIAL RETRY simId=" + id.ToString(CultureInfo.InvariantCulture) + " attempt=" + attempts.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));
                            // The first tick comes 2 sim-minutes after queuing and later ones 1
                            // minute apart, so an entry gets about half a sim-hour of tries before
                            // the player is told it failed.
                            if (attempts >= kRealBurialMaxAttempts)
                            {
                                sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id);
                                ShowAfterlifePlayerNotice(AfterlifeText.Player("Не удалось подготовить место захоронения для ", "Could not prepare a burial place for ") + description.FullName + ".", false);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the exception came after the counter was incremented and that count
                        // has reached the limit, the entry is dropped without a player notice;
                        // otherwise it stays for the next tick.
                        LogException("REAL_BURIAL ITEM simId=" + id.ToString(CultureInfo.InvariantCulture), ex);
                        int failedAttempts;
                        if (sPendingRealBurialAttempts.TryGetValue(id, out failedAttempts) && failedAttempts >= kRealBurialMaxAttempts)
                        {
                            sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("REAL_BURIAL PROCESS", ex);
            }
            finally
            {
                // The alarm flag was cleared at the top, so this reschedule is not blocked by the
                // duplicate guard. An empty queue ends the chain.
                if (sPendingRealBurials.Count > 0) ScheduleRealBurialProcessor(1f);
            }
            }
            finally
            {
                // Scopes are closed in reverse order of opening and always run, even when the body
                // returns early on an empty queue.
                ProfileClient.End(afterlifeProfileScope);
                AfterlifeCallbackTiming.End(afterlifeCallbackTiming);
            }
        }

        /// <summary>
        /// Collects the descriptions held by urnstones in the world, skipping id 0 and duplicates
        /// by id. If the query throws, the descriptions gathered so far are still returned.
        /// </summary>
        private static List<SimDescription> CollectDeadDescriptionsFromUrnstones()
        {
            List<SimDescription> result = new List<SimDescription>();
            Dictionary<ulong, bool> seen = new Dictionary<ulong, bool>();
            try
            {
                Urnstone[] urns = Queries.GetObjects<Urnstone>();
                if (urns != null)
                {
                    for (int i = 0; i < urns.Length; i++)
                    {
                        Urnstone urn = urns[i];
                        if (urn == null || urn.DeadSimsDescription == null) continue;
                        SimDescription sd = urn.DeadSimsDescription;
                        if (sd.SimDescriptionId == 0UL || seen.ContainsKey(sd.SimDescriptionId)) continue;
                        seen[sd.SimDescriptionId] = true;
                        result.Add(sd);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("REAL_BURIAL URN_SCAN", ex);
            }
            return result;
        }

        /// <summary>
        /// Finds dead human townies whose full name contains the text, case-insensitively. It
        /// searches the repositories first (dead means IsDead or a DeathStyle other than None),
        /// then urnstone-held descriptions. Exactly one match is required. That match is buried at
        /// once with fallback allowed, or queued; both outcomes return true.
        /// </summary>
        internal static bool TryRecoverDeadTownieByName(string requestedName, out string detail)
        {
            detail = "";
            string name = (requestedName ?? "").Trim();
            if (name.Length == 0)
            {
                detail = "Введите имя или часть имени умершего сима.";
                return false;
            }

            List<SimDescription> candidates = new List<SimDescription>();
            // The seen set is shared by both passes. A description examined in the repository
            // pass, even one rejected there as not dead, is not reconsidered from its urnstone.
            Dictionary<ulong, bool> seen = new Dictionary<ulong, bool>();
            try
            {
                foreach (SimDescription.Repository repo in Enum.GetValues(typeof(SimDescription.Repository)))
                {
                    IEnumerable<SimDescription> all = SimDescription.GetAll(repo);
                    if (all == null) continue;
                    foreach (SimDescription sd in all)
                    {
                        if (sd == null || sd.SimDescriptionId == 0UL || seen.ContainsKey(sd.SimDescriptionId)) continue;
                        seen[sd.SimDescriptionId] = true;
                        bool isDead = false;
                        SimDescription.DeathType deathType = SimDescription.DeathType.None;
                        try { isDead = sd.IsDead; } catch { }
                        try { deathType = sd.DeathStyle; } catch { }
                        if (!isDead && deathType == SimDescription.DeathType.None) continue;
                        if (!IsHumanTownieDescription(sd)) continue;
                        string sdName = sd.FullName ?? "";
                        if (sdName.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        candidates.Add(sd);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("REAL_BURIAL RECOVER_SEARCH", ex);
            }

            List<SimDescription> urnCandidates = CollectDeadDescriptionsFromUrnstones();
            for (int i = 0; i < urnCandidates.Count; i++)
            {
                SimDescription sd = urnCandidates[i];
                // No death-state check in this pass: holding an urnstone is what makes these
                // descriptions candidates.
                if (sd == null || sd.SimDescriptionId == 0UL || seen.ContainsKey(sd.SimDescriptionId)) continue;
                seen[sd.SimDescriptionId] = true;
                if (!IsHumanTownieDescription(sd)) continue;
                string sdName = sd.FullName ?? "";
                if (sdName.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                candidates.Add(sd);
            }

            if (candidates.Count == 0)
            {
                detail = "Среди умерших не найдено имя, содержащее: " + name;
                return false;
            }
            if (candidates.Count > 1)
            {
                List<string> names = new List<string>();
                // At most 8 names are listed; with 12 matches, the detail shows the first 8 in
                // discovery order.
                for (int i = 0; i < candidates.Count && i < 8; i++) names.Add(candidates[i].FullName);
                detail = "Найдено несколько умерших: " + string.Join(", ", names.ToArray()) + ". Введите имя точнее.";
                return false;
            }

            SimDescription match = candidates[0];
            string placementReason;
            if (TryBuryRealUrnstone(match, true, out placementReason))
            {
                detail = match.FullName + " — родная могилка найдена и перенесена.\n" + placementReason;
                return true;
            }

            // Queued with reason manual-recovery-by-name. The method still reports success because
            // a retry is now pending, and the detail carries the placement failure reason.
            QueueRealUrnstoneBurial(match, "manual-recovery-by-name");
            detail = match.FullName + " найдена среди умерших, но могилка не извлеклась сразу. Я поставила её в очередь повторного поиска.\nПричина: " + placementReason;
            return true;
        }

        // ------------ Custom death diagnostics for regular Townies ------------

        private static bool IsHumanTownieDescription(SimDescription description)
        {
            // Reads IsHuman or mIsHuman through ReadHierarchyMember, and a bool there decides.
            // Otherwise the Species value's text is checked: "Human" gives true, and "Dog", "Cat"
            // or "Horse" give false. Anything unreadable or unrecognised counts as human.
            if (description == null) return false;
            object isHumanObject = ReadHierarchyMember(description, "IsHuman", "mIsHuman");
            if (isHumanObject is bool) return (bool)isHumanObject;
            object speciesObject = ReadHierarchyMember(description, "Species", "mSpecies");
            if (speciesObject != null)
            {
                string species = speciesObject.ToString();
                if (species.IndexOf("Human", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (species.IndexOf("Dog", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    species.IndexOf("Cat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    species.IndexOf("Horse", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the CanKillSim(SimDescription) method of the story-progression KillSim type by
        /// reflection. A missing type or method, or a non-bool result, counts as allowed, while an
        /// exception counts as refused.
        /// </summary>
        private static bool CallStoryCanKillSim(SimDescription description)
        {
            try
            {
                Type killSimType = typeof(Sim).Assembly.GetType("Sims3.Gameplay.StoryProgression.KillSim");
                if (killSimType == null) return true;
                MethodInfo canKillSim = killSimType.GetMethod("CanKillSim", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(SimDescription) }, null);
                if (canKillSim == null) return true;
                object allowed = canKillSim.Invoke(null, new object[] { description });
                return !(allowed is bool) || (bool)allowed;
            }
            catch (Exception ex)
            {
                LogException("TOWNIE_DEATH CAN_KILL", ex);
                return false;
            }
        }

        /// <summary>
        /// Kills a townie through the native death steps and returns its grave. It checks the age
        /// rule, that a household exists and that CanKillSim allows the death. It then sets death
        /// style, destroys the live sim, removes the description from the household, finalizes the
        /// death and creates the grave. Success also requires a non-null grave bound to this sim's
        /// id.
        /// </summary>
        private static bool TryKillTownieNativeWithGrave(SimDescription description, SimDescription.DeathType deathType, out Urnstone grave, out string detail)
        {
            grave = null;
            detail = "";
            if (description == null) { detail = "description=null"; return false; }
            if (!AgeAllowsDeathCause(description, deathType))
            {
                detail = "Причина смерти недоступна для этого возраста.";
                ReportBlockedAgeDeath(description, deathType, "townie-native");
                return false;
            }

            ulong id = description.SimDescriptionId;
            string fullName = SafeName(description.FullName);
            Household household = null;
            try { household = description.Household; } catch { }
            // The household is required because both the removal and Urnstone.FinalizeSimDeath
            // take it.
            if (household == null) { detail = "у горожанина нет Household"; return false; }

            if (!CallStoryCanKillSim(description))
            {
                detail = "KillSim.CanKillSim=false";
                Log("TOWNIE_DEATH NATIVE_CAN simId=" + id.ToString(CultureInfo.InvariantCulture) + " sim=" + fullName + " allowed=0");
                return false;
            }

            sNativeDeathSimId = id;
            try
            {
                string portraitReason;
                // The portrait is captured first, while the sim still exists and has no death
                // style; its result does not block the death.
                TryCapturePreDeathPortraitResource(description, "townie-native-before-death", out portraitReason);
                description.SetDeathStyle(deathType, false);
                Sim liveSim = null;
                try { liveSim = description.CreatedSim; } catch { }
                // The live instance is destroyed before the description leaves its household, so
                // no instantiated sim remains for a finalized death.
                if (liveSim != null && !liveSim.HasBeenDestroyed) liveSim.Destroy();
                household.Remove(description);
                Urnstone.FinalizeSimDeath(description, household);
                grave = Urnstone.CreateGrave(description, false, true);
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                // Every failure after the portrait capture releases that cached portrait, so no
                // entry is left for a sim without a valid grave.
                ReleaseCachedPreDeathPortrait(id, "townie-native-exception");
                LogException("TOWNIE_DEATH NATIVE", ex);
                return false;
            }
            finally { sNativeDeathSimId = 0UL; }

            // Logged after the finally block, so the native-death id is already back to 0 here.
            string postState = DescribeRealBurialDeathState(description);
            Log("TOWNIE_DEATH NATIVE_EXECUTED simId=" + id.ToString(CultureInfo.InvariantCulture) + " sim=" + fullName + " deathType=" + deathType + " " + postState + " grave=" + (grave == null ? "null" : DescribeRealUrnstone(grave)));
            if (grave == null)
            {
                detail = "CreateGrave вернул null";
                ReleaseCachedPreDeathPortrait(id, "CreateGrave-null");
                return false;
            }
            // A grave that exists but is not linked to this id counts as a failure, even though
            // the death itself has already been carried out.
            if (!RealUrnBelongsToSim(grave, id))
            {
                detail = "Urnstone не связан с SimDescription";
                ReleaseCachedPreDeathPortrait(id, "grave-binding-failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Kills with Thirst, then tries to swap the native grave for a varied human model and
        /// moves the chosen grave into the first free burial slot. Once the death has happened,
        /// slot or move failures still return true after queuing a retry. The original grave is
        /// destroyed only after a successful move.
        /// </summary>
        private static bool TryNativeTownieDeathAndBury(SimDescription description, out string detail)
        {
            detail = "";
            Urnstone grave;
            string killDetail;
            if (!TryKillTownieNativeWithGrave(description, SimDescription.DeathType.Thirst, out grave, out killDetail)) { detail = killDetail; return false; }
            Urnstone originalGrave = grave;
            Urnstone placedGrave = null;
            string variantDetail;
            bool placedNewVariant = TryCreateVariedHumanGrave(description, originalGrave, out placedGrave, out variantDetail);
            if (placedNewVariant && placedGrave != null)
            {
                grave = placedGrave;
            }
            else
            {
                Log("GRAVE_VARIANT KEEP_ORIGINAL simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(variantDetail));
            }
            int sector; Lot cemetery; Vector3 position; Vector3 forward; string diagnostic;
            if (!TryFindFirstRealBurialSlot(grave, out sector, out cemetery, out position, out forward, out diagnostic))
            {
                // The new variant is discarded on rollback, leaving the original grave as the only
                // one for this sim.
                if (placedNewVariant && placedGrave != null)
                {
                    try { DiscardDuplicateUrnstone(placedGrave, originalGrave, description.SimDescriptionId, "burial-rollback"); } catch { }
                }
                QueueRealUrnstoneBurial(description, "native-death-slot-retry");
                detail = "Смерть выполнена, слот не найден: " + diagnostic + ". Поставлен retry.";
                // True is returned because the sim is already dead; only the burial is deferred to
                // the queue.
                return true;
            }
            string placementReason;
            if (!TryMoveRealUrnstoneToBurialSlot(grave, cemetery, position, forward, out placementReason))
            {
                if (placedNewVariant && placedGrave != null)
                {
                    try { DiscardDuplicateUrnstone(placedGrave, originalGrave, description.SimDescriptionId, "burial-rollback"); } catch { }
                }
                QueueRealUrnstoneBurial(description, "native-death-move-retry");
                detail = "Смерть выполнена, перенос не удался: " + placementReason + ". Поставлен retry.";
                return true;
            }
            if (placedNewVariant && placedGrave != null)
            {
                // The original grave is removed only now, after the variant has been placed;
                // removing it earlier would leave no grave if the move failed.
                DestroyReplacedOriginalGrave(originalGrave, grave, description.SimDescriptionId);
                Log("GRAVE_VARIANT REPLACE_PASS simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(description.FullName) + " " + SafeName(variantDetail));
                if (WasLegacySmallHumanBucket(description.SimDescriptionId)) MarkHumanTwoModelMigrated(description.SimDescriptionId);
            }
            // Both graves are passed, the placed one and the native original.
            QueueCommittedRealBurialPortrait(grave, originalGrave, description.SimDescriptionId);
            Log("REAL_BURIAL PASS sim=" + SafeName(description.FullName) + " sector=" + sector.ToString(CultureInfo.InvariantCulture) + " lotId=" + cemetery.LotId.ToString(CultureInfo.InvariantCulture) + " position=" + FormatVector(position) + " source=native-death " + SafeName(placementReason));
            detail = "Горожанин " + SafeName(description.FullName) + " умер штатно; могила в секторе " + sector.ToString(CultureInfo.InvariantCulture) + ".";
            return true;
        }

        /// <summary>
        /// Tries the native death and burial first. If that is refused and a live sim exists, the
        /// sim's Kill(DeathType) method is invoked by reflection with Thirst. Returns false when
        /// both paths fail, so the caller can move on to another candidate.
        /// </summary>
        private static bool TryInvokeTownieDeath(SimDescription description, out string detail)
        {
            detail = "";
            if (description == null) { detail = "Горожанин не найден."; return false; }
            if (!AgeAllowsDeathCause(description, SimDescription.DeathType.Thirst)) { detail = "Этот возраст защищён от такой причины смерти."; ReportBlockedAgeDeath(description, SimDescription.DeathType.Thirst, "townie-test"); return false; }
            string fullName = description.FullName ?? "";
            ulong id = description.SimDescriptionId;

            string nativeReason;
            if (TryNativeTownieDeathAndBury(description, out nativeReason)) { detail = nativeReason; return true; }
            Log("TOWNIE_DEATH NATIVE_REFUSED sim=" + SafeName(fullName) + " reason=" + SafeName(nativeReason));

            Sim liveSim = null;
            try { liveSim = description.CreatedSim; } catch { }
            if (liveSim != null && !liveSim.HasBeenDestroyed)
            {
                try
                {
                    MethodInfo kill = liveSim.GetType().GetMethod("Kill", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(SimDescription.DeathType) }, null);
                    if (kill != null)
                    {
                        // The burial is queued before Kill runs, so the entry is already pending
                        // when the death is processed.
                        QueueRealUrnstoneBurial(description, "townie-test-fallback-before-kill");
                        object result = kill.Invoke(liveSim, new object[] { SimDescription.DeathType.Thirst });
                        // A void or non-bool result is taken as accepted; only an explicit false
                        // counts as refusal.
                        bool accepted = !(result is bool) || (bool)result;
                        Log("TOWNIE_DEATH FALLBACK simId=" + id.ToString(CultureInfo.InvariantCulture) + " method=" + MethodSignature(kill) + " result=" + (result == null ? "void/null" : SafeName(result.ToString())) + " accepted=" + (accepted ? "1" : "0"));
                        if (accepted) { detail = "Горожанин: " + fullName + ". StoryProgression API не сработал; использован резервный Sim.Kill(Starve)."; return true; }
                        // On refusal or exception the queue entry and its counter are removed; an
                        // alarm already scheduled then finds nothing for this sim.
                        sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id);
                    }
                }
                catch (Exception ex) { sPendingRealBurials.Remove(id); sPendingRealBurialAttempts.Remove(id); LogException("TOWNIE_DEATH FALLBACK", ex); }
            }
            detail = "EA не разрешила умертвить этого горожанина. Будет выбран следующий кандидат.";
            return false;
        }

        /// <summary>
        /// Needs at least one saved cemetery sector. Candidates are living human townies other than
        /// the cemetery keeper whose age allows death by Thirst and who pass
        /// IsLocalResidentForTownieDeathTest. Up to 3 candidates that could be instantiated are
        /// tried; instantiation failures do not count.
        /// </summary>
        internal static bool TryKillTownieForRealBurial(Sim actor, out string detail)
        {
            detail = "";
            if (GetSavedCemeterySectorNumbers().Count == 0)
            {
                detail = "Сначала сохраните хотя бы один сектор захоронений: горожанина некуда похоронить.";
                return false;
            }

            Household active = null;
            try { active = Household.ActiveHousehold; } catch { }
            List<SimDescription> candidates = new List<SimDescription>();
            Dictionary<ulong, bool> seen = new Dictionary<ulong, bool>();
            try
            {
                foreach (SimDescription.Repository repo in Enum.GetValues(typeof(SimDescription.Repository)))
                {
                    IEnumerable<SimDescription> all = SimDescription.GetAll(repo);
                    if (all == null) continue;
                    foreach (SimDescription sd in all)
                    {
                        if (sd == null || sd.SimDescriptionId == 0UL || seen.ContainsKey(sd.SimDescriptionId)) continue;
                        seen[sd.SimDescriptionId] = true;
                        // sCemeteryKeeperSimId is excluded so the test never kills that sim.
                        if (sd.IsDead || sd.SimDescriptionId == sCemeteryKeeperSimId || !IsHumanTownieDescription(sd)) continue;
                        if (!AgeAllowsDeathCause(sd, SimDescription.DeathType.Thirst)) continue;
                        string residentDetail;
                        if (IsLocalResidentForTownieDeathTest(sd, active, out residentDetail)) candidates.Add(sd);
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("TOWNIE_DEATH TEST_SEARCH", ex);
            }
            Log("TOWNIE_DEATH TEST_BEGIN actor=" + (actor == null ? "null" : SafeName(actor.FullName)) + " candidates=" + candidates.Count.ToString(CultureInfo.InvariantCulture));

            // This default reason is reported only when no candidate reached instantiation or a
            // death attempt.
            string lastReason = "в городе нет подходящего взрослого горожанина с домом";
            int tried = 0;
            // Example: if A fails to instantiate and B, C and D are each tried and fail, the loop
            // stops after D with tried equal to 3 and D's reason reported.
            for (int i = 0; i < candidates.Count && tried < 3; i++)
            {
                SimDescription candidate = candidates[i];
                Sim liveSim;
                string instantiateDetail;
                if (!TryEnsureLocalResidentInstantiatedForTownieDeathTest(candidate, out liveSim, out instantiateDetail))
                {
                    lastReason = instantiateDetail;
                    continue;
                }
                tried++;
                string fullName = candidate.FullName ?? "";
                string deathDetail;
                bool killed = TryInvokeTownieDeath(candidate, out deathDetail);
                Log("TOWNIE_DEATH TEST_RESULT simId=" + candidate.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(fullName) + " ok=" + (killed ? "1" : "0") + " detail=" + SafeName(deathDetail));
                if (killed)
                {
                    detail = "Горожанин: " + fullName + " (" + instantiateDetail + ").\n" + deathDetail;
                    return true;
                }
                lastReason = deathDetail;
            }
            detail = "Не удалось умертвить горожанина (попыток: " + tried.ToString(CultureInfo.InvariantCulture) + "). Последняя причина: " + lastReason;
            return false;
        }

        /// <summary>
        /// A local resident has a household that is not the active one, is not flagged as tourist
        /// or service-NPC, and has a home lot. A marker that cannot be read, or is not a bool,
        /// counts as not set.
        /// </summary>
        private static bool IsLocalResidentForTownieDeathTest(SimDescription description, Household active, out string detail)
        {
            detail = "";
            if (description == null) { detail = "description=null"; return false; }

            Household household = null;
            try { household = description.Household; } catch { }
            if (household == null) { detail = "household=null"; return false; }
            if (active != null && household == active) { detail = "active-household"; return false; }

            object touristMarker;
            try
            {
                touristMarker = ReadMember(household, "IsTouristHousehold", "mIsTouristHousehold");
                if (touristMarker is bool && (bool)touristMarker) { detail = "tourist-household"; return false; }
            }
            catch { }
            object serviceMarker;
            try
            {
                serviceMarker = ReadMember(household, "IsServiceNpcHousehold", "mIsServiceNpcHousehold");
                if (serviceMarker is bool && (bool)serviceMarker) { detail = "service-npc-household"; return false; }
            }
            catch { }

            Lot homeLot = null;
            try { homeLot = ReadMember(household, "LotHome", "mLotHome") as Lot; } catch { }
            if (homeLot == null) { detail = "no-local-home-lot"; return false; }

            detail = "local-resident;lotId=" + homeLot.LotId.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        /// <summary>
        /// Returns an existing live sim when there is one. Otherwise it needs a household and home
        /// lot, takes an anchor from TryFindHomeRoomAnchor or else the first non-sim object on the
        /// home lot, and instantiates the sim at that position. It then faces the sim along the
        /// anchor's forward vector and adds interactions.
        /// </summary>
        private static bool TryEnsureLocalResidentInstantiatedForTownieDeathTest(SimDescription description, out Sim liveSim, out string detail)
        {
            liveSim = null;
            detail = "";
            if (description == null) { detail = "description=null"; return false; }

            try { liveSim = description.CreatedSim; } catch { liveSim = null; }
            if (liveSim != null && !liveSim.HasBeenDestroyed)
            {
                detail = "already-instantiated;lotId=" + (liveSim.LotCurrent == null ? "0" : liveSim.LotCurrent.LotId.ToString(CultureInfo.InvariantCulture));
                return true;
            }

            Household household = null;
            try { household = description.Household; } catch { household = null; }
            Lot homeLot = null;
            try { homeLot = ReadMember(household, "LotHome", "mLotHome") as Lot; } catch { homeLot = null; }
            if (household == null || homeLot == null) { detail = "household/home missing"; return false; }

            // These defaults (origin, facing +Z) are replaced by the anchor lookup's out values.
            Vector3 position = new Vector3(0f, 0f, 0f);
            Vector3 forward = new Vector3(0f, 0f, 1f);
            int sector;
            string anchorDiagnostic;
            bool found = TryFindHomeRoomAnchor(household, description.SimDescriptionId, out position, out forward, out sector, out anchorDiagnostic);
            if (!found)
            {
                try
                {
                    GameObject[] homeObjects = homeLot.GetObjects<GameObject>();
                    if (homeObjects != null)
                    {
                        for (int i = 0; i < homeObjects.Length; i++)
                        {
                            GameObject go = homeObjects[i];
                            // The first usable object in array order becomes the anchor; sims and
                            // destroyed objects are skipped.
                            if (go == null || go.HasBeenDestroyed || go is Sim) continue;
                            position = go.Position;
                            forward = go.ForwardVector;
                            found = true;
                            anchorDiagnostic = "home-object:" + SafeName(go.GetType().FullName);
                            break;
                        }
                    }
                }
                catch (Exception ex) { LogException("TOWNIE_DEATH INSTANTIATE_ANCHOR", ex); }
            }
            if (!found) { detail = "no home anchor; " + SafeName(anchorDiagnostic); return false; }

            try
            {
                Log("TOWNIE_DEATH INSTANTIATE_BEGIN simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(description.FullName) + " lotId=" + homeLot.LotId.ToString(CultureInfo.InvariantCulture) + " anchor=" + SafeName(anchorDiagnostic));
                liveSim = description.Instantiate(position);
                if (liveSim == null || liveSim.HasBeenDestroyed)
                {
                    detail = "Instantiate returned missing/destroyed";
                    Log("TOWNIE_DEATH INSTANTIATE_FAIL simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(detail));
                    return false;
                }

                // Facing and interaction setup are best-effort: a failure there does not undo the
                // instantiation.
                try { liveSim.SetForward(forward); } catch { }
                try { AddSimInteractions(liveSim); } catch { }
                // Yields the current simulator task for one tick before the sim's lot and
                // selectable state are read for the detail.
                try { Simulator.Sleep(1); } catch { }
                detail = "instantiated;lotId=" + (liveSim.LotCurrent == null ? "0" : liveSim.LotCurrent.LotId.ToString(CultureInfo.InvariantCulture)) + ";selectable=" + (liveSim.IsSelectable ? "1" : "0") + ";anchor=" + SafeName(anchorDiagnostic);
                Log("TOWNIE_DEATH INSTANTIATE_PASS simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " " + SafeName(detail));
                return true;
            }
            catch (Exception ex)
            {
                // The out sim is cleared on exception even if Instantiate had already returned
                // one, so callers never receive a half-set-up instance.
                liveSim = null;
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("TOWNIE_DEATH INSTANTIATE", ex);
                return false;
            }
        }
    }
}
