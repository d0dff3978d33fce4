/*
 * Keeps small static caches that spare repeated lookups: household sim descriptions by id,
 * parameterless instance methods found by reflection, per-type flag bits, and an array of every
 * Sim refreshed at most once per game minute. ResetPerformanceSnapshots empties all of them, along
 * with the cemetery membership state. The file also holds a lease on one keeper sim's
 * meta-autonomy flag. KeepCemeteryKeeperWorkAutonomy turns the flag off and records its earlier
 * value. ReleaseCemeteryKeeperWorkAutonomy restores that value on both the leased Autonomy object
 * and the sim's current one, then clears the lease.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// True while the keeper's meta-autonomy is held off; the owner id, original value and
        /// Autonomy fields below only carry meaning while it is set.
        /// </summary>
        private static bool sKeeperWorkLease;
        private static ulong sKeeperWorkOwner;
        private static bool sKeeperWorkOriginalMeta;
        private static Autonomy sKeeperWorkAutonomy;
        private static Sim[] sAfterlifeSimSnapshot;
        private static long sAfterlifeSimSnapshotTicks;

        /// <summary>
        /// A cached description is returned only if its id still matches, its household is still in
        /// the global list, and that household still contains it. A failed check or an exception
        /// drops the entry and falls back to a linear scan of the household repository. Id 0
        /// returns null without any lookup.
        /// </summary>
        private static SimDescription FindHouseholdDescriptionFast(ulong id)
        {
            if (id == 0ul) return null;
            SimDescription cached;
            if (sFastHouseholdDescriptions.TryGetValue(id, out cached))
            {
                try
                {
                    Household h = (cached == null) ? null : cached.Household;
                    if (cached != null && cached.SimDescriptionId == id && h != null && Household.sHouseholdList != null && Household.sHouseholdList.Contains(h))
                    {
                        List<SimDescription> inHousehold = h.AllSimDescriptions;
                        if (inHousehold != null && inHousehold.Contains(cached)) return cached;
                    }
                }
                catch { }
                sFastHouseholdDescriptions.Remove(id);
            }
            SimDescription[] all = SimDescription.GetAll(SimDescription.Repository.Household);
            for (int i = 0; i < all.Length; i++)
            {
                SimDescription d = all[i];
                if (d != null && d.SimDescriptionId == id)
                {
                    // Caps the cache at 128 entries by clearing it outright instead of evicting a
                    // single entry; later misses simply rescan.
                    if (sFastHouseholdDescriptions.Count >= 128) sFastHouseholdDescriptions.Clear();
                    sFastHouseholdDescriptions[id] = d;
                    return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Caches by type, then by name, and stores null when no public or non-public parameterless
        /// instance method exists, so a missing method is also looked up only once.
        /// </summary>
        private static MethodInfo CachedNoArgMethod(Type type, string name)
        {
            MethodInfo method;
            Dictionary<string, MethodInfo> bucket;
            if (!sNoArgMethodCache.TryGetValue(type, out bucket))
            {
                bucket = new Dictionary<string, MethodInfo>();
                sNoArgMethodCache.Add(type, bucket);
            }
            if (bucket.TryGetValue(name, out method)) return method;
            method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            bucket.Add(name, method);
            return method;
        }

        /// <summary>
        /// Bit 1 is set when the full name contains "ZenneLor", ignoring case. Bit 2 is set when
        /// the full name, or the short name if FullName is null, contains any entry of
        /// sGhostSocialTypeMarkers. Bit 4 joins bit 2 only when the match was on the full name. For
        /// example, a matching type that has a full name gives 6, or 7 if it also contains
        /// "ZenneLor". A null type gives 0 and is not cached.
        /// </summary>
        private static int GhostPerceptionTypeFlags(Type type)
        {
            if (type == null) return 0;
            int cached;
            if (sGhostPerceptionTypeFlags.TryGetValue(type, out cached)) return cached;
            int flags = 0;
            string full = type.FullName;
            if ((full ?? "").IndexOf("ZenneLor", StringComparison.OrdinalIgnoreCase) >= 0) flags |= 1;
            string name = full ?? type.Name ?? "";
            for (int i = 0; i < sGhostSocialTypeMarkers.Length; i++)
            {
                if (name.IndexOf(sGhostSocialTypeMarkers[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    flags |= 2;
                    if (full != null)
                    {
                        flags |= 4;
                    }
                    break;
                }
            }
            sGhostPerceptionTypeFlags.Add(type, flags);
            return flags;
        }

        private static void ResetPerformanceSnapshots()
        {
            sFastHouseholdDescriptions.Clear();
            sNoArgMethodCache.Clear();
            sGhostPerceptionTypeFlags.Clear();
            sAfterlifeSimSnapshot = null;
            sAfterlifeSimSnapshotTicks = 0L;
            sCemeteryMembershipSource = null;
            sCemeteryMembershipMain = 0ul;
            sCemeteryMembership = null;
        }

        /// <summary>
        /// Forces the next GetAfterlifeSimSnapshot call to query again, however little time has
        /// passed.
        /// </summary>
        private static void InvalidateAfterlifeSimSnapshot()
        {
            sAfterlifeSimSnapshot = null;
        }

        /// <summary>
        /// Rebuilds when there is no snapshot, when the clock reads earlier than the stored tick,
        /// or when a game minute or more has passed. Otherwise callers share the same array, which
        /// can still hold sims destroyed since it was taken. A null query result becomes an empty
        /// array.
        /// </summary>
        private static Sim[] GetAfterlifeSimSnapshot()
        {
            long now = SimClock.CurrentTicks;
            if (sAfterlifeSimSnapshot == null || now < sAfterlifeSimSnapshotTicks ||
                now - sAfterlifeSimSnapshotTicks >= SimClock.ConvertToTicks(1f, TimeUnit.Minutes))
            {
                sAfterlifeSimSnapshot = Queries.GetObjects<Sim>() ?? new Sim[0];
                sAfterlifeSimSnapshotTicks = now;
            }
            return sAfterlifeSimSnapshot;
        }

        /// <summary>
        /// With no lease held, this only drops the stored Autonomy reference. With a lease, the
        /// original flag goes back onto the stored Autonomy and also onto the owner's live Autonomy
        /// if that is a different object. ResetException is rethrown. Other failures are logged and
        /// leave the lease set, so a later call tries again.
        /// </summary>
        private static void ReleaseCemeteryKeeperWorkAutonomy()
        {
            if (!sKeeperWorkLease)
            {
                sKeeperWorkAutonomy = null;
                return;
            }
            try
            {
                if (sKeeperWorkAutonomy != null) sKeeperWorkAutonomy.AllowedToRunMetaAutonomy = sKeeperWorkOriginalMeta;
                SimDescription keeperDescription = FindHouseholdDescriptionFast(sKeeperWorkOwner);
                Sim keeper = (keeperDescription == null) ? null : keeperDescription.CreatedSim;
                Autonomy currentAutonomy = (keeper == null || keeper.HasBeenDestroyed) ? null : keeper.Autonomy;
                if (currentAutonomy != null && !object.ReferenceEquals(currentAutonomy, sKeeperWorkAutonomy)) currentAutonomy.AllowedToRunMetaAutonomy = sKeeperWorkOriginalMeta;
                Log("CEMETERY_KEEPER WORK_RELEASE simId=" + sKeeperWorkOwner.ToString(CultureInfo.InvariantCulture) + " metaRestored=" + (sKeeperWorkOriginalMeta ? "1" : "0"));
                sKeeperWorkLease = false;
                sKeeperWorkOwner = 0;
                sKeeperWorkOriginalMeta = false;
                sKeeperWorkAutonomy = null;
            }
            catch (ResetException) { throw; }
            catch (Exception e) { LogException("CEMETERY_KEEPER WORK_RELEASE", e); }
        }

        /// <summary>
        /// Acts only on the live sim whose id equals sCemeteryKeeperSimId, and not while
        /// sAfterlifeWorldClosing is set. A lease held for another id is released first; if that
        /// release threw and the lease survived, this call gives up.
        /// </summary>
        private static void KeepCemeteryKeeperWorkAutonomy(Sim keeper)
        {
            if (sAfterlifeWorldClosing || keeper == null || keeper.HasBeenDestroyed || keeper.SimDescription == null || sCemeteryKeeperSimId == 0 || keeper.SimDescription.SimDescriptionId != sCemeteryKeeperSimId) return;
            Autonomy autonomy = keeper.Autonomy;
            if (autonomy == null) return;
            if (sKeeperWorkLease && sKeeperWorkOwner != sCemeteryKeeperSimId) ReleaseCemeteryKeeperWorkAutonomy();
            if (sKeeperWorkLease && sKeeperWorkOwner != sCemeteryKeeperSimId) return;
            // When the sim's Autonomy object has been replaced, the old object gets the original
            // value back before the new one is switched off. The original value is captured only
            // when the lease is first taken.
            bool autonomyChanged = !object.ReferenceEquals(sKeeperWorkAutonomy, autonomy);
            if (!sKeeperWorkLease)
            {
                sKeeperWorkOwner = sCemeteryKeeperSimId;
                sKeeperWorkOriginalMeta = autonomy.AllowedToRunMetaAutonomy;
                sKeeperWorkLease = true;
            }
            else if (autonomyChanged && sKeeperWorkAutonomy != null)
            {
                sKeeperWorkAutonomy.AllowedToRunMetaAutonomy = sKeeperWorkOriginalMeta;
            }
            sKeeperWorkAutonomy = autonomy;
            // Reapplied on every call, so the flag is forced off again even if something
            // re-enabled it; the log line is written only when the Autonomy object changed.
            autonomy.AllowedToRunMetaAutonomy = false;
            if (autonomyChanged) Log("CEMETERY_KEEPER WORK_META simId=" + sKeeperWorkOwner.ToString(CultureInfo.InvariantCulture) + " autonomousVenueTrips=0 localActions=unchanged directTravel=unchanged");
        }
    }
}
