/*
 * Runs the social side of a spirit visit between a living caller and a ghost.
 * TryStartSpiritVisitGroup and TryEndSpiritVisitGroup keep a game GroupingSituation per ghost in
 * sSpiritVisitGroups, keyed by the ghost's id. The queue filters cancel the ghost's interactions
 * by type-name patterns, target and destination lot. The hug override reads a relationship's
 * liking, long-term state and short-term context by reflection into the SpiritVisitRecord. It then
 * forces them friendly so a queued "Friendly Hug" is accepted, and writes the saved values back on
 * end. FinishSpiritVisitNow tears all of this down in a fixed order and drops the record.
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
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Returns true when caller and ghost are verified members of one grouping situation,
        /// either a cached group or a new one; detail always carries a short reason for the log. A
        /// cached group counts only if both sims still report membership. Otherwise its entry is
        /// removed before a new group is tried.
        /// </summary>
        private static bool TryStartSpiritVisitGroup(Sim living, Sim ghost, out string detail)
        {
            detail = string.Empty;
            if (living == null || ghost == null || living.HasBeenDestroyed || ghost.HasBeenDestroyed)
            {
                detail = "living/ghost missing";
                return false;
            }
            ulong ghostId = SpiritVisitSimId(ghost);
            if (ghostId == 0UL)
            {
                detail = "dead id missing";
                return false;
            }

            GroupingSituation existing;
            if (sSpiritVisitGroups.TryGetValue(ghostId, out existing) && existing != null)
            {
                bool livingInGroup = false;
                bool ghostInGroup = false;
                // An exception from IsSimInGroup is treated as not a member, which leads to the
                // stale entry being dropped below.
                try { livingInGroup = existing.IsSimInGroup(living); } catch { }
                try { ghostInGroup = existing.IsSimInGroup(ghost); } catch { }
                if (livingInGroup && ghostInGroup)
                {
                    detail = "existing verified group";
                    return true;
                }
                sSpiritVisitGroups.Remove(ghostId);
            }

            try
            {
                bool canStart = GroupingSituation.CanStartGroupingSituation(living, ghost);
                Log("SPIRIT_BOND GROUP_CAN_START living=" + SpiritVisitSimId(living).ToString(CultureInfo.InvariantCulture) +
                    " dead=" + ghostId.ToString(CultureInfo.InvariantCulture) +
                    " can=" + (canStart ? "1" : "0"));
                if (!canStart)
                {
                    detail = "CanStartGroupingSituation=false";
                    return false;
                }

                // A started group is not trusted yet. If either sim failed to join, the half-built
                // group is disbanded rather than cached.
                GroupingSituation group = GroupingSituation.StartGroupingSituation(living, ghost, false);
                if (group == null)
                {
                    detail = "StartGroupingSituation returned null";
                    Log("SPIRIT_BOND GROUP_REAL_FAIL reason=null");
                    return false;
                }
                bool livingJoined = false;
                bool ghostJoined = false;
                try { livingJoined = group.IsSimInGroup(living); } catch { }
                try { ghostJoined = group.IsSimInGroup(ghost); } catch { }
                if (!livingJoined || !ghostJoined)
                {
                    detail = "membership failed living=" + (livingJoined ? "1" : "0") + " ghost=" + (ghostJoined ? "1" : "0");
                    Log("SPIRIT_BOND GROUP_REAL_FAIL " + detail);
                    try { group.DisbandGroupingSituation(); } catch { }
                    return false;
                }

                // The cache is written only after membership is confirmed, so any entry stored
                // here held both sims when it was stored.
                sSpiritVisitGroups[ghostId] = group;
                ulong leaderId = 0UL;
                try
                {
                    Sim leader = group.Leader;
                    if (leader != null) leaderId = SpiritVisitSimId(leader);
                }
                catch { }
                // Leader and participant count are gathered only for the log. -1 means
                // Participants was null or threw before counting began; a throw partway through
                // leaves a partial count.
                int participants = -1;
                try
                {
                    if (group.Participants != null)
                    {
                        participants = 0;
                        foreach (Sim p in group.Participants) if (p != null) participants++;
                    }
                }
                catch { }
                detail = "REAL_GROUP verified participants=" + participants.ToString(CultureInfo.InvariantCulture) +
                         " leader=" + leaderId.ToString(CultureInfo.InvariantCulture);
                Log("SPIRIT_BOND GROUP_REAL_OK living=" + SpiritVisitSimId(living).ToString(CultureInfo.InvariantCulture) +
                    " dead=" + ghostId.ToString(CultureInfo.InvariantCulture) +
                    " participants=" + participants.ToString(CultureInfo.InvariantCulture) +
                    " leader=" + leaderId.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("SPIRIT_BOND GROUP_REAL_START", ex);
                return false;
            }
        }

        /// <summary>
        /// Disbands the cached group for this ghost, if any, and removes the cache entry even when
        /// disbanding throws. A later start therefore never reuses a group that failed to disband.
        /// </summary>
        private static void TryEndSpiritVisitGroup(Sim living, Sim ghost)
        {
            ulong ghostId = SpiritVisitSimId(ghost);
            GroupingSituation group = null;
            if (ghostId != 0UL) sSpiritVisitGroups.TryGetValue(ghostId, out group);
            if (group != null)
            {
                try { group.DisbandGroupingSituation(); Log("SPIRIT_BOND GROUP_REAL_END dead=" + ghostId.ToString(CultureInfo.InvariantCulture)); }
                catch (Exception ex) { LogException("SPIRIT_BOND GROUP_REAL_END", ex); }
            }
            if (ghostId != 0UL) sSpiritVisitGroups.Remove(ghostId);
        }

        /// <summary>
        /// Classifies an interaction by substring match on the full type names of the instance and
        /// of its definition, ignoring case. For example, a definition type whose name contains
        /// "GoHereWith" counts as group-like. SpiritVisitTravelFollow instances are excluded and
        /// report false.
        /// </summary>
        private static bool SpiritVisitInteractionLooksGroup(InteractionInstance interaction)
        {
            if (interaction == null || interaction is SpiritVisitTravelFollow) return false;
            try
            {
                string text = (interaction.GetType().FullName ?? string.Empty) + " " + ((interaction.InteractionDefinition != null) ? (interaction.InteractionDefinition.GetType().FullName ?? string.Empty) : string.Empty);
                return text.IndexOf("Group", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Follow", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("GoHereWith", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares by reference, so only the exact caller object as Target matches; a throwing
        /// Target getter counts as no match.
        /// </summary>
        private static bool SpiritVisitInteractionTargetsCaller(InteractionInstance interaction, Sim caller)
        {
            if (interaction == null || caller == null) return false;
            try { return object.ReferenceEquals(interaction.Target, caller); }
            catch { return false; }
        }

        /// <summary>
        /// True when SpiritVisitOwnsTravel claims the interaction, or when IsCeremonyVisitToLot
        /// matches it against the caller's destination lot. A null destination or any exception
        /// gives false.
        /// </summary>
        private static bool SpiritVisitInteractionTravelsToCallerLot(InteractionInstance interaction, Sim caller)
        {
            if (interaction == null || caller == null) return false;
            if (SpiritVisitOwnsTravel(interaction, caller)) return true;
            try
            {
                Lot lot = SpiritVisitCallerDestination(caller);
                return lot != null && IsCeremonyVisitToLot(interaction, lot);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same name-matching approach as the group test, looking for "Unsummon" or "ReturnToGrave"
        /// in either type name.
        /// </summary>
        private static bool SpiritVisitInteractionIsReturn(InteractionInstance interaction)
        {
            if (interaction == null) return false;
            try
            {
                string text = (interaction.GetType().FullName ?? string.Empty) + " " + ((interaction.InteractionDefinition != null) ? (interaction.InteractionDefinition.GetType().FullName ?? string.Empty) : string.Empty);
                return text.IndexOf("Unsummon", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("ReturnToGrave", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears the ghost's queue of everything unrelated to the visit and returns how many
        /// cancels did not throw. It spares group/follow-like interactions and travel toward the
        /// caller's lot. When both sims stand on the same lot, it also spares interactions aimed at
        /// the caller. Returns 0 at once if the ghost is gone, has no queue, or the caller is null.
        /// </summary>
        private static int CancelSpiritVisitOtherActions(Sim ghost, Sim caller)
        {
            if (ghost == null || ghost.HasBeenDestroyed || ghost.InteractionQueue == null || caller == null) return 0;
            bool sameLot = false;
            try { sameLot = ghost.LotCurrent != null && caller.LotCurrent != null && ghost.LotCurrent == caller.LotCurrent; } catch { }
            int cancelled = 0;
            // The loop walks the list returned by CeremonyQueueSnapshot rather than indexing
            // ghost.InteractionQueue while it cancels.
            List<InteractionInstance> list = CeremonyQueueSnapshot(ghost);
            for (int i = 0; i < list.Count; i++)
            {
                InteractionInstance ii = list[i];
                if (ii == null) continue;
                if (SpiritVisitInteractionLooksGroup(ii)) continue;
                if (SpiritVisitInteractionTravelsToCallerLot(ii, caller)) continue;
                if (sameLot && SpiritVisitInteractionTargetsCaller(ii, caller)) continue;
                // MustRun is cleared and player cancellation enabled first, so CancelInteraction
                // is not held back by those flags; each step is guarded separately so one failure
                // does not skip the rest.
                try { ii.MustRun = false; } catch { }
                try { ii.CancellableByPlayer = true; } catch { }
                try { ghost.InteractionQueue.CancelInteraction(ii, false); cancelled++; } catch { }
            }
            return cancelled;
        }

        /// <summary>
        /// Inverse of the filter above: cancels only interactions aimed at the caller, still
        /// sparing group-like ones and travel toward the caller's lot. No same-lot test is made
        /// here. A log line is written only when at least one cancel succeeded.
        /// </summary>
        private static int CancelSpiritVisitCallerChatter(Sim ghost, Sim caller)
        {
            if (ghost == null || caller == null || ghost.InteractionQueue == null) return 0;
            int cancelled = 0;
            List<InteractionInstance> list = CeremonyQueueSnapshot(ghost);
            for (int i = 0; i < list.Count; i++)
            {
                InteractionInstance ii = list[i];
                if (ii == null) continue;
                if (SpiritVisitInteractionLooksGroup(ii)) continue;
                if (SpiritVisitInteractionTravelsToCallerLot(ii, caller)) continue;
                if (!SpiritVisitInteractionTargetsCaller(ii, caller)) continue;
                try { ii.MustRun = false; } catch { }
                try { ii.CancellableByPlayer = true; } catch { }
                try { ghost.InteractionQueue.CancelInteraction(ii, false); cancelled++; } catch { }
            }
            if (cancelled > 0) Log("SPIRIT_BOND CHATTER_STOP cancelled=" + cancelled.ToString(CultureInfo.InvariantCulture) + " dead=" + SpiritVisitSimId(ghost).ToString(CultureInfo.InvariantCulture));
            return cancelled;
        }

        /// <summary>
        /// Looks up the relationship object between two descriptions through reflection on the type
        /// from FindCeremonyRelationshipType. It returns null for a missing description or when
        /// both ids are equal. Static methods named Get or GetRelationship are tried in two passes.
        /// Pass 0 takes three-parameter overloads whose last parameter is bool and passes create.
        /// Pass 1 takes two-parameter overloads, where create has no effect. The first non-null
        /// result wins, and a throwing overload is skipped.
        /// </summary>
        private static object FindSpiritVisitRelationship(SimDescription first, SimDescription second, bool create)
        {
            if (first == null || second == null || first.SimDescriptionId == second.SimDescriptionId) return null;
            Type type = FindCeremonyRelationshipType();
            if (type == null) return null;
            try
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (methods == null) return null;
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int mi = 0; mi < methods.Length; mi++)
                    {
                        MethodInfo method = methods[mi];
                        if (method == null) continue;
                        string name = method.Name ?? string.Empty;
                        if (!string.Equals(name, "Get") && !string.Equals(name, "GetRelationship")) continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters == null) continue;
                        bool shape = (pass == 0 && parameters.Length == 3 && parameters[2].ParameterType == typeof(bool)) ||
                                     (pass == 1 && parameters.Length == 2);
                        if (!shape) continue;
                        // Both leading parameters must accept a SimDescription, so overloads
                        // taking other argument types are passed over.
                        if (!parameters[0].ParameterType.IsAssignableFrom(typeof(SimDescription)) || !parameters[1].ParameterType.IsAssignableFrom(typeof(SimDescription))) continue;
                        object[] args = (parameters.Length == 3) ? new object[] { first, second, create } : new object[] { first, second };
                        try
                        {
                            object result = method.Invoke(null, args);
                            if (result != null) return result;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Hands several candidate spellings of the long-term relationship member to
        /// ReadHierarchyMember and returns its result unchanged.
        /// </summary>
        private static object SpiritVisitLongTermRelationship(object relationship)
        {
            if (relationship == null) return null;
            return ReadHierarchyMember(relationship, new string[] { "LTRelationship", "mLTRelationship", "LongTermRelationship", "mLongTermRelationship", "LTR", "mLTR" });
        }

        private static object SpiritVisitShortTermContext(object relationship)
        {
            if (relationship == null) return null;
            return ReadHierarchyMember(relationship, new string[] { "STC", "mSTC", "ShortTermContext", "mShortTermContext" });
        }

        /// <summary>
        /// Converts whatever ReadHierarchyMember returns to int. Enum values convert to their
        /// numeric value. A null read, a non-convertible value or overflow, such as a long above
        /// int.MaxValue, gives false with value left at 0.
        /// </summary>
        private static bool TryReadEnumInt(object target, out int value, params string[] names)
        {
            value = 0;
            object raw = ReadHierarchyMember(target, names);
            if (raw == null) return false;
            try { value = Convert.ToInt32(raw, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Long variant of the reader above, used for the short-term commodity type.
        /// </summary>
        private static bool TryReadEnumLong(object target, out long value, params string[] names)
        {
            value = 0L;
            object raw = ReadHierarchyMember(target, names);
            if (raw == null) return false;
            try { value = Convert.ToInt64(raw, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Sets an enum-typed member by value name, ignoring case, walking from the runtime type up
        /// through each base type. DeclaredOnly means each level sees only its own members. Within
        /// a level, each name is tried first as a writable property and then as a non-readonly
        /// field. An Enum.Parse failure, for instance "BestFriend" missing from that enum, is
        /// caught and the search continues. Returns true on the first successful write.
        /// </summary>
        private static bool TryWriteEnumByName(object target, string enumName, params string[] names)
        {
            if (target == null || string.IsNullOrEmpty(enumName) || names == null) return false;
            Type type = target.GetType();
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            while (type != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name)) continue;
                    try
                    {
                        PropertyInfo p = type.GetProperty(name, flags);
                        if (p != null && p.CanWrite && p.PropertyType != null && p.PropertyType.IsEnum)
                        {
                            object enumValue = Enum.Parse(p.PropertyType, enumName, true);
                            p.SetValue(target, enumValue, null);
                            return true;
                        }
                    }
                    catch { }
                    try
                    {
                        FieldInfo f = type.GetField(name, flags);
                        if (f != null && !f.IsInitOnly && f.FieldType != null && f.FieldType.IsEnum)
                        {
                            object enumValue = Enum.Parse(f.FieldType, enumName, true);
                            f.SetValue(target, enumValue);
                            return true;
                        }
                    }
                    catch { }
                }
                try { type = type.BaseType; } catch { type = null; }
            }
            return false;
        }

        /// <summary>
        /// Writes liking on the long-term object first and, only if that write succeeded, asks it
        /// to recompute its state via UpdateState or CalculateLTRState. If nothing was written
        /// there, it falls back to liking-named members on the relationship itself.
        /// </summary>
        private static bool WriteSpiritVisitRelationshipLiking(object relationship, float liking)
        {
            if (relationship == null) return false;
            object rel = SpiritVisitLongTermRelationship(relationship);
            bool wrote = false;
            if (rel != null)
            {
                wrote = WriteHierarchyMember(rel, liking, new string[] { "Liking", "mLiking", "LTRLiking", "CurrentLTRLiking" });
                if (wrote) TryInvokeCeremonyNoArg(rel, new string[] { "UpdateState", "CalculateLTRState" });
            }
            if (!wrote) wrote = WriteHierarchyMember(relationship, liking, new string[] { "CurrentLTRLiking", "LTRLiking", "Liking", "mLiking" });
            return wrote;
        }

        /// <summary>
        /// Forces the caller–ghost relationship into a friendly state so the ghost's hug is
        /// received well, after saving what it replaces. Returns true at once if an override is
        /// already active, which keeps the saved originals from being overwritten with forced
        /// values. The relationship is created if missing.
        /// </summary>
        private static bool BeginSpiritHugAcceptanceOverride(SpiritVisitRecord visit, Sim caller, Sim ghost)
        {
            if (visit == null || caller == null || ghost == null || caller.SimDescription == null || ghost.SimDescription == null) return false;
            if (visit.HugAcceptanceOverrideActive) return true;

            object relationship = FindSpiritVisitRelationship(caller.SimDescription, ghost.SimDescription, true);
            if (relationship == null)
            {
                Log("SPIRIT_BOND HUG_ACCEPT_BEGIN failed=relationship-null");
                return false;
            }
            object ltr = SpiritVisitLongTermRelationship(relationship);
            object stc = SpiritVisitShortTermContext(relationship);
            visit.HugOriginalLiking = ReadCeremonyRelationshipLiking(relationship);
            // Each Had flag records whether the original could be read, so the end step only
            // restores states that were actually captured. The three progress floats fall back to
            // 0 when absent or unreadable.
            visit.HugHadLtrState = TryReadEnumInt(ltr, out visit.HugOriginalLtrState, new string[] { "CurrentLTR", "mCurrentLtr", "CurrentLtr", "mCurrentLTR" });
            visit.HugHadStcState = TryReadEnumInt(stc, out visit.HugOriginalStcState, new string[] { "CurrentSTC", "mCurrentStc", "CurrentStc", "mCurrentSTC" });
            visit.HugHadStcCommodity = TryReadEnumLong(stc, out visit.HugOriginalStcCommodity, new string[] { "CurrentCommodity", "mCurrentCommodityType", "CurrentCommodityType" });
            try { object o = ReadHierarchyMember(stc, new string[] { "CurrentCommodityValue", "mCurrentCommodityValue" }); visit.HugOriginalStcCommodityValue = (o != null) ? Convert.ToSingle(o, CultureInfo.InvariantCulture) : 0f; } catch { visit.HugOriginalStcCommodityValue = 0f; }
            try { object o = ReadHierarchyMember(stc, new string[] { "mAsymmetricStcProgress", "AsymmetricStcProgress" }); visit.HugOriginalStcAsymmetric = (o != null) ? Convert.ToSingle(o, CultureInfo.InvariantCulture) : 0f; } catch { visit.HugOriginalStcAsymmetric = 0f; }
            try { object o = ReadHierarchyMember(stc, new string[] { "mSymmetricStcProgress", "SymmetricStcProgress" }); visit.HugOriginalStcSymmetric = (o != null) ? Convert.ToSingle(o, CultureInfo.InvariantCulture) : 0f; } catch { visit.HugOriginalStcSymmetric = 0f; }

            // Forced targets: liking 100, LTR BestFriend or else GoodFriend, STC VeryFriendly or
            // else Friendly, commodity Friendly, and the three short-term progress values 100.
            bool likingWritten = WriteSpiritVisitRelationshipLiking(relationship, 100f);
            bool ltrWritten = TryWriteEnumByName(ltr, "BestFriend", new string[] { "CurrentLTR", "mCurrentLtr", "CurrentLtr", "mCurrentLTR" });
            if (!ltrWritten) ltrWritten = TryWriteEnumByName(ltr, "GoodFriend", new string[] { "CurrentLTR", "mCurrentLtr", "CurrentLtr", "mCurrentLTR" });
            bool stcWritten = TryWriteEnumByName(stc, "VeryFriendly", new string[] { "CurrentSTC", "mCurrentStc", "CurrentStc", "mCurrentSTC" });
            if (!stcWritten) stcWritten = TryWriteEnumByName(stc, "Friendly", new string[] { "CurrentSTC", "mCurrentStc", "CurrentStc", "mCurrentSTC" });
            bool commodityWritten = TryWriteEnumByName(stc, "Friendly", new string[] { "CurrentCommodity", "mCurrentCommodityType", "CurrentCommodityType" });
            if (stc != null)
            {
                WriteHierarchyMember(stc, 100f, new string[] { "CurrentCommodityValue", "mCurrentCommodityValue" });
                WriteHierarchyMember(stc, 100f, new string[] { "mAsymmetricStcProgress", "AsymmetricStcProgress" });
                WriteHierarchyMember(stc, 100f, new string[] { "mSymmetricStcProgress", "SymmetricStcProgress" });
            }
            // The override counts as active if any of the four tracked writes succeeded. The three
            // progress writes do not affect this flag.
            visit.HugAcceptanceOverrideActive = likingWritten || ltrWritten || stcWritten || commodityWritten;
            // Values are read back after writing so the log shows what actually took effect rather
            // than what was requested.
            object currentLtr = ReadHierarchyMember(ltr, new string[] { "CurrentLTR", "mCurrentLtr", "CurrentLtr", "mCurrentLTR" });
            object currentStc = ReadHierarchyMember(stc, new string[] { "CurrentSTC", "mCurrentStc", "CurrentStc", "mCurrentSTC" });
            float effective = ReadCeremonyRelationshipLiking(relationship);
            Log("SPIRIT_BOND HUG_ACCEPT_BEGIN living=" + visit.LivingId.ToString(CultureInfo.InvariantCulture) +
                " dead=" + visit.DeadId.ToString(CultureInfo.InvariantCulture) +
                " old=" + visit.HugOriginalLiking.ToString("0.0", CultureInfo.InvariantCulture) +
                " effective=" + effective.ToString("0.0", CultureInfo.InvariantCulture) +
                " ltr=" + SafeName((currentLtr != null) ? currentLtr.ToString() : "null") +
                " stc=" + SafeName((currentStc != null) ? currentStc.ToString() : "null") +
                " temporary=forced-friendly");
            return visit.HugAcceptanceOverrideActive;
        }

        /// <summary>
        /// Undoes the hug override using the values saved by BeginSpiritHugAcceptanceOverride, and
        /// does nothing when no override is active. The lookup passes create=false, so no
        /// relationship is made just to restore it. LTR, STC and commodity states are written back
        /// only where their Had flag is set, while the three progress floats are always written
        /// back. The logged restored flag reflects only the liking write.
        /// </summary>
        private static void EndSpiritHugAcceptanceOverride(SpiritVisitRecord visit, Sim caller, Sim ghost, string reason)
        {
            if (visit == null || !visit.HugAcceptanceOverrideActive) return;
            object relationship = null;
            try { if (caller != null && ghost != null && caller.SimDescription != null && ghost.SimDescription != null) relationship = FindSpiritVisitRelationship(caller.SimDescription, ghost.SimDescription, false); } catch { }
            bool restored = false;
            if (relationship != null)
            {
                object ltr = SpiritVisitLongTermRelationship(relationship);
                object stc = SpiritVisitShortTermContext(relationship);
                restored = WriteSpiritVisitRelationshipLiking(relationship, visit.HugOriginalLiking);
                if (visit.HugHadLtrState) WriteHierarchyMember(ltr, visit.HugOriginalLtrState, new string[] { "CurrentLTR", "mCurrentLtr", "CurrentLtr", "mCurrentLTR" });
                if (visit.HugHadStcState) WriteHierarchyMember(stc, visit.HugOriginalStcState, new string[] { "CurrentSTC", "mCurrentStc", "CurrentStc", "mCurrentSTC" });
                if (visit.HugHadStcCommodity) WriteHierarchyMember(stc, visit.HugOriginalStcCommodity, new string[] { "CurrentCommodity", "mCurrentCommodityType", "CurrentCommodityType" });
                WriteHierarchyMember(stc, visit.HugOriginalStcCommodityValue, new string[] { "CurrentCommodityValue", "mCurrentCommodityValue" });
                WriteHierarchyMember(stc, visit.HugOriginalStcAsymmetric, new string[] { "mAsymmetricStcProgress", "AsymmetricStcProgress" });
                WriteHierarchyMember(stc, visit.HugOriginalStcSymmetric, new string[] { "mSymmetricStcProgress", "SymmetricStcProgress" });
            }
            Log("SPIRIT_BOND HUG_ACCEPT_END living=" + visit.LivingId.ToString(CultureInfo.InvariantCulture) +
                " dead=" + visit.DeadId.ToString(CultureInfo.InvariantCulture) +
                " restored=" + (restored ? "1" : "0") +
                " value=" + visit.HugOriginalLiking.ToString("0.0", CultureInfo.InvariantCulture) +
                " reason=" + SafeName(reason));
            // Cleared even when the relationship could not be found, so a later Begin captures
            // fresh originals.
            visit.HugAcceptanceOverrideActive = false;
        }

        /// <summary>
        /// Adds five game minutes, converted through SimClock.ConvertToTicks, to the given tick
        /// count.
        /// </summary>
        private static long SpiritHugLoyalUntil(long now)
        {
            return now + SimClock.ConvertToTicks(5f, TimeUnit.Minutes);
        }

        /// <summary>
        /// Queues one named social from SocialInteractionA on the ghost, aimed at the caller, and
        /// reports the outcome through detail. Both sims must exist on the same lot and
        /// GhostNightQueueIsFree must hold for the ghost. Otherwise the call refuses without
        /// queuing.
        /// </summary>
        private static bool TryQueueSpiritVisitExactSocial(Sim ghost, Sim caller, string socialName, string label, out string detail)
        {
            detail = string.Empty;
            if (ghost == null || caller == null || ghost.HasBeenDestroyed || caller.HasBeenDestroyed ||
                ghost.LotCurrent == null || caller.LotCurrent == null || ghost.LotCurrent != caller.LotCurrent)
            {
                detail = "caller-not-on-same-lot";
                return false;
            }
            if (!GhostNightQueueIsFree(ghost))
            {
                detail = "ghost-busy";
                return false;
            }

            InteractionDefinition definition = null;
            try
            {
                definition = new SocialInteractionA.Definition(socialName, new string[0], null, false);
            }
            catch (Exception defEx)
            {
                detail = "definition-exception=" + defEx.GetType().Name;
                LogException("SPIRIT_BOND EXACT_SOCIAL_DEF " + SafeName(socialName), defEx);
                return false;
            }

            try
            {
                // MustRun is set and player cancellation is turned off, the opposite of what the
                // cancel helpers do, so the social is not dropped from the ghost's queue. AddNext
                // places it on the ghost's own queue.
                InteractionInstance instance = definition.CreateInstance(caller, ghost, new InteractionPriority((InteractionPriorityLevel)11), false, false);
                if (instance == null)
                {
                    detail = "create-null";
                    return false;
                }
                try { instance.MustRun = true; } catch { }
                try { instance.CancellableByPlayer = false; } catch { }
                bool queued = ghost.InteractionQueue.AddNext(instance);
                // The returned value is AddNext's result, so a rejected add reports false with a
                // queue-rejected detail rather than throwing.
                detail = queued ? ("queued exact=" + socialName) : ("queue-rejected exact=" + socialName);
                Log("SPIRIT_BOND EXACT_SOCIAL " + (queued ? "QUEUE" : "QUEUE_FAIL") +
                    " action=" + SafeName(label) +
                    " social=" + SafeName(socialName) +
                    " ghost=" + SpiritVisitSimId(ghost).ToString(CultureInfo.InvariantCulture) +
                    " caller=" + SpiritVisitSimId(caller).ToString(CultureInfo.InvariantCulture) +
                    " detail=" + SafeName(detail));
                return queued;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("SPIRIT_BOND EXACT_SOCIAL " + SafeName(label), ex);
                return false;
            }
        }

        private static bool TryQueueSpiritVisitCallerSocial(Sim ghost, Sim caller, out string detail)
        {
            return TryQueueSpiritVisitExactSocial(ghost, caller, "Chat", "bond-caller-chat", out detail);
        }

        private static bool TryQueueSpiritVisitHug(Sim ghost, Sim caller, string label, out string detail)
        {
            return TryQueueSpiritVisitExactSocial(ghost, caller, "Friendly Hug", label, out detail);
        }

        /// <summary>
        /// Ends the visit immediately in a set order. It closes the TV and shared-activity
        /// sessions, restores the hug override while the record still holds the saved values, and
        /// sets FarewellStage to 4. It then disbands the group if one was started, unlocks the
        /// ghost and sends a surviving ghost back to its grave, ignoring that call's detail.
        /// Finally it removes the record and logs.
        /// </summary>
        private static void FinishSpiritVisitNow(SpiritVisitRecord visit, Sim ghost, Sim caller)
        {
            if (visit == null) return;
            EndSpiritTvSession(visit.DeadId, "visit-finish", true);
            EndSpiritSharedActivitySession(visit.DeadId, "visit-finish", true);
            EndSpiritHugAcceptanceOverride(visit, caller, ghost, "visit-finish");
            visit.FarewellStage = 4;
            if (visit.GroupStarted) TryEndSpiritVisitGroup(caller, ghost);
            UnlockSpiritVisitGhost(visit.DeadId, ghost);
            if (ghost != null && !ghost.HasBeenDestroyed)
            {
                string detail;
                TryReturnSpiritToGrave(visit.DeadId, ghost, out detail);
            }
            try { sSpiritVisitRecords.Remove(visit); } catch { }
            Log("SPIRIT_BOND FAREWELL_RETURN living=" + visit.LivingId.ToString(CultureInfo.InvariantCulture) +
                " dead=" + visit.DeadId.ToString(CultureInfo.InvariantCulture));
        }
    }
}
