/*
 * Manages a test funeral display, made of a coffin placed on a coffin table, and keeps grave
 * interaction menus in step with the season. It also provides small parsers for the compact
 * strings that store per-sim data. The display state lives in static fields.
 * ReplaceTestCoffinWithOpen reads the coffin, table and tier those fields hold, so they must be
 * set first; RemoveTestCoffin and DestroyTestCoffin reset all four. The table-slot, slot-position
 * and parenting helpers find game methods by name through reflection and log every failure instead
 * of throwing. Grave menu syncing scans each grave's interactions once into a bitmask, then adds
 * only what is missing. The store helpers read and rewrite ';'-separated strings keyed by sim id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Table of the current test display; read by ReplaceTestCoffinWithOpen and nulled by
        /// RemoveTestCoffin and DestroyTestCoffin.
        /// </summary>
        private static GameObject sTestCoffinTable;
        private static GameObject sTestCoffin;
        /// <summary>
        /// Tier used to pick the closed and open instance ids and the model number; 0 means no
        /// tier, and RemoveTestCoffin then reports model 0.
        /// </summary>
        private static int sTestCoffinTier;
        /// <summary>
        /// Cleared together with the other test display fields.
        /// </summary>
        private static object sTestTableSlot;
        /// <summary>
        /// Game tick after which the next grave-count log line may be written; starting at 0 lets
        /// the first sync log at once.
        /// </summary>
        private static long sGraveSyncLogAt;

        /// <summary>
        /// Finds the table's parameterless GetContainmentSlots through reflection, enumerates its
        /// slots and resolves each position with TryGetSlotPosition. The first positioned slot is
        /// kept unless a slot whose text contains "center" turns up. The out values are filled
        /// before the try, so they are defined on every return path, including the exception path.
        /// </summary>
        private static bool TryGetBestTableSlot(GameObject table, out object bestSlot, out Vector3 bestPosition, out string detail)
        {
            bestSlot = null;
            bestPosition = table.Position;
            detail = "no-slot";
            try
            {
                MethodInfo scan = null;
                // Non-public instance methods are searched too; the first parameterless method
                // with the name wins.
                foreach (MethodInfo method in table.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name == "GetContainmentSlots" && method.GetParameters().Length == 0) { scan = method; break; }
                }
                if (scan == null) { detail = "GetContainmentSlots missing"; return false; }
                object value = scan.Invoke(table, null);
                IEnumerable enumerable = value as IEnumerable;
                if (enumerable == null) { detail = "GetContainmentSlots returned non-enumerable"; return false; }

                int count = 0;
                object centerSlot = null;
                Vector3 bestCenter = table.Position;
                float sumX = 0, sumY = 0, sumZ = 0;
                foreach (object slot in enumerable)
                {
                    Vector3 position;
                    // A slot whose position cannot be resolved is skipped and not counted.
                    if (slot == null || !TryGetSlotPosition(table, slot, out position)) continue;
                    count++;
                    sumX += position.x; sumY += position.y; sumZ += position.z;
                    string text = slot.ToString() ?? "";
                    // The first positioned slot is taken as a fallback, and a slot naming "center"
                    // replaces it and ends the scan. Example: slots A (plain) and B ("…Center…")
                    // take A first, then B, with count=2 and detail
                    // "containment-slots=2;selected=B".
                    if (centerSlot == null || text.IndexOf("center", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        centerSlot = slot; bestCenter = position;
                        if (text.IndexOf("center", StringComparison.OrdinalIgnoreCase) >= 0) break;
                    }
                }
                if (count <= 0) { detail = "containment-slots=0"; return false; }
                if (centerSlot != null) { bestSlot = centerSlot; bestPosition = bestCenter; detail = "containment-slots=" + count.ToString(CultureInfo.InvariantCulture) + ";selected=" + SafeName(centerSlot.ToString()); return true; }
                bestPosition = new Vector3(sumX / count, sumY / count, sumZ / count);
                detail = "containment-slots=" + count.ToString(CultureInfo.InvariantCulture) + ";average-position";
                return true;
            }
            catch (Exception exception) { detail = exception.GetType().FullName + ": " + exception.Message; LogException("TABLE_SLOT_SCAN", exception); return false; }
        }

        /// <summary>
        /// Looks for a one-parameter GetSlotPosition on the table whose parameter type fits the
        /// slot, and returns the first result that is a Vector3. On any other outcome it returns
        /// false, leaving position at the table's own position.
        /// </summary>
        private static bool TryGetSlotPosition(GameObject table, object slot, out Vector3 position)
        {
            position = table.Position;
            if (table == null || slot == null) return false;
            try
            {
                foreach (MethodInfo method in table.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "GetSlotPosition") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 1) continue;
                    // Type compatibility is accepted in either direction, as a base or a derived
                    // type; an argument that still does not fit makes Invoke throw, which the
                    // outer catch logs.
                    if (!parameters[0].ParameterType.IsAssignableFrom(slot.GetType()) && !slot.GetType().IsAssignableFrom(parameters[0].ParameterType)) continue;
                    object result = method.Invoke(table, new object[] { slot });
                    // An overload whose result is not a Vector3 is passed over and the search
                    // continues.
                    if (result is Vector3) { position = (Vector3)result; return true; }
                }
            }
            catch (Exception exception)
            {
                LogException("TABLE_SLOT_POSITION", exception);
            }
            return false;
        }

        /// <summary>
        /// Finds a two-argument ParentToSlot on the child and calls it with (parent, slot). The
        /// first overload that returns without throwing counts as success, whatever it returns.
        /// Each call has its own try, so a throwing overload is logged and the next one is tried.
        /// </summary>
        private static bool TryParentObjectToSlot(GameObject child, GameObject parent, object slot, out string detail)
        {
            detail = "not-parented";
            if (child == null || parent == null || slot == null) return false;

            try
            {
                foreach (MethodInfo method in child.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != "ParentToSlot") continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 2) continue;
                    // The first parameter must accept the parent's type or be GameObject or a
                    // subclass of it; a mismatched subclass would throw at Invoke and be logged
                    // there.
                    if (!parameters[0].ParameterType.IsAssignableFrom(parent.GetType())
                        && !typeof(GameObject).IsAssignableFrom(parameters[0].ParameterType))
                    {
                        continue;
                    }
                    if (!parameters[1].ParameterType.IsAssignableFrom(slot.GetType())
                        && !slot.GetType().IsAssignableFrom(parameters[1].ParameterType))
                    {
                        continue;
                    }
                    try
                    {
                        object result = method.Invoke(child, new object[] { parent, slot });
                        // The detail records the exact overload used and its return value, for the
                        // log.
                        detail = "ParentToSlot:" + MethodSignature(method)
                            + ";result=" + (result == null ? "void/null" : result.ToString());
                        Log("SLOT_PARENT PASS " + SafeName(detail));
                        return true;
                    }
                    catch (Exception exception)
                    {
                        LogException("SLOT_PARENT INVOKE " + MethodSignature(method), exception);
                    }
                }
                // Reached both when no overload matched and when every candidate threw.
                detail = "ParentToSlot overload not matched";
                Log("SLOT_PARENT SKIP " + detail);
            }
            catch (Exception exception)
            {
                detail = exception.GetType().FullName + ": " + exception.Message;
                LogException("SLOT_PARENT", exception);
            }
            return false;
        }

        /// <summary>
        /// Swaps the closed test coffin for the open model of the same tier on the same table.
        /// Returns false with a user-facing message when the coffin or table is gone. If the open
        /// coffin cannot be created, the closed model is recreated as a rollback.
        /// </summary>
        internal static bool ReplaceTestCoffinWithOpen(out string detail)
        {
            detail = "";
            // Snapshot of the shared state before it is changed below.
            GameObject oldCoffin = sTestCoffin;
            GameObject table = sTestCoffinTable;
            int tier = sTestCoffinTier;
            if (oldCoffin == null || oldCoffin.HasBeenDestroyed)
            {
                detail = "Сначала выполните «Тест: поставить стол + выбранный гроб».";
                Log("COFFIN_STATE OPEN FAIL reason=no-closed-coffin");
                return false;
            }
            if (table == null || table.HasBeenDestroyed)
            {
                detail = "Coffin Table потерян.";
                Log("COFFIN_STATE OPEN FAIL reason=no-table");
                return false;
            }
            // Ids and model number are computed before the try, so the catch block can log them.
            ulong openInstance = OpenCoffinInstance(tier);
            ulong closedInstance = ClosedCoffinInstance(tier);
            int model = CoffinModelNumber(tier);
            try
            {
                oldCoffin.Destroy();
                // Cleared right after Destroy, so that if creation throws the field holds null
                // rather than a destroyed coffin.
                sTestCoffin = null;
                string openDetail;
                GameObject openCoffin = CreateCoffinOnTable(table, openInstance, out openDetail);
                if (openCoffin == null)
                {
                    string rollback;
                    // Rollback result, possibly null, becomes the tracked coffin; the rollback
                    // detail text is not reported.
                    GameObject restored = CreateCoffinOnTable(table, closedInstance, out rollback);
                    sTestCoffin = restored;
                    detail = "Открытый гроб не создан. " + openDetail;
                    Log("COFFIN_STATE OPEN FAIL tier=" + tier.ToString(CultureInfo.InvariantCulture) + " model=" + model.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(openDetail));
                    return false;
                }
                sTestCoffin = openCoffin;
                sTestCoffinTier = tier;
                detail = "Coffin #" + model.ToString(CultureInfo.InvariantCulture) + "; " + openDetail;
                // Instance ids are logged as 16-digit uppercase hex.
                Log("COFFIN_STATE PASS CLOSED_TO_OPEN tier=" + tier.ToString(CultureInfo.InvariantCulture) + " model=" + model.ToString(CultureInfo.InvariantCulture) + " closed=0x" + closedInstance.ToString("X16") + " open=0x" + openInstance.ToString("X16") + " table=0x" + CoffinTable.ToString("X16"));
                return true;
            }
            catch (Exception exception)
            {
                detail = exception.GetType().FullName + ": " + exception.Message;
                LogException("COFFIN_STATE CLOSED_TO_OPEN tier=" + tier.ToString(CultureInfo.InvariantCulture) + " model=" + model.ToString(CultureInfo.InvariantCulture), exception);
                return false;
            }
        }

        /// <summary>
        /// Destroys the test coffin and table if they are still alive, then clears all four test
        /// display fields even when both were already destroyed. Returns false with a message only
        /// when nothing alive was found.
        /// </summary>
        internal static bool RemoveTestCoffin(out string detail)
        {
            detail = "";
            bool removedAny = false;
            // Model is read before the tier is reset, so the result message can still name it;
            // with tier 0 the message falls back to "Coffin Table + coffin".
            int model = sTestCoffinTier > 0 ? CoffinModelNumber(sTestCoffinTier) : 0;
            try
            {
                if (sTestCoffin != null && !sTestCoffin.HasBeenDestroyed)
                {
                    sTestCoffin.Destroy();
                    removedAny = true;
                }
                if (sTestCoffinTable != null && !sTestCoffinTable.HasBeenDestroyed)
                {
                    sTestCoffinTable.Destroy();
                    removedAny = true;
                }
                sTestCoffin = null;
                sTestCoffinTable = null;
                sTestTableSlot = null;
                sTestCoffinTier = 0;
                if (!removedAny)
                {
                    detail = "Тестовая композиция не найдена.";
                    Log("FUNERAL_DISPLAY REMOVE FAIL reason=no-test-display");
                    return false;
                }
                detail = model > 0 ? "Coffin #" + model.ToString(CultureInfo.InvariantCulture) + " + Coffin Table" : "Coffin Table + coffin";
                Log("FUNERAL_DISPLAY PASS REMOVED model=" + model.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception exception)
            {
                detail = exception.GetType().FullName + ": " + exception.Message;
                LogException("FUNERAL_DISPLAY REMOVE", exception);
                return false;
            }
        }

        /// <summary>
        /// Silent cleanup variant: the fields are cleared before anything is destroyed. Coffin and
        /// table each get their own try, so a failure on the coffin still lets the table be
        /// destroyed. The cleanup line is logged only when something was held, with the reason
        /// passed through SafeName.
        /// </summary>
        private static void DestroyTestCoffin(string reason)
        {
            GameObject oldCoffin = sTestCoffin;
            GameObject oldTable = sTestCoffinTable;
            sTestCoffin = null;
            sTestCoffinTable = null;
            sTestTableSlot = null;
            sTestCoffinTier = 0;
            try
            {
                if (oldCoffin != null && !oldCoffin.HasBeenDestroyed)
                {
                    oldCoffin.Destroy();
                }
            }
            catch (Exception exception)
            {
                LogException("FUNERAL_DISPLAY CLEANUP_COFFIN reason=" + SafeName(reason), exception);
            }
            try
            {
                if (oldTable != null && !oldTable.HasBeenDestroyed)
                {
                    oldTable.Destroy();
                }
            }
            catch (Exception exception)
            {
                LogException("FUNERAL_DISPLAY CLEANUP_TABLE reason=" + SafeName(reason), exception);
            }
            if (oldCoffin != null || oldTable != null)
            {
                Log("FUNERAL_DISPLAY CLEANUP reason=" + SafeName(reason));
            }
        }

        /// <summary>
        /// Writes reflection details to the log: every ResourceKey constructor, static
        /// GlobalFunctions methods whose name contains "CreateObject", and resource-related members
        /// of three named types. It then logs the six coffin key constants and returns a short
        /// count summary. If an exception stops the scan, the summary still reports the counts
        /// reached so far.
        /// </summary>
        internal static string ApiDiagnostics()
        {
            int constructors = 0;
            int createMethods = 0;
            try
            {
                Log("API_DIAG BEGIN");
                foreach (ConstructorInfo c in typeof(ResourceKey).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    constructors++;
                    Log("API_DIAG RESOURCEKEY_CTOR " + MethodSignature(c));
                }
                foreach (MethodInfo m in typeof(GlobalFunctions).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name.IndexOf("CreateObject", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        createMethods++;
                        Log("API_DIAG GLOBALFUNCTIONS " + MethodSignature(m));
                    }
                }
                // The three types are looked up in the assembly that defines ResourceKey; a type
                // absent there is logged as missing and skipped.
                Assembly gameplayAssembly = typeof(ResourceKey).Assembly;
                string[] names = { "Sims3.SimIFace.ResourceUtils", "Sims3.SimIFace.ResourceManager", "Sims3.SimIFace.ResourceKey" };
                for (int i = 0; i < names.Length; i++)
                {
                    Type type = gameplayAssembly.GetType(names[i], false);
                    if (type == null)
                    {
                        Log("API_DIAG TYPE_MISSING " + names[i]);
                        continue;
                    }
                    MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                    for (int j = 0; j < methods.Length; j++)
                    {
                        string methodName = methods[j].Name;
                        // Keeps names containing "Resource" anywhere or starting with "Get",
                        // case-insensitive, so inherited members such as GetHashCode are listed as
                        // well.
                        if (methodName.IndexOf("Resource", StringComparison.OrdinalIgnoreCase) >= 0 || methodName.IndexOf("Get", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Log("API_DIAG " + names[i] + " " + MethodSignature(methods[j]));
                        }
                    }
                }
                Log("API_DIAG CC_KEYS coffin1Closed=0x" + Coffin1Closed.ToString("X16") + " coffin1Open=0x" + Coffin1Open.ToString("X16")
                    + " coffin2Closed=0x" + Coffin2Closed.ToString("X16") + " coffin2Open=0x" + Coffin2Open.ToString("X16")
                    + " coffin3Closed=0x" + Coffin3Closed.ToString("X16") + " coffin3Open=0x" + Coffin3Open.ToString("X16"));
                Log("API_DIAG END constructors=" + constructors + " createObjectMethods=" + createMethods);
            }
            catch (Exception exception)
            {
                LogException("API_DIAG", exception);
            }
            return "ResourceKey constructors: " + constructors.ToString(CultureInfo.InvariantCulture)
                + "\nCreateObject methods: " + createMethods.ToString(CultureInfo.InvariantCulture)
                + "\n\nПолные сигнатуры записаны в лог Afterlife.";
        }

        /// <summary>
        /// Builds "DeclaringType.Name(ParamType name, …) -&gt; ReturnType", omitting the return
        /// part for constructors. Example: a bool method Foo(int x) on N.T gives
        /// "N.T.Foo(System.Int32 x) -&gt; System.Boolean".
        /// </summary>
        private static string MethodSignature(MethodBase method)
        {
            if (method == null) return "null";
            string result = method.DeclaringType == null ? "" : method.DeclaringType.FullName + ".";
            result += method.Name + "(";
            ParameterInfo[] parameters = method.GetParameters();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i > 0) result += ", ";
                result += parameters[i].ParameterType.FullName + " " + parameters[i].Name;
            }
            result += ")";
            MethodInfo methodInfo = method as MethodInfo;
            if (methodInfo != null) result += " -> " + methodInfo.ReturnType.FullName;
            return result;
        }

        /// <summary>
        /// Tries each name in turn, first as a property without index parameters and then as a
        /// field, through CachedProperty and CachedField. It returns the first member found, even
        /// when its value is null. Exceptions are swallowed so the next name is tried, and null
        /// means nothing was found.
        /// </summary>
        private static object ReadMember(object obj, params string[] names)
        {
            if (obj == null || names == null) return null;
            Type type = obj.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    PropertyInfo property = CachedProperty(type, names[i], false);
                    if (property != null && property.GetIndexParameters().Length == 0) { return property.GetValue(obj, null); }
                }
                catch { }
                try
                {
                    FieldInfo field = CachedField(type, names[i], false);
                    if (field != null) { return field.GetValue(obj); }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Null or empty becomes "unknown"; CR and LF become spaces so the value stays on one log
        /// line, e.g. "a\r\nb" becomes "a  b".
        /// </summary>
        private static string SafeName(string text)
        {
            if (string.IsNullOrEmpty(text)) return "unknown";
            return text.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Gets all graves and logs their count at most once per game hour. In winter it removes
        /// winter grave decorations once; it then brings every grave's menu up to date for the
        /// season. The timing and profiling tokens are closed in the finally block, which also
        /// covers the early return when the query yields null.
        /// </summary>
        private static void SyncGraveDecorationInteractions()
        {
            long callbackTimingToken = Talsavel.Performance.AfterlifeCallbackTiming.Begin("SyncGraveDecorationInteractions");
            long profileToken = Talsavel.Performance.ProfileClient.Begin("Afterlife", "SyncGraveDecorationInteractions");
            try
            {
                try
                {
                    Urnstone[] graves = Queries.GetObjects<Urnstone>();
                    if (graves == null)
                    {
                        Log("GRAVE_DECOR INTERACTION_SYNC graves=null");
                        return;
                    }
                    // Throttle: at tick T the next log is allowed at T plus the tick count of one
                    // game hour.
                    if (SimClock.CurrentTicks >= sGraveSyncLogAt)
                    {
                        sGraveSyncLogAt = SimClock.CurrentTicks + SimClock.ConvertToTicks(1f, TimeUnit.Hours);
                        Log("GRAVE_DECOR INTERACTION_SYNC graves=" + graves.Length.ToString(CultureInfo.InvariantCulture));
                    }
                    bool winter = IsCurrentSeason("Winter");
                    if (winter)
                    {
                        // The cleanup runs once per winter; the flag is reset in any other season,
                        // so the next winter cleans again.
                        if (!sWinterGraveDecorCleanupDone)
                        {
                            int removedWinter = RemoveWinterGraveDecorations(graves);
                            sWinterGraveDecorCleanupDone = true;
                            Log("GRAVE_DECOR WINTER_CLEANUP removed=" + removedWinter.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                    else
                    {
                        sWinterGraveDecorCleanupDone = false;
                    }
                    for (int i = 0; i < graves.Length; i++)
                    {
                        // Outside winter the seasonal menu entries are offered; in winter only the
                        // non-seasonal ones are.
                        AddGraveDecorationInteractionsForSeason(graves[i], !winter);
                    }
                }
                catch (Exception exception)
                {
                    LogException("GRAVE_DECOR INTERACTION_SYNC", exception);
                }
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileToken);
                Talsavel.Performance.AfterlifeCallbackTiming.End(callbackTimingToken);
            }
        }

        /// <summary>
        /// Maps the runtime type of each menu definition to the bit 1 &lt;&lt; index, e.g. index 0
        /// to 1 and index 3 to 8. Two definitions of the same type would make Dictionary.Add throw.
        /// </summary>
        private static Dictionary<Type, uint> BuildGraveMenuBits()
        {
            Dictionary<Type, uint> result = new Dictionary<Type, uint>();
            for (int i = 0; i < sGraveMenuDefinitions.Length; i++)
            {
                result.Add(sGraveMenuDefinitions[i].GetType(), 1u << i);
            }
            return result;
        }

        private static void AddGraveDecorationInteractions(Urnstone grave)
        {
            // Season availability here comes from IsGraveDecorationSeasonAvailable rather than
            // from the winter check used by the periodic sync.
            AddGraveDecorationInteractionsForSeason(grave, IsGraveDecorationSeasonAvailable());
        }

        /// <summary>
        /// One pass over the grave's interactions builds a bitmask of the menu definitions already
        /// present and notes whether the coffin preview and the call-spirit interaction exist. The
        /// call-spirit interaction is then removed, the preview added if missing, and only absent
        /// menu entries added. If the scan throws, the grave is left unchanged.
        /// </summary>
        private static void AddGraveDecorationInteractionsForSeason(Urnstone grave, bool seasonal)
        {
            if (grave == null || grave.HasBeenDestroyed) return;
            uint present = 0;
            bool hasCoffin = false;
            bool hasRetiredCall = false;
            // Matching uses the exact runtime type of each singleton definition, not instance
            // identity.
            Type coffinType = CoffinDeceasedPreview.Singleton.GetType();
            Type callType = CallSpiritAtGraveInteraction.Singleton.GetType();
            try
            {
                foreach (InteractionObjectPair pair in grave.Interactions)
                {
                    if (pair == null || pair.InteractionDefinition == null) continue;
                    Type type = pair.InteractionDefinition.GetType();
                    if (type == coffinType) hasCoffin = true;
                    if (type == callType) hasRetiredCall = true;
                    uint bit;
                    if (sGraveMenuBits.TryGetValue(type, out bit)) present |= bit;
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_DECOR MENU_SCAN", exception);
                return;
            }
            if (hasRetiredCall)
            {
                try
                {
                    grave.RemoveInteractionByType(CallSpiritAtGraveInteraction.Singleton);
                }
                catch (Exception exception)
                {
                    LogException("GRAVE_DECOR RETIRED_CALL_REMOVE", exception);
                }
            }
            if (!hasCoffin)
            {
                AddGraveInteraction(grave, CoffinDeceasedPreview.Singleton);
            }
            // Non-seasonal mode starts at index 12, so entries 0–11 are only added in seasonal
            // mode; with 15 definitions it would add at most indexes 12–14. Entries already on the
            // grave are not removed here.
            for (int i = seasonal ? 0 : 12; i < sGraveMenuDefinitions.Length; i++)
            {
                // Uses the same index-to-bit layout as BuildGraveMenuBits; index 12, for example,
                // tests bit 4096.
                if ((present & (1 << i)) != 0) continue;
                AddGraveInteraction(grave, sGraveMenuDefinitions[i]);
            }
            // Vase definitions are not in the bitmask and rely on AddGraveInteraction's own
            // duplicate check.
            if (seasonal) foreach (InteractionDefinition vase1 in sGraveVase1Definitions) AddGraveInteraction(grave, vase1);
        }

        /// <summary>
        /// Adds a definition only if no existing interaction has the same runtime type, so repeated
        /// syncs never duplicate menu entries; each real add and each failure is logged.
        /// </summary>
        private static void AddGraveInteraction(Urnstone grave, InteractionDefinition definition)
        {
            if (grave == null || definition == null || grave.HasBeenDestroyed) return;
            try
            {
                foreach (InteractionObjectPair pair in grave.Interactions)
                {
                    if (pair != null && pair.InteractionDefinition != null && pair.InteractionDefinition.GetType() == definition.GetType())
                    {
                        return;
                    }
                }
                grave.AddInteraction(definition);
                Log("GRAVE_DECOR MENU_ADD PASS graveId=" + grave.ObjectId.ToString() + " interaction=" + definition.GetType().FullName);
            }
            catch (Exception exception)
            {
                LogException("GRAVE_DECOR MENU_ADD " + definition.GetType().FullName, exception);
            }
        }

        /// <summary>
        /// Returns the dead sim's description id for a grave, or 0 when the grave is gone, has no
        /// description or the read throws; the store helpers below treat 0 as "no sim" and ignore
        /// it.
        /// </summary>
        private static ulong GraveMemorySimId(Urnstone grave)
        {
            if (grave == null || grave.HasBeenDestroyed) return 0;
            try
            {
                SimDescription deceased = grave.DeadSimsDescription;
                if (deceased != null) return deceased.SimDescriptionId;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Store format is "id,value;id,value;". The value comes from the first entry that starts
        /// with "id,", and a missing or unparsable value gives 0. Example: "12,5;34,-2;" with id 34
        /// gives -2. The comma in the prefix keeps id 3 from matching "34,…".
        /// </summary>
        private static int ReadIntStore(string store, ulong simId)
        {
            if (simId == 0 || string.IsNullOrEmpty(store)) return 0;
            string prefix = simId.ToString(CultureInfo.InvariantCulture) + ",";
            string[] parts = store.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (!parts[i].StartsWith(prefix, StringComparison.Ordinal)) continue;
                int value;
                return int.TryParse(parts[i].Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds the store, replacing every entry for the id with the new value or appending one
        /// if none exists. Empty segments are dropped and each entry ends with ';'. Example:
        /// "12,5;;34,1" with 34→7 gives "12,5;34,7;", and "12,5;" with 56→3 gives "12,5;56,3;". Id
        /// 0 returns the store unchanged, with null as "".
        /// </summary>
        private static string WriteIntStore(string store, ulong simId, int value)
        {
            if (simId == 0) return store ?? "";
            string prefix = simId.ToString(CultureInfo.InvariantCulture) + ",";
            string[] parts = (store ?? "").Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            bool found = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    result.Append(prefix); result.Append(value.ToString(CultureInfo.InvariantCulture)); result.Append(';'); found = true;
                }
                else
                {
                    result.Append(parts[i]); result.Append(';');
                }
            }
            if (!found) { result.Append(prefix); result.Append(value.ToString(CultureInfo.InvariantCulture)); result.Append(';'); }
            return result.ToString();
        }

        /// <summary>
        /// Same "id,value;" format as ReadIntStore but for ulong values; a missing, negative or
        /// unparsable value gives 0.
        /// </summary>
        private static ulong ReadUlongStore(string store, ulong simId)
        {
            if (simId == 0 || string.IsNullOrEmpty(store)) return 0;
            string prefix = simId.ToString(CultureInfo.InvariantCulture) + ",";
            string[] parts = store.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (!parts[i].StartsWith(prefix, StringComparison.Ordinal)) continue;
                ulong value;
                return ulong.TryParse(parts[i].Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
            }
            return 0;
        }

        /// <summary>
        /// Same rewrite as WriteIntStore for ulong values, with the same handling of id 0 and empty
        /// segments.
        /// </summary>
        private static string WriteUlongStore(string store, ulong simId, ulong value)
        {
            if (simId == 0) return store ?? "";
            string prefix = simId.ToString(CultureInfo.InvariantCulture) + ",";
            string[] parts = (store ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            bool found = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    result.Append(prefix); result.Append(value.ToString(CultureInfo.InvariantCulture)); result.Append(';'); found = true;
                }
                else
                {
                    result.Append(parts[i]); result.Append(';');
                }
            }
            if (!found) { result.Append(prefix); result.Append(value.ToString(CultureInfo.InvariantCulture)); result.Append(';'); }
            return result.ToString();
        }

        /// <summary>
        /// Store here is a plain id list such as "5;9;"; entries that do not parse as ulong are
        /// ignored, and id 0 is never reported present.
        /// </summary>
        private static bool StoreContainsId(string store, ulong simId)
        {
            if (simId == 0 || string.IsNullOrEmpty(store)) return false;
            string[] parts = store.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                ulong value;
                if (ulong.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value == simId) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the id when present is true and it is absent, or removes every occurrence when
        /// present is false. Unparsable entries are dropped and numbers are re-rendered, so "007"
        /// becomes "7". Example: "5;x;9;" with 9 and false gives "5;".
        /// </summary>
        private static string SetIdInStore(string store, ulong simId, bool present)
        {
            if (simId == 0) return store ?? "";
            string[] parts = (store ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            bool found = false;
            for (int i = 0; i < parts.Length; i++)
            {
                ulong value;
                if (!ulong.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) continue;
                if (value == simId)
                {
                    found = true;
                    if (!present) continue;
                }
                result.Append(value.ToString(CultureInfo.InvariantCulture)); result.Append(';');
            }
            if (present && !found) { result.Append(simId.ToString(CultureInfo.InvariantCulture)); result.Append(';'); }
            return result.ToString();
        }

        private static bool IsAfterlifeFamilyHousehold(Household family)
        {
            // True only for a real household: non-null, with a nonzero id, not the NPC household
            // and not special.
            return family != null && family.HouseholdId != 0 && family != Household.NpcHousehold && !family.IsSpecialHousehold;
        }

        /// <summary>
        /// Row format is "subject,family,home,frozen,member…", with at least five fields, so at
        /// least one member. The subject must equal the requested one and be nonzero, and frozen
        /// must be exactly "0" or "1". An unparsable or zero member rejects the whole row. Example:
        /// "10,20,30,1,10,11,11" gives Subject 10, Family 20, Home 30, Frozen true, Members [10,
        /// 11], with the duplicate dropped.
        /// </summary>
        private static ActualHouseholdMembership ParseActualMembership(string row, ulong subject)
        {
            string[] parts = row.Split(new char[] { ',' });
            ulong parsedSubject;
            ulong family;
            ulong home;
            if (parts.Length < 5
                || !ulong.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedSubject)
                || parsedSubject != subject
                || parsedSubject == 0
                || !ulong.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out family)
                || !ulong.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out home)
                || (parts[3] != "0" && parts[3] != "1"))
            {
                return null;
            }
            ActualHouseholdMembership result = new ActualHouseholdMembership();
            result.Subject = parsedSubject;
            result.Family = family;
            result.Home = home;
            result.Frozen = parts[3] == "1";
            for (int index = 4; index < parts.Length; index++)
            {
                ulong member;
                if (!ulong.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out member) || member == 0)
                {
                    return null;
                }
                if (!result.Members.Contains(member)) result.Members.Add(member);
            }
            return result;
        }

        /// <summary>
        /// Splits the membership store on ';' and returns the first row that parses for the
        /// subject, or null; a null store counts as empty, and empty rows fail the five-field
        /// check.
        /// </summary>
        private static ActualHouseholdMembership ReadActualMembership(ulong subject)
        {
            string store = sAfterlifeActualMembershipStore ?? "";
            string[] rows = store.Split(new char[] { ';' });
            for (int index = 0; index < rows.Length; index++)
            {
                string row = rows[index];
                ActualHouseholdMembership parsed = ParseActualMembership(row, subject);
                if (parsed != null) return parsed;
            }
            return null;
        }
    }
}
