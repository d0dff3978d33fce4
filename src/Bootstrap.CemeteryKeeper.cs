/*
 * Keeps one configured sim, identified by a stored description id, alive, unaged and working at
 * the city graveyard. It also supplies reflection helpers and funeral-object classification used
 * by the ceremony code. MaintainCemeteryKeeper is the periodic entry point: it re-applies
 * protection flags through the reflection writers, then runs CemeteryKeeperWorkUpdate. That update
 * walks the keeper to the graveyard, blocks leaving while idle, and fires the speech alarm at noon
 * during a ceremony. The age-transition event handler re-applies the same protection whenever the
 * game ages the keeper. The shared static state is the keeper id, the locked age and two tick
 * timestamps that throttle logging and travel pushes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Tick at or after which the next hourly protection log line may be written; it starts at
        /// 0, so the first maintenance pass always logs.
        /// </summary>
        private static long sKeeperProtectLogAt;
        /// <summary>
        /// Description id of the configured keeper; 0 means no keeper, and every keeper routine
        /// then returns early or does nothing.
        /// </summary>
        private static ulong sCemeteryKeeperSimId;
        /// <summary>
        /// Age captured from the keeper the first time a non-zero age is read; 0 means not captured
        /// yet, and any later differing age is written back to this value.
        /// </summary>
        private static int sCemeteryKeeperAge;
        /// <summary>
        /// Sim-clock tick of the last travel push that the queue accepted; 0 means none yet, and
        /// pushes within one sim minute of it are skipped.
        /// </summary>
        private static long sCemeteryKeeperLastTravelPushTicks;

        /// <summary>
        /// Only six slots exist: scene counts 1 to 3, each with point indexes 0 up to count minus
        /// one. For example, sceneCount 2 with pointIndex 1 reads the S2P2 values. Any other pair,
        /// an unset slot, or a saved model below 1 returns false with the defaults left in the out
        /// values.
        /// </summary>
        private static bool TryGetChapelSceneCoffinSnapshot(int sceneCount, int pointIndex, out Vector3 position, out Vector3 forward, out int model)
        {
            position = new Vector3(0f, 0f, 0f);
            forward = new Vector3(0f, 0f, 1f);
            // Default model stays 3 when the saved model is above 3, so the out value always lies
            // in the range 1 to 3.
            model = 3;

            float x = 0f, y = 0f, z = 0f;
            float fx = 0f, fz = 1f;
            int savedModel = 0;

            if (sceneCount == 1 && pointIndex == 0)
            {
                if (!sChapelS1P1Set) return false;
                x = sChapelS1P1CX; y = sChapelS1P1CY; z = sChapelS1P1CZ;
                fx = sChapelS1P1CFX; fz = sChapelS1P1CFZ; savedModel = sChapelS1P1Model;
            }
            else if (sceneCount == 2 && pointIndex == 0)
            {
                if (!sChapelS2P1Set) return false;
                x = sChapelS2P1CX; y = sChapelS2P1CY; z = sChapelS2P1CZ;
                fx = sChapelS2P1CFX; fz = sChapelS2P1CFZ; savedModel = sChapelS2P1Model;
            }
            else if (sceneCount == 2 && pointIndex == 1)
            {
                if (!sChapelS2P2Set) return false;
                x = sChapelS2P2CX; y = sChapelS2P2CY; z = sChapelS2P2CZ;
                fx = sChapelS2P2CFX; fz = sChapelS2P2CFZ; savedModel = sChapelS2P2Model;
            }
            else if (sceneCount == 3 && pointIndex == 0)
            {
                if (!sChapelS3P1Set) return false;
                x = sChapelS3P1CX; y = sChapelS3P1CY; z = sChapelS3P1CZ;
                fx = sChapelS3P1CFX; fz = sChapelS3P1CFZ; savedModel = sChapelS3P1Model;
            }
            else if (sceneCount == 3 && pointIndex == 1)
            {
                if (!sChapelS3P2Set) return false;
                x = sChapelS3P2CX; y = sChapelS3P2CY; z = sChapelS3P2CZ;
                fx = sChapelS3P2CFX; fz = sChapelS3P2CFZ; savedModel = sChapelS3P2Model;
            }
            else if (sceneCount == 3 && pointIndex == 2)
            {
                if (!sChapelS3P3Set) return false;
                x = sChapelS3P3CX; y = sChapelS3P3CY; z = sChapelS3P3CZ;
                fx = sChapelS3P3CFX; fz = sChapelS3P3CFZ; savedModel = sChapelS3P3Model;
            }
            else
            {
                return false;
            }
            if (savedModel < 1) return false;

            position = new Vector3(x, y, z);
            // The saved facing is flattened to the horizontal plane by dropping any vertical part
            // before it is normalized; only the X and Z components are stored per slot.
            forward = NormalizeHorizontalForward(new Vector3(fx, 0f, fz));
            if (savedModel >= 1 && savedModel <= 3) model = savedModel;
            return true;
        }

        /// <summary>
        /// Finds a resource key through several possible member names, then falls back to any
        /// parameterless GetResourceKey method, and reads its instance id. Returns true only for a
        /// non-zero instance. The detail string records which step stopped the lookup, for logging.
        /// </summary>
        private static bool TryGetObjectResourceInstance(GameObject obj, out ulong instance, out string detail)
        {
            instance = 0UL;
            detail = "no-resource-key";
            if (obj == null)
            {
                return false;
            }

            try
            {
                object key = ReadMember(obj, "ResourceKey", "mResourceKey", "CatalogResourceKey", "mCatalogResourceKey", "ObjectResourceKey", "mObjectResourceKey", "ProductResourceKey", "mProductResourceKey");
                if (key == null)
                {
                    MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < methods.Length; i++)
                    {
                        MethodInfo method = methods[i];
                        // Each candidate GetResourceKey overload is invoked in its own try, so one
                        // that throws does not stop the search; the first non-null key ends the
                        // loop.
                        if (method == null || method.Name != "GetResourceKey" || method.GetParameters().Length != 0) continue;
                        try
                        {
                            key = method.Invoke(obj, null);
                            if (key != null) break;
                        }
                        catch
                        {
                        }
                    }
                }

                if (key == null)
                {
                    return false;
                }

                object rawInstance = ReadMember(key, "InstanceId", "mInstanceId", "Instance", "mInstance");
                if (rawInstance == null)
                {
                    detail = "resource-key-no-instance:" + SafeName(key.ToString());
                    return false;
                }

                // Converting an unexpected instance type can throw; the outer catch turns that
                // into false, with the exception type and message placed in detail.
                instance = Convert.ToUInt64(rawInstance, CultureInfo.InvariantCulture);
                detail = "instance=0x" + instance.ToString("X16");
                return instance != 0UL;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ":" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the catalog name from a member first, then from the first parameterless
        /// GetCatalogName method that yields non-null. A null object, no match or any failure gives
        /// an empty string rather than null, so callers can lower-case it directly.
        /// </summary>
        private static string GetObjectCatalogName(GameObject obj)
        {
            if (obj == null)
            {
                return "";
            }

            try
            {
                object raw = ReadMember(obj, "CatalogName", "mCatalogName");
                if (raw != null) return raw.ToString() ?? "";
            }
            catch
            {
            }

            try
            {
                // Unlike the resource-key search, the whole method loop shares one try, so the
                // first GetCatalogName that throws ends this fallback with an empty result.
                MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "GetCatalogName" || method.GetParameters().Length != 0) continue;
                    object raw = method.Invoke(obj, null);
                    if (raw != null) return raw.ToString() ?? "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Matches by resource instance when a key was read, but the catalog text is still checked
        /// even when the key did not match. The catalog check is case-insensitive, so "Wooden
        /// Coffin Table" counts.
        /// </summary>
        private static bool IsFuneralCoffinTable(ulong instance, bool gotKey, string catalog)
        {
            if (gotKey && instance == CoffinTable) return true;
            if (!string.IsNullOrEmpty(catalog))
            {
                string low = catalog.ToLowerInvariant();
                if (low.IndexOf("coffin table") >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// When a key was read, the answer rests on the three open-coffin instances alone and the
        /// catalog is ignored. Without a key, the name must contain both "coffin" and "open", in
        /// any case.
        /// </summary>
        private static bool IsFuneralCoffinOpen(ulong instance, bool gotKey, string catalog)
        {
            if (gotKey)
            {
                return instance == Coffin1Open || instance == Coffin2Open || instance == Coffin3Open;
            }
            if (!string.IsNullOrEmpty(catalog))
            {
                string low = catalog.ToLowerInvariant();
                return low.IndexOf("coffin") >= 0 && low.IndexOf("open") >= 0;
            }
            return false;
        }

        /// <summary>
        /// Returns 1 to 3 for a coffin model and 0 for anything else, including the coffin table.
        /// An unmatched key still falls through to the catalog text. Order matters: "Coffin Table"
        /// must return 0 before the generic "coffin" test would return 1.
        /// </summary>
        private static int GetFuneralCoffinModel(ulong instance, bool gotKey, string catalog)
        {
            if (gotKey)
            {
                if (instance == Coffin1Closed || instance == Coffin1Open) return 1;
                if (instance == Coffin2Closed || instance == Coffin2Open) return 2;
                if (instance == Coffin3Closed || instance == Coffin3Open) return 3;
            }
            if (!string.IsNullOrEmpty(catalog))
            {
                string low = catalog.ToLowerInvariant();
                if (low.IndexOf("coffin table") >= 0) return 0;
                if (low.IndexOf("all inclusive luxury cruiser") >= 0) return 2;
                if (low.IndexOf("paul") >= 0 && low.IndexOf("bearer") >= 0) return 3;
                if (low.IndexOf("coffin") >= 0) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Coerces a value to a member's type before reflection assigns it. For example, int 3
        /// written to a float member becomes 3f, and int 2 written to an int-backed enum becomes
        /// that enum value. On conversion failure the original value is returned, and any resulting
        /// SetValue exception is absorbed by the caller's try.
        /// </summary>
        private static object ConvertMemberValue(object value, Type destinationType)
        {
            if (destinationType == null) return value;
            if (value == null) return null;
            if (destinationType.IsInstanceOfType(value)) return value;

            try
            {
                if (destinationType.IsEnum)
                {
                    Type underlying = Enum.GetUnderlyingType(destinationType);
                    object underlyingValue = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                    return Enum.ToObject(destinationType, underlyingValue);
                }
                return Convert.ChangeType(value, destinationType, CultureInfo.InvariantCulture);
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through each base type. At each level it tries every
        /// name, first as a writable property and then as a non-readonly field, using declared-only
        /// lookups so each level is searched once. Returns true after the first successful write.
        /// Because the type level is the outer loop, a later name on a derived type wins over an
        /// earlier name on a base type. Returns false when no member accepts the value, which
        /// callers ignore.
        /// </summary>
        private static bool WriteHierarchyMember(object target, object value, params string[] names)
        {
            if (target == null || names == null) return false;

            Type type = target.GetType();
            while (type != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name)) continue;

                    try
                    {
                        PropertyInfo pi = CachedProperty(type, name, true);
                        if (pi != null && pi.CanWrite)
                        {
                            pi.SetValue(target, ConvertMemberValue(value, pi.PropertyType), null);
                            return true;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        FieldInfo fi = CachedField(type, name, true);
                        if (fi != null && !fi.IsInitOnly)
                        {
                            fi.SetValue(target, ConvertMemberValue(value, fi.FieldType));
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // Reading BaseType is guarded so a failure ends the walk instead of escaping.
                try { type = type.BaseType; } catch { type = null; }
            }

            return false;
        }

        /// <summary>
        /// Caches the lookup per type and name, separately for declared-only and inherited
        /// searches. A null result is cached too, so names that do not exist are not looked up
        /// again on later maintenance passes.
        /// </summary>
        private static PropertyInfo CachedProperty(Type type, string name, bool declaredOnly)
        {
            Dictionary<Type, Dictionary<string, PropertyInfo>> typeCache = declaredOnly
                ? sDeclaredPropertyCache
                : sInheritedPropertyCache;
            Dictionary<string, PropertyInfo> nameCache;
            if (!typeCache.TryGetValue(type, out nameCache))
            {
                nameCache = new Dictionary<string, PropertyInfo>();
                typeCache.Add(type, nameCache);
            }

            PropertyInfo cached;
            if (nameCache.TryGetValue(name, out cached)) return cached;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (declaredOnly) flags = flags | BindingFlags.DeclaredOnly;
            try { cached = type.GetProperty(name, flags); }
            catch { cached = null; }
            nameCache.Add(name, cached);
            return cached;
        }

        /// <summary>
        /// Same caching scheme as CachedProperty, applied to fields; misses are stored as null.
        /// </summary>
        private static FieldInfo CachedField(Type type, string name, bool declaredOnly)
        {
            Dictionary<Type, Dictionary<string, FieldInfo>> typeCache = declaredOnly
                ? sDeclaredFieldCache
                : sInheritedFieldCache;
            Dictionary<string, FieldInfo> nameCache;
            if (!typeCache.TryGetValue(type, out nameCache))
            {
                nameCache = new Dictionary<string, FieldInfo>();
                typeCache.Add(type, nameCache);
            }

            FieldInfo cached;
            if (nameCache.TryGetValue(name, out cached)) return cached;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (declaredOnly) flags = flags | BindingFlags.DeclaredOnly;
            try { cached = type.GetField(name, flags); }
            catch { cached = null; }
            nameCache.Add(name, cached);
            return cached;
        }

        /// <summary>
        /// Uses the same search order as WriteHierarchyMember and returns the value of the first
        /// member found, even when that value is null. A getter that throws falls through to the
        /// field of the same name, then to the next name.
        /// </summary>
        private static object ReadHierarchyMember(object target, params string[] names)
        {
            if (target == null || names == null) return null;

            Type type = target.GetType();
            while (type != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name)) continue;

                    try
                    {
                        PropertyInfo pi = CachedProperty(type, name, true);
                        if (pi != null) return pi.GetValue(target, null);
                    }
                    catch
                    {
                    }

                    try
                    {
                        FieldInfo fi = CachedField(type, name, true);
                        if (fi != null) return fi.GetValue(target);
                    }
                    catch
                    {
                    }
                }

                try { type = type.BaseType; } catch { type = null; }
            }

            return null;
        }

        /// <summary>
        /// Looks only at the runtime type through CachedNoArgMethod. It stops after the first
        /// method that runs without throwing; a method that throws lets the loop try the next name.
        /// </summary>
        private static void InvokeFirstNoArgMethod(object target, params string[] methodNames)
        {
            if (target == null || methodNames == null) return;

            Type type = target.GetType();
            for (int i = 0; i < methodNames.Length; i++)
            {
                string name = methodNames[i];
                if (string.IsNullOrEmpty(name)) continue;

                try
                {
                    MethodInfo method = CachedNoArgMethod(type, name);
                    if (method != null)
                    {
                        method.Invoke(target, null);
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns 0 when no age member exists or the value will not convert, and callers treat 0
        /// as unknown age.
        /// </summary>
        private static int ReadKeeperAge(SimDescription description)
        {
            object raw = ReadHierarchyMember(description, "Age", "mAge", "SimAge", "mSimAge");
            if (raw == null) return 0;
            try { return Convert.ToInt32(raw, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Sets hunger, bladder, comfort, energy, hygiene and fun to 100 where the sim has that
        /// motive. Each motive sits in its own try, so one failure does not skip the rest.
        /// </summary>
        private static void FillCemeteryKeeperMotives(Sim sim)
        {
            if (sim == null || sim.Motives == null) return;

            CommodityKind[] kinds = new CommodityKind[]
            {
                CommodityKind.Hunger, CommodityKind.Bladder, CommodityKind.Comfort,
                CommodityKind.Energy, CommodityKind.Hygiene, CommodityKind.Fun
            };

            for (int i = 0; i < kinds.Length; i++)
            {
                try
                {
                    if (sim.Motives.HasMotive(kinds[i]))
                    {
                        sim.Motives.SetValue(kinds[i], 100f);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns null without a lookup when no keeper is configured; lookup exceptions are logged
        /// and also give null.
        /// </summary>
        private static SimDescription FindCemeteryKeeperDescription()
        {
            if (sCemeteryKeeperSimId == 0UL) return null;

            try
            {
                return FindHouseholdDescriptionFast(sCemeteryKeeperSimId);
            }
            catch (Exception ex)
            {
                LogException("CEMETERY_KEEPER FIND", ex);
            }

            return null;
        }

        /// <summary>
        /// Does nothing unless the description is the configured keeper. The first non-zero age
        /// read becomes the lock. For example, if the lock is 3 and the description now reads 4,
        /// the age is written back to 3 and the change is logged. Then aging counters are zeroed
        /// and aging, culling and death flags are set under every candidate name; names that do not
        /// exist are skipped silently. It is safe to call repeatedly, since each pass writes the
        /// same values.
        /// </summary>
        private static void ProtectCemeteryKeeperDescription(SimDescription description)
        {
            if (description == null || sCemeteryKeeperSimId == 0UL || description.SimDescriptionId != sCemeteryKeeperSimId) return;

            int currentAge = ReadKeeperAge(description);
            if (sCemeteryKeeperAge == 0 && currentAge != 0)
            {
                sCemeteryKeeperAge = currentAge;
            }
            if (sCemeteryKeeperAge != 0 && currentAge != 0 && sCemeteryKeeperAge != currentAge)
            {
                WriteHierarchyMember(description, sCemeteryKeeperAge, "Age", "mAge", "SimAge", "mSimAge");
                Log("CEMETERY_KEEPER AGE_RESTORE simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " from=" + currentAge.ToString(CultureInfo.InvariantCulture) + " to=" + sCemeteryKeeperAge.ToString(CultureInfo.InvariantCulture));
            }
            WriteHierarchyMember(description, false, "AgingEnabled", "mAgingEnabled");
            WriteHierarchyMember(description, 0f, "AgingYearsSinceLastAgeTransition", "mAgingYearsSinceLastAgeTransition", "YearsSinceLastAgeTransition");
            WriteHierarchyMember(description, 0f, "AgingYearsPassedSinceLastTransition", "mAgingYearsPassedSinceLastTransition");
            WriteHierarchyMember(description, true, "IsStoryProgressionProtected", "mIsStoryProgressionProtected");
            InvokeFirstNoArgMethod(description, "AddStoryLineProgressionProtection");
            WriteHierarchyMember(description, false, "CanBeCulled", "mCanBeCulled");
            WriteHierarchyMember(description, false, "AllowCulling", "mAllowCulling");
            WriteHierarchyMember(description, true, "NeverCull", "mNeverCull");
            WriteHierarchyMember(description, false, "Killable", "mKillable", "IsKillable");
            WriteHierarchyMember(description, false, "CanDie", "mCanDie");
            WriteHierarchyMember(description, false, "AllowDeath", "mAllowDeath");
            WriteHierarchyMember(description, false, "CanBeKilled", "mCanBeKilled");
            WriteHierarchyMember(description, true, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");

            // The flags and motives on the instantiated sim are only reached while the sim exists
            // in the world, so they are re-applied on every pass.
            Sim sim = description.CreatedSim;
            if (sim != null)
            {
                WriteHierarchyMember(sim, false, "Killable", "mKillable", "IsKillable");
                WriteHierarchyMember(sim, false, "CanDie", "mCanDie");
                WriteHierarchyMember(sim, false, "AllowDeath", "mAllowDeath");
                WriteHierarchyMember(sim, false, "CanBeKilled", "mCanBeKilled");
                WriteHierarchyMember(sim, true, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
                FillCemeteryKeeperMotives(sim);
            }
        }

        /// <summary>
        /// Undoes the flag writes of ProtectCemeteryKeeperDescription. It does not check the keeper
        /// id, does not restore age or the zeroed aging counters, and leaves the stored id and age
        /// lock as they are.
        /// </summary>
        private static void ReleaseCemeteryKeeperProtection(SimDescription description)
        {
            if (description == null) return;
            WriteHierarchyMember(description, true, "AgingEnabled", "mAgingEnabled");
            WriteHierarchyMember(description, false, "IsStoryProgressionProtected", "mIsStoryProgressionProtected");
            InvokeFirstNoArgMethod(description, "RemoveStoryLineProgressionProtection");
            WriteHierarchyMember(description, true, "CanBeCulled", "mCanBeCulled");
            WriteHierarchyMember(description, true, "AllowCulling", "mAllowCulling");
            WriteHierarchyMember(description, false, "NeverCull", "mNeverCull");
            WriteHierarchyMember(description, true, "Killable", "mKillable", "IsKillable");
            WriteHierarchyMember(description, true, "CanDie", "mCanDie");
            WriteHierarchyMember(description, true, "AllowDeath", "mAllowDeath");
            WriteHierarchyMember(description, true, "CanBeKilled", "mCanBeKilled");
            WriteHierarchyMember(description, false, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");

            Sim sim = description.CreatedSim;
            if (sim != null)
            {
                WriteHierarchyMember(sim, true, "Killable", "mKillable", "IsKillable");
                WriteHierarchyMember(sim, true, "CanDie", "mCanDie");
                WriteHierarchyMember(sim, true, "AllowDeath", "mAllowDeath");
                WriteHierarchyMember(sim, true, "CanBeKilled", "mCanBeKilled");
                WriteHierarchyMember(sim, false, "Immortal", "mImmortal", "IsImmortal", "mIsImmortal");
            }
        }

        /// <summary>
        /// Matches any queued interaction whose type name contains "VisitCommunityLot", ignoring
        /// case, so a push from elsewhere also counts. Any error reads as not travelling.
        /// </summary>
        private static bool CemeteryKeeperAlreadyTravelling(Sim sim)
        {
            if (sim == null || sim.InteractionQueue == null) return false;
            try
            {
                List<InteractionInstance> interactions = CeremonyQueueSnapshot(sim);
                for (int i = 0; i < interactions.Count; i++)
                {
                    InteractionInstance ii = interactions[i];
                    if (ii == null) continue;
                    string typeName = ii.GetType().FullName ?? ii.GetType().Name ?? "";
                    if (typeName.IndexOf("VisitCommunityLot", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// True means nothing more needs doing now: the keeper is already on the lot, already
        /// travelling, waiting on a departure outfit, or pushed within the last sim minute. False
        /// means the keeper or lot is unusable or the push failed.
        /// </summary>
        private static bool QueueCemeteryKeeperToLot(Sim keeper, Lot graveyard)
        {
            if (keeper == null || keeper.HasBeenDestroyed || keeper.InteractionQueue == null || graveyard == null) return false;
            if (keeper.LotCurrent == graveyard) return true;
            if (CemeteryKeeperAlreadyTravelling(keeper)) return true;
            if (CeremonyDepartureOutfitPending(keeper)) return true;

            long now = SimClock.CurrentTicks;
            // The now >= last test keeps the throttle from blocking forever when the clock reads
            // earlier than the stored tick. For example, a push at tick T followed by a call at T
            // plus half a minute returns true without queuing.
            if (sCemeteryKeeperLastTravelPushTicks != 0L && now >= sCemeteryKeeperLastTravelPushTicks && now - sCemeteryKeeperLastTravelPushTicks < SimClock.ConvertToTicks(1f, TimeUnit.Minutes)) return true;

            try
            {
                // The queue is cleared first so the visit is not delayed behind other
                // interactions; this runs through reflection and any failure is ignored.
                InvokeFirstNoArgMethod(keeper.InteractionQueue, "CancelAllInteractions");
            }
            catch
            {
            }

            try
            {
                VisitCommunityLot visit = VisitCommunityLot.Singleton.CreateInstance(graveyard, keeper, new InteractionPriority(InteractionPriorityLevel.Maximum), false, true) as VisitCommunityLot;
                if (visit == null) return false;

                try { visit.SetTakingSimToWork(); } catch { }
                visit.MustRun = true;
                bool ok = keeper.InteractionQueue.AddNext(visit);
                // The throttle timestamp is set only when AddNext accepted the visit, so a
                // rejected push is retried on the next update.
                if (ok) sCemeteryKeeperLastTravelPushTicks = now;
                Log("CEMETERY_KEEPER TRAVEL_PUSH simId=" + (keeper.SimDescription == null ? "0" : keeper.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture)) + " queued=" + (ok ? "1" : "0") + " lot=" + graveyard.LotId.ToString(CultureInfo.InvariantCulture));
                return ok;
            }
            catch (Exception ex)
            {
                LogException("CEMETERY_KEEPER TRAVEL_PUSH", ex);
                return false;
            }
        }

        /// <summary>
        /// Cancels every queued interaction whose type name contains "GoHome". MustRun is cleared
        /// and player cancellation enabled first, so the cancel request can take effect; each step
        /// is guarded separately.
        /// </summary>
        private static void CancelCemeteryKeeperLeavingWork(Sim keeper)
        {
            if (keeper == null || keeper.InteractionQueue == null) return;

            try
            {
                List<InteractionInstance> interactions = CeremonyQueueSnapshot(keeper);
                for (int i = 0; i < interactions.Count; i++)
                {
                    InteractionInstance ii = interactions[i];
                    if (ii == null || ii.Cancelled) continue;
                    string typeName = ii.GetType().FullName ?? ii.GetType().Name ?? "";
                    if (typeName.IndexOf("GoHome", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    try { ii.MustRun = false; } catch { }
                    try { ii.CancellableByPlayer = true; } catch { }
                    try { keeper.InteractionQueue.CancelInteraction(ii, false); } catch { }
                    Log("CEMETERY_KEEPER LEAVE_BLOCK interaction=" + SafeName(typeName));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Minutes since midnight, for example 13:30 gives 810. It returns -1 on failure, which
        /// stays below the noon target and so never triggers the speech.
        /// </summary>
        private static int CurrentSimMinutesOfDay()
        {
            try
            {
                DateAndTime now = SimClock.CurrentTime();
                return ((int)now.Hour * 60) + (int)now.Minute;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Noon, 720 minutes after midnight, compared against CurrentSimMinutesOfDay.
        /// </summary>
        private static int CeremonySpeechTargetMinutes()
        {
            return 12 * 60;
        }

        /// <summary>
        /// Runs protection and duty for the keeper. Each missing precondition (no id, no
        /// description, sim not instantiated, no graveyard) releases the work autonomy hold and
        /// returns. The finally block closes both profiling tokens on every path, including early
        /// returns.
        /// </summary>
        private static void CemeteryKeeperWorkUpdate()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("CemeteryKeeperWorkUpdate");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "CemeteryKeeperWorkUpdate");
            try
            {
                if (sAfterlifeWorldClosing) return;
                if (sCemeteryKeeperSimId == 0UL)
                {
                    ReleaseCemeteryKeeperWorkAutonomy();
                    return;
                }

                SimDescription description = FindCemeteryKeeperDescription();
                if (description == null)
                {
                    ReleaseCemeteryKeeperWorkAutonomy();
                    Log("CEMETERY_KEEPER WORK_WAIT reason=description-missing");
                    return;
                }

                ProtectCemeteryKeeperDescription(description);
                Sim keeper = description.CreatedSim;
                if (keeper == null || keeper.HasBeenDestroyed)
                {
                    ReleaseCemeteryKeeperWorkAutonomy();
                    Log("CEMETERY_KEEPER WORK_WAIT reason=not-instantiated simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                    return;
                }

                // Motives are filled again here; when called from MaintainCemeteryKeeper, the
                // protection pass above has already filled them once.
                FillCemeteryKeeperMotives(keeper);

                Lot graveyard = null;
                string graveyardDetail = "";
                if (!TryFindCityGraveyard(out graveyard, out graveyardDetail) || graveyard == null)
                {
                    ReleaseCemeteryKeeperWorkAutonomy();
                    Log("CEMETERY_KEEPER WORK_WAIT reason=no-graveyard detail=" + SafeName(graveyardDetail));
                    return;
                }

                KeepCemeteryKeeperWorkAutonomy(keeper);

                // Outside a ceremony any registered cemetery lot counts as being at work. During
                // ceremony duty the keeper must stand on the exact graveyard lot that was found,
                // so a keeper on another cemetery is still sent there.
                bool atGraveyard = keeper.LotCurrent != null && IsRegisteredCemeteryLotId(keeper.LotCurrent.LotId);
                bool ceremonyKeeperDuty = sCeremonyStarted && sMourningActive && sCoffinAtCeremonyLot;

                if ((ceremonyKeeperDuty && keeper.LotCurrent != graveyard) || (!ceremonyKeeperDuty && !atGraveyard))
                {
                    QueueCemeteryKeeperToLot(keeper, graveyard);
                    return;
                }

                // Going-home interactions are left alone only while the speech stage is 1 to 3.
                if (sCeremonySpeechStage < 1 || sCeremonySpeechStage > 3) CancelCemeteryKeeperLeavingWork(keeper);

                int nowMin = CurrentSimMinutesOfDay();
                // Fires once the clock reaches noon with the ceremony started, mourning active,
                // the coffin at the ceremony lot and the speech stage still 0. This method never
                // changes the stage itself.
                if (sCeremonyStarted && sMourningActive && sCoffinAtCeremonyLot && sCeremonySpeechStage == 0 && nowMin >= CeremonySpeechTargetMinutes())
                {
                    Log("CEMETERY_KEEPER 12_00_TRIGGER simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " clock=" + nowMin.ToString(CultureInfo.InvariantCulture));
                    OnCeremonySpeechStartAlarm();
                }
            }
            catch (Exception ex)
            {
                LogException("CEMETERY_KEEPER WORK", ex);
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Periodic entry point: finds and protects the keeper, writes a protection log at most
        /// once per sim hour, then runs the work update, which looks up and protects the keeper
        /// again.
        /// </summary>
        private static void MaintainCemeteryKeeper()
        {
            long timingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("MaintainCemeteryKeeper");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "MaintainCemeteryKeeper");
            try
            {
                SimDescription description = FindCemeteryKeeperDescription();
                if (description == null)
                {
                    if (sCemeteryKeeperSimId != 0UL)
                    {
                        Log("CEMETERY_KEEPER MAINTAIN description=missing simId=" + sCemeteryKeeperSimId.ToString(CultureInfo.InvariantCulture));
                    }
                    return;
                }

                ProtectCemeteryKeeperDescription(description);
                if (SimClock.CurrentTicks >= sKeeperProtectLogAt)
                {
                    // The next allowed log time is one sim hour after this pass, measured from the
                    // current tick rather than the previous deadline.
                    sKeeperProtectLogAt = SimClock.CurrentTicks + SimClock.ConvertToTicks(1f, TimeUnit.Hours);
                    Log("CEMETERY_KEEPER PROTECT PASS simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " ageLock=" + sCemeteryKeeperAge.ToString(CultureInfo.InvariantCulture) + " motives=full immortal=1 culling=blocked");
                }

                CemeteryKeeperWorkUpdate();
            }
            catch (Exception ex)
            {
                LogException("CEMETERY_KEEPER MAINTAIN", ex);
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(timingToken);
            }
        }

        /// <summary>
        /// Re-applies protection when an age-transition event names the keeper, which restores the
        /// locked age if the transition changed it. It returns Keep on every path, including
        /// errors, so the listener stays registered.
        /// </summary>
        private static ListenerAction OnCemeteryKeeperAgeTransition(Event e)
        {
            try
            {
                SimDescription description = DescriptionFromEvent(e);
                if (description != null && description.SimDescriptionId == sCemeteryKeeperSimId && sCemeteryKeeperSimId != 0UL)
                {
                    ProtectCemeteryKeeperDescription(description);
                    Log("CEMETERY_KEEPER AGE_TRANSITION BLOCKED simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                LogException("CEMETERY_KEEPER AGE_EVENT", ex);
            }
            return ListenerAction.Keep;
        }

        /// <summary>
        /// False for a null sim, a sim with no description, or when no keeper is configured,
        /// because id 0 never matches.
        /// </summary>
        internal static bool IsConfiguredCemeteryKeeper(Sim target)
        {
            return target != null
                && target.SimDescription != null
                && sCemeteryKeeperSimId != 0UL
                && target.SimDescription.SimDescriptionId == sCemeteryKeeperSimId;
        }
    }
}
