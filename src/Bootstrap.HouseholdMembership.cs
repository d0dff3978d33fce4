/*
 * Keeps a per-Sim record of which family a human townie lived with, so that after death the Sim's
 * grave can be tied back to that family. Event listeners and active-household sweeps save unfrozen
 * snapshots of living Sims' households into a semicolon-separated string store. At death or grave
 * recovery a record is frozen and resolved against the households its listed members live in now.
 * Several fallbacks are tried in order, and every success goes through PublishActualMembership.
 * The file also holds helpers for grave decorations, spirit bond and visit records, ghost autonomy
 * locks and reflection over the grouping situation type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // One membership row "subject,family,home,frozen,member,..." confirmed by the author for an old save.
        // The row itself is recorded nowhere in src/: empty, so ParseActualMembership finds nothing.
        private const string ConfirmedLegacyMembershipRepair = "";

        /// <summary>
        /// Rewrites the whole store so that it holds at most one row per subject. For example,
        /// subject 5, family 10, no home, frozen, members {7,5} becomes "5,10,0,1,5,7". Rows
        /// starting "5," are dropped before the new row is appended, and the trailing comma keeps a
        /// row for subject 55 from matching.
        /// </summary>
        private static void SaveActualMembership(ActualHouseholdMembership record)
        {
            // Sorting fixes the member order, so the same membership always produces the same row
            // and the equality check below can find it.
            record.Members.Sort();
            StringBuilder line = new StringBuilder();
            line.Append(record.Subject.ToString(CultureInfo.InvariantCulture)).Append(',').Append(record.Family.ToString(CultureInfo.InvariantCulture)).Append(',');
            line.Append(record.Home.ToString(CultureInfo.InvariantCulture)).Append(',').Append(record.Frozen ? '1' : '0');
            foreach (ulong member in record.Members)
                line.Append(',').Append(member.ToString(CultureInfo.InvariantCulture));
            string entry = line.ToString();
            string prefix = record.Subject.ToString(CultureInfo.InvariantCulture) + ",";
            // The rebuilt store always starts with the "M1" header. The old header and any empty
            // segments left by splitting on ';' are skipped below.
            StringBuilder store = new StringBuilder("M1;");
            string[] parts = (sAfterlifeActualMembershipStore ?? "").Split(new char[] { ';' });
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                // If the identical row is already stored, the store is left exactly as it is, with
                // no rewrite.
                if (part == entry) return;
                if (part.Length != 0 && part != "M1" && !part.StartsWith(prefix, StringComparison.Ordinal))
                    store.Append(part).Append(';');
            }
            store.Append(entry).Append(';');
            sAfterlifeActualMembershipStore = store.ToString();
        }

        /// <summary>
        /// Builds a snapshot of a household with the subject listed first, then each member that
        /// still points back to the household, has a nonzero id, is a human townie and is not dead.
        /// Duplicates are skipped. Home is 0 when the household has no lot.
        /// </summary>
        private static ActualHouseholdMembership ObserveActualMembership(ulong subject, Household family, bool frozen)
        {
            ActualHouseholdMembership observed = new ActualHouseholdMembership();
            observed.Subject = subject;
            observed.Family = family.HouseholdId;
            observed.Home = family.LotHome == null ? 0ul : family.LotHome.LotId;
            observed.Frozen = frozen;
            observed.Members.Add(subject);
            foreach (SimDescription member in family.SimDescriptions)
            {
                if (member != null && member.Household == family && member.SimDescriptionId != 0ul &&
                    IsHumanTownieDescription(member) && !IsAfterlifeDead(member) &&
                    !observed.Members.Contains(member.SimDescriptionId))
                    observed.Members.Add(member.SimDescriptionId);
            }
            return observed;
        }

        /// <summary>
        /// Returns the recorded family if it still qualifies. Otherwise the living listed members
        /// vote with their current households, and a member on the recorded home lot outranks the
        /// rest. For example, with Home 3, member A in household 10 on lot 3 and member B in
        /// household 11 elsewhere, the answer is 10. With Home 0 the same members conflict, so the
        /// answer is 0. A null record, or one with no usable members, also gives 0.
        /// </summary>
        private static ulong ResolveActualMembership(ActualHouseholdMembership record)
        {
            if (record == null) return 0ul;
            if (IsAfterlifeFamilyHousehold(Household.Find(record.Family))) return record.Family;
            ulong anyFamily = 0ul;
            ulong homeFamily = 0ul;
            bool anyConflict = false;
            bool homeConflict = false;
            foreach (ulong memberId in record.Members)
            {
                // The subject is skipped so a dead Sim's own household cannot decide the vote.
                if (memberId == record.Subject) continue;
                SimDescription member = SimDescription.Find(memberId);
                if (member == null || IsAfterlifeDead(member) || !IsAfterlifeFamilyHousehold(member.Household)) continue;
                ulong householdId = member.Household.HouseholdId;
                // After the first conflict, anyFamily stays on the first household seen, but the
                // conflict flag alone decides the result.
                if (anyFamily != 0ul && anyFamily != householdId) anyConflict = true;
                else anyFamily = householdId;
                if (record.Home != 0ul && member.Household.LotHome != null && member.Household.LotHome.LotId == record.Home)
                {
                    if (homeFamily != 0ul && homeFamily != householdId) homeConflict = true;
                    else homeFamily = householdId;
                }
            }
            // The home-lot vote is used whenever any member was found on the recorded lot. Only
            // when none was does the general vote apply.
            if (homeFamily == 0ul) return anyConflict ? 0ul : anyFamily;
            return homeConflict ? 0ul : homeFamily;
        }

        /// <summary>
        /// True only for frozen records that can still be resolved to a qualifying household.
        /// </summary>
        private static bool HasRecordedFormerFamily(ulong id)
        {
            ActualHouseholdMembership record = ReadActualMembership(id);
            return record != null && record.Frozen && ResolveActualMembership(record) != 0ul;
        }

        /// <summary>
        /// Saves an unfrozen snapshot for a living human townie in a qualifying household. A frozen
        /// record is never overwritten here, so membership recorded at death survives later
        /// household changes.
        /// </summary>
        private static void RememberLivingSimMembership(SimDescription member)
        {
            if (sAfterlifeWorldClosing || member == null || member.SimDescriptionId == 0ul ||
                !IsHumanTownieDescription(member) || IsAfterlifeDead(member) ||
                !IsAfterlifeFamilyHousehold(member.Household)) return;
            ActualHouseholdMembership record = ReadActualMembership(member.SimDescriptionId);
            if (record != null && record.Frozen) return;
            SaveActualMembership(ObserveActualMembership(member.SimDescriptionId, member.Household, false));
            // The living-household store is written only when the stored value differs, so
            // repeated events do not rebuild the string.
            if (ReadUlongStore(sAfterlifeLivingHouseholdStore, member.SimDescriptionId) != member.Household.HouseholdId)
                sAfterlifeLivingHouseholdStore = WriteUlongStore(sAfterlifeLivingHouseholdStore, member.SimDescriptionId, member.Household.HouseholdId);
        }

        private static void RememberActiveLivingHouseholds()
        {
            if (sAfterlifeWorldClosing) return;
            Household active = Household.ActiveHousehold;
            if (!IsAfterlifeFamilyHousehold(active)) return;
            foreach (SimDescription member in active.SimDescriptions)
            {
                if (member != null && member.Household == active) RememberLivingSimMembership(member);
            }
        }

        /// <summary>
        /// Refreshes the event's Sim, every member of a target household and the active household.
        /// It always returns Keep so the listener stays registered. ResetException is rethrown, and
        /// any other exception is logged instead of escaping into the event system.
        /// </summary>
        private static ListenerAction OnAfterlifeMembershipChanged(Event e)
        {
            if (sAfterlifeWorldClosing) return ListenerAction.Keep;
            try
            {
                RememberLivingSimMembership(DescriptionFromEvent(e));
                object target = e == null ? null : (object)e.TargetObject;
                Household household = target as Household;
                if (IsAfterlifeFamilyHousehold(household))
                {
                    foreach (SimDescription member in household.SimDescriptions)
                        RememberLivingSimMembership(member);
                }
                RememberActiveLivingHouseholds();
            }
            catch (ResetException) { throw; }
            catch (Exception ex) { LogException("MEMBERSHIP CHANGED", ex); }
            return ListenerAction.Keep;
        }

        private static void InitializeAfterlifeMembershipTracking()
        {
            // The count guard stops repeated initialisation from registering duplicate listeners,
            // while the active-household sweep below still runs on every call.
            if (sAfterlifeMembershipListeners.Count == 0)
            {
                EventTypeId[] membershipEvents = new EventTypeId[]
                {
                    (EventTypeId)216, (EventTypeId)207, (EventTypeId)208,
                    (EventTypeId)209, (EventTypeId)197, (EventTypeId)252
                };
                for (int i = 0; i < membershipEvents.Length; i++)
                    sAfterlifeMembershipListeners.Add(EventTracker.AddListener(membershipEvents[i], new ProcessEventDelegate(OnAfterlifeMembershipChanged)));
            }
            RememberActiveLivingHouseholds();
        }

        /// <summary>
        /// Clearing the list after removal lets a later InitializeAfterlifeMembershipTracking
        /// register fresh listeners.
        /// </summary>
        private static void ReleaseAfterlifeMembershipTracking()
        {
            foreach (EventListener listener in sAfterlifeMembershipListeners)
                RemoveListener(listener, "Membership");
            sAfterlifeMembershipListeners.Clear();
        }

        /// <summary>
        /// Freezes the record under the given family and saves it. It does nothing when that
        /// household does not qualify. The former-household store and the log change only when the
        /// family differs from the previous one. RebindRecoveredFamilyState is called with both ids
        /// either way.
        /// </summary>
        private static void PublishActualMembership(ActualHouseholdMembership record, ulong family)
        {
            if (!IsAfterlifeFamilyHousehold(Household.Find(family))) return;
            ulong previous = ForgottenFormerFamily(record.Subject);
            record.Family = family;
            record.Frozen = true;
            SaveActualMembership(record);
            if (previous != family)
            {
                sGraveMemoryFormerHouseholdStore = WriteUlongStore(sGraveMemoryFormerHouseholdStore, record.Subject, family);
                Log("MEMBERSHIP FREEZE dead=" + record.Subject.ToString(CultureInfo.InvariantCulture) + " family=" + family.ToString(CultureInfo.InvariantCulture));
            }
            RebindRecoveredFamilyState(record.Subject, previous, family);
        }

        /// <summary>
        /// An existing frozen record is re-resolved rather than replaced, so its original members
        /// still decide. Only without one is the given household observed and frozen.
        /// </summary>
        private static void RecordFormerHousehold(ulong simId, ulong householdId)
        {
            if (simId == 0ul || !IsAfterlifeFamilyHousehold(Household.Find(householdId))) return;
            ActualHouseholdMembership record = ReadActualMembership(simId);
            if (record != null && record.Frozen)
            {
                ulong resolved = ResolveActualMembership(record);
                if (resolved != 0ul) PublishActualMembership(record, resolved);
                return;
            }
            PublishActualMembership(ObserveActualMembership(simId, Household.Find(householdId), true), householdId);
        }

        /// <summary>
        /// Tries sources in order and stops at the first that works: a frozen record, then the
        /// Sim's current household, then resolving an unfrozen record by its members, then the
        /// household remembered while the Sim was alive.
        /// </summary>
        private static void CaptureDeathFormerFamily(SimDescription dead)
        {
            if (dead == null || dead.SimDescriptionId == 0ul) return;
            ActualHouseholdMembership record = ReadActualMembership(dead.SimDescriptionId);
            if (record != null && record.Frozen)
            {
                ulong frozenFamily = ResolveActualMembership(record);
                if (frozenFamily != 0ul) PublishActualMembership(record, frozenFamily);
                return;
            }
            if (IsAfterlifeFamilyHousehold(dead.Household))
            {
                RecordFormerHousehold(dead.SimDescriptionId, dead.Household.HouseholdId);
                return;
            }
            // Here the record may be null or unfrozen. A null record resolves to 0 and the lookup
            // falls through to the remembered household.
            ulong resolved = ResolveActualMembership(record);
            if (resolved != 0ul)
            {
                PublishActualMembership(record, resolved);
                return;
            }
            ulong remembered = ReadUlongStore(sAfterlifeLivingHouseholdStore, dead.SimDescriptionId);
            if (IsAfterlifeFamilyHousehold(Household.Find(remembered)))
                RecordFormerHousehold(dead.SimDescriptionId, remembered);
        }

        /// <summary>
        /// Reads witness rows of the form "subject,home,member,...". A row needs at least three
        /// fields and a numeric home. Unparsable, zero and repeated member ids are skipped. A row
        /// counts only if it lists the subject among its members. Family is not assigned, so
        /// resolving the result depends on the member vote.
        /// </summary>
        private static ActualHouseholdMembership ReadProvenLegacyMembership(ulong subject)
        {
            string prefix = subject.ToString(CultureInfo.InvariantCulture) + ",";
            string[] entries = (sAfterlifeFamilyWitnessStore ?? "").Split(new char[] { ';' });
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                if (!entry.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string[] fields = entry.Split(new char[] { ',' });
                ulong home;
                if (fields.Length < 3 || !ulong.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out home)) continue;
                ActualHouseholdMembership witnessed = new ActualHouseholdMembership();
                witnessed.Subject = subject;
                witnessed.Home = home;
                witnessed.Frozen = true;
                for (int f = 2; f < fields.Length; f++)
                {
                    ulong memberId;
                    if (ulong.TryParse(fields[f], NumberStyles.Integer, CultureInfo.InvariantCulture, out memberId) &&
                        memberId != 0ul && !witnessed.Members.Contains(memberId))
                        witnessed.Members.Add(memberId);
                }
                if (witnessed.Members.Contains(subject)) return witnessed;
            }
            return null;
        }

        /// <summary>
        /// Logs only when the reason, family or active household for this dead Sim changes, so
        /// repeated recovery passes do not flood the log.
        /// </summary>
        private static void TraceFamilyRecovery(Urnstone grave, string reason, ulong family)
        {
            ulong deadId = grave.DeadSimsDescription.SimDescriptionId;
            Household active = Household.ActiveHousehold;
            ulong activeId = active == null ? 0ul : active.HouseholdId;
            string trace = reason + ":" + family.ToString(CultureInfo.InvariantCulture) + ":" + activeId.ToString(CultureInfo.InvariantCulture);
            string previous;
            if (sAfterlifeFamilyTrace.TryGetValue(deadId, out previous) && previous == trace) return;
            sAfterlifeFamilyTrace[deadId] = trace;
            Log("MEMBERSHIP RESOLVE dead=" + deadId.ToString(CultureInfo.InvariantCulture) +
                " family=" + family.ToString(CultureInfo.InvariantCulture) +
                " active=" + activeId.ToString(CultureInfo.InvariantCulture) +
                " native=" + grave.mOriginalHouseholdId.ToString(CultureInfo.InvariantCulture) +
                " source=" + reason);
        }

        /// <summary>
        /// Works out which family a dead townie's grave belongs to. A frozen record's resolution is
        /// used as it is. Otherwise the grave's own household is tried first, even if the unfrozen
        /// record already resolved. Only if the record also failed to resolve are the
        /// living-household store, the witness store and then the constant row tried. The source
        /// string names whichever step succeeded for the trace.
        /// </summary>
        private static void RecoverGraveFormerFamily(Urnstone grave)
        {
            if (sAfterlifeWorldClosing || grave == null || grave.HasBeenDestroyed || grave.DeadSimsDescription == null) return;
            SimDescription dead = grave.DeadSimsDescription;
            ulong deadId = dead.SimDescriptionId;
            if (deadId == 0ul || !IsHumanTownieDescription(dead) || !IsAfterlifeDead(dead)) return;
            ActualHouseholdMembership record = ReadActualMembership(deadId);
            string source = "observed-membership";
            // Resolved before the branches, so an unfrozen record that already resolves is kept
            // under "observed-membership" and gets frozen by PublishActualMembership below.
            ulong family = ResolveActualMembership(record);
            if (record == null || !record.Frozen)
            {
                if (IsAfterlifeFamilyHousehold(Household.Find(grave.mOriginalHouseholdId)))
                {
                    record = ObserveActualMembership(deadId, Household.Find(grave.mOriginalHouseholdId), true);
                    family = record.Family;
                    source = "native-death-household";
                }
                else if (family == 0ul)
                {
                    ulong remembered = ReadUlongStore(sAfterlifeLivingHouseholdStore, deadId);
                    if (IsAfterlifeFamilyHousehold(Household.Find(remembered)))
                    {
                        record = ObserveActualMembership(deadId, Household.Find(remembered), true);
                        family = remembered;
                        source = "recorded-while-alive";
                    }
                    else
                    {
                        record = ReadProvenLegacyMembership(deadId);
                        family = ResolveActualMembership(record);
                        source = "observed-legacy-members";
                    }
                    if (family == 0ul)
                    {
                        // Last fallback: the constant row is parsed for this subject and resolved
                        // like any other record.
                        record = ParseActualMembership(ConfirmedLegacyMembershipRepair, deadId);
                        family = ResolveActualMembership(record);
                        source = "author-confirmed-old-save";
                    }
                }
            }
            if (family == 0ul)
            {
                // With no family found, any earlier remembered family is overwritten with 0 so
                // stale data is not used.
                if (ForgottenFormerFamily(deadId) != 0ul)
                    sGraveMemoryFormerHouseholdStore = WriteUlongStore(sGraveMemoryFormerHouseholdStore, deadId, 0ul);
                TraceFamilyRecovery(grave, "membership-history-missing", 0ul);
                return;
            }
            PublishActualMembership(record, family);
            TraceFamilyRecovery(grave, source, family);
        }

        /// <summary>
        /// Any exception while reading the active household is treated as "not active".
        /// </summary>
        private static bool FormerHouseholdIsActive(ulong simId)
        {
            ulong family = ForgottenFormerFamily(simId);
            if (family == 0ul) return false;
            Household active = null;
            try { active = Household.ActiveHousehold; } catch { }
            if (active == null) return false;
            try { return active.HouseholdId == family; } catch { return false; }
        }

        /// <summary>
        /// Maps replace groups 1, 2 and 3 to mask bits 1, 2 and 4. Any other group gives 0.
        /// </summary>
        private static int GraveMemoryDecorationBit(int replaceGroup)
        {
            if (replaceGroup == 1) return 1;
            if (replaceGroup == 2) return 2;
            if (replaceGroup == 3) return 4;
            return 0;
        }

        /// <summary>
        /// Builds a bitmask of the decoration groups found near the grave's anchor point on the
        /// grave's lot. A miss, a destroyed grave or a failed lookup gives 0.
        /// </summary>
        private static int DetectGraveMemoryDecorationMask(Urnstone grave)
        {
            if (grave == null || grave.HasBeenDestroyed) return 0;
            Vector3 anchor;
            Vector3 facing;
            string anchorSource;
            if (!TryGetGraveDecorationAnchor(grave, out anchor, out facing, out anchorSource)) return 0;
            Lot lot = null;
            try { lot = grave.LotCurrent; } catch { }
            if (lot == null) return 0;
            GameObject[] objects = null;
            try { objects = lot.GetObjects<GameObject>(); } catch { }
            if (objects == null) return 0;
            int mask = 0;
            // 0.5625 is 0.75 squared, so objects count within 0.75 horizontally and 1.5 vertically
            // of the anchor.
            float maxDistanceSquared = 0.5625f;
            // The candle instance read at run time takes precedence, and the constant is used when
            // it is zero.
            ulong candleInstance = sPearlescentCandleInstance != 0ul ? sPearlescentCandleInstance : PearlescentCandleInstance;
            // A mask of 7 means all three groups were found, so scanning stops early.
            for (int i = 0; i < objects.Length && mask != 7; i++)
            {
                GameObject obj = objects[i];
                if (obj == null || obj.HasBeenDestroyed || obj == grave) continue;
                Vector3 position;
                try { position = obj.Position; } catch { continue; }
                float dx = position.x - anchor.x;
                float dz = position.z - anchor.z;
                float dy = Math.Abs(position.y - anchor.y);
                if (dx * dx + dz * dz > maxDistanceSquared || dy > 1.5f) continue;
                ulong instance;
                string instanceSource;
                if (!TryGetObjectResourceInstance(obj, out instance, out instanceSource)) continue;
                // The else-if chain checks group 1 first, and each object sets at most one bit.
                if (IsGraveDecorationInReplaceGroup(instance, 1, candleInstance)) mask |= 1;
                else if (IsGraveDecorationInReplaceGroup(instance, 2, candleInstance)) mask |= 2;
                else if (IsGraveDecorationInReplaceGroup(instance, 3, candleInstance)) mask |= 4;
            }
            return mask;
        }

        private static void MarkGraveMemoryDecoration(Urnstone grave, int replaceGroup, string reason)
        {
            // Only groups 1 to 3 mark care. The bit value itself is not stored here.
            if (GraveMemoryDecorationBit(replaceGroup) != 0) MarkForgottenGraveCare(grave, reason);
        }

        /// <summary>
        /// Whole game days since the clock's zero. For example, 60 hours of ticks divided by 24
        /// hours of ticks gives day 2. It returns 0 if the conversion fails or is not positive.
        /// </summary>
        private static long SpiritBondCurrentDay()
        {
            try
            {
                long ticksPerDay = SimClock.ConvertToTicks(24f, TimeUnit.Hours);
                if (ticksPerDay <= 0L) return 0L;
                return SimClock.CurrentTicks / ticksPerDay;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Lazily creates the two record lists so the lookups below never meet a null list.
        /// </summary>
        private static void EnsureSpiritBondStores()
        {
            if (sSpiritBondRecords == null) sSpiritBondRecords = new List<SpiritBondRecord>();
            if (sSpiritVisitRecords == null) sSpiritVisitRecords = new List<SpiritVisitRecord>();
        }

        /// <summary>
        /// Returns null for a zero id. With create set, a new record starts at score 0 with its
        /// gain and care days set to today and its last decay day set to yesterday.
        /// </summary>
        private static SpiritBondRecord FindSpiritBondRecord(ulong livingId, ulong deadId, bool create)
        {
            EnsureSpiritBondStores();
            if (livingId == 0ul || deadId == 0ul) return null;
            for (int i = 0; i < sSpiritBondRecords.Count; i++)
            {
                SpiritBondRecord r = sSpiritBondRecords[i];
                if (r != null && r.LivingId == livingId && r.DeadId == deadId) return r;
            }
            if (!create) return null;
            long day = SpiritBondCurrentDay();
            SpiritBondRecord created = new SpiritBondRecord();
            created.LivingId = livingId;
            created.DeadId = deadId;
            created.Score = 0;
            created.GainDay = day;
            created.GainToday = 0;
            created.LastCareDay = day;
            created.LastDecayDay = day - 1L;
            created.FirstFarewellGiftGiven = false;
            sSpiritBondRecords.Add(created);
            return created;
        }

        /// <summary>
        /// Lookup only: it never creates a record, and it needs no zero-id guard because matching
        /// is exact.
        /// </summary>
        private static SpiritVisitRecord FindSpiritVisitRecord(ulong livingId, ulong deadId)
        {
            EnsureSpiritBondStores();
            for (int i = 0; i < sSpiritVisitRecords.Count; i++)
            {
                SpiritVisitRecord r = sSpiritVisitRecords[i];
                if (r != null && r.LivingId == livingId && r.DeadId == deadId) return r;
            }
            return null;
        }

        /// <summary>
        /// A protected haunt counts as a visit. Otherwise a visit is live while its end time is in
        /// the future or its farewell stage is between 1 and 3.
        /// </summary>
        private static bool HasAnySpiritVisitForDead(ulong deadId)
        {
            if (IsForgottenHauntProtected(deadId)) return true;
            EnsureSpiritBondStores();
            long ticks = SimClock.CurrentTicks;
            for (int i = 0; i < sSpiritVisitRecords.Count; i++)
            {
                SpiritVisitRecord r = sSpiritVisitRecords[i];
                if (r == null || r.DeadId != deadId) continue;
                if (r.EndsAtTicks > ticks ||
                    (r.FarewellStage > 0 && r.FarewellStage < 4)) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the same liveness test and returns the first matching record in list order.
        /// </summary>
        private static SpiritVisitRecord FindActiveSpiritVisitForDead(ulong deadId)
        {
            EnsureSpiritBondStores();
            if (deadId == 0ul) return null;
            long ticks = SimClock.CurrentTicks;
            for (int i = 0; i < sSpiritVisitRecords.Count; i++)
            {
                SpiritVisitRecord r = sSpiritVisitRecords[i];
                if (r == null || r.DeadId != deadId) continue;
                if (r.EndsAtTicks > ticks ||
                    (r.FarewellStage > 0 && r.FarewellStage < 4)) return r;
            }
            return null;
        }

        private static ulong SpiritVisitSimId(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) return 0ul;
            try { return sim.SimDescription.SimDescriptionId; } catch { return 0ul; }
        }

        /// <summary>
        /// Searches a snapshot array passed in by the caller rather than the live Sim list.
        /// Destroyed entries and entries without a description are skipped.
        /// </summary>
        private static Sim FindSpiritVisitSimInSnapshot(Sim[] sims, ulong simId)
        {
            if (sims == null || simId == 0ul) return null;
            for (int i = 0; i < sims.Length; i++)
            {
                Sim sim = sims[i];
                if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) continue;
                try { if (sim.SimDescription.SimDescriptionId == simId) return sim; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Tries four ways to disable a ghost's autonomy and stores which one worked as mode 1 to
        /// 4. Mode 0 means none did. The dictionary entry makes repeated calls for the same ghost
        /// no-ops.
        /// </summary>
        private static void LockSpiritVisitGhost(Sim ghost)
        {
            ulong id = SpiritVisitSimId(ghost);
            if (id == 0ul || sSpiritVisitGhostAutonomyLock.ContainsKey(id)) return;
            int mode = 0;
            object autonomy = ReadHierarchyMember(ghost, new string[] { "Autonomy", "mAutonomy" });
            if (TryInvokeCeremonyNoArg(autonomy, new string[] { "IncrementAutonomyDisabled" })) mode = 3;
            else if (TryInvokeCeremonyNoArg(ghost, new string[] { "IncrementAutonomyDisabled" })) mode = 4;
            else if (TryInvokeCeremonyNoArg(ghost, new string[] { "DisableAutonomousInteractions" })) mode = 1;
            else if (TryInvokeCeremonyNoArg(autonomy, new string[] { "DisableAutonomousInteractions" })) mode = 2;
            sSpiritVisitGhostAutonomyLock[id] = mode;
            Log("SPIRIT_BOND FOCUS_LOCK dead=" + id.ToString(CultureInfo.InvariantCulture) + " mode=" + mode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Always releases needs and clears the lock and social timer for this id. The matching
        /// re-enable call runs only if a lock was stored and the ghost still exists, and mode 0
        /// re-enables nothing.
        /// </summary>
        private static void UnlockSpiritVisitGhost(ulong deadId, Sim ghost)
        {
            if (deadId == 0ul) return;
            ReleaseSpiritVisitNeedsFor(deadId);
            int mode;
            bool hadLock = sSpiritVisitGhostAutonomyLock.TryGetValue(deadId, out mode);
            sSpiritVisitGhostAutonomyLock.Remove(deadId);
            sSpiritVisitNextSocialTicks.Remove(deadId);
            if (!hadLock || ghost == null || ghost.HasBeenDestroyed) return;
            object autonomy = ReadHierarchyMember(ghost, new string[] { "Autonomy", "mAutonomy" });
            if (mode == 1) TryInvokeCeremonyNoArg(ghost, new string[] { "EnableAutonomousInteractions" });
            else if (mode == 2) TryInvokeCeremonyNoArg(autonomy, new string[] { "EnableAutonomousInteractions" });
            else if (mode == 3) TryInvokeCeremonyNoArg(autonomy, new string[] { "DecrementAutonomyDisabled" });
            else if (mode == 4) TryInvokeCeremonyNoArg(ghost, new string[] { "DecrementAutonomyDisabled" });
            Log("SPIRIT_BOND FOCUS_UNLOCK dead=" + deadId.ToString(CultureInfo.InvariantCulture) + " mode=" + mode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Scans every loaded assembly for the type by full name. The first match wins, and it
        /// returns null if none is found or the scan throws.
        /// </summary>
        private static Type FindGroupingSituationType()
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type t = null;
                    try { t = assemblies[i].GetType("Sims3.Gameplay.Situations.GroupingSituation", false); }
                    catch { }
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills a reflected call's arguments. The first Sim or SimDescription parameter gets the
        /// living Sim and later ones get the ghost. Collection parameters hold only the ghost,
        /// Household and Lot come from the living Sim, primitives get zero or empty values, and
        /// other reference types get null. It fails unless at least one Sim-carrying argument was
        /// supplied, or if a value type cannot be created.
        /// </summary>
        private static bool TryBuildGroupingArguments(ParameterInfo[] parameters, Sim living, Sim ghost, out object[] args)
        {
            args = null;
            if (parameters == null || living == null || ghost == null) return false;
            object[] values = new object[parameters.Length];
            int simIndex = 0;
            bool bodySupplied = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                Type t = parameters[i].ParameterType;
                if (t == typeof(Sim))
                {
                    values[i] = simIndex++ == 0 ? living : ghost;
                    bodySupplied = true;
                }
                else if (t == typeof(SimDescription))
                {
                    values[i] = simIndex++ == 0 ? living.SimDescription : ghost.SimDescription;
                    bodySupplied = true;
                }
                else if (t == typeof(Sim[]))
                {
                    values[i] = new Sim[] { ghost };
                    bodySupplied = true;
                }
                else if (t == typeof(List<Sim>) || t == typeof(IList<Sim>) ||
                         t == typeof(ICollection<Sim>) || t == typeof(IEnumerable<Sim>) ||
                         t.IsAssignableFrom(typeof(List<Sim>)))
                {
                    values[i] = new List<Sim>(new Sim[] { ghost });
                    bodySupplied = true;
                }
                else if (t == typeof(SimDescription[]))
                {
                    values[i] = new SimDescription[] { ghost.SimDescription };
                    bodySupplied = true;
                }
                else if (t == typeof(List<SimDescription>) || t == typeof(IList<SimDescription>) ||
                         t == typeof(ICollection<SimDescription>) || t == typeof(IEnumerable<SimDescription>) ||
                         t.IsAssignableFrom(typeof(List<SimDescription>)))
                {
                    values[i] = new List<SimDescription>(new SimDescription[] { ghost.SimDescription });
                    bodySupplied = true;
                }
                else if (t == typeof(Household))
                {
                    Household home = null;
                    try { home = living.SimDescription.Household; } catch { }
                    values[i] = home;
                }
                else if (t == typeof(Lot))
                {
                    Lot lot = null;
                    try { lot = living.LotCurrent; } catch { }
                    values[i] = lot;
                }
                else if (t == typeof(bool)) values[i] = false;
                else if (t == typeof(int)) values[i] = 0;
                else if (t == typeof(uint)) values[i] = 0u;
                else if (t == typeof(long)) values[i] = 0L;
                else if (t == typeof(ulong)) values[i] = 0ul;
                else if (t == typeof(float)) values[i] = 0f;
                else if (t == typeof(double)) values[i] = 0d;
                else if (t == typeof(string)) values[i] = "";
                else if (t.IsEnum || t.IsValueType)
                {
                    try { values[i] = Activator.CreateInstance(t); }
                    catch { return false; }
                }
                else if (!t.IsValueType) values[i] = null;
                else return false;
            }
            if (!bodySupplied) return false;
            args = values;
            return true;
        }

        /// <summary>
        /// Produces a log label such as "Create(Sims3.Gameplay.Actors.Sim,System.Boolean)". It
        /// falls back to the bare method name if reading parameters throws.
        /// </summary>
        private static string DescribeGroupingMethod(MethodInfo method)
        {
            if (method == null) return "null";
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                StringBuilder sb = new StringBuilder();
                sb.Append(method.Name).Append("(");
                for (int i = 0; parameters != null && i < parameters.Length; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(parameters[i].ParameterType == null ? "?" : parameters[i].ParameterType.FullName);
                }
                sb.Append(")");
                return sb.ToString();
            }
            catch { return method.Name == null ? "method" : method.Name; }
        }
    }
}
