/*
 * Places test graves on a saved cemetery sector's grid and removes them, finds the Urnstone that
 * already belongs to a dead sim, pulls such a grave out of whatever inventory holds it, and picks
 * a free real burial slot. PlaceBurialGridTest adds each grave it creates to sTestBurialGraves,
 * and ClearTestBurialGraves later destroys and empties that list. sTestBurialVariantIndex keeps
 * counting across calls, so test death types keep cycling between calls. FindRealUrnstoneForSim
 * runs a chain of searches from cheapest to widest and stops at the first grave whose dead sim's
 * SimDescriptionId matches. Mausoleum type checks are cached in sMausoleumTypeCache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using Sims3.Gameplay;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Roles;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Running counter that picks the next test death type. It advances on every placement
        /// attempt, failed ones included, and it is never reset here. For example, a call that
        /// tries three candidates leaves the next call starting at index 3.
        /// </summary>
        private static int sTestBurialVariantIndex;

        /// <summary>
        /// Returns true only when exactly count graves were placed. A partial run returns false
        /// even though detail then holds the success text. A sector scan failure, or zero
        /// placements, returns false with a diagnostic detail.
        /// </summary>
        internal static bool PlaceBurialGridTest(int sector, int count, Sim routingProbe, out string detail)
        {
            detail = "";
            // Clamp the request to 1..12. For example, 0 becomes 1 and 20 becomes 12.
            if (count < 1) count = 1;
            if (count > 12) count = 12;

            Lot chosenLot;
            Vector3 forward;
            float spacing;
            List<Vector3> candidates;
            string layoutDetail;
            // The scan supplies the lot, the grave facing, the grid spacing and the ordered
            // candidate positions. On failure its own layout text becomes the caller's detail.
            if (!TryScanFencedBurialSector(sector, routingProbe, out chosenLot, out forward, out spacing, out candidates, out layoutDetail))
            {
                detail = layoutDetail;
                return false;
            }

            // Seeded with the positions of every live urnstone already on the lot. If the query
            // throws, the loop still runs with whatever was collected, so existing graves may not
            // block candidates.
            List<Vector3> occupied = new List<Vector3>();
            try
            {
                Urnstone[] existing = chosenLot.GetObjects<Urnstone>();
                if (existing != null)
                    for (int i = 0; i < existing.Length; i++)
                    {
                        Urnstone u = existing[i];
                        if (u != null && !u.HasBeenDestroyed) occupied.Add(u.Position);
                    }
            }
            catch (Exception ex) { LogException("BURIAL_GRID EXISTING_URNS", ex); }

            int placed = 0;
            int occupiedSkip = 0;
            int failed = 0;
            string failureText = "";
            string deathTypesUsed = "";

            // Each candidate is tried at most once. The loop ends when candidates run out or when
            // placed reaches count, so surplus candidates stay untouched.
            for (int c = 0; c < candidates.Count && placed < count; c++)
            {
                Vector3 pos = candidates[c];
                // Spacing is measured against occupied, which also gains each grave placed earlier
                // in this loop. Neighbouring candidates therefore reject each other and leave the
                // empty cell between graves.
                if (!IsBurialPositionSpaced(pos, occupied, forward, spacing))
                {
                    occupiedSkip++;
                    continue;
                }

                // The index is read before the increment, and the increment happens before the
                // grave is created. A failed creation still uses up a death type in the cycle.
                int variantIndex = sTestBurialVariantIndex;
                SimDescription.DeathType dt = TestBurialDeathType(variantIndex);
                sTestBurialVariantIndex++;

                Urnstone grave;
                string placeDetail;
                if (!TryCreateTestBurialGrave(variantIndex, pos, forward, out grave, out placeDetail))
                {
                    failed++;
                    failureText = placeDetail;
                    // Only the first six failures are logged, to keep the log bounded. failureText
                    // always holds the latest reason for the summary.
                    if (failed <= 6)
                        Log("BURIAL_GRID TEST_PLACE FAIL sector=" + sector
                            + " candidate=" + FormatVector(pos)
                            + " deathType=" + dt
                            + " reason=" + SafeName(placeDetail));
                    continue;
                }

                // Recorded so that ClearTestBurialGraves can find and destroy it later.
                sTestBurialGraves.Add(grave);
                // The grave's actual position is stored, not the candidate, so later spacing
                // checks use where it really ended up.
                occupied.Add(grave.Position);
                placed++;
                if (deathTypesUsed.Length > 0) deathTypesUsed += ", ";
                deathTypesUsed += dt;

                Log("BURIAL_GRID TEST_PLACE PASS sector=" + sector
                    + " index=" + placed
                    + " deathType=" + dt
                    + " position=" + FormatVector(grave.Position)
                    + " forward=" + FormatVector(forward)
                    + " detail=" + SafeName(placeDetail));
            }

            // No grave was placed. The detail combines the layout text with the counts of spacing
            // rejections and creation failures, plus the last failure reason when there is one.
            if (placed == 0)
            {
                detail = "Сектор распознан, но свободную клетку для тестовой могилки найти не удалось.\n\n" + layoutDetail
                    + "\noccupiedReject=" + occupiedSkip.ToString(CultureInfo.InvariantCulture)
                    + "; placementFail=" + failed.ToString(CultureInfo.InvariantCulture)
                    + (failureText.Length > 0 ? "\nПоследняя причина: " + failureText : "");
                return false;
            }

            // At least one grave was placed. For example, count=5 with placed=3 gives "3 из 5"
            // here, but the method still returns false.
            detail = "Сектор " + sector.ToString(CultureInfo.InvariantCulture)
                + ": поставлено " + placed.ToString(CultureInfo.InvariantCulture)
                + " из " + count.ToString(CultureInfo.InvariantCulture) + " тестовых могил."
                + "\n\nТестовые смерти идут по кругу: старость → утопление → пожар."
                + "\nФорму могилы (бедная / обычная / богатая) теперь выбирает сама EA."
                + "\nВсе смотрят как эталонная могилка и стоят на локальной сетке: могила → 1 пустая клетка → могила."
                + "\n\n" + layoutDetail
                + "\nDeathType: " + deathTypesUsed
                + "\n\nЭто только тестовые пустые могилки. Реальные смерти их использовать не будут.";
            return placed == count;
        }

        /// <summary>
        /// Walks backwards and removes each entry before destroying it, so the list ends up empty
        /// even when Destroy throws. Null or already destroyed entries are dropped without being
        /// counted. Returns the number of graves actually destroyed.
        /// </summary>
        internal static int ClearTestBurialGraves(string reason)
        {
            int removed = 0;
            for (int i = sTestBurialGraves.Count - 1; i >= 0; i--)
            {
                Urnstone grave = sTestBurialGraves[i];
                sTestBurialGraves.RemoveAt(i);
                try
                {
                    if (grave == null || grave.HasBeenDestroyed) continue;
                    grave.Destroy();
                    removed++;
                }
                catch (Exception ex) { LogException("BURIAL_GRID TEST_CLEAR reason=" + SafeName(reason), ex); }
            }
            Log("BURIAL_GRID TEST_CLEAR reason=" + SafeName(reason) + " removed=" + removed.ToString(CultureInfo.InvariantCulture));
            return removed;
        }

        /// <summary>
        /// A grave matches when its dead sim's SimDescriptionId equals simId. A null or destroyed
        /// grave, an id of 0, or any exception while reading gives false.
        /// </summary>
        private static bool RealUrnBelongsToSim(Urnstone grave, ulong simId)
        {
            if (grave == null || grave.HasBeenDestroyed || simId == 0UL) return false;
            try
            {
                SimDescription desc = grave.DeadSimsDescription;
                return desc != null && desc.SimDescriptionId == simId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a one-line diagnostic. Each read is guarded on its own, so a failing member shows
        /// "?" and the other parts still appear. The inventory fields are added only when
        /// ReadHierarchyMember finds one of the listed member names.
        /// </summary>
        private static string DescribeRealUrnstone(Urnstone grave)
        {
            if (grave == null) return "grave=null";
            string text = "objectId=" + grave.ObjectId.ToString();
            try
            {
                SimDescription desc = grave.DeadSimsDescription;
                text += "; deadSim=" + (desc == null ? "null" : desc.SimDescriptionId.ToString(CultureInfo.InvariantCulture));
            }
            catch { text += "; deadSim=?"; }
            try
            {
                text += "; lot=" + (grave.LotCurrent == null ? "null" : grave.LotCurrent.LotId.ToString(CultureInfo.InvariantCulture));
            }
            catch { text += "; lot=?"; }

            object inInventory = ReadHierarchyMember(grave, "InInventory", "mInInventory");
            if (inInventory != null) text += "; inInventory=" + SafeName(inInventory.ToString());
            object parent = ReadHierarchyMember(grave, "InventoryParent", "ParentInventory", "mInventoryParent", "inventoryOwner");
            if (parent != null) text += "; inventoryParent=" + SafeName(parent.GetType().FullName);
            return text;
        }

        /// <summary>
        /// Searches any object graph for this sim's grave. A grave is returned only if it matches.
        /// Collections are enumerated, and then each name in sUrnInventoryMemberNames is read as a
        /// property or field and followed. The depth cap lets levels 0 to 4 through, which bounds
        /// recursion on cyclic graphs.
        /// </summary>
        private static Urnstone FindMatchingUrnInValue(object value, ulong simId, int depth)
        {
            if (value == null || depth > 4) return null;
            Urnstone direct = value as Urnstone;
            if (direct != null)
            {
                if (RealUrnBelongsToSim(direct, simId)) return direct;
                return null;
            }
            // Strings are IEnumerable of char and can never contain a grave, so they are cut off
            // before enumeration.
            if (value is string) return null;

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                try
                {
                    // An exception during enumeration stops this collection, but the items already
                    // checked count. The member scan below still runs, even on collections.
                    foreach (object item in enumerable)
                    {
                        Urnstone found = FindMatchingUrnInValue(item, simId, depth + 1);
                        if (found != null) return found;
                    }
                }
                catch { }
            }

            Type type = value.GetType();
            for (int i = 0; i < sUrnInventoryMemberNames.Length; i++)
            {
                object nested = null;
                try
                {
                    PropertyInfo property = CachedProperty(type, sUrnInventoryMemberNames[i], false);
                    // Indexed properties are skipped because they cannot be read without index
                    // arguments.
                    if (property != null && property.GetIndexParameters().Length == 0)
                        nested = property.GetValue(value, null);
                }
                catch { }
                // A field of the same name is tried only when no property value was obtained.
                if (nested == null)
                {
                    try
                    {
                        FieldInfo field = CachedField(type, sUrnInventoryMemberNames[i], false);
                        if (field != null) nested = field.GetValue(value);
                    }
                    catch { }
                }
                // Skips a member that returns the object itself, which avoids a useless
                // self-recursion.
                if (nested != null && !object.ReferenceEquals(nested, value))
                {
                    Urnstone found = FindMatchingUrnInValue(nested, simId, depth + 1);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Fills arguments by parameter type. A parameter that can hold the description, including
        /// one typed object, gets the description. ulong gets the id and long gets it cast. bool
        /// gets false. Sim gets the instantiated sim, and the lookup fails if there is none. An
        /// enum gets its first value from Enum.GetValues. Any other type makes the method unusable,
        /// and args is then left partly filled.
        /// </summary>
        private static bool TryBuildRealGraveLookupArgs(MethodInfo method, SimDescription description, out object[] args)
        {
            args = null;
            if (method == null || description == null) return false;
            ParameterInfo[] parameters = method.GetParameters();
            args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                // This test comes first, so a parameter typed object receives the description and
                // not the id.
                if (type.IsAssignableFrom(description.GetType()) || type == typeof(SimDescription))
                {
                    args[i] = description;
                    continue;
                }
                if (type == typeof(ulong))
                {
                    args[i] = description.SimDescriptionId;
                    continue;
                }
                if (type == typeof(long))
                {
                    args[i] = (long)description.SimDescriptionId;
                    continue;
                }
                if (type == typeof(bool))
                {
                    args[i] = false;
                    continue;
                }
                if (type == typeof(Sim))
                {
                    Sim sim = description.CreatedSim;
                    if (sim == null) return false;
                    args[i] = sim;
                    continue;
                }
                if (type.IsEnum)
                {
                    Array values = Enum.GetValues(type);
                    if (values == null || values.Length == 0) return false;
                    args[i] = values.GetValue(0);
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// First calls the two known FindGhostsGrave overloads directly, then reflects over every
        /// static FindGhostsGrave overload. Each result goes through FindMatchingUrnInValue, so
        /// overloads that return arrays or lists work too. The detail names whichever overload
        /// produced the match.
        /// </summary>
        private static Urnstone TryFindRealUrnstoneViaEaApi(SimDescription description, out string detail)
        {
            detail = "";
            if (description == null) return null;

            bool directDescriptionOk = false;
            bool directIdOk = false;
            try
            {
                Urnstone grave = Urnstone.FindGhostsGrave(description);
                // The flag is set only if the call did not throw. It records that this overload
                // was already tried, even when its grave belongs to someone else.
                directDescriptionOk = true;
                if (RealUrnBelongsToSim(grave, description.SimDescriptionId))
                {
                    detail = "EA direct FindGhostsGrave(SimDescription)";
                    return grave;
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL FIND_API_DIRECT description", ex); }
            try
            {
                Urnstone graveById = Urnstone.FindGhostsGrave(description.SimDescriptionId);
                directIdOk = true;
                if (RealUrnBelongsToSim(graveById, description.SimDescriptionId))
                {
                    detail = "EA direct FindGhostsGrave(ulong)";
                    return graveById;
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL FIND_API_DIRECT id", ex); }

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                MethodInfo[] methods = typeof(Urnstone).GetMethods(flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "FindGhostsGrave") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 1)
                    {
                        // One-parameter overloads already called directly are skipped. An overload
                        // whose direct call threw is retried through reflection.
                        if (directDescriptionOk && parameters[0].ParameterType == typeof(SimDescription)) continue;
                        if (directIdOk && parameters[0].ParameterType == typeof(ulong)) continue;
                    }
                    object[] args;
                    bool supported = TryBuildRealGraveLookupArgs(method, description, out args);
                    Log("REAL_BURIAL FIND_API candidate=" + MethodSignature(method) + " supported=" + (supported ? "1" : "0"));
                    if (!supported) continue;
                    try
                    {
                        // Static invocation, so there is no target instance.
                        object result = method.Invoke(null, args);
                        Urnstone found = FindMatchingUrnInValue(result, description.SimDescriptionId, 0);
                        if (found != null)
                        {
                            detail = "EA FindGhostsGrave: " + MethodSignature(method);
                            return found;
                        }
                    }
                    catch (Exception ex) { LogException("REAL_BURIAL FIND_API " + MethodSignature(method), ex); }
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL FIND_API", ex); }
            return null;
        }

        /// <summary>
        /// Scans every live game object and keeps only those whose type passes
        /// IsMausoleumInventoryType. Their inventory is read from a named member or, failing that,
        /// from IGameObject.Inventory. The inventory is searched first through its generic lookup
        /// methods and then by walking its members, and the first match wins.
        /// </summary>
        private static Urnstone TryFindRealUrnstoneInMausoleumInventories(ulong simId, out string detail)
        {
            detail = "";
            try
            {
                GameObject[] objects = Queries.GetObjects<GameObject>();
                if (objects == null) return null;
                for (int i = 0; i < objects.Length; i++)
                {
                    GameObject obj = objects[i];
                    if (obj == null || obj.HasBeenDestroyed) continue;
                    // Captured only for log lines and the detail text. If reading it throws, it
                    // stays empty.
                    string typeName = "";
                    try { typeName = obj.GetType().FullName ?? ""; } catch { }
                    if (!IsMausoleumInventoryType(obj.GetType()))
                        continue;

                    object inventory = ReadHierarchyMember(obj, "Inventory", "InventoryComp", "mInventory", "mInventoryComp");
                    if (inventory == null)
                    {
                        try
                        {
                            IGameObject igo = obj as IGameObject;
                            if (igo != null) inventory = igo.Inventory;
                        }
                        catch { }
                    }

                    // Every mausoleum candidate is logged, including ones without an inventory, so
                    // a failed search can be diagnosed.
                    Log("REAL_BURIAL MAUSOLEUM candidate=" + SafeName(typeName)
                        + " inventory=" + (inventory == null ? "null" : SafeName(inventory.GetType().FullName)));

                    if (inventory != null)
                    {
                        try
                        {
                            MethodInfo[] methods = inventory.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            for (int m = 0; m < methods.Length; m++)
                            {
                                MethodInfo method = methods[m];
                                // Only open generic Find, FindAll or GetObjects methods with one
                                // type parameter are used, each closed over Urnstone.
                                if (method == null || !method.IsGenericMethodDefinition) continue;
                                if (method.Name != "Find" && method.Name != "FindAll" && method.Name != "GetObjects") continue;
                                if (method.GetGenericArguments().Length != 1) continue;
                                MethodInfo generic = null;
                                // MakeGenericMethod throws when Urnstone breaks the method's
                                // constraints. That method is skipped.
                                try { generic = method.MakeGenericMethod(typeof(Urnstone)); } catch { continue; }
                                ParameterInfo[] parameters = generic.GetParameters();
                                object[] args = new object[parameters.Length];
                                bool supported = true;
                                // Only parameters of type bool (given false) or int (given 0) can
                                // be filled. Any other parameter rules the method out.
                                for (int p = 0; p < parameters.Length; p++)
                                {
                                    if (parameters[p].ParameterType == typeof(bool)) args[p] = false;
                                    else if (parameters[p].ParameterType == typeof(int)) args[p] = 0;
                                    else { supported = false; break; }
                                }
                                if (!supported) continue;
                                object result = null;
                                // A throwing call is skipped, and the remaining methods are still
                                // tried.
                                try { result = generic.Invoke(inventory, args); }
                                catch { continue; }
                                Urnstone found = FindMatchingUrnInValue(result, simId, 0);
                                if (found != null)
                                {
                                    detail = "mausoleum inventory generic " + MethodSignature(generic);
                                    return found;
                                }
                            }
                        }
                        catch { }

                        // Structural fallback: walks the inventory object's collections and named
                        // members directly, in case no generic lookup returned the grave.
                        Urnstone byFields = FindMatchingUrnInValue(inventory, simId, 0);
                        if (byFields != null)
                        {
                            detail = "mausoleum inventory fields: " + typeName;
                            return byFields;
                        }
                    }
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL MAUSOLEUM_SCAN", ex); }
            return null;
        }

        /// <summary>
        /// A type counts as a mausoleum when its full name contains "Mausoleum" in any case, or
        /// when it implements an interface whose full name ends in ".IMausoleum". Both positive and
        /// negative results are cached per Type, so the reflection runs once per type.
        /// </summary>
        private static bool IsMausoleumInventoryType(Type type)
        {
            if (type == null) return false;
            bool cached;
            if (sMausoleumTypeCache.TryGetValue(type, out cached)) return cached;
            string name = type.FullName ?? "";
            bool hit = name.IndexOf("Mausoleum", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!hit)
            {
                try
                {
                    // If GetInterfaces throws, the result stays false and is cached as such.
                    Type[] ifaces = type.GetInterfaces();
                    for (int j = 0; j < ifaces.Length; j++)
                    {
                        Type iface = ifaces[j];
                        if (iface == null) continue;
                        string iname = iface.FullName ?? iface.Name ?? "";
                        if (iname == "Sims3.Gameplay.Interfaces.IMausoleum" || iname.EndsWith(".IMausoleum", StringComparison.Ordinal))
                        {
                            hit = true;
                            break;
                        }
                    }
                }
                catch { }
            }
            sMausoleumTypeCache[type] = hit;
            return hit;
        }

        /// <summary>
        /// Widest scan: inventory lookup like the mausoleum scan, but on every live object and with
        /// only the structural walk, no generic method calls. The first owner, in query order,
        /// whose inventory holds a matching grave wins, and the detail names that owner's type.
        /// </summary>
        private static Urnstone TryFindRealUrnstoneInAnyInventory(ulong simId, out string detail)
        {
            detail = "";
            if (simId == 0UL) return null;
            try
            {
                GameObject[] objects = Queries.GetObjects<GameObject>();
                if (objects == null) return null;
                for (int i = 0; i < objects.Length; i++)
                {
                    GameObject obj = objects[i];
                    if (obj == null || obj.HasBeenDestroyed) continue;
                    object inventory = ReadHierarchyMember(obj, "Inventory", "InventoryComp", "mInventory", "mInventoryComp");
                    if (inventory == null)
                    {
                        try
                        {
                            IGameObject igo = obj as IGameObject;
                            if (igo != null) inventory = igo.Inventory;
                        }
                        catch { }
                    }
                    if (inventory == null) continue;
                    Urnstone found = FindMatchingUrnInValue(inventory, simId, 0);
                    if (found != null)
                    {
                        string owner = "";
                        try { owner = obj.GetType().FullName ?? ""; } catch { }
                        detail = "inventory owner: " + owner;
                        return found;
                    }
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL ANY_INVENTORY_SCAN", ex); }
            return null;
        }

        /// <summary>
        /// Searches in this order: a global Urnstone query, the FindGhostsGrave API, mausoleum
        /// inventories, any inventory, then the static LastGraveCreated. Each stage runs only if
        /// the earlier ones found nothing. The detail names the stage that succeeded. A missing
        /// description or an id of 0 stops the search at once.
        /// </summary>
        private static Urnstone FindRealUrnstoneForSim(SimDescription description, out string detail)
        {
            detail = "";
            if (description == null || description.SimDescriptionId == 0UL)
            {
                detail = "description missing";
                return null;
            }
            ulong simId = description.SimDescriptionId;

            try
            {
                // Covers graves that exist as world objects. Graves held in an inventory may not
                // show up here, which is why the inventory stages follow.
                Urnstone[] all = Queries.GetObjects<Urnstone>();
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Urnstone grave = all[i];
                        if (!RealUrnBelongsToSim(grave, simId)) continue;
                        detail = "global query";
                        return grave;
                    }
                }
            }
            catch (Exception ex) { LogException("REAL_BURIAL GLOBAL_URN_SCAN", ex); }

            string eaDetail;
            Urnstone viaApi = TryFindRealUrnstoneViaEaApi(description, out eaDetail);
            if (viaApi != null)
            {
                detail = eaDetail;
                return viaApi;
            }

            string mausoleumDetail;
            Urnstone inMausoleum = TryFindRealUrnstoneInMausoleumInventories(simId, out mausoleumDetail);
            if (inMausoleum != null)
            {
                detail = mausoleumDetail;
                return inMausoleum;
            }

            string invDetail;
            Urnstone inInventory = TryFindRealUrnstoneInAnyInventory(simId, out invDetail);
            if (inInventory != null)
            {
                detail = invDetail;
                return inInventory;
            }

            try
            {
                BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                Urnstone lastGrave = null;
                // LastGraveCreated is tried as a property first and then as a field. Either way it
                // is accepted only if it belongs to this sim, so another sim's recent grave is
                // ignored.
                PropertyInfo prop = typeof(Urnstone).GetProperty("LastGraveCreated", flags);
                if (prop != null && prop.CanRead)
                    lastGrave = prop.GetValue(null, null) as Urnstone;
                if (lastGrave == null)
                {
                    FieldInfo field = typeof(Urnstone).GetField("LastGraveCreated", flags);
                    if (field != null) lastGrave = field.GetValue(null) as Urnstone;
                }
                if (RealUrnBelongsToSim(lastGrave, simId))
                {
                    detail = "Urnstone.LastGraveCreated";
                    return lastGrave;
                }
            }
            catch { }

            detail = "родной Urnstone этого сима пока не найден";
            return null;
        }

        /// <summary>
        /// Runs every removal attempt in turn, without stopping after one succeeds. First
        /// ParentInventory.TryToRemove, then a parameterless RemoveFromInventory or ExitInventory
        /// on the grave, then a reflected removal on the parent's inventory. Returns whether any
        /// sign of a parent inventory was seen, not whether removal worked. The detail lists each
        /// step's result.
        /// </summary>
        private static bool TryRemoveRealUrnFromInventory(Urnstone grave, out string detail)
        {
            detail = "";
            if (grave == null) return false;
            List<string> steps = new List<string>();
            bool parentFound = false;

            try
            {
                object inInventory = ReadHierarchyMember(grave, "InInventory", "mInInventory");
                // InInventory being true is enough to report a parent, even if no removal below
                // succeeds.
                if (inInventory is bool && (bool)inInventory) parentFound = true;
            }
            catch { }
            try
            {
                Inventory ownerInv = Inventory.ParentInventory(grave);
                if (ownerInv != null)
                {
                    parentFound = true;
                    bool removed = ownerInv.TryToRemove(grave);
                    steps.Add("EA ParentInventory.TryToRemove=" + (removed ? "true" : "false"));
                }
            }
            catch (Exception ex) { steps.Add("EA ParentInventory=" + ex.GetType().Name); }

            try
            {
                Type t = grave.GetType();
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                string[] methodNames = { "RemoveFromInventory", "ExitInventory" };
                for (int m = 0; m < methodNames.Length; m++)
                {
                    // Only parameterless overloads are looked up. After the first one that invokes
                    // without throwing, the loop stops, whatever it returned.
                    MethodInfo method = t.GetMethod(methodNames[m], flags, null, Type.EmptyTypes, null);
                    if (method == null) continue;
                    try
                    {
                        object result = method.Invoke(grave, null);
                        steps.Add(methodNames[m] + "=" + (result == null ? "void" : SafeName(result.ToString())));
                        break;
                    }
                    catch (Exception ex) { steps.Add(methodNames[m] + "=" + ex.GetType().Name); }
                }
            }
            catch { }

            // The parent may be the owning object and not its inventory. When the parent exposes a
            // distinct inventory component, that component is used instead.
            object parent = ReadHierarchyMember(grave, "InventoryParent", "ParentInventory", "mInventoryParent", "inventoryOwner");
            if (parent != null)
            {
                object comp = ReadHierarchyMember(parent, "Inventory", "InventoryComp", "mInventory", "mInventoryComp");
                if (comp != null && !object.ReferenceEquals(comp, parent)) parent = comp;
            }
            if (parent != null)
            {
                parentFound = true;
                try
                {
                    MethodInfo[] methods = parent.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Names are tried in this priority order. For each name, the first overload
                    // with 1 to 4 parameters that can be filled is invoked, and a successful
                    // invoke ends the search.
                    string[] wanted = { "TryToRemove", "Remove", "RemoveByForce", "RemoveObject", "RemoveFromInventory" };
                    bool done = false;
                    for (int w = 0; w < wanted.Length && !done; w++)
                    {
                        for (int m = 0; m < methods.Length; m++)
                        {
                            MethodInfo method = methods[m];
                            if (method == null || method.Name != wanted[w]) continue;
                            ParameterInfo[] parameters = method.GetParameters();
                            if (parameters.Length < 1 || parameters.Length > 4) continue;
                            object[] args = new object[parameters.Length];
                            bool supported = true;
                            bool graveUsed = false;
                            for (int p = 0; p < parameters.Length; p++)
                            {
                                Type pt = parameters[p].ParameterType;
                                // The first parameter that can take the grave, or any GameObject,
                                // gets the grave, and only once. The other parameters must be bool
                                // (given true) or int (given 0).
                                if (!graveUsed && (pt.IsAssignableFrom(grave.GetType()) || pt.IsAssignableFrom(typeof(GameObject))))
                                {
                                    args[p] = grave;
                                    graveUsed = true;
                                    continue;
                                }
                                if (pt == typeof(bool)) args[p] = true;
                                else if (pt == typeof(int)) args[p] = 0;
                                else { supported = false; break; }
                            }
                            // Overloads that never received the grave are skipped, so nothing is
                            // removed blindly.
                            if (!supported || !graveUsed) continue;
                            try
                            {
                                object result = method.Invoke(parent, args);
                                steps.Add("inventory." + wanted[w] + "=" + (result == null ? "void" : SafeName(result.ToString())));
                                done = true;
                                break;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // The detail might read "EA
            // ParentInventory.TryToRemove=true;RemoveFromInventory=void;inInventoryAfter=False".
            // The last part shows whether the grave still reports being in an inventory.
            object after = ReadHierarchyMember(grave, "InInventory", "mInInventory");
            detail = string.Join(";", steps.ToArray()) + (after == null ? "" : ";inInventoryAfter=" + SafeName(after.ToString()));
            return parentFound;
        }

        /// <summary>
        /// Prefers the cemetery keeper's live instantiated sim. Otherwise it takes the first live
        /// sim, in query order, whose household is the active household. Returns null when neither
        /// exists.
        /// </summary>
        private static Sim GetRealBurialRoutingProbe()
        {
            try
            {
                SimDescription keeperDesc = FindCemeteryKeeperDescription();
                if (keeperDesc != null && keeperDesc.CreatedSim != null && !keeperDesc.CreatedSim.HasBeenDestroyed)
                    return keeperDesc.CreatedSim;
            }
            catch { }
            try
            {
                Household active = Household.ActiveHousehold;
                Sim[] sims = Queries.GetObjects<Sim>();
                if (active != null && sims != null)
                    for (int i = 0; i < sims.Length; i++)
                    {
                        Sim sim = sims[i];
                        if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null) continue;
                        Household h = null;
                        try { h = sim.SimDescription.Household; } catch { }
                        if (h == active) return sim;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks the saved sectors in the order returned and uses each sector's stored layout,
        /// without a rescan. Returns the first candidate not occupied by another grave. movingGrave
        /// is left out of the occupied set, so the slot it already stands on can be chosen again.
        /// </summary>
        private static bool TryFindFirstRealBurialSlot(Urnstone movingGrave, out int chosenSector, out Lot chosenLot, out Vector3 chosenPosition, out Vector3 chosenForward, out string detail)
        {
            chosenSector = 0;
            chosenLot = null;
            chosenPosition = Vector3.Zero;
            // The default facing is +Z, so the out value is usable even when no slot is found.
            chosenForward = new Vector3(0f, 0f, 1f);
            detail = "";

            List<int> sectors = GetSavedCemeterySectorNumbers();
            if (sectors.Count == 0)
            {
                detail = "Нет ни одного сохранённого сектора захоронений.";
                return false;
            }

            List<string> notes = new List<string>();
            for (int s = 0; s < sectors.Count; s++)
            {
                int sector = sectors[s];
                Lot lot;
                Vector3 forward;
                float spacing;
                List<Vector3> candidates;
                string layoutDetail;
                // A sector whose stored layout cannot be read is skipped with a note. The notes
                // are appended to the final detail.
                if (!TryGetCemeterySectorLayout(sector, out lot, out forward, out spacing, out candidates, out layoutDetail))
                {
                    notes.Add("sector " + sector.ToString(CultureInfo.InvariantCulture) + ": " + layoutDetail + " (пересохраните сектор)");
                    continue;
                }

                List<Vector3> occupied = new List<Vector3>();
                try
                {
                    Urnstone[] existing = lot.GetObjects<Urnstone>();
                    if (existing != null)
                        for (int e = 0; e < existing.Length; e++)
                        {
                            Urnstone u = existing[e];
                            // Excluding movingGrave by reference stops a grave that is being
                            // relocated from blocking its own position.
                            if (u == null || u.HasBeenDestroyed || object.ReferenceEquals(u, movingGrave)) continue;
                            occupied.Add(u.Position);
                        }
                }
                catch (Exception ex) { LogException("REAL_BURIAL OCCUPIED sector=" + sector, ex); }

                for (int c = 0; c < candidates.Count; c++)
                {
                    Vector3 pos = candidates[c];
                    // Unlike the test placement, this check uses only spacing and not the forward
                    // direction.
                    if (!IsBurialCandidateOccupied(pos, occupied, spacing))
                    {
                        Log("REAL_BURIAL SLOT_FREE sector=" + sector.ToString(CultureInfo.InvariantCulture)
                            + " candidateIndex=" + c.ToString(CultureInfo.InvariantCulture)
                            + " candidates=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                            + " occupiedObjects=" + occupied.Count.ToString(CultureInfo.InvariantCulture));
                        chosenSector = sector;
                        chosenLot = lot;
                        chosenPosition = pos;
                        chosenForward = forward;
                        detail = layoutDetail;
                        Log("REAL_BURIAL FAST_SLOT sector=" + sector.ToString(CultureInfo.InvariantCulture) + " candidates=" + candidates.Count.ToString(CultureInfo.InvariantCulture));
                        return true;
                    }
                }
                notes.Add("sector " + sector.ToString(CultureInfo.InvariantCulture) + ": нет свободного слота");
            }

            // Reached only when no sector gave a slot. The per-sector notes are joined with " | "
            // after the summary.
            detail = "Все сохранённые сектора заполнены, недоступны или не имеют быстрой сетки.";
            if (notes.Count > 0) detail += " " + string.Join(" | ", notes.ToArray());
            return false;
        }
    }
}
