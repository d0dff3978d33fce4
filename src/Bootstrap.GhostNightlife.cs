/*
 * Runs the night behaviour of Afterlife ghosts on cemetery lots and holds the ghost rules and test
 * helpers around it. GhostNightlifeUpdate walks the sim snapshot during night time and passes each
 * ghost on an allowed cemetery lot to TryAssignGhostNightActivity. That method checks visits,
 * queue and a per-ghost rest time kept in sGhostNightNextActionTicks, then rotates through six
 * activity tries that all end in QueueGhostNightDefinition. The resurrection and restored-ghost
 * event listeners clear the snapshot and push the sim back into permanent death or a
 * non-selectable state. A reflection lookup finds a hidden Urnstone ghost-spawn definition that
 * QueueGhostDefinition queues as must-run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Interactions;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Shortest rest of a ghost between two night activities (plus 0-12 min per ghost).
        internal const float GhostNightMinRestMinutes = 6f;

        /// <summary>
        /// True only when a keeper id is set and this sim's description has that id; a zero id
        /// means no keeper and always gives false.
        /// </summary>
        internal static bool IsCemeteryKeeperTestTarget(Sim sim)
        {
            if (sim == null || sim.SimDescription == null || sCemeteryKeeperSimId == 0UL) return false;
            return sim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId;
        }

        /// <summary>
        /// Accepts a live, Afterlife-dead sim that is not the cemetery keeper, so test commands
        /// never act on the keeper even if the keeper counts as dead.
        /// </summary>
        internal static bool IsGhostRuleTestTarget(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) return false;
            if (sim.SimDescription.SimDescriptionId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL) return false;
            return IsAfterlifeDead(sim.SimDescription);
        }

        /// <summary>
        /// Scans every Sim in the world and prefers a valid ghost with no household, returning at
        /// once on the first such ghost. If none is found it returns the first valid ghost seen, or
        /// null when there are no ghosts or the query throws.
        /// </summary>
        private static Sim FindInstantiatedGhostForTest(Sim anchor)
        {
            Sim[] sims = null;
            try { sims = Sims3.Gameplay.Queries.GetObjects<Sim>(); } catch { }
            if (sims == null) return null;
            Sim fallback = null;
            for (int i = 0; i < sims.Length; i++)
            {
                Sim s = sims[i];
                if (!IsGhostRuleTestTarget(s)) continue;
                if (fallback == null) fallback = s;
                try { if (s.SimDescription.Household == null) return s; } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Shared queueing step for every night activity: it builds an instance at High priority,
        /// keeps it optional and player-cancellable, and puts it next in the ghost's queue. The
        /// detail string is one of "invalid-target", "create-null", "queued", "queue-rejected" or
        /// the exception text, and each outcome except the early invalid-target return is logged
        /// with the action label.
        /// </summary>
        private static bool QueueGhostNightDefinition(Sim ghost, GameObject target, InteractionDefinition definition, string label, out string detail)
        {
            detail = "";
            if (ghost == null || ghost.HasBeenDestroyed || ghost.InteractionQueue == null || target == null || target.HasBeenDestroyed || definition == null)
            {
                detail = "invalid-target";
                return false;
            }
            try
            {
                InteractionInstance instance = definition.CreateInstance(target, ghost, new InteractionPriority(InteractionPriorityLevel.High), false, true);
                if (instance == null) { detail = "create-null"; return false; }
                // Each setter is wrapped on its own so a failure on one still lets the instance be
                // queued.
                try { instance.MustRun = false; } catch { }
                try { instance.CancellableByPlayer = true; } catch { }
                // AddNext places the instance right after the current action instead of at the end
                // of the queue.
                bool queued = ghost.InteractionQueue.AddNext(instance);
                detail = queued ? "queued" : "queue-rejected";
                ulong id = 0UL;
                // The id is only for the log line; it stays 0 if reading the description throws.
                try { id = ghost.SimDescription.SimDescriptionId; } catch { }
                Log("GHOST_NIGHT " + (queued ? "QUEUE" : "QUEUE_FAIL") + " action=" + SafeName(label) + " ghost=" + id.ToString(CultureInfo.InvariantCulture) + " target=" + target.ObjectId.ToString() + " definition=" + SafeName(definition.GetType().FullName ?? definition.GetType().Name) + " detail=" + SafeName(detail));
                return queued;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("GHOST_NIGHT QUEUE " + SafeName(label), ex);
                return false;
            }
        }

        /// <summary>
        /// Picks another Afterlife-dead sim on the same lot as the ghost. Any ghost that has a
        /// relationship record scores 1 + |liking|, so strong dislike counts as much as strong
        /// liking: liking -40 scores 41 and beats liking 30 at 31. Ties keep the earlier sim
        /// because the comparison is strict. Without any relationship it falls back to the first
        /// same-lot ghost, and it returns null if the ghost itself has no lot.
        /// </summary>
        private static Sim FindGhostNightCompanion(Sim ghost, Sim[] sims)
        {
            if (ghost == null || ghost.SimDescription == null || sims == null || ghost.LotCurrent == null) return null;
            Sim best = null;
            float bestScore = -1f;
            Sim fallback = null;
            for (int i = 0; i < sims.Length; i++)
            {
                Sim other = sims[i];
                if (other == null || other == ghost || other.HasBeenDestroyed || other.SimDescription == null) continue;
                if (!IsAfterlifeDead(other.SimDescription)) continue;
                if (other.LotCurrent != ghost.LotCurrent) continue;
                if (fallback == null) fallback = other;
                object rel = FindCeremonyRelationship(ghost.SimDescription, other.SimDescription);
                if (rel != null)
                {
                    // The absolute value keeps a hated companion in the ranking and makes every
                    // related ghost score at least 1, above the -1 start.
                    float liking = Math.Abs(ReadCeremonyRelationshipLiking(rel));
                    float score = 1f + liking;
                    if (score > bestScore) { bestScore = score; best = other; }
                }
            }
            return best != null ? best : fallback;
        }

        private static bool TryGhostNightSocial(Sim ghost, Sim[] sims, out string detail)
        {
            detail = "";
            // A null sims array, a ghost without a lot or no other ghost on the lot all end here
            // as "no-other-ghost".
            Sim other = FindGhostNightCompanion(ghost, sims);
            if (other == null) { detail = "no-other-ghost"; return false; }
            // The definition is looked up on the companion. The first array holds friendly social
            // words and the second holds fragments such as Flirt, Fight and Phone that are passed
            // alongside them.
            InteractionDefinition def = FindGhostNightDefinition(other, new string[] { "Chat", "Talk", "Gossip", "Joke", "Social" }, new string[] { "Debug", "Phone", "Computer", "Fight", "Argue", "Flirt", "Kiss", "WooHoo", "AskTo", "Invite", "GhostHunter", "Afterlife" });
            if (def == null) { detail = "no-social-definition"; return false; }
            return QueueGhostNightDefinition(ghost, other, def, "social", out detail);
        }

        /// <summary>
        /// Classifies a seat by a lowercased probe of type name plus catalog name. It needs one of
        /// the bench, pew, loveseat, couch or sofa fragments, rejects any probe that also holds
        /// coffin, bed or toilet, and finally requires a sit interaction on the object.
        /// </summary>
        private static bool LooksLikeGhostNightBench(GameObject obj)
        {
            if (obj == null || obj.HasBeenDestroyed || obj is Sim) return false;
            string type = "";
            string name = "";
            // Both reads are guarded separately, so an object whose catalog name throws is still
            // judged by its type name alone.
            try { type = obj.GetType().FullName ?? ""; } catch { }
            try { name = GetObjectCatalogName(obj) ?? ""; } catch { }
            string probe = (type + " " + name).ToLowerInvariant();
            if (probe.IndexOf("bench") < 0 && probe.IndexOf("pew") < 0 && probe.IndexOf("loveseat") < 0 && probe.IndexOf("couch") < 0 && probe.IndexOf("sofa") < 0) return false;
            if (probe.IndexOf("coffin") >= 0 || probe.IndexOf("bed") >= 0 || probe.IndexOf("toilet") >= 0) return false;
            return HasSitInteraction(obj);
        }

        /// <summary>
        /// Walks the lot objects as a ring that starts at a fixed offset per ghost, so different
        /// ghosts tend to reach different benches first. Example: id 14 with 5 objects gives start
        /// 4 and the order 4, 0, 1, 2, 3. The first bench whose sit definition queues wins.
        /// </summary>
        private static bool TryGhostNightSit(Sim ghost, GameObject[] objects, out string detail)
        {
            detail = "";
            if (ghost == null || objects == null) { detail = "no-objects"; return false; }
            int start = 0;
            // Math.Max(1, ...) keeps the modulo defined on an empty array; the loop then runs zero
            // times and returns "no-usable-bench".
            try { start = (int)(ghost.SimDescription.SimDescriptionId % (ulong)Math.Max(1, objects.Length)); } catch { }
            for (int n = 0; n < objects.Length; n++)
            {
                GameObject obj = objects[(start + n) % objects.Length];
                if (!LooksLikeGhostNightBench(obj)) continue;
                InteractionDefinition def = FindSitDefinitionOnSeat(obj);
                if (def == null) continue;
                if (QueueGhostNightDefinition(ghost, obj, def, "sit-bench", out detail)) return true;
            }
            detail = "no-usable-bench";
            return false;
        }

        /// <summary>
        /// Unlike the sit and haunt tries there is no offset, so every ghost scans the objects from
        /// the start and takes the first chess object that accepts a practice or play definition.
        /// </summary>
        private static bool TryGhostNightChess(Sim ghost, GameObject[] objects, out string detail)
        {
            detail = "";
            if (ghost == null || objects == null) { detail = "no-objects"; return false; }
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject obj = objects[i];
                if (obj == null || obj.HasBeenDestroyed || obj is Sim) continue;
                string probe = "";
                // If building the probe throws, it stays empty and the object is skipped by the
                // Chess test below.
                try { probe = (obj.GetType().FullName ?? "") + " " + GetObjectCatalogName(obj); } catch { }
                if (probe.IndexOf("Chess", StringComparison.OrdinalIgnoreCase) < 0) continue;
                InteractionDefinition def = FindGhostNightDefinition(obj, new string[] { "PracticeChess", "PlayChess" }, new string[] { "Debug", "WithDeath", "Challenge", "Invite", "Call" });
                if (def == null) continue;
                if (QueueGhostNightDefinition(ghost, obj, def, "chess", out detail)) return true;
            }
            detail = "no-usable-chess";
            return false;
        }

        /// <summary>
        /// Looks among the lot's urnstones for a grave of someone other than the ghost itself. With
        /// preferKnown, graves of sims the ghost has a relationship with rank by 1 + |liking| as in
        /// the companion search. Otherwise, or when no relationship exists, the first other grave
        /// is returned. Null means the lot has no readable urnstones or only the ghost's own.
        /// </summary>
        private static Urnstone FindGhostNightGrave(Sim ghost, Lot lot, bool preferKnown)
        {
            if (ghost == null || ghost.SimDescription == null || lot == null) return null;
            Urnstone[] graves = null;
            try { graves = lot.GetObjects<Urnstone>(); } catch { }
            if (graves == null || graves.Length == 0) return null;
            Urnstone best = null;
            Urnstone fallback = null;
            float bestScore = -1f;
            for (int i = 0; i < graves.Length; i++)
            {
                Urnstone grave = graves[i];
                if (grave == null || grave.HasBeenDestroyed) continue;
                SimDescription deadSd = null;
                try { deadSd = grave.DeadSimsDescription; } catch { }
                // Skipping the ghost's own grave keeps it from mourning itself.
                if (deadSd == null || deadSd.SimDescriptionId == ghost.SimDescription.SimDescriptionId) continue;
                if (fallback == null) fallback = grave;
                if (preferKnown)
                {
                    object rel = FindCeremonyRelationship(ghost.SimDescription, deadSd);
                    if (rel != null)
                    {
                        float liking = Math.Abs(ReadCeremonyRelationshipLiking(rel));
                        float score = 1f + liking;
                        if (score > bestScore) { bestScore = score; best = grave; }
                    }
                }
            }
            return best != null ? best : fallback;
        }

        /// <summary>
        /// Both grave kinds go through here. With preferKnown false the search never ranks, so the
        /// ghost simply goes to the first other grave under the stroll label.
        /// </summary>
        private static bool TryGhostNightVisitGrave(Sim ghost, Lot lot, bool preferKnown, out string detail)
        {
            detail = "";
            Urnstone grave = FindGhostNightGrave(ghost, lot, preferKnown);
            if (grave == null) { detail = "no-other-grave"; return false; }
            InteractionDefinition def = FindGhostNightDefinition(grave, new string[] { "Mourn" }, new string[] { "Debug", "Afterlife" });
            if (def == null) { detail = "no-mourn-definition"; return false; }
            return QueueGhostNightDefinition(ghost, grave, def, preferKnown ? "visit-known-grave" : "stroll-between-graves", out detail);
        }

        /// <summary>
        /// Haunting starts its ring scan at an offset from the ghost id plus the current tick
        /// count, so the first object tried changes as time passes instead of staying fixed per
        /// ghost. Sims and urnstones are never haunted.
        /// </summary>
        private static bool TryGhostNightHaunt(Sim ghost, GameObject[] objects, out string detail)
        {
            detail = "";
            if (ghost == null || objects == null) { detail = "no-objects"; return false; }
            int start = 0;
            try
            {
                long now = Sims3.Gameplay.Utilities.SimClock.CurrentTicks;
                // A negative tick count is made positive before the sum, and the result is reduced
                // modulo the object count; an exception here leaves start at 0.
                start = (int)(((ulong)((long)ghost.SimDescription.SimDescriptionId + (now < 0 ? -now : now))) % (ulong)Math.Max(1, objects.Length));
            }
            catch { }
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject obj = objects[(start + i) % objects.Length];
                if (obj == null || obj.HasBeenDestroyed || obj is Sim || obj is Urnstone) continue;
                InteractionDefinition def = FindGhostNightDefinition(obj, new string[] { "Haunt" }, new string[] { "Debug", "HauntedHouse", "HauntingCurse", "GhostHunter", "Afterlife" });
                if (def == null) continue;
                if (QueueGhostNightDefinition(ghost, obj, def, "haunt", out detail)) return true;
            }
            detail = "no-hauntable-object";
            return false;
        }

        /// <summary>
        /// Gates one activity for one ghost and returns a Russian message in detail for each
        /// refusal. The checks run in order: live Afterlife ghost, no active personal spirit visit
        /// or forgotten-haunt protection, on an allowed cemetery lot, night time, free queue, then
        /// rest time. forceNow skips only the night and rest checks. On success the ghost rests 6
        /// to 18 sim minutes; a failed search after the gates sets a 5 minute retry.
        /// </summary>
        internal static bool TryAssignGhostNightActivity(Sim ghost, bool forceNow, out string detail)
        {
            detail = "";
            if (ghost == null || ghost.HasBeenDestroyed || ghost.SimDescription == null || !IsAfterlifeDead(ghost.SimDescription))
            {
                detail = "Цель не является активным духом Afterlife.";
                return false;
            }
            ulong ghostSimId = SpiritVisitSimId(ghost);
            // The visit lookup uses SpiritVisitSimId, while the rest time below is keyed by the
            // description id.
            if (FindActiveSpiritVisitForDead(ghostSimId) != null || IsForgottenHauntProtected(ghostSimId))
            {
                detail = "Дух сейчас находится на личной встрече со связанным симом.";
                return false;
            }
            Lot lot = null;
            try { lot = ghost.LotCurrent; } catch { }
            if (lot == null || !IsAllowedAfterlifeCemeteryLot(lot))
            {
                detail = "Дух сейчас не находится на кладбище.";
                return false;
            }
            if (!forceNow && !IsGhostNightTime())
            {
                detail = "Сейчас не ночное время.";
                return false;
            }
            if (!GhostNightQueueIsFree(ghost))
            {
                detail = "Дух уже занят другим действием.";
                return false;
            }
            ulong id = ghost.SimDescription.SimDescriptionId;
            long now = Sims3.Gameplay.Utilities.SimClock.CurrentTicks;
            long next;
            // A missing entry means the ghost has never been scheduled and may act at once.
            if (!forceNow && sGhostNightNextActionTicks.TryGetValue(id, out next) && now < next)
            {
                detail = "Дух отдыхает между занятиями.";
                return false;
            }
            Sim[] sims = null;
            GameObject[] objects = null;
            // Either array may stay null; the tries then report "no-other-ghost" or "no-objects"
            // and the rotation moves on.
            try { sims = lot.GetObjects<Sim>(); } catch { }
            try { objects = lot.GetObjects<GameObject>(); } catch { }
            // The first kind depends on ghost id and minute of day, so ghosts differ and one ghost
            // changes with the hour. Example: id 14 at minute 1380 gives 1394 % 6 = 2, so sitting
            // is tried first, then chess, haunt, stroll, social and known grave. Max(0, ...) keeps
            // a negative minute from shifting the sum.
            int startKind = (int)(((ulong)((long)id + Math.Max(0, CurrentSimMinutesOfDay()))) % 6UL);
            string last = "";
            bool ok = false;
            // At most six tries, one per kind, and the loop stops at the first success.
            for (int attempt = 0; attempt < 6 && !ok; attempt++)
            {
                int kind = (startKind + attempt) % 6;
                switch (kind)
                {
                    case 0: ok = TryGhostNightSocial(ghost, sims, out detail); break;
                    case 1: ok = TryGhostNightVisitGrave(ghost, lot, true, out detail); break;
                    case 2: ok = TryGhostNightSit(ghost, objects, out detail); break;
                    case 3: ok = TryGhostNightChess(ghost, objects, out detail); break;
                    case 4: ok = TryGhostNightHaunt(ghost, objects, out detail); break;
                    default: ok = TryGhostNightVisitGrave(ghost, lot, false, out detail); break;
                }
                // Only the last try's kind and detail survive, so a failure message reports the
                // sixth try, not every reason.
                last = "action=" + kind.ToString(CultureInfo.InvariantCulture) + " " + detail;
            }
            if (ok)
            {
                // id % 13 adds 0 to 12 minutes per ghost so ghosts on one lot do not all wake in
                // the same tick.
                long restTicks = Sims3.Gameplay.Utilities.SimClock.ConvertToTicks(GhostNightMinRestMinutes + (float)(id % 13UL), Sims3.Gameplay.Utilities.TimeUnit.Minutes);
                sGhostNightNextActionTicks[id] = now + restTicks;
                detail = "Ночное занятие поставлено в очередь. " + last;
                return true;
            }
            // The short retry is also set when forceNow was used, so the next unforced call must
            // wait it out.
            sGhostNightNextActionTicks[id] = now + Sims3.Gameplay.Utilities.SimClock.ConvertToTicks(5f, Sims3.Gameplay.Utilities.TimeUnit.Minutes);
            detail = "Подходящее занятие сейчас не найдено. " + last;
            return false;
        }

        /// <summary>
        /// Timer hook for the whole feature. Both profiling tokens are closed in finally, so early
        /// returns for day time or an empty snapshot still pair every Begin with an End. It filters
        /// to ghosts on cemetery lots and ignores each assignment result, since the rest time
        /// handles pacing.
        /// </summary>
        private static void GhostNightlifeUpdate()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("GhostNightlifeUpdate");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "GhostNightlifeUpdate");
            try
            {
                // Outside night time no ghost is looked at, which keeps daytime ticks cheap.
                if (!IsGhostNightTime()) return;
                Sim[] sims = GetAfterlifeSimSnapshot();
                if (sims == null || sims.Length == 0) return;
                for (int i = 0; i < sims.Length; i++)
                {
                    Sim ghost = sims[i];
                    if (ghost == null || ghost.HasBeenDestroyed || ghost.SimDescription == null || !IsAfterlifeDead(ghost.SimDescription))
                    {
                        continue;
                    }
                    Lot lot = null;
                    try { lot = ghost.LotCurrent; } catch { }
                    if (lot == null || !IsAllowedAfterlifeCemeteryLot(lot))
                    {
                        continue;
                    }
                    string detail;
                    // forceNow false keeps the night and rest checks active for timer calls.
                    TryAssignGhostNightActivity(ghost, false, out detail);
                }
            }
            catch (Exception ex)
            {
                LogException("GHOST_NIGHT UPDATE", ex);
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Resurrection listener. The snapshot is cleared before anything else so the update loop
        /// stops treating the sim by its old state even if the rest fails. Except for the keeper,
        /// the sim is forced back to permanent death. If it was never registered, it is registered
        /// late and the death type read again before forcing. Every path returns Keep so the
        /// listener stays subscribed.
        /// </summary>
        private static ListenerAction OnSimResurrected(Event e)
        { InvalidateAfterlifeSimSnapshot();
            try
            {
                SimDescription sd = DescriptionFromEvent(e);
                // Without a description there is nothing to act on; the event is only logged.
                if (sd == null) { Log("GHOST_RULE RESURRECT_EVENT description=missing"); return ListenerAction.Keep; }
                if (sd.SimDescriptionId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL) return ListenerAction.Keep;
                SimDescription.DeathType dt;
                if (!TryGetPermanentDeathType(sd.SimDescriptionId, out dt)) { RegisterPermanentDead(sd, "resurrect-event-late-register"); TryGetPermanentDeathType(sd.SimDescriptionId, out dt); }
                ForcePermanentDeath(sd, dt, "kResurrectedSim");
            }
            catch (Exception ex) { LogException("GHOST_RULE RESURRECT_EVENT", ex); }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Restored-ghost listener. For an Afterlife-dead sim other than the keeper it registers a
        /// permanent death if missing, marks the description never selectable, takes it out of the
        /// active household and, when a live sim exists, enforces non-selectable on it. The log
        /// records whether the sim is still selectable afterwards, which shows if the block held.
        /// Like the resurrection listener it always returns Keep.
        /// </summary>
        private static ListenerAction OnRestoredGhost(Event e)
        { InvalidateAfterlifeSimSnapshot();
            try
            {
                SimDescription sd = DescriptionFromEvent(e);
                if (sd == null) { Log("GHOST_RULE RESTORED_GHOST_EVENT description=missing"); return ListenerAction.Keep; }
                if (sd.SimDescriptionId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL) return ListenerAction.Keep;
                if (IsAfterlifeDead(sd))
                {
                    SimDescription.DeathType dt;
                    if (!TryGetPermanentDeathType(sd.SimDescriptionId, out dt)) RegisterPermanentDead(sd, "kRestoredGhost");
                    try { sd.IsNeverSelectable = true; } catch { }
                    RemoveGhostFromActiveHousehold(sd, "kRestoredGhost");
                    Sim sim = null;
                    try { sim = sd.CreatedSim; } catch { }
                    if (sim != null && !sim.HasBeenDestroyed) EnforceGhostNonSelectable(sim, "kRestoredGhost");
                    bool after = false;
                    // With no created sim this stays false, so the log then reports 0.
                    try { after = sim != null && sim.IsSelectable; } catch { }
                    Log("GHOST_RULE RESTORED_GHOST_BLOCK simId=" + sd.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " selectableAfter=" + (after ? "1" : "0"));
                }
            }
            catch (Exception ex) { LogException("GHOST_RULE RESTORED_GHOST_EVENT", ex); }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// Finds a ghost-spawning interaction definition nested in Urnstone by reflection, since it
        /// is not reached as a public member. Nested types are sorted into spawn-ghost names and
        /// summon names, and the spawn-ghost group is tried first. Names with Playable or Resurrect
        /// and summon names containing Unsummon are left out. For each candidate it tries a static
        /// definition field, then a static property, then a nested definition type with a
        /// parameterless constructor. The first non-null result wins.
        /// </summary>
        private static InteractionDefinition FindHiddenUrnstoneGhostDefinition(out string definitionName, out string detail)
        {
            definitionName = "";
            detail = "";
            try
            {
                BindingFlags nestedFlags = BindingFlags.Public | BindingFlags.NonPublic;
                Type[] nested = typeof(Urnstone).GetNestedTypes(nestedFlags);
                if (nested == null || nested.Length == 0)
                {
                    detail = "Urnstone has no reflected nested types";
                    return null;
                }
                List<Type> ghostCreationTypes = new List<Type>();
                List<Type> summonCreationTypes = new List<Type>();
                // Collects every nested name with Ghost or Summon only for the failure log, so a
                // miss shows which names were found.
                List<string> interestingNames = new List<string>();
                for (int n = 0; n < nested.Length; n++)
                {
                    Type t = nested[n];
                    if (t == null) continue;
                    string name = t.Name ?? "";
                    if (name.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Summon", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        interestingNames.Add(name);
                    }
                    // A name counts as ghost creation if it has SpawnGhost or both Spawn and Ghost
                    // anywhere, so names like GhostSpawn match too.
                    bool isGhostCreation = name.IndexOf("SpawnGhost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (name.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        name.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0);
                    bool isSummonCreation = name.IndexOf("Summon", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        name.IndexOf("Unsummon", StringComparison.OrdinalIgnoreCase) < 0;
                    bool looksPlayableOnly = name.IndexOf("Playable", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool looksResurrectionOnly = name.IndexOf("Resurrect", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isGhostCreation && !looksPlayableOnly && !looksResurrectionOnly)
                    {
                        ghostCreationTypes.Add(t);
                    }
                    else if (isSummonCreation && !looksPlayableOnly && !looksResurrectionOnly)
                    {
                        summonCreationTypes.Add(t);
                    }
                }
                List<Type> candidateTypes = new List<Type>();
                for (int i = 0; i < ghostCreationTypes.Count; i++) candidateTypes.Add(ghostCreationTypes[i]);
                for (int i = 0; i < summonCreationTypes.Count; i++) candidateTypes.Add(summonCreationTypes[i]);
                // FlattenHierarchy also returns public and protected static members inherited from
                // base types of the nested class.
                BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                for (int n = 0; n < candidateTypes.Count; n++)
                {
                    Type t = candidateTypes[n];
                    if (t == null) continue;
                    // Each of the three lookups has its own catch, so a failing field scan still
                    // lets the property and nested-type scans run.
                    try
                    {
                        FieldInfo[] fields = t.GetFields(staticFlags);
                        if (fields != null)
                        {
                            for (int i = 0; i < fields.Length; i++)
                            {
                                FieldInfo fi = fields[i];
                                if (fi == null) continue;
                                if (typeof(InteractionDefinition).IsAssignableFrom(fi.FieldType))
                                {
                                    InteractionDefinition def = null;
                                    try { def = fi.GetValue(null) as InteractionDefinition; } catch { def = null; }
                                    if (def != null)
                                    {
                                        definitionName = t.FullName + "." + fi.Name;
                                        detail = "hidden EA definition via static field";
                                        return def;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        PropertyInfo[] props = t.GetProperties(staticFlags);
                        if (props != null)
                        {
                            for (int i = 0; i < props.Length; i++)
                            {
                                PropertyInfo pi = props[i];
                                if (pi == null) continue;
                                if (typeof(InteractionDefinition).IsAssignableFrom(pi.PropertyType))
                                {
                                    InteractionDefinition def = null;
                                    try { def = pi.GetValue(null, null) as InteractionDefinition; } catch { def = null; }
                                    if (def != null)
                                    {
                                        definitionName = t.FullName + "." + pi.Name;
                                        detail = "hidden EA definition via static property";
                                        return def;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        Type[] innerTypes = t.GetNestedTypes(nestedFlags);
                        if (innerTypes != null)
                        {
                            for (int i = 0; i < innerTypes.Length; i++)
                            {
                                Type inner = innerTypes[i];
                                if (inner == null) continue;
                                if (typeof(InteractionDefinition).IsAssignableFrom(inner))
                                {
                                    InteractionDefinition def = null;
                                    try {
                                        // Only a parameterless constructor is used; definitions
                                        // that need arguments are skipped.
                                        ConstructorInfo ci = inner.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                                        if (ci != null) def = ci.Invoke(new object[0]) as InteractionDefinition;
                                    }
                                    catch { def = null; }
                                    if (def != null)
                                    {
                                        definitionName = inner.FullName;
                                        detail = "hidden EA nested Definition instantiated";
                                        return def;
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Reached when no candidate yields a definition, including when no name matched at
                // all.
                string nestedList = interestingNames.Count == 0 ? "none" : string.Join(" | ", interestingNames.ToArray());
                detail = "hidden Urnstone SpawnGhost/Summon definition not resolved; nested=" + nestedList;
                Log("GHOST_TEST HIDDEN_DEF_FAIL nested=" + SafeName(nestedList));
                return null;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("GHOST_TEST HIDDEN_DEF", ex);
                return null;
            }
        }

        /// <summary>
        /// Test-path counterpart to QueueGhostNightDefinition: the urnstone is the target and any
        /// sim may be the actor. The instance is marked MustRun so it is not dropped like the
        /// optional night actions, and it goes next in the actor's queue. Detail tells apart a null
        /// instance, a rejected queue, success and an exception.
        /// </summary>
        private static bool QueueGhostDefinition(InteractionDefinition definition, string definitionName, Urnstone grave, Sim actor, out string detail)
        {
            detail = "";
            if (definition == null || grave == null || grave.HasBeenDestroyed || actor == null)
            {
                detail = "definition/grave/actor missing";
                return false;
            }
            try
            {
                InteractionInstance instance = definition.CreateInstance(grave, actor, new InteractionPriority(InteractionPriorityLevel.High), false, true);
                if (instance == null)
                {
                    detail = "CreateInstance returned null for " + definitionName;
                    Log("GHOST_TEST SPAWN CREATE_NULL definition=" + SafeName(definitionName));
                    return false;
                }
                instance.MustRun = true;
                // The guard above does not check the actor's queue, so a null queue throws here
                // and is reported through the catch.
                bool queued = actor.InteractionQueue.AddNext(instance);
                Log("GHOST_TEST SPAWN EA_QUEUE queued=" + (queued ? "1" : "0") + " actor=" + SafeName(actor.FullName) + " graveId=" + grave.ObjectId.ToString() + " definition=" + SafeName(definitionName));
                if (!queued)
                {
                    detail = "EA Spawn Ghost definition found but queue rejected it: " + definitionName;
                    return false;
                }
                detail = "EA hidden Spawn Ghost queued: " + definitionName;
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("GHOST_TEST SPAWN EA_QUEUE", ex);
                return false;
            }
        }
    }
}
