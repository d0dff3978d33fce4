/*
 * Keeps ceremony family members held on their assigned seats, plays timed seated grief animations
 * on them once the ceremony has started, and writes diagnostic log lines along the way.
 * CanQueueCeremonySeatHold, IsCeremonySeatHoldPostureValid and ShouldCeremonySeatHold all read the
 * same shared state: the gather flag, the released sim id, the family id set and the per-sim seat
 * map, all keyed by SimDescriptionId. EnforceCeremonySeatHold applies the hold by locking the sim
 * and cancelling phone interactions. TryCeremonySeatedGrief first arms a per-sim timer and only
 * plays the animation sequence on a later call, once that time has passed. DumpCeremonyTypeInfo
 * logs a one-time reflection dump of the sit definition, sit instance, posture, seat and SitData
 * types.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Miscellaneous;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Situations;
using Sims3.Gameplay.Utilities;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Of the four flags here, only this one has the PersistableStatic attribute. It gates
        /// TryCeremonySeatedGrief, and CeremonyHasActuallyStarted reports it.
        /// </summary>
        [PersistableStatic]
        private static bool sCeremonyStarted;
        /// <summary>
        /// While false, CanQueueCeremonySeatHold and ShouldCeremonySeatHold return false for every
        /// sim, so no seat hold is granted.
        /// </summary>
        private static bool sCeremonyFamilyGatherStarted;
        /// <summary>
        /// A sim with this id is refused a seat hold even if it is in the family id set. The
        /// default of 0 never matches, because an id of 0 is rejected before this comparison.
        /// </summary>
        private static ulong sCeremonyScriptReleasedSimId;
        /// <summary>
        /// One-shot latch so the reflection dump runs at most once while this static holds true.
        /// </summary>
        private static bool sCeremonyTypeDumpDone;

        /// <summary>
        /// Logs the type structure of the seat's sit definition, a sit instance built from it, the
        /// sim's current posture, the seat and any SitData parameter type. Each section has its own
        /// null checks and logs "type=null" when there is nothing to inspect.
        /// </summary>
        private static void DumpCeremonyTypeInfo(Sim sim, GameObject seat)
        {
            // Returning on null arguments leaves the latch unset, so a later call with a real sim
            // and seat can still produce the dump.
            if (sCeremonyTypeDumpDone || sim == null || seat == null) return;
            // The latch is set before any reflection runs, so a dump that throws part way through
            // is not tried again.
            sCeremonyTypeDumpDone = true;
            try
            {
                InteractionDefinition definition = FindSitDefinitionOnSeat(seat);
                if (definition != null)
                {
                    Type defType = definition.GetType();
                    Log("CEREMONY_DUMP SIT_DEF type=" + SafeName(defType.FullName)
                        + " sealed=" + (defType.IsSealed ? "1" : "0"));
                    // Walks from the definition's own type up the base chain, stopping before
                    // object, so the first line repeats the concrete type already logged above.
                    for (Type t = defType; t != null && t != typeof(object); t = t.BaseType)
                    {
                        Log("CEREMONY_DUMP SIT_DEF base=" + SafeName(t.FullName)
                            + " sealed=" + (t.IsSealed ? "1" : "0"));
                        // Generic base types also log their type arguments, one line per argument.
                        if (t.IsGenericType)
                        {
                            Type[] genericArgs = t.GetGenericArguments();
                            if (genericArgs != null)
                            {
                                for (int ga = 0; ga < genericArgs.Length; ga++)
                                {
                                    Type arg = genericArgs[ga];
                                    Log("CEREMONY_DUMP SIT_DEF generic_arg=" + (arg == null ? "null" : SafeName(arg.FullName)));
                                }
                            }
                        }
                    }

                    // A separate try means a failure while creating or inspecting the instance
                    // loses only this section; the posture, seat and SitData sections still run.
                    try
                    {
                        // The instance is built only so its runtime type can be inspected; this
                        // method never adds it to the sim's queue.
                        InteractionInstance instance = definition.CreateInstance(
                            seat,
                            sim,
                            new InteractionPriority(InteractionPriorityLevel.UserDirected),
                            false,
                            true);
                        if (instance != null)
                        {
                            Type t = instance.GetType();
                            Log("CEREMONY_DEEP SIT_INSTANCE type=" + SafeName(t.FullName)
                                + " sealed=" + (t.IsSealed ? "1" : "0")
                                + " assembly=" + SafeName(t.Assembly.GetName().Name));

                            for (Type cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                            {
                                Log("CEREMONY_DEEP SIT_INSTANCE base=" + SafeName(cur.FullName)
                                    + " sealed=" + (cur.IsSealed ? "1" : "0"));
                            }

                            // DeclaredOnly limits results to members declared on the concrete type
                            // itself. Static and Instance are both set, so static members are
                            // listed as well.
                            BindingFlags keyFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                            ConstructorInfo[] ctors = t.GetConstructors(keyFlags);
                            if (ctors != null)
                            {
                                for (int ci = 0; ci < ctors.Length; ci++)
                                {
                                    ConstructorInfo ctor = ctors[ci];
                                    if (ctor == null) continue;
                                    string sig = "";
                                    ParameterInfo[] ps = ctor.GetParameters();
                                    if (ps != null)
                                    {
                                        for (int pi = 0; pi < ps.Length; pi++)
                                        {
                                            // The signature is a comma-joined list of full
                                            // parameter type names, for example
                                            // "System.Int32,System.String" for two parameters,
                                            // with "?" for any parameter that lacks a type.
                                            if (pi > 0) sig += ",";
                                            Type pt = ps[pi] == null ? null : ps[pi].ParameterType;
                                            sig += pt == null ? "?" : SafeName(pt.FullName);
                                        }
                                    }
                                    // Visibility is tested in the order public, protected,
                                    // internal, private. "other" catches what matches none of
                                    // these, such as protected internal.
                                    Log("CEREMONY_DEEP SIT_INSTANCE ctor=(" + sig + ") visibility="
                                        + (ctor.IsPublic ? "public" : ctor.IsFamily ? "protected" : ctor.IsAssembly ? "internal" : ctor.IsPrivate ? "private" : "other"));
                                }
                            }

                            MethodInfo[] methods = t.GetMethods(keyFlags);
                            if (methods != null)
                            {
                                for (int mi = 0; mi < methods.Length; mi++)
                                {
                                    MethodInfo method = methods[mi];
                                    if (method == null) continue;
                                    string sig = "";
                                    ParameterInfo[] ps = method.GetParameters();
                                    if (ps != null)
                                    {
                                        for (int pi = 0; pi < ps.Length; pi++)
                                        {
                                            if (pi > 0) sig += ",";
                                            Type pt = ps[pi] == null ? null : ps[pi].ParameterType;
                                            sig += pt == null ? "?" : SafeName(pt.FullName);
                                            // Out parameters get ":out" appended after their type
                                            // name, so they can be told apart from plain by-ref
                                            // parameters.
                                            if (ps[pi] != null && ps[pi].IsOut) sig += ":out";
                                        }
                                    }
                                    Log("CEREMONY_DEEP SIT_INSTANCE method=" + SafeName(method.Name) + "(" + sig + ") return="
                                        + (method.ReturnType == null ? "?" : SafeName(method.ReturnType.FullName))
                                        + " visibility=" + (method.IsPublic ? "public" : method.IsFamily ? "protected" : method.IsAssembly ? "internal" : method.IsPrivate ? "private" : "other"));
                                }
                            }

                            FieldInfo[] fields = t.GetFields(keyFlags);
                            if (fields != null)
                            {
                                for (int fi = 0; fi < fields.Length; fi++)
                                {
                                    FieldInfo field = fields[fi];
                                    if (field == null) continue;
                                    Log("CEREMONY_DEEP SIT_INSTANCE field=" + SafeName(field.Name)
                                        + " type=" + (field.FieldType == null ? "?" : SafeName(field.FieldType.FullName)));
                                }
                            }
                        }
                        else
                        {
                            Log("CEREMONY_DEEP SIT_INSTANCE type=null");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException("CEREMONY_DEEP SIT_INSTANCE", ex);
                    }
                }
                else
                {
                    Log("CEREMONY_DUMP SIT_DEF type=null");
                }

                // The posture section runs whether or not a sit definition was found.
                if (sim.Posture != null)
                {
                    Type postureType = sim.Posture.GetType();
                    Log("CEREMONY_DUMP POSTURE type=" + SafeName(postureType.FullName));
                    Log("CEREMONY_DEEP POSTURE sealed=" + (postureType.IsSealed ? "1" : "0")
                        + " assembly=" + SafeName(postureType.Assembly.GetName().Name));

                    for (Type cur = postureType; cur != null && cur != typeof(object); cur = cur.BaseType)
                    {
                        Log("CEREMONY_DEEP POSTURE base=" + SafeName(cur.FullName)
                            + " sealed=" + (cur.IsSealed ? "1" : "0"));
                    }

                    BindingFlags postureFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                    ConstructorInfo[] ctors = postureType.GetConstructors(postureFlags);
                    if (ctors != null)
                    {
                        for (int ci = 0; ci < ctors.Length; ci++)
                        {
                            ConstructorInfo ctor = ctors[ci];
                            if (ctor == null) continue;
                            string sig = "";
                            ParameterInfo[] ps = ctor.GetParameters();
                            if (ps != null)
                            {
                                for (int pi = 0; pi < ps.Length; pi++)
                                {
                                    if (pi > 0) sig += ",";
                                    Type pt = ps[pi] == null ? null : ps[pi].ParameterType;
                                    sig += pt == null ? "?" : SafeName(pt.FullName);
                                }
                            }
                            Log("CEREMONY_DEEP POSTURE ctor=(" + sig + ") visibility="
                                + (ctor.IsPublic ? "public" : ctor.IsFamily ? "protected" : ctor.IsAssembly ? "internal" : ctor.IsPrivate ? "private" : "other"));
                        }
                    }

                    FieldInfo[] fields = postureType.GetFields(postureFlags);
                    if (fields != null)
                    {
                        for (int fi = 0; fi < fields.Length; fi++)
                        {
                            FieldInfo field = fields[fi];
                            if (field == null) continue;
                            Log("CEREMONY_DEEP POSTURE field=" + SafeName(field.Name)
                                + " type=" + (field.FieldType == null ? "?" : SafeName(field.FieldType.FullName)));
                        }
                    }

                    MethodInfo[] methods = postureType.GetMethods(postureFlags);
                    if (methods != null)
                    {
                        for (int mi = 0; mi < methods.Length; mi++)
                        {
                            MethodInfo method = methods[mi];
                            if (method == null) continue;
                            string sig = "";
                            ParameterInfo[] ps = method.GetParameters();
                            if (ps != null)
                            {
                                for (int pi = 0; pi < ps.Length; pi++)
                                {
                                    if (pi > 0) sig += ",";
                                    Type pt = ps[pi] == null ? null : ps[pi].ParameterType;
                                    // Method lines in this section use the short type name (Name)
                                    // rather than FullName and carry the CEREMONY_DUMP tag, unlike
                                    // the constructor and field lines above.
                                    sig += pt == null ? "?" : SafeName(pt.Name);
                                }
                            }
                            Log("CEREMONY_DUMP POSTURE method=" + SafeName(method.Name) + "(" + sig + ")");
                        }
                    }

                    PropertyInfo[] props = postureType.GetProperties(postureFlags);
                    if (props != null)
                    {
                        for (int pi = 0; pi < props.Length; pi++)
                        {
                            PropertyInfo prop = props[pi];
                            if (prop == null) continue;
                            Log("CEREMONY_DUMP POSTURE prop=" + SafeName(prop.Name)
                                + " type=" + (prop.PropertyType == null ? "?" : SafeName(prop.PropertyType.FullName)));
                        }
                    }
                }
                else
                {
                    Log("CEREMONY_DUMP POSTURE type=null");
                }

                Type seatType = seat.GetType();
                Log("CEREMONY_DUMP SEAT type=" + SafeName(seatType.FullName)
                    + " sealed=" + (seatType.IsSealed ? "1" : "0"));
                // Without DeclaredOnly, the seat's method list includes inherited public and
                // protected instance methods, but private methods declared on base classes do not
                // appear.
                BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                MethodInfo[] seatMethods = seatType.GetMethods(flags);
                // Stays null unless a RouteToForSitting parameter type has "SitData" in its name;
                // it drives the final SitData section.
                Type sitDataType = null;
                if (seatMethods != null)
                {
                    for (int i = 0; i < seatMethods.Length; i++)
                    {
                        MethodInfo m = seatMethods[i];
                        if (m == null) continue;
                        string n = m.Name ?? "";
                        // These four exact names get a detailed line with return type, declaring
                        // type and visibility. A name such as RouteToForSitting also contains
                        // "Route" and "Sit", so the substring filter below logs it a second time.
                        if (n == "RouteToForSitting" || n == "StateMachineEnterAndSit" || n == "GetSitStateName" || n == "GetSitAngleTransition")
                        {
                            string sig = "";
                            ParameterInfo[] ps = m.GetParameters();
                            if (ps != null)
                            {
                                for (int pi = 0; pi < ps.Length; pi++)
                                {
                                    if (pi > 0) sig += ",";
                                    ParameterInfo p = ps[pi];
                                    Type pt = p == null ? null : p.ParameterType;
                                    sig += pt == null ? "?" : SafeName(pt.FullName);
                                    if (p != null && p.IsOut) sig += ":out";
                                    // Only RouteToForSitting parameters are searched. By-ref
                                    // parameters are unwrapped to their element type, a
                                    // case-insensitive "SitData" match is kept, and if several
                                    // overloads match, the last one seen wins.
                                    if (n == "RouteToForSitting" && pt != null)
                                    {
                                        Type elem = pt.IsByRef ? pt.GetElementType() : pt;
                                        if (elem != null && elem.Name.IndexOf("SitData", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            sitDataType = elem;
                                        }
                                    }
                                }
                            }
                            Log("CEREMONY_DEEP SEAT_KEY method=" + SafeName(n) + "(" + sig + ") return="
                                + (m.ReturnType == null ? "?" : SafeName(m.ReturnType.FullName))
                                + " declaring=" + (m.DeclaringType == null ? "?" : SafeName(m.DeclaringType.FullName))
                                + " visibility=" + (m.IsPublic ? "public" : m.IsFamily ? "protected" : m.IsAssembly ? "internal" : m.IsPrivate ? "private" : "other"));
                        }
                        // A broad case-insensitive substring filter. "Use" and "Sit" also match
                        // many unrelated names, so this list can be long.
                        if (n.IndexOf("Slot", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Sit", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Posture", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Seat", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Route", StringComparison.OrdinalIgnoreCase) >= 0
                            || n.IndexOf("Use", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string sig = "";
                            ParameterInfo[] ps = m.GetParameters();
                            if (ps != null)
                            {
                                for (int pi = 0; pi < ps.Length; pi++)
                                {
                                    if (pi > 0) sig += ",";
                                    // Unlike the detailed line above, this shorter line uses short
                                    // type names and does not mark out parameters.
                                    sig += ps[pi] == null || ps[pi].ParameterType == null ? "?" : SafeName(ps[pi].ParameterType.Name);
                                }
                            }
                            Log("CEREMONY_DUMP SEAT method=" + SafeName(n) + "(" + sig + ")");
                        }
                    }
                }

                // The SitData section is inspected only when one was found, inside its own try so
                // a reflection failure here is logged separately from the outer dump.
                if (sitDataType != null)
                {
                    try
                    {
                        Type sitDataActualType = sitDataType;
                        Log("CEREMONY_DEEP SIT_DATA type=" + SafeName(sitDataActualType.FullName)
                            + " sealed=" + (sitDataActualType.IsSealed ? "1" : "0")
                            + " assembly=" + SafeName(sitDataActualType.Assembly.GetName().Name));

                        BindingFlags sitDataFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                        ConstructorInfo[] ctors = sitDataActualType.GetConstructors(sitDataFlags);
                        if (ctors != null)
                        {
                            for (int ci = 0; ci < ctors.Length; ci++)
                            {
                                ConstructorInfo ctor = ctors[ci];
                                if (ctor == null) continue;
                                string sig = "";
                                ParameterInfo[] ps = ctor.GetParameters();
                                if (ps != null)
                                {
                                    for (int pi = 0; pi < ps.Length; pi++)
                                    {
                                        if (pi > 0) sig += ",";
                                        Type pt = ps[pi] == null ? null : ps[pi].ParameterType;
                                        sig += pt == null ? "?" : SafeName(pt.FullName);
                                    }
                                }
                                Log("CEREMONY_DEEP SIT_DATA ctor=(" + sig + ") visibility="
                                    + (ctor.IsPublic ? "public" : ctor.IsFamily ? "protected" : ctor.IsAssembly ? "internal" : ctor.IsPrivate ? "private" : "other"));
                            }
                        }

                        FieldInfo[] fields = sitDataActualType.GetFields(sitDataFlags);
                        if (fields != null)
                        {
                            for (int fi = 0; fi < fields.Length; fi++)
                            {
                                FieldInfo field = fields[fi];
                                if (field == null) continue;
                                Log("CEREMONY_DEEP SIT_DATA field=" + SafeName(field.Name)
                                    + " type=" + (field.FieldType == null ? "?" : SafeName(field.FieldType.FullName)));
                            }
                        }

                        PropertyInfo[] props = sitDataActualType.GetProperties(sitDataFlags);
                        if (props != null)
                        {
                            for (int pi = 0; pi < props.Length; pi++)
                            {
                                PropertyInfo prop = props[pi];
                                if (prop == null) continue;
                                Log("CEREMONY_DEEP SIT_DATA prop=" + SafeName(prop.Name)
                                    + " type=" + (prop.PropertyType == null ? "?" : SafeName(prop.PropertyType.FullName)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException("CEREMONY_DEEP SIT_DATA", ex);
                    }
                }
                else
                {
                    Log("CEREMONY_DEEP SIT_DATA type=null");
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_DUMP", ex);
            }
        }

        /// <summary>
        /// Builds a one-line description of the sim's posture for log lines, for example "posture=T
        /// containerType=U containerId=N". It returns "not-gameobject" when the container is not a
        /// GameObject, and turns any exception into "posture-error=TypeName", so callers can join
        /// it into log text without their own try.
        /// </summary>
        internal static string CeremonyPostureDiagnostic(Sim sim)
        {
            if (sim == null) return "sim=null";
            try
            {
                if (sim.Posture == null) return "posture=null";
                if (sim.Posture.Container == null)
                {
                    return "posture=" + SafeName(sim.Posture.GetType().FullName) + " container=null";
                }
                GameObject container = sim.Posture.Container as GameObject;
                return "posture=" + SafeName(sim.Posture.GetType().FullName)
                    + " containerType=" + SafeName(sim.Posture.Container.GetType().FullName)
                    + " containerId=" + (container == null ? "not-gameobject" : container.ObjectId.ToString());
            }
            catch (Exception ex)
            {
                return "posture-error=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// True only when the gather has started, the sim and seat exist and are not destroyed, the
        /// sim is of family age, its id is non-zero, it is not the released sim, it is in the
        /// family set, and its assigned seat is this exact object. The test is reference equality,
        /// so another seat object at the same spot fails.
        /// </summary>
        internal static bool CanQueueCeremonySeatHold(Sim sim, GameObject seat)
        {
            if (!sCeremonyFamilyGatherStarted || sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || !IsCeremonyFamilyAge(sim.SimDescription) || seat == null || seat.HasBeenDestroyed)
            {
                return false;
            }
            ulong simId = sim.SimDescription.SimDescriptionId;
            if (simId == 0UL || simId == sCeremonyScriptReleasedSimId || !sCeremonyFamilyIds.Contains(simId))
            {
                return false;
            }
            GameObject assignedSeat = null;
            if (!sCeremonyFamilySeats.TryGetValue(simId, out assignedSeat) || assignedSeat == null || assignedSeat.HasBeenDestroyed)
            {
                return false;
            }
            return object.ReferenceEquals(assignedSeat, seat);
        }

        /// <summary>
        /// Adds the seated test on top of CanQueueCeremonySeatHold. The cheaper eligibility checks
        /// run first, so IsCeremonyFamilySeatedOn is reached only for eligible sims on their own
        /// seat.
        /// </summary>
        internal static bool IsCeremonySeatHoldPostureValid(Sim sim, GameObject seat)
        {
            if (!CanQueueCeremonySeatHold(sim, seat))
            {
                return false;
            }
            return IsCeremonyFamilySeatedOn(sim, seat);
        }

        internal static void LogCeremonySeatHoldTest(Sim sim, GameObject seat, bool result)
        {
            // A null sim or description is logged as simId 0 rather than throwing.
            ulong simId = sim == null || sim.SimDescription == null ? 0UL : sim.SimDescription.SimDescriptionId;
            Log("CEREMONY_HOLD TEST simId=" + simId.ToString(CultureInfo.InvariantCulture)
                + " result=" + (result ? "1" : "0")
                + " target=" + (seat == null ? "null" : seat.ObjectId.ToString())
                + " " + CeremonyPostureDiagnostic(sim));
        }

        /// <summary>
        /// Like CanQueueCeremonySeatHold without the age check, except the seat comes from the
        /// sim's own entry in the seat map. It returns true only while the sim is actually seated
        /// there.
        /// </summary>
        internal static bool ShouldCeremonySeatHold(Sim sim)
        {
            if (!sCeremonyFamilyGatherStarted || sim == null || sim.HasBeenDestroyed || sim.SimDescription == null)
            {
                return false;
            }
            ulong simId = sim.SimDescription.SimDescriptionId;
            if (simId == 0UL || simId == sCeremonyScriptReleasedSimId || !sCeremonyFamilyIds.Contains(simId))
            {
                return false;
            }
            GameObject seat = null;
            if (!sCeremonyFamilySeats.TryGetValue(simId, out seat) || seat == null || seat.HasBeenDestroyed)
            {
                return false;
            }
            return IsCeremonyFamilySeatedOn(sim, seat);
        }

        internal static bool CeremonyHasActuallyStarted()
        {
            return sCeremonyStarted;
        }

        /// <summary>
        /// Applies the hold with no eligibility check of its own; callers decide whether the sim
        /// should be held. The sim is locked first, then its phone interactions are cancelled, and
        /// a null or destroyed sim is ignored.
        /// </summary>
        internal static void EnforceCeremonySeatHold(Sim sim)
        {
            if (sim == null || sim.HasBeenDestroyed)
            {
                return;
            }
            LockCeremonyFamilyMember(sim);
            CancelCeremonyPhoneInteractions(sim);
        }

        internal static void LogCeremonySeatHold(string stage, Sim sim, string detail)
        {
            // A null stage or detail passes through SafeName; a missing sim logs as id 0.
            ulong simId = sim == null || sim.SimDescription == null ? 0UL : sim.SimDescription.SimDescriptionId;
            Log("CEREMONY_HOLD " + SafeName(stage) + " simId=" + simId.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeName(detail));
        }

        /// <summary>
        /// Picks one of four sitting cry loops from (simId + count) mod 4, so each sim starts at a
        /// different loop and steps through all four in turn. For example, simId 10 with count 0
        /// gives 2 (wail), count 1 gives 3 (whimper) and count 2 gives 0 (sob).
        /// </summary>
        internal static string CeremonySeatHoldGriefAnimation(Sim sim, int count)
        {
            ulong simId = sim == null || sim.SimDescription == null ? 0UL : sim.SimDescription.SimDescriptionId;
            int index = (int)((simId + (ulong)count) % 4UL);
            if (index == 1) return "a-react-sad-loopsnuffle-sitting";
            if (index == 2) return "a-react-cry-loopwail-sitting";
            if (index == 3) return "a-react-pining-loopwhimper-sitting";
            return "a-react-cry-loopsob-sitting";
        }

        /// <summary>
        /// Uses the same (simId + count) mod 4 index as the animation choice and returns 3 to 6
        /// minutes. For example, simId 10 with count 1 gives 11 mod 4 = 3, which means 6 minutes.
        /// </summary>
        internal static int CeremonySeatHoldNextGriefMinutes(Sim sim, int count)
        {
            ulong simId = sim == null || sim.SimDescription == null ? 0UL : sim.SimDescription.SimDescriptionId;
            return 3 + (int)((simId + (ulong)count) % 4UL);
        }

        /// <summary>
        /// Describes an interaction as "Type state=S target=Type#id" for logs. State and target
        /// each sit in their own try, so a failure in one leaves that part as "unknown" or "null"
        /// while the rest is still reported.
        /// </summary>
        private static string CeremonyInteractionDiagnostic(InteractionInstance interaction)
        {
            if (interaction == null) return "null";
            try
            {
                string typeName = interaction.GetType() == null ? "unknown" : (interaction.GetType().FullName ?? interaction.GetType().Name ?? "unknown");
                string state = "unknown";
                try
                {
                    // The state is read by ReadHierarchyMember using the two listed member names;
                    // a null result keeps "unknown".
                    object rawState = ReadHierarchyMember(interaction, new string[] { "InteractionState", "mInteractionState" });
                    if (rawState != null) state = rawState.ToString();
                }
                catch { }
                string target = "null";
                try
                {
                    if (interaction.Target != null)
                    {
                        GameObject targetObj = interaction.Target as GameObject;
                        target = SafeName(interaction.Target.GetType().FullName)
                            + "#"
                            + (targetObj == null ? "not-gameobject" : targetObj.ObjectId.ToString());
                    }
                }
                catch { }
                return SafeName(typeName)
                    + " state=" + SafeName(state)
                    + " target=" + SafeName(target);
            }
            catch (Exception ex)
            {
                return "interaction-error=" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Records whether each family sim is seated and logs only when that changes between calls.
        /// The first observation of a sim just records it, and on a change the log gives from/to
        /// values (for example from=1 to=0), the current interaction, the posture, and a full dump
        /// of the queue.
        /// </summary>
        private static void LogCeremonySeatedTransition(Sim sim, GameObject seat, bool seated)
        {
            if (sim == null || sim.SimDescription == null) return;
            ulong simId = sim.SimDescription.SimDescriptionId;
            bool previous = false;
            bool hadPrevious = sCeremonyFamilyWasSeated.TryGetValue(simId, out previous);
            // Stored before the early returns, so the next call always compares against the latest
            // observation, even when no line was logged.
            sCeremonyFamilyWasSeated[simId] = seated;
            if (!hadPrevious) return;
            if (previous == seated) return;
            InteractionInstance current = null;
            // Reading the current interaction is guarded, so a failure there logs "null" instead
            // of stopping the transition log.
            try { current = sim.CurrentInteraction; } catch { }
            Log("CEREMONY_SEAT TRANSITION simId=" + simId.ToString(CultureInfo.InvariantCulture)
                + " from=" + (previous ? "1" : "0")
                + " to=" + (seated ? "1" : "0")
                + " seat=" + (seat == null ? "null" : seat.ObjectId.ToString())
                + " current=" + CeremonyInteractionDiagnostic(current)
                + " " + CeremonyPostureDiagnostic(sim));

            try
            {
                // Each entry of the snapshot is logged with its index, and current=1 marks the
                // entry that is the same object as the sim's current interaction.
                List<InteractionInstance> queue = CeremonyQueueSnapshot(sim);
                Log("CEREMONY_SEAT QUEUE_DUMP simId=" + simId.ToString(CultureInfo.InvariantCulture)
                    + " count=" + queue.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < queue.Count; i++)
                {
                    Log("CEREMONY_SEAT QUEUE_ITEM simId=" + simId.ToString(CultureInfo.InvariantCulture)
                        + " index=" + i.ToString(CultureInfo.InvariantCulture)
                        + " current=" + (object.ReferenceEquals(current, queue[i]) ? "1" : "0")
                        + " " + CeremonyInteractionDiagnostic(queue[i]));
                }
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_SEAT QUEUE_DUMP", ex);
            }
        }

        /// <summary>
        /// Runs only after the ceremony has started and while the sim is seated on the given seat.
        /// The first call only arms a timer; a later call past the due time plays one grief
        /// sequence and schedules the next.
        /// </summary>
        private static void TryCeremonySeatedGrief(Sim sim, GameObject seat)
        {
            if (!sCeremonyStarted || sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || seat == null || seat.HasBeenDestroyed || !IsCeremonyFamilySeatedOn(sim, seat))
            {
                return;
            }
            ulong simId = sim.SimDescription.SimDescriptionId;
            long now = SimClock.CurrentTicks;
            long nextGrief = 0L;
            // A missing or zero entry counts as unarmed. The first delay is 1 to 3 minutes from
            // simId mod 3, for example simId 7 gives 1 + 1 = 2 minutes, and the call returns
            // without playing anything.
            if (!sCeremonyFamilyNextGriefTicks.TryGetValue(simId, out nextGrief) || nextGrief == 0L)
            {
                int delayMinutes = 1 + (int)(simId % 3UL);
                sCeremonyFamilyNextGriefTicks[simId] = now + SimClock.ConvertToTicks(delayMinutes, TimeUnit.Minutes);
                Log("CEREMONY_SEATED GRIEF_ARM simId=" + simId.ToString(CultureInfo.InvariantCulture)
                    + " delay=" + delayMinutes.ToString(CultureInfo.InvariantCulture) + "min "
                    + CeremonyPostureDiagnostic(sim));
                return;
            }
            if (now < nextGrief)
            {
                return;
            }

            // A sim with no recorded count starts at 0, which selects its first animation and
            // includes the breathe clip.
            int count = 0;
            sCeremonyFamilyGriefCount.TryGetValue(simId, out count);
            string anim = CeremonySeatHoldGriefAnimation(sim, count);
            string diagnostic = CeremonyPostureDiagnostic(sim);
            try
            {
                Log("CEREMONY_SEATED GRIEF_START simId=" + simId.ToString(CultureInfo.InvariantCulture)
                    + " anim=" + SafeName(anim) + " " + diagnostic);
                // The sequence is start, the chosen loop, an optional breathe loop, then stop.
                // Phone interactions are cancelled after every clip, so any that arrive during the
                // sequence are cleared before the next clip plays.
                sim.PlaySoloAnimation("a-react-cry-start-sitting", true);
                CancelCeremonyPhoneInteractions(sim);
                sim.PlaySoloAnimation(anim, true);
                CancelCeremonyPhoneInteractions(sim);
                // Only even counts add the breathe loop, so sequences alternate between long and
                // short for each sim.
                if (count % 2 == 0)
                {
                    sim.PlaySoloAnimation("a-react-cry-loopbreathe-sitting", true);
                    CancelCeremonyPhoneInteractions(sim);
                }
                sim.PlaySoloAnimation("a-react-cry-stop-sitting", true);
                CancelCeremonyPhoneInteractions(sim);
                Log("CEREMONY_SEATED GRIEF_END simId=" + simId.ToString(CultureInfo.InvariantCulture)
                    + " " + CeremonyPostureDiagnostic(sim));
            }
            catch (Exception ex)
            {
                LogException("CEREMONY_SEATED GRIEF", ex);
            }

            // The count and the next due time are advanced even when the sequence threw, so a
            // failing sequence is retried only after the next interval rather than on every call.
            count += 1;
            sCeremonyFamilyGriefCount[simId] = count;
            // The interval uses the count after the increment, so it lines up with the animation
            // the next sequence will choose.
            int nextMinutes = CeremonySeatHoldNextGriefMinutes(sim, count);
            sCeremonyFamilyNextGriefTicks[simId] = SimClock.CurrentTicks + SimClock.ConvertToTicks(nextMinutes, TimeUnit.Minutes);
            // Seating is checked again after the animations. If the sim is no longer on its seat,
            // its seat stage is set back to 0 and the time is recorded in the stage-time map.
            if (!IsCeremonyFamilySeatedOn(sim, seat))
            {
                sCeremonyFamilySeatStage[simId] = 0;
                sCeremonyFamilySeatStageAt[simId] = SimClock.CurrentTicks;
                Log("CEREMONY_SEATED POSTURE_LOST simId=" + simId.ToString(CultureInfo.InvariantCulture)
                    + " after=grief " + CeremonyPostureDiagnostic(sim));
            }
        }
    }
}
