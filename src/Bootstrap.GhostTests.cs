/*
 * Diagnostic entry points that drive the game's own ghost summoning, adding a ghost to the active
 * household and resurrection, then read back the sim's state to report whether the mod's
 * permanent-death protections held. Each returns a bool with a user-facing message in detail and
 * logs a GHOST_TEST line. The summon tests share one sequence: register the dead sim as permanent,
 * mark it never selectable and drop it from the active household. They then either report an
 * already-instantiated ghost or queue a grave interaction found through
 * TryQueueEaGhostSummonInteraction. The family and resurrection tests relax IsNeverSelectable,
 * trigger the game path, yield one simulator tick and re-apply protection whenever the check
 * fails, while the rest of the file maps household wealth to coffin tiers and resource instances,
 * reads numeric members by reflection and loads the mourning buff XML through BuffManager's
 * parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Name of the mod's buff XML (the mourning buff), hashed with HashString64 to its _XML instance.
        // The package's name is recorded nowhere in src/: this is the mod's own chosen name.
        private const string MourningBuffXmlName = "ZenneLorAfterlifeMourningBuffs";

        /// <summary>
        /// Summons the ghost for a specific grave chosen from the grave menu. Returns true both
        /// when the summon interaction was queued and when the ghost is already instantiated, so
        /// true does not mean a new ghost appeared; false carries the reason in detail.
        /// </summary>
        internal static bool TestSummonGhostFromGrave(
    Sims3.Gameplay.Actors.Sim actor,
    Sims3.Gameplay.Objects.Urnstone grave,
    out string detail)
        {
            detail = "";

            // A destroyed actor counts as missing, so the caller gets false with a message rather
            // than an exception from a dead object.
            if (actor == null || actor.HasBeenDestroyed)
            {
                detail = "Нет активного сима для запуска теста.";
                return false;
            }

            if (grave == null || grave.HasBeenDestroyed)
            {
                detail = "Эта могила больше не существует.";
                return false;
            }

            SimDescription desc = null;

            // Any exception from the property just leaves desc null and falls into the
            // no-description branch below.
            try
            {
                desc = grave.DeadSimsDescription;
            }
            catch
            {
            }

            if (desc == null)
            {
                detail = "У этой могилы нет умершего SimDescription.";
                return false;
            }

            // The cemetery keeper's own grave is excluded; the second condition keeps this from
            // matching any sim while no keeper id has been set.
            if (desc.SimDescriptionId == sCemeteryKeeperSimId &&
                sCemeteryKeeperSimId != 0UL)
            {
                detail = "Могила относится к смотрителю; тест для него не запускается.";
                return false;
            }

            // Registration, the flag and the household removal all run before the already-present
            // check, so even an existing ghost is recorded as permanently dead, flagged and
            // removed; the two later steps are wrapped individually so one failing step does not
            // stop the others.
            RegisterPermanentDead(desc, "grave-menu-summon-ghost");

            try
            {
                desc.IsNeverSelectable = true;
            }
            catch
            {
            }

            try
            {
                RemoveGhostFromActiveHousehold(desc, "grave-menu-summon-pre");
            }
            catch
            {
            }

            Sim existing = null;

            try
            {
                existing = desc.CreatedSim;
            }
            catch
            {
            }

            // An instantiated ghost is not summoned again; it only gets its non-selectable state
            // enforced, and the call reports success.
            if (existing != null && !existing.HasBeenDestroyed)
            {
                try
                {
                    EnforceGhostNonSelectable(existing, "grave-menu-summon-existing");
                }
                catch
                {
                }

                detail =
                    "Призрак уже находится в мире: " +
                    SafeName(desc.FullName) +
                    ".";

                Log(
                    "GHOST_TEST GRAVE_SUMMON already-present simId=" +
                    desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                    " graveId=" +
                    grave.ObjectId.ToString());

                return true;
            }

            string queueDetail;

            // The actor passed here is the sim queued to perform the grave interaction.
            bool queued = TryQueueEaGhostSummonInteraction(
                grave,
                actor,
                out queueDetail);

            Log(
                "GHOST_TEST GRAVE_SUMMON queued=" +
                (queued ? "1" : "0") +
                " simId=" +
                desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " graveId=" +
                grave.ObjectId.ToString() +
                " detail=" +
                SafeName(queueDetail));

            // On failure the scanner's diagnostic text (hidden-definition result and candidate
            // names) is appended to the message.
            if (!queued)
            {
                detail =
                    "Не удалось запустить штатный EA Spawn Ghost для этой могилы. " +
                    queueDetail;

                return false;
            }

            detail =
                "PASS. Вызов призрака поставлен в очередь для " +
                SafeName(desc.FullName) +
                ".";

            return true;
        }


/// <summary>
/// Queues the game's ghost-spawning interaction on the grave for actor. It first tries a hidden
/// urnstone definition located by FindHiddenUrnstoneGhostDefinition; if that is absent or cannot be
/// queued, it scans the grave's visible interactions by type name. detail collects the text of each
/// stage so a failure explains what was tried.
/// </summary>
private static bool TryQueueEaGhostSummonInteraction(
            Sims3.Gameplay.Objects.Urnstone grave,
            Sims3.Gameplay.Actors.Sim actor,
            out string detail)
        {
            detail = "";

            if (grave == null || grave.HasBeenDestroyed || actor == null)
            {
                detail = "grave/actor missing";
                return false;
            }

            // Graves that fail the ordinary-ghost rule are refused before any interaction is
            // looked up, so neither the hidden nor the visible path runs for them.
            if (!CanOrdinaryGhostSpawnFromGrave(grave))
            {
                detail = "Обычный дух может появиться только из могилы на кладбище.";
                Log("CEMETERY_GHOST SUMMON_BLOCK grave=" + grave.ObjectId.ToString());
                return false;
            }

            string hiddenName;
            string hiddenDetail;

            InteractionDefinition hidden =
                FindHiddenUrnstoneGhostDefinition(out hiddenName, out hiddenDetail);

            // A hidden definition that fails to queue is only logged; control falls through to the
            // visible-interaction scan instead of returning.
            if (hidden != null)
            {
                string definitionDetail;

                if (QueueGhostDefinition(hidden, hiddenName, grave, actor, out definitionDetail))
                {
                    detail = hiddenDetail + "; " + definitionDetail;
                    Log("GHOST_TEST SPAWN HIDDEN_PASS definition=" + SafeName(hiddenName));
                    return true;
                }

                Log("GHOST_TEST SPAWN HIDDEN_QUEUE_FAIL definition=" + SafeName(hiddenName) + " detail=" + SafeName(definitionDetail));
            }
            InteractionDefinition definition = null;
            string chosenName = "";
            // found lists every ghost- or summon-related type name seen, used only for the failure
            // message, whether or not it was chosen.
            List<string> found = new List<string>();

            try
            {
                foreach (InteractionObjectPair pair in grave.Interactions)
                {
                    if (pair == null || pair.InteractionDefinition == null)
                    {
                        continue;
                    }

                    InteractionDefinition current = pair.InteractionDefinition;

                    Type currentType = current.GetType();

                    string fullName =
                        currentType.FullName ??
                        currentType.Name ??
                        "";

                    // Interactions whose type lives in the mod's own namespace are skipped, so the
                    // scan can only pick an interaction from outside the mod.
                    if (fullName.StartsWith(
    "ZenneLor.",
    StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Any name containing Ghost or Summon counts here (SpawnGhost is already
                    // covered by Ghost), so this list is broader than the names the selection
                    // below accepts.
                    bool summonLike =
                        fullName.IndexOf(
                            "Summon",
                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fullName.IndexOf(
                            "SpawnGhost",
                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fullName.IndexOf(
                            "Ghost",
                            StringComparison.OrdinalIgnoreCase) >= 0;

                    if (summonLike)
                    {
                        found.Add(fullName);
                    }

                    // A strong match is a name containing SpawnGhost, or containing both Spawn and
                    // Ghost anywhere; a type named SummonGhost, for example, is not a strong
                    // match.
                    bool strongSpawn =
                        fullName.IndexOf(
                            "SpawnGhost",
                            StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (
                            fullName.IndexOf(
                                "Spawn",
                                StringComparison.OrdinalIgnoreCase) >= 0 &&
                            fullName.IndexOf(
                                "Ghost",
                                StringComparison.OrdinalIgnoreCase) >= 0
                        );

                    // The first strong match without Playable or Resurrect in its name wins
                    // outright and ends the scan, replacing any earlier Summon fallback. A strong
                    // match containing Playable is not chosen here and only qualifies below if it
                    // also contains Summon.
                    if (strongSpawn &&
                        fullName.IndexOf(
                            "Playable",
                            StringComparison.OrdinalIgnoreCase) < 0 &&
                        fullName.IndexOf(
                            "Resurrect",
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        definition = current;
                        chosenName = fullName;
                        break;
                    }

                    // Weaker fallback: the first name containing Summon but not Unsummon is
                    // remembered, since Unsummon itself contains summon under the case-insensitive
                    // search. A later strong match still overrides it: SummonGhost seen first and
                    // SpawnGhost seen second ends with SpawnGhost chosen.
                    if (definition == null &&
                        fullName.IndexOf(
                            "Summon",
                            StringComparison.OrdinalIgnoreCase) >= 0 &&
                        fullName.IndexOf(
                            "Unsummon",
                            StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        definition = current;
                        chosenName = fullName;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception mid-scan is logged and ends the loop, but whatever definition was
                // chosen before it is still used below.
                LogException(
                    "GHOST_TEST SPAWN interaction-scan",
                    ex);
            }

            // A failure to queue this fallback is not logged on its own; it ends in the combined
            // failure detail below.
            if (definition != null)
            {
                string definitionDetail;

                if (QueueGhostDefinition(
                        definition,
                        chosenName,
                        grave,
                        actor,
                        out definitionDetail))
                {
                    detail =
                        "normal interaction fallback; " +
                        definitionDetail;

                    return true;
                }
            }

            // The candidates text is none when nothing matched, otherwise the names joined with "
            // | ", so two matches A and B give "A | B".
            string candidates =
                found.Count == 0
                    ? "none"
                    : string.Join(
                        " | ",
                        found.ToArray());

            // The failure detail always includes hiddenDetail, including the case where a hidden
            // definition was found but could not be queued.
            detail =
                hiddenDetail +
                "; normal candidates=" +
                candidates;

            Log(
                "GHOST_TEST SPAWN FAIL graveId=" +
                grave.ObjectId.ToString() +
                " hidden=" +
                SafeName(hiddenDetail) +
                " normal=" +
                SafeName(candidates));

            return false;
        }

        /// <summary>
        /// Keeper-driven variant of the grave summon: the keeper must be the test target, the
        /// nearest qualifying urnstone is used, and the keeper is the actor queued to perform the
        /// interaction. Apart from messages and log tags it follows the same steps as
        /// TestSummonGhostFromGrave, except that it does not log the queue outcome itself.
        /// </summary>
        internal static bool TestSummonGhostFromNearestGrave(
            Sims3.Gameplay.Actors.Sim keeper,
            out string detail)
        {
            detail = "";

            if (!IsCemeteryKeeperTestTarget(keeper))
            {
                detail =
                    "Нажмите эту кнопку именно на смотрителе кладбища.";

                return false;
            }

            float distance;

            // FindNearestNamedUrnstone supplies the grave; a null or destroyed result ends the
            // test with false.
            Sims3.Gameplay.Objects.Urnstone grave =
                FindNearestNamedUrnstone(keeper, out distance);

            if (grave == null || grave.HasBeenDestroyed)
            {
                detail =
                    "На этом кладбище рядом со смотрителем не найдена настоящая EA-могила с умершим.";

                return false;
            }

            SimDescription desc = null;

            try
            {
                desc = grave.DeadSimsDescription;
            }
            catch
            {
            }

            if (desc == null)
            {
                detail = "У ближайшей могилы нет DeadSimsDescription.";
                return false;
            }

            // Same keeper exclusion as the grave-menu path, with a message asking for another
            // grave.
            if (desc.SimDescriptionId == sCemeteryKeeperSimId &&
                sCemeteryKeeperSimId != 0UL)
            {
                detail = "Могила относится к смотрителю; выберите другую могилу.";
                return false;
            }

            // Same registration and cleanup order as the grave-menu path, so any later summon is
            // of a sim already recorded as permanently dead and never selectable.
            RegisterPermanentDead(desc, "test-summon-ghost");

            try
            {
                desc.IsNeverSelectable = true;
            }
            catch
            {
            }

            try
            {
                RemoveGhostFromActiveHousehold(desc, "test-summon-pre");
            }
            catch
            {
            }

            Sim existing = null;

            try
            {
                existing = desc.CreatedSim;
            }
            catch
            {
            }

            // An already-present ghost counts as success here too, with a message saying it can be
            // used for further tests right away.
            if (existing != null && !existing.HasBeenDestroyed)
            {
                try
                {
                    EnforceGhostNonSelectable(existing, "test-summon-existing");
                }
                catch
                {
                }

                detail =
                    "Этот призрак уже находится в мире: " +
                    SafeName(desc.FullName) +
                    ". Его можно сразу использовать для тестов.";

                Log(
                    "GHOST_TEST SUMMON already-present simId=" +
                    desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture));

                return true;
            }

            string queueDetail;

            bool queued = TryQueueEaGhostSummonInteraction(
                grave,
                keeper,
                out queueDetail);

            if (!queued)
            {
                detail =
                    "Не удалось запустить штатный вызов призрака. " +
                    queueDetail;

                return false;
            }

            // Success only means the interaction was queued; the ghost appears after the keeper
            // completes it, and queueDetail names which definition path was used.
            detail =
                "PASS. Штатный EA Spawn Ghost поставлен в очередь для " +
                SafeName(desc.FullName) +
                ".\nСмотритель может подойти к могиле; после завершения EA-интеракции дух должен появиться.\n" +
                queueDetail;

            return true;
        }

        /// <summary>
        /// Adds description to household by reflection: every instance method named Add taking one
        /// parameter that accepts the description's runtime type is tried in order, and the first
        /// call that does not throw wins. If none exists or all throw, AddTemporary is used.
        /// methodUsed names the route taken, or holds the exception type and message when
        /// AddTemporary throws.
        /// </summary>
        private static bool TryHouseholdAddForGhostTest(
    Sims3.Gameplay.CAS.Household household,
    Sims3.Gameplay.CAS.SimDescription description,
    out string methodUsed)
        {
            methodUsed = "";

            if (household == null || description == null)
            {
                return false;
            }

            try
            {
                BindingFlags flags =
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic;

                foreach (MethodInfo method in
                    household.GetType().GetMethods(flags))
                {
                    if (method == null || method.Name != "Add")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();

                    if (parameters.Length != 1)
                    {
                        continue;
                    }

                    // IsAssignableFrom accepts an Add overload whose parameter is a base type or
                    // interface of the description, not only an exact match.
                    if (!parameters[0].ParameterType.IsAssignableFrom(
                            description.GetType()))
                    {
                        continue;
                    }

                    // An Add overload that throws is skipped silently and the next candidate is
                    // tried.
                    try
                    {
                        method.Invoke(
                            household,
                            new object[] { description });

                        methodUsed =
                            "Household.Add(" +
                            parameters[0].ParameterType.Name +
                            ")";

                        return true;
                    }
                    catch
                    {
                    }
                }

                // Reached when no Add overload succeeded; an exception here goes to the outer
                // catch and yields false.
                household.AddTemporary(description);
                methodUsed = "Household.AddTemporary";

                return true;
            }
            catch (Exception ex)
            {
                methodUsed =
                    ex.GetType().Name +
                    ": " +
                    ex.Message;

                return false;
            }
        }

        /// <summary>
        /// Calls the first parameterless instance method found on target among methodNames, in the
        /// given order. A name with no such method is skipped; a method that throws records the
        /// type, name and exception type in methodUsed and the search continues. Returns false with
        /// methodUsed empty when no name matched, or holding the last failure text when every match
        /// threw.
        /// </summary>
        private static bool TryInvokeNoArgForGhostTest(
            object target,
            out string methodUsed,
            params string[] methodNames)
        {
            methodUsed = "";

            if (target == null || methodNames == null)
            {
                return false;
            }

            Type t = target.GetType();

            BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            for (int i = 0; i < methodNames.Length; i++)
            {
                string name = methodNames[i];

                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                try
                {
                    // Type.EmptyTypes limits the match to an overload with no parameters, so
                    // overloads taking arguments are never invoked.
                    MethodInfo m =
                        t.GetMethod(
                            name,
                            flags,
                            null,
                            Type.EmptyTypes,
                            null);

                    if (m == null)
                    {
                        continue;
                    }

                    m.Invoke(target, null);

                    methodUsed =
                        t.FullName +
                        "." +
                        name +
                        "()";

                    return true;
                }
                catch (Exception ex)
                {
                    methodUsed =
                        t.FullName +
                        "." +
                        name +
                        "(): " +
                        ex.GetType().Name;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks that a ghost cannot be kept in the active household: it relaxes the
        /// never-selectable flag, adds an instantiated ghost to the active household if needed,
        /// fires the restored-ghost event, waits one tick and reads the state back. It returns true
        /// only when the ghost ends up never selectable, not selectable and outside the active
        /// household; otherwise protection is re-applied before returning false.
        /// </summary>
        internal static bool TestAddGhostToActiveFamily(
    Sims3.Gameplay.Actors.Sim keeper,
    out string detail)
        {
            detail = "";

            if (!IsCemeteryKeeperTestTarget(keeper))
            {
                detail =
                    "Нажмите эту кнопку именно на смотрителе кладбища.";

                return false;
            }

            Sims3.Gameplay.CAS.Household household = null;

            try
            {
                household = Sims3.Gameplay.CAS.Household.ActiveHousehold;
            }
            catch
            {
            }

            if (household == null)
            {
                detail = "Активная семья не найдена.";
                return false;
            }

            // FindInstantiatedGhostForTest picks the ghost; without one already in the world the
            // test stops with false.
            Sims3.Gameplay.Actors.Sim ghost =
                FindInstantiatedGhostForTest(keeper);

            if (ghost == null ||
                ghost.SimDescription == null)
            {
                detail =
                    "Сейчас в мире нет вышедшего/инстанцированного призрака. " +
                    "Дождитесь появления призрака и повторите тест.";

                return false;
            }

            Sims3.Gameplay.CAS.SimDescription desc =
                ghost.SimDescription;

            // Registration happens before any change, so the ghost is recorded as permanently dead
            // before it is made selectable.
            RegisterPermanentDead(desc, "test-add-ghost-family");

            // beforeHousehold stays 0 when the ghost has no household or the read fails, and is
            // used only in the attempt log.
            ulong beforeHousehold = 0UL;

            try
            {
                if (desc.Household != null)
                {
                    beforeHousehold = desc.Household.HouseholdId;
                }
            }
            catch
            {
            }

            bool beforeSelectable = false;

            try
            {
                beforeSelectable = ghost.IsSelectable;
            }
            catch
            {
            }

            // Clearing the flag removes it as an obstacle to the add; whether something set it
            // back is part of the result read after the event.
            try
            {
                desc.IsNeverSelectable = false;
            }
            catch
            {
            }

            // These defaults cover a ghost already in the active household: no add is attempted,
            // and the attempt is logged as already-active and added.
            string methodUsed = "already-active";
            bool added = true;

            Sims3.Gameplay.CAS.Household currentHousehold = null;

            try
            {
                currentHousehold = desc.Household;
            }
            catch
            {
            }

            // A ghost owned by another household is not moved; the flag is restored and the test
            // stops with false, so that other household is left unchanged.
            if (currentHousehold != null &&
                !ReferenceEquals(currentHousehold, household))
            {
                try
                {
                    desc.IsNeverSelectable = true;
                }
                catch
                {
                }

                detail =
                    "Найденный призрак уже принадлежит другой семье. " +
                    "Для безопасного теста дождитесь обычного " +
                    "неуправляемого призрака без семьи.";

                return false;
            }

            if (!ReferenceEquals(currentHousehold, household))
            {
                added = TryHouseholdAddForGhostTest(
                    household,
                    desc,
                    out methodUsed);
            }

            Log(
                "GHOST_TEST ADD_FAMILY ATTEMPT simId=" +
                desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " added=" +
                (added ? "1" : "0") +
                " method=" +
                SafeName(methodUsed) +
                " beforeHousehold=" +
                beforeHousehold.ToString(CultureInfo.InvariantCulture) +
                " beforeSelectable=" +
                (beforeSelectable ? "1" : "0"));

            // A failed add restores the flag immediately and returns without sending the event.
            if (!added)
            {
                try
                {
                    desc.IsNeverSelectable = true;
                }
                catch
                {
                }

                detail =
                    "Не удалось добавить призрака в активную семью. " +
                    methodUsed;

                return false;
            }

            // The restored-ghost event is sent with the ghost as target so handlers listening for
            // it can react; a throw here is logged and the test still continues to the read-back.
            try
            {
                EventTracker.SendEvent(
                    EventTypeId.kRestoredGhost,
                    ghost);
            }
            catch (Exception ex)
            {
                LogException(
                    "GHOST_TEST SEND_RESTORED_GHOST",
                    ex);
            }

            // Sleeping one tick gives work triggered by the event a chance to run before the state
            // is sampled.
            try
            {
                Simulator.Sleep(1U);
            }
            catch
            {
            }

            bool afterSelectable = false;
            bool afterNever = false;
            ulong afterHousehold = 0UL;

            try
            {
                afterSelectable = ghost.IsSelectable;
            }
            catch
            {
            }

            try
            {
                afterNever = desc.IsNeverSelectable;
            }
            catch
            {
            }

            try
            {
                if (desc.Household != null)
                {
                    afterHousehold = desc.Household.HouseholdId;
                }
            }
            catch
            {
            }

            // stillInActive compares against the household captured at the start of the test, not
            // one read again after the tick.
            bool stillInActive = false;

            try
            {
                stillInActive =
                    ReferenceEquals(
                        desc.Household,
                        household);
            }
            catch
            {
            }

            // All three conditions must hold; a ghost removed from the household but still
            // selectable, for example, gives blocked=false.
            bool blocked =
                afterNever &&
                !afterSelectable &&
                !stillInActive;

            Log(
                "GHOST_TEST ADD_FAMILY RESULT simId=" +
                desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " blocked=" +
                (blocked ? "1" : "0") +
                " afterSelectable=" +
                (afterSelectable ? "1" : "0") +
                " neverSelectable=" +
                (afterNever ? "1" : "0") +
                " stillInActive=" +
                (stillInActive ? "1" : "0") +
                " afterHousehold=" +
                afterHousehold.ToString(CultureInfo.InvariantCulture));

            // When the check fails, protection is re-applied so the test does not leave a
            // selectable ghost behind; the flag is set again even if it is already set.
            if (!blocked)
            {
                try
                {
                    desc.IsNeverSelectable = true;
                }
                catch
                {
                }

                try
                {
                    EnforceGhostNonSelectable(
                        ghost,
                        "test-add-family-safety");
                }
                catch
                {
                }
            }

            detail =
                "Призрак: " +
                SafeName(desc.FullName) +
                "\nМетод добавления: " +
                methodUsed +
                "\nIsSelectable после защиты: " +
                (afterSelectable ? "ДА" : "НЕТ") +
                "\nIsNeverSelectable: " +
                (afterNever ? "ДА" : "НЕТ") +
                "\nОстался в активной семье: " +
                (stillInActive ? "ДА" : "НЕТ") +
                "\nРезультат: " +
                (blocked
                    ? "БЛОК СРАБОТАЛ"
                    : "БЛОК НЕ СРАБОТАЛ");

            // Returns the block result, not whether the add succeeded.
            return blocked;
        }

        /// <summary>
        /// Tests whether a ghost stays dead after resurrection. With ambrosiaSimulation true it
        /// writes a living state into the description and sends kResurrectedSim; otherwise it calls
        /// a parameterless resurrect method found by name on the Sim or its description. After one
        /// tick it reads the state back and, unless the ghost was held dead and unselectable,
        /// forces it back into permanent death or re-applies non-selectability.
        /// </summary>
        internal static bool TestGhostResurrection(
    Sims3.Gameplay.Actors.Sim ghost,
    bool ambrosiaSimulation,
    out string detail)
        {
            detail = "";

            if (!IsGhostRuleTestTarget(ghost) ||
                ghost.SimDescription == null)
            {
                detail =
                    "Эта тестовая кнопка работает только на настоящем умершем призраке.";

                return false;
            }

            Sims3.Gameplay.CAS.SimDescription desc =
                ghost.SimDescription;

            RegisterPermanentDead(
                desc,
                ambrosiaSimulation
                    ? "test-ambrosia"
                    : "test-resurrect-api");

            // deathType is chosen for the safety step below: the recorded permanent death type
            // first, then the description's DeathStyle when that is None, and Drown when both are
            // None, so ForcePermanentDeath never receives None.
            Sims3.Gameplay.CAS.SimDescription.DeathType deathType;

            TryGetPermanentDeathType(
                desc.SimDescriptionId,
                out deathType);

            if (deathType == Sims3.Gameplay.CAS.SimDescription.DeathType.None)
            {
                try
                {
                    deathType = desc.DeathStyle;
                }
                catch
                {
                }

                if (deathType == Sims3.Gameplay.CAS.SimDescription.DeathType.None)
                {
                    deathType =
                        Sims3.Gameplay.CAS.SimDescription.DeathType.Drown;
                }
            }

            // The flag is cleared so the resurrection path is not stopped by it; the result then
            // checks whether it was set back.
            try
            {
                desc.IsNeverSelectable = false;
            }
            catch
            {
            }

            string path = "";

            // Ambrosia simulation: the death style is reset through SetDeathStyle and also written
            // through WriteHierarchyMember under several property and field names, so the
            // description reads as not dead before the event fires.
            if (ambrosiaSimulation)
            {
                try
                {
                    desc.SetDeathStyle(
                        Sims3.Gameplay.CAS.SimDescription.DeathType.None,
                        false);
                }
                catch
                {
                }

                WriteHierarchyMember(
                    desc,
                    false,
                    "IsDead",
                    "mIsDead");

                // DeathType.None is passed as its int value, alongside both property and field
                // names for the death style.
                WriteHierarchyMember(
                    desc,
                    (int)Sims3.Gameplay.CAS.SimDescription.DeathType.None,
                    "DeathStyle",
                    "mDeathStyle",
                    "DeathStyleVal",
                    "mDeathStyleVal");

                path =
                    "simulated-Ambrosia-state+kResurrectedSim";

                Log(
                    "GHOST_TEST AMBROSIA ATTEMPT simId=" +
                    desc.SimDescriptionId.ToString(
                        CultureInfo.InvariantCulture));

                // The event is sent after the state change, with the ghost as target, so listeners
                // see a sim that looks resurrected.
                try
                {
                    Sims3.Gameplay.EventSystem.EventTracker.SendEvent(
                        Sims3.Gameplay.EventSystem.EventTypeId.kResurrectedSim,
                        ghost);
                }
                catch (Exception ex)
                {
                    LogException(
                        "GHOST_TEST AMBROSIA EVENT",
                        ex);
                }
            }
            else
            {
                string apiPath;

                // The Sim is searched first, then its description, each with the same three names
                // in order; the first method that runs without throwing is the path reported.
                bool called =
                    TryInvokeNoArgForGhostTest(
                        ghost,
                        out apiPath,
                        "ResurrectSim",
                        "DeathResurrectSim",
                        "Resurrect");

                if (!called)
                {
                    called =
                        TryInvokeNoArgForGhostTest(
                            desc,
                            out apiPath,
                            "ResurrectSim",
                            "DeathResurrectSim",
                            "Resurrect");
                }

                path =
                    called
                        ? apiPath
                        : "no-supported-resurrect-method";

                Log(
                    "GHOST_TEST RESURRECT_API ATTEMPT simId=" +
                    desc.SimDescriptionId.ToString(
                        CultureInfo.InvariantCulture) +
                    " called=" +
                    (called ? "1" : "0") +
                    " path=" +
                    SafeName(path));

                // With no callable method the flag is restored and the test returns false before
                // the read-back, pointing the user to the ambrosia mode.
                if (!called)
                {
                    try
                    {
                        desc.IsNeverSelectable = true;
                    }
                    catch
                    {
                    }

                    detail =
                        "В этой сборке игры не найден поддерживаемый " +
                        "ResurrectSim API. Используйте тест " +
                        "«Амброзия (имитация события)».";

                    return false;
                }
            }

            try
            {
                Sims3.SimIFace.Simulator.Sleep(1U);
            }
            catch
            {
            }

            // IsAfterlifeDead decides the dead state; selectability is read from desc.CreatedSim
            // rather than the ghost argument, and a missing or destroyed sim counts as not
            // selectable.
            bool deadAfter = IsAfterlifeDead(desc);

            bool afterNever = false;

            try
            {
                afterNever = desc.IsNeverSelectable;
            }
            catch
            {
            }

            bool afterSelectable = false;

            try
            {
                Sims3.Gameplay.Actors.Sim created = desc.CreatedSim;

                afterSelectable =
                    created != null &&
                    !created.HasBeenDestroyed &&
                    created.IsSelectable;
            }
            catch
            {
            }

            // Blocked means still dead, flagged never selectable and not selectable; dead with the
            // flag still cleared, for example, gives false.
            bool blocked =
                deadAfter &&
                afterNever &&
                !afterSelectable;

            // apiNoOp marks an API-mode run where the sim stayed dead yet the flag stayed cleared;
            // the message below reports it apart from a plain failed check.
            bool apiNoOp =
                !ambrosiaSimulation &&
                deadAfter &&
                !afterNever;

            Log(
                "GHOST_TEST RESURRECTION RESULT simId=" +
                desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " mode=" +
                (ambrosiaSimulation ? "ambrosia-sim" : "api") +
                " path=" +
                SafeName(path) +
                " deadAfter=" +
                (deadAfter ? "1" : "0") +
                " neverSelectable=" +
                (afterNever ? "1" : "0") +
                " selectable=" +
                (afterSelectable ? "1" : "0") +
                " blocked=" +
                (blocked ? "1" : "0") +
                " apiNoOp=" +
                (apiNoOp ? "1" : "0"));

            // On a failed check, a sim that came back alive is put back into permanent death with
            // the death type chosen earlier, while one that stayed dead only gets its flag and
            // non-selectable state restored.
            if (!blocked)
            {
                if (!deadAfter)
                {
                    try
                    {
                        ForcePermanentDeath(
                            desc,
                            deathType,
                            "test-resurrection-safety");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        desc.IsNeverSelectable = true;
                    }
                    catch
                    {
                    }

                    try
                    {
                        Sims3.Gameplay.Actors.Sim created = desc.CreatedSim;

                        if (created != null && !created.HasBeenDestroyed)
                        {
                            EnforceGhostNonSelectable(
                                created,
                                "test-resurrection-safety");
                        }
                    }
                    catch
                    {
                    }
                }
            }

            detail =
                "Путь: " +
                path +
                "\nПосле теста умерший: " +
                (deadAfter ? "ДА" : "НЕТ") +
                "\nIsNeverSelectable: " +
                (afterNever ? "ДА" : "НЕТ") +
                "\nIsSelectable: " +
                (afterSelectable ? "ДА" : "НЕТ") +
                "\nРезультат: " +
                (blocked
                    ? "ВОСКРЕШЕНИЕ ЗАБЛОКИРОВАНО"
                    : (apiNoOp
                        ? "EA API вызван, но живое состояние не возникло — " +
                          "тест этого пути не показателен"
                        : "ПРОВЕРКА НЕ ПРОЙДЕНА"));

            // Returns true only for a held block; an apiNoOp run returns false as well.
            return blocked;
        }

        /// <summary>
        /// Extracts the SimDescription an event refers to, trying in order a SimDescriptionEvent's
        /// SimDescription member, a Sim or SimDescription target object, a SimDescription member on
        /// the event itself, and finally an actor or source member read as a Sim or a
        /// SimDescription. Returns null when none yields one, including for a null event.
        /// </summary>
        private static SimDescription DescriptionFromEvent(Event e)
        {
            if (e == null)
            {
                return null;
            }

            SimDescriptionEvent sde = e as SimDescriptionEvent;

            if (sde != null)
            {
                object value =
                    ReadMember(
                        sde,
                        "SimDescription",
                        "mSimDescription");

                SimDescription description = value as SimDescription;

                if (description != null)
                {
                    return description;
                }
            }

            // Also reached when a SimDescriptionEvent's member read gives nothing usable.
            Sim actorFromTarget = e.TargetObject as Sim;

            if (actorFromTarget != null)
            {
                return actorFromTarget.SimDescription;
            }

            SimDescription targetDescription =
                e.TargetObject as SimDescription;

            if (targetDescription != null)
            {
                return targetDescription;
            }

            object fallback =
                ReadMember(
                    e,
                    "SimDescription",
                    "mSimDescription");

            targetDescription = fallback as SimDescription;

            if (targetDescription != null)
            {
                return targetDescription;
            }

            object actorValue = ReadMember(
                e,
                "Actor",
                "mActor",
                "SourceObject",
                "mSourceObject");

            Sim actor = actorValue as Sim;

            if (actor != null)
            {
                return actor.SimDescription;
            }

            // A non-Sim actor value is returned only if it is itself a SimDescription; any other
            // type gives null.
            return actorValue as SimDescription;
        }
        /// <summary>
        /// Maps wealth to a tier: 3 at or above kLuxuryCoffinWealth, 2 at or above
        /// kMiddleCoffinWealth, else 1. The luxury test comes first, so wealth meeting both
        /// thresholds gets 3, and wealth below both gets 1.
        /// </summary>
        internal static int SelectCoffinTier(long wealth)
        {
            if (wealth >= kLuxuryCoffinWealth)
            {
                return 3;
            }

            if (wealth >= kMiddleCoffinWealth)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Tier and model number are not in the same order: tier 3 and above uses model 2, tier 2
        /// uses model 3, and any other tier, including 0 or negative, uses model 1.
        /// </summary>
        internal static int CoffinModelNumber(int tier)
        {
            if (tier >= 3)
            {
                return 2;
            }

            if (tier == 2)
            {
                return 3;
            }

            return 1;
        }

        /// <summary>
        /// Returns the player-facing label for a tier with the same split as CoffinModelNumber:
        /// tier 3 and above, tier 2, and everything else.
        /// </summary>
        internal static string CoffinTierName(int tier)
        {
            if (tier >= 3)
            {
                return "высокий достаток / люкс";
            }

            if (tier == 2)
            {
                return "средний достаток";
            }

            return "небольшой достаток";
        }

        /// <summary>
        /// Resolves a tier to the closed-coffin instance through CoffinModelNumber; tier 3 gives
        /// model 2 and so Coffin2Closed, while tier 2 gives Coffin3Closed.
        /// </summary>
        internal static ulong ClosedCoffinInstance(int tier)
        {
            int n = CoffinModelNumber(tier);

            if (n == 2)
            {
                return Coffin2Closed;
            }

            if (n == 3)
            {
                return Coffin3Closed;
            }

            return Coffin1Closed;
        }

        /// <summary>
        /// Open-coffin counterpart of ClosedCoffinInstance with the same tier-to-model mapping, so
        /// the open and closed instances for one tier always belong to the same model.
        /// </summary>
        internal static ulong OpenCoffinInstance(int tier)
        {
            int n = CoffinModelNumber(tier);

            if (n == 2)
            {
                return Coffin2Open;
            }

            if (n == 3)
            {
                return Coffin3Open;
            }

            return Coffin1Open;
        }

        /// <summary>
        /// Estimates wealth as family funds plus a lot value read by reflection from the
        /// household's home lot. Returns 0 with detail no-household for a null household; otherwise
        /// detail records funds, lot value and which lot member supplied it.
        /// </summary>
        internal static long EstimateHouseholdWealth(
            Sims3.Gameplay.CAS.Household household,
            out string detail
        )
        {
            if (household == null)
            {
                detail = "no-household";
                return 0L;
            }

            long funds = 0L;

            try
            {
                funds = household.FamilyFunds;
            }
            catch
            {
            }

            // When no lot object comes back (null), ReadFirstPositiveNumber yields 0 and lotMember
            // stays null, shown as none in detail.
            object lot = ReadMember(
                household,
                "LotHome",
                "mLotHome"
            );

            string lotMember;

            // Lot value names are tried in order and the first positive one is used; FurnishedCost
            // 0 and LotValue 25000 give 25000 with lotMember LotValue.
            long lotValue = ReadFirstPositiveNumber(
                lot,
                out lotMember,
                "FurnishedCost",
                "LotValue",
                "Cost",
                "Value",
                "UnfurnishedCost",
                "RealEstateValue"
            );

            long estimate = funds + lotValue;

            // lotValue is never negative, so a negative sum only arises from negative funds, and
            // the result is then 0; funds -5000 with lot 3000 sum to -2000 and become 0.
            if (estimate < 0L)
            {
                estimate = funds < 0L ? 0L : funds;
            }

            detail =
                "funds=" + funds.ToString(CultureInfo.InvariantCulture) +
                ";lot=" + lotValue.ToString(CultureInfo.InvariantCulture) +
                ";lotMember=" + (lotMember ?? "none");

            return estimate;
        }

        /// <summary>
        /// Reads the first member among names that holds a positive number, checking a non-indexed
        /// property and then a field of that name for each entry. Zero, negative, non-numeric or
        /// throwing members are skipped; returns 0 with usedMember null when obj or names is null
        /// or no member qualifies.
        /// </summary>
        private static long ReadFirstPositiveNumber(
            object obj,
            out string usedMember,
            params string[] names
        )
        {
            usedMember = null;

            if (obj == null || names == null)
            {
                return 0L;
            }

            BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            Type t = obj.GetType();

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];

                try
                {
                    PropertyInfo p = t.GetProperty(name, flags);

                    // Indexed properties are skipped because they cannot be read without index
                    // arguments.
                    if (p != null && p.GetIndexParameters().Length == 0)
                    {
                        object value = p.GetValue(obj, null);

                        long converted;

                        if (TryToInt64(value, out converted) && converted > 0L)
                        {
                            usedMember = name;
                            return converted;
                        }
                    }
                }
                catch
                {
                }

                // The field is still tried when a same-named property existed but held no positive
                // value.
                try
                {
                    FieldInfo f = t.GetField(name, flags);

                    if (f != null)
                    {
                        object value = f.GetValue(obj);

                        long converted;

                        if (TryToInt64(value, out converted) && converted > 0L)
                        {
                            usedMember = name;
                            return converted;
                        }
                    }
                }
                catch
                {
                }
            }

            return 0L;
        }

        /// <summary>
        /// Converts a boxed number to long: int, uint and long directly; ulong above long.MaxValue
        /// is clamped to long.MaxValue; float and double are truncated toward zero, so 1499.9 gives
        /// 1499; anything else goes through Convert.ToInt64 with the invariant culture, so the
        /// string "42" gives 42. Returns false for null or when conversion throws, leaving number
        /// 0.
        /// </summary>
        private static bool TryToInt64(object value, out long number)
        {
            number = 0L;

            if (value == null)
            {
                return false;
            }

            try
            {
                if (value is int)
                {
                    number = (int)value;
                    return true;
                }

                if (value is uint)
                {
                    number = (uint)value;
                    return true;
                }

                if (value is long)
                {
                    number = (long)value;
                    return true;
                }

                if (value is ulong)
                {
                    ulong u = (ulong)value;

                    number = u > 9223372036854775807UL
                        ? long.MaxValue
                        : (long)u;

                    return true;
                }

                if (value is float)
                {
                    number = (long)(float)value;
                    return true;
                }

                if (value is double)
                {
                    number = (long)(double)value;
                    return true;
                }

                number = Convert.ToInt64(
                    value,
                    CultureInfo.InvariantCulture
                );

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Loads the mourning buff definitions: reads the XML resource keyed by the hashed
        /// MourningBuffXmlName, finds BuffManager's static ParseBuffData overload taking
        /// (XmlDbData, bool) by reflection and invokes it with true. A missing resource or overload
        /// logs a FAIL reason and returns; any exception is logged under MOURNING_BUFF_BOOT.
        /// </summary>
        private static void LoadMourningBuffData()
        {
            try
            {
                ResourceKey key = new ResourceKey(
                    ResourceUtils.HashString64(MourningBuffXmlName),
                    0x0333406CU,
                    0U
                );

                XmlDbData data = XmlDbData.ReadData(key, false);

                if (data == null)
                {
                    Log("MOURNING_BUFF_BOOT FAIL reason=xml-not-found");
                    return;
                }

                MethodInfo parse = null;

                // Public and non-public static methods are searched, and only the exact
                // two-parameter overload is accepted; other ParseBuffData overloads are ignored.
                foreach (MethodInfo method in typeof(BuffManager).GetMethods(
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.Static))
                {
                    if (method.Name != "ParseBuffData")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();

                    if (parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(XmlDbData) &&
                        parameters[1].ParameterType == typeof(bool))
                    {
                        parse = method;
                        break;
                    }
                }

                if (parse == null)
                {
                    Log("MOURNING_BUFF_BOOT FAIL reason=ParseBuffData-overload-missing");
                    return;
                }

                parse.Invoke(null, new object[] { data, true });

                // The PASS line reports MourningDaysBuffGuid as 16 hex digits and a fixed timeout
                // text; neither value is read from the parsed data.
                Log(
                    "MOURNING_BUFF_BOOT PASS guid=0x" +
                    MourningDaysBuffGuid.ToString("X16") +
                    " timeoutSimMinutes=2880"
                );
            }
            catch (Exception ex)
            {
                LogException("MOURNING_BUFF_BOOT", ex);
            }
        }
    }
}
