/*
 * Puts portrait frames on graves and keeps portraits of sims taken before they die. There are two
 * ways to colour the frame. One writes dark-brown colour values through reflection into any member
 * whose name passes IsDesignishName. The other replays a Create-a-Style preset, either the one
 * captured in this session or the built-in one. TryCapturePreDeathPortraitResource stores a living
 * sim's picture key in sPreDeathPortraitKeys and sPreDeathPortraitDetails, keyed by
 * SimDescriptionId. TryAttachCachedPreDeathPortrait later uses that entry to frame the picture at
 * the sim's grave and then removes it. ReleaseCachedPreDeathPortrait drops an entry without
 * framing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.ActiveCareer.ActiveCareers;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Decorations;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.Gameplay.Roles;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Utilities;
using Sims3.Metadata;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.SimIFace.Enums;
using Sims3.UI;
using CommonKeyPair = System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.Dictionary<string, Sims3.Metadata.Complate>>;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Preset string captured from the test portrait by CaptureCurrentGravePortraitFramePreset.
        /// It is null until a capture succeeds and is kept only in this static field, so it lasts
        /// for the current game session. When set, TryApplyCapturedGravePortraitFramePreset uses it
        /// in place of the built-in preset.
        /// </summary>
        private static string sCapturedGravePortraitFramePreset;

        /// <summary>
        /// Tries to colour a photograph's frame by blind reflection rather than through a known
        /// API. Every writable property, field and method whose name passes IsDesignishName gets
        /// the dark-brown colour object or one of its string forms. Each individual write is
        /// wrapped so that one rejected member does not stop the others. The method only logs
        /// counts and returns nothing, so callers cannot tell whether anything changed.
        /// </summary>
        private static void TryApplyDarkBrownFrameTint(Photograph photo)
        {
            // A null photograph is ignored silently, with no log line.
            if (photo == null) return;

            try
            {
                // If no colour object can be built, the method returns before touching the
                // photograph, so string members are not tried either.
                object darkBrown = CreateDarkBrownColorObject();
                if (darkBrown == null)
                {
                    Log("GRAVE_PORTRAIT FRAME_TINT no-color-object");
                    return;
                }

                // Alternative text forms of the same colour, used for members typed as string.
                // Each one is tried in array order.
                string[] colorStrings = GetDarkBrownColorStrings();

                Type photoType = photo.GetType();
                // applied records whether any write succeeded. The three counters count successful
                // writes by kind and appear only in the final log line.
                bool applied = false;
                int propApplied = 0;
                int fieldApplied = 0;
                int methodApplied = 0;

                // Walks from the runtime type up through every base type so that members declared
                // on ancestors are also reached.
                for (Type t = photoType; t != null; t = t.BaseType)
                {
                    PropertyInfo[] properties = t.GetProperties(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    foreach (PropertyInfo p in properties)
                    {
                        try
                        {
                            // Read-only properties are skipped. Properties are then filtered by
                            // name, so a member with the right type but a non-matching name is
                            // never written.
                            if (!p.CanWrite) continue;
                            if (!IsDesignishName(p.Name)) continue;

                            // Type equality is exact, so a property typed as a base class or
                            // interface of the colour object's type falls through to the string
                            // check.
                            if (p.PropertyType == darkBrown.GetType())
                            {
                                p.SetValue(photo, darkBrown, null);
                                applied = true;
                                propApplied++;
                            }
                            else if (p.PropertyType == typeof(string))
                            {
                                // Each string form is tried in turn. The first one the setter
                                // accepts without throwing wins, and break stops the loop, so each
                                // property counts at most once.
                                for (int i = 0; i < colorStrings.Length; i++)
                                {
                                    try
                                    {
                                        p.SetValue(photo, colorStrings[i], null);
                                        applied = true;
                                        propApplied++;
                                        break;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }

                    // Fields have no writability check. The name filter and the type match are the
                    // only conditions, and a field that refuses the value is skipped by the inner
                    // catch.
                    FieldInfo[] fields = t.GetFields(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    foreach (FieldInfo f in fields)
                    {
                        try
                        {
                            if (!IsDesignishName(f.Name)) continue;

                            if (f.FieldType == darkBrown.GetType())
                            {
                                f.SetValue(photo, darkBrown);
                                applied = true;
                                fieldApplied++;
                            }
                            else if (f.FieldType == typeof(string))
                            {
                                for (int i = 0; i < colorStrings.Length; i++)
                                {
                                    try
                                    {
                                        f.SetValue(photo, colorStrings[i]);
                                        applied = true;
                                        fieldApplied++;
                                        break;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Unlike properties and fields, methods are looked up only on the runtime type,
                // without walking the BaseType chain.
                MethodInfo[] methods = photoType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                foreach (MethodInfo m in methods)
                {
                    try
                    {
                        if (!IsDesignishName(m.Name)) continue;

                        ParameterInfo[] ps = m.GetParameters();

                        // A one-argument method is treated as a setter that takes either the
                        // colour object or a string.
                        if (ps.Length == 1)
                        {
                            if (ps[0].ParameterType == darkBrown.GetType())
                            {
                                m.Invoke(photo, new object[] { darkBrown });
                                applied = true;
                                methodApplied++;
                            }
                            else if (ps[0].ParameterType == typeof(string))
                            {
                                // This loop has no break. Every string form is passed in order,
                                // and methodApplied goes up once for each call that does not
                                // throw.
                                for (int i = 0; i < colorStrings.Length; i++)
                                {
                                    try
                                    {
                                        m.Invoke(photo, new object[] { colorStrings[i] });
                                        applied = true;
                                        methodApplied++;
                                    }
                                    catch { }
                                }
                            }
                        }
                        else if (ps.Length == 2)
                        {
                            // A two-argument method is treated as an indexed setter: the first
                            // parameter is an index of type int, uint or byte, and the second is
                            // the value. Other index types are skipped.
                            Type idxType = ps[0].ParameterType;
                            Type valType = ps[1].ParameterType;

                            if (valType == darkBrown.GetType())
                            {
                                if (idxType == typeof(int))
                                {
                                    // Indices 0 through 7 are each passed with the same colour
                                    // object. A call that throws for one index does not stop the
                                    // rest, so up to 8 calls can succeed for a single method.
                                    for (int idx = 0; idx < 8; idx++)
                                    {
                                        try
                                        {
                                            m.Invoke(photo, new object[] { idx, darkBrown });
                                            applied = true;
                                            methodApplied++;
                                        }
                                        catch { }
                                    }
                                }
                                else if (idxType == typeof(uint))
                                {
                                    for (uint idx = 0; idx < 8; idx++)
                                    {
                                        try
                                        {
                                            m.Invoke(photo, new object[] { idx, darkBrown });
                                            applied = true;
                                            methodApplied++;
                                        }
                                        catch { }
                                    }
                                }
                                else if (idxType == typeof(byte))
                                {
                                    for (byte idx = 0; idx < 8; idx++)
                                    {
                                        try
                                        {
                                            m.Invoke(photo, new object[] { idx, darkBrown });
                                            applied = true;
                                            methodApplied++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                            else if (valType == typeof(string))
                            {
                                if (idxType == typeof(int))
                                {
                                    // For every index, every string form is passed. For example,
                                    // if GetDarkBrownColorStrings returned 3 strings, this could
                                    // make up to 8 × 3 = 24 calls and add up to 24 to
                                    // methodApplied.
                                    for (int idx = 0; idx < 8; idx++)
                                    {
                                        for (int c = 0; c < colorStrings.Length; c++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, colorStrings[c] });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                else if (idxType == typeof(uint))
                                {
                                    for (uint idx = 0; idx < 8; idx++)
                                    {
                                        for (int c = 0; c < colorStrings.Length; c++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, colorStrings[c] });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                else if (idxType == typeof(byte))
                                {
                                    for (byte idx = 0; idx < 8; idx++)
                                    {
                                        for (int c = 0; c < colorStrings.Length; c++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, colorStrings[c] });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                        else if (ps.Length == 3)
                        {
                            Type idxType = ps[0].ParameterType;
                            Type valType = ps[1].ParameterType;
                            Type forceType = ps[2].ParameterType;

                            // Three-argument methods are used only when the last parameter is a
                            // bool, which is always passed as true. The index and value rules are
                            // the same as in the two-argument case.
                            if (forceType == typeof(bool))
                            {
                                if (valType == darkBrown.GetType())
                                {
                                    if (idxType == typeof(int))
                                    {
                                        for (int idx = 0; idx < 8; idx++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, darkBrown, true });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                    else if (idxType == typeof(uint))
                                    {
                                        for (uint idx = 0; idx < 8; idx++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, darkBrown, true });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                    else if (idxType == typeof(byte))
                                    {
                                        for (byte idx = 0; idx < 8; idx++)
                                        {
                                            try
                                            {
                                                m.Invoke(photo, new object[] { idx, darkBrown, true });
                                                applied = true;
                                                methodApplied++;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                else if (valType == typeof(string))
                                {
                                    if (idxType == typeof(int))
                                    {
                                        for (int idx = 0; idx < 8; idx++)
                                        {
                                            for (int c = 0; c < colorStrings.Length; c++)
                                            {
                                                try
                                                {
                                                    m.Invoke(photo, new object[] { idx, colorStrings[c], true });
                                                    applied = true;
                                                    methodApplied++;
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    else if (idxType == typeof(uint))
                                    {
                                        for (uint idx = 0; idx < 8; idx++)
                                        {
                                            for (int c = 0; c < colorStrings.Length; c++)
                                            {
                                                try
                                                {
                                                    m.Invoke(photo, new object[] { idx, colorStrings[c], true });
                                                    applied = true;
                                                    methodApplied++;
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    else if (idxType == typeof(byte))
                                    {
                                        for (byte idx = 0; idx < 8; idx++)
                                        {
                                            for (int c = 0; c < colorStrings.Length; c++)
                                            {
                                                try
                                                {
                                                    m.Invoke(photo, new object[] { idx, colorStrings[c], true });
                                                    applied = true;
                                                    methodApplied++;
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                try
                {
                    // After all writes the photograph is marked for reset. A failure here is
                    // ignored so that the summary log line is still written.
                    photo.SetObjectToReset();
                }
                catch { }

                // The summary shows applied as 1 or 0 and the three counts. Counts can go above
                // the number of distinct members, because indexed and string-method calls are
                // counted once per call.
                Log("GRAVE_PORTRAIT FRAME_TINT applied=" + (applied ? "1" : "0") +
                    " props=" + propApplied.ToString(CultureInfo.InvariantCulture) +
                    " fields=" + fieldApplied.ToString(CultureInfo.InvariantCulture) +
                    " methods=" + methodApplied.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // Only failures outside the per-member catches land here, such as an exception
                // from GetDarkBrownColorStrings or from reflection enumeration.
                LogException("GRAVE_PORTRAIT FRAME_TINT", ex);
            }
        }

        /// <summary>
        /// Writes a possibly very long preset string to the log in pieces, between BEGIN and END
        /// marker lines. A null preset gives a single marker line.
        /// </summary>
        private static void LogLongGravePortraitPreset(string preset)
        {
            if (preset == null)
            {
                Log("GRAVE_PORTRAIT PRESET_DUMP <null>");
                return;
            }

            Log("GRAVE_PORTRAIT PRESET_DUMP_BEGIN len=" + preset.Length.ToString(CultureInfo.InvariantCulture));

            // Pieces are 700 characters long. For a 1500-character preset, the offsets are 0, 700
            // and 1400, and the pieces are 700, 700 and 100 characters.
            int chunk = 700;

            for (int i = 0; i < preset.Length; i += chunk)
            {
                // Math.Min cuts the last piece to the characters that remain, so Substring never
                // reads past the end. An empty preset produces BEGIN and END with no chunk lines.
                int take = Math.Min(chunk, preset.Length - i);
                string part = preset.Substring(i, take);

                Log("GRAVE_PORTRAIT PRESET_DUMP_CHUNK offset=" + i.ToString(CultureInfo.InvariantCulture) +
                    " data=" + part);
            }

            Log("GRAVE_PORTRAIT PRESET_DUMP_END");
        }

        /// <summary>
        /// Reads the current design preset of the test grave portrait, which is expected to have
        /// been recoloured by hand, and stores it for the session. Returns true only when a
        /// non-empty preset was stored. detail always carries a message meant for the user.
        /// </summary>
        internal static bool CaptureCurrentGravePortraitFramePreset(out string detail)
        {
            detail = "";

            // Works only on the test photograph created earlier. If it is missing or destroyed,
            // the call returns false with an instruction in detail and changes nothing.
            Photograph photo = sGravePortraitTestPhoto;

            if (photo == null || photo.HasBeenDestroyed)
            {
                detail =
                    "Сначала создай тестовый портрет на могиле, затем вручную перекрась ЕГО рамку через Create-a-Style.";
                return false;
            }

            try
            {
                // The preset is fetched by object id from ObjectDesigner. An empty result is
                // treated as failure and does not overwrite a preset captured earlier.
                string preset = ObjectDesigner.GetObjectDesignPreset(photo.ObjectId);

                if (string.IsNullOrEmpty(preset))
                {
                    detail = "ObjectDesigner вернул пустой preset. Нужны логи.";
                    Log("GRAVE_PORTRAIT PRESET_CAPTURE FAIL empty objectId=" +
                        photo.ObjectId.ToString());
                    return false;
                }

                // Once stored, every later TryApplyCapturedGravePortraitFramePreset call uses this
                // preset instead of the built-in one.
                sCapturedGravePortraitFramePreset = preset;

                Log("GRAVE_PORTRAIT PRESET_CAPTURE PASS objectId=" +
                    photo.ObjectId.ToString() +
                    " len=" + preset.Length.ToString(CultureInfo.InvariantCulture));

                // The full preset is dumped to the log so it can be read back later.
                LogLongGravePortraitPreset(preset);

                detail =
                    "Коричневый preset этой рамки запомнен на текущую игровую сессию. " +
                    "Теперь снова запусти «Тест: портрет на ближайшую могилу» — новая рамка должна получить этот же preset автоматически.";

                return true;
            }
            catch (Exception ex)
            {
                LogException("GRAVE_PORTRAIT PRESET_CAPTURE", ex);
                // On an exception, detail holds the exception type and message instead of the user
                // instruction.
                detail = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Recolours a photograph by replaying a preset through ObjectDesigner and DesignModeSwap.
        /// It uses the session preset if one exists, otherwise the built-in one. Returns false when
        /// there is no preset, when parsing or starting the design session fails, or when any step
        /// throws.
        /// </summary>
        private static bool TryApplyCapturedGravePortraitFramePreset(Photograph photo)
        {
            if (photo == null) return false;

            // An empty session preset counts as absent, so the built-in preset is used.
            string preset = !string.IsNullOrEmpty(sCapturedGravePortraitFramePreset)
                ? sCapturedGravePortraitFramePreset
                : sBuiltinDarkBrownGravePortraitFramePreset;

            if (string.IsNullOrEmpty(preset)) return false;

            bool designing = false;

            try
            {
                // The preset is parsed into a pair. Its key names the root complate, and its value
                // maps complate names to complates.
                object parsed = SimBuilder.GetPresetEntryFromPresetString(preset);

                // Any other parsed type, including null, fails before a design session is opened,
                // so nothing has to be closed.
                if (!(parsed is CommonKeyPair))
                {
                    Log("GRAVE_PORTRAIT PRESET_APPLY FAIL parsed-type=" +
                        (parsed == null ? "null" : parsed.GetType().FullName));
                    return false;
                }

                CommonKeyPair pair = (CommonKeyPair)parsed;

                // SetObject opens a design session on the photograph. From here on, designing
                // tracks whether the session still has to be ended, and the catch block relies on
                // it to close the session after a failure.
                designing = ObjectDesigner.SetObject(photo.ObjectId);
                if (!designing)
                {
                    Log("GRAVE_PORTRAIT PRESET_APPLY FAIL SetObject=false objectId=" +
                        photo.ObjectId.ToString());
                    return false;
                }

                // The parsed dictionary is copied into a SortedList because that is the collection
                // type SetupDesignSwap takes. A later entry with the same key would overwrite an
                // earlier one.
                SortedList<string, Complate> complates =
                    new SortedList<string, Complate>();

                foreach (KeyValuePair<string, Complate> entry in pair.Value)
                    complates[entry.Key] = entry.Value;

                // The swap is bound to the photograph. Old compositors are cleared only if that
                // binding succeeds, and the swap is used further even when it does not.
                DesignModeSwap designModeSwap = new DesignModeSwap();
                if (designModeSwap.SetSourceObject(photo.ObjectId))
                    designModeSwap.ClearOldCompositors();

                Complate rootComplate;
                // Without the root complate named by the pair's key, the design session is ended
                // without committing and the method fails.
                if (!complates.TryGetValue(pair.Key, out rootComplate) || rootComplate == null)
                {
                    Log("GRAVE_PORTRAIT PRESET_APPLY FAIL root-complate-missing key=" + pair.Key);
                    ObjectDesigner.EndDesigning(false);
                    designing = false;
                    return false;
                }

                // Collects the stencil on/off flags from the root complate's bool variables so
                // that SetupDesignSwap gets them along with the complates.
                SortedList<string, bool> stencilStates =
                    new SortedList<string, bool>();

                Complate.Variable[] variables = rootComplate.Variables;
                if (variables != null)
                {
                    for (int i = 0; i < variables.Length; i++)
                    {
                        Complate.Variable var = variables[i];
                        if (var.Type != Complate.Variable.Types.Bool) continue;

                        // Names are matched case-insensitively but stored under their original
                        // spelling. For example, a variable "Stencil A Enabled" with value "True"
                        // gives the lowercase "stencil a enabled" and stores
                        // stencilStates["Stencil A Enabled"] = true. Values that bool.TryParse
                        // rejects are left out.
                        string lower = var.Name == null ? "" : var.Name.ToLowerInvariant();

                        if (lower.StartsWith("stencil ") && lower.EndsWith(" enabled"))
                        {
                            bool b;
                            if (bool.TryParse(var.Value, out b))
                                stencilStates[var.Name] = b;
                        }
                    }
                }

                // Fills the swap from the complates and the preset string, passing true and the
                // stencil states collected above.
                Complate.SetupDesignSwap(designModeSwap, complates, preset, true, stencilStates);

                // Each complate's sound material is reported under a component index that follows
                // the dictionary's enumeration order, starting at 0.
                uint compIndex = 0;
                foreach (KeyValuePair<string, Complate> entry in pair.Value)
                {
                    try
                    {
                        World.OnObjectSoundMaterialUpdated(
                            photo.ObjectId,
                            compIndex,
                            entry.Value.SoundMaterial);
                    }
                    catch { }

                    // The index goes up even when the call above threw, so later entries keep
                    // their position. For example, the third entry always uses index 2.
                    compIndex++;
                }

                // The swap is applied first. The preset is then recorded on the object, and only
                // then is the session committed. Ending with true keeps the change.
                designModeSwap.ApplyToObject();
                ObjectDesigner.SetPresetInfo(photo.ObjectId, preset);
                ObjectDesigner.EndDesigning(true);
                // The session is closed at this point, so a later exception must not try to end it
                // again.
                designing = false;

                Log("GRAVE_PORTRAIT PRESET_APPLY VISUAL_PASS objectId=" +
                    photo.ObjectId.ToString() +
                    " len=" + preset.Length.ToString(CultureInfo.InvariantCulture) +
                    " source=" + (!string.IsNullOrEmpty(sCapturedGravePortraitFramePreset) ? "session" : "builtin"));

                return true;
            }
            catch (Exception ex)
            {
                LogException("GRAVE_PORTRAIT PRESET_APPLY", ex);

                // A failure between SetObject and the commit ends the session without saving, so
                // the object is not left in design mode. Errors from that cleanup are ignored.
                if (designing)
                {
                    try
                    {
                        ObjectDesigner.EndDesigning(false);
                    }
                    catch { }
                }

                return false;
            }
        }

        /// <summary>
        /// Changes a sim's selectable state through reflection, without touching household
        /// membership. Success means that reading IsSelectable back afterwards gives the requested
        /// value, not merely that the setter ran. detail records how the change was made and the
        /// state before and after.
        /// </summary>
        private static bool TrySetPortraitSelectableWithoutHousehold(Sim sim, bool selectable, out string detail)
        {
            detail = "";
            if (sim == null)
            {
                detail = "sim=null";
                return false;
            }

            bool before = false;
            // Read before any change, so every detail string can report the starting state. A
            // failed read counts as false.
            try { before = sim.IsSelectable; } catch { }

            try
            {
                Type t = sim.GetType();

                // The first instance method named SetSelectable with exactly one bool parameter is
                // invoked, and the method returns from inside the loop. Any other overloads are
                // never tried.
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method == null || method.Name != "SetSelectable") continue;
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length != 1 || ps[0].ParameterType != typeof(bool)) continue;

                    method.Invoke(sim, new object[] { selectable });
                    bool after = false;
                    try { after = sim.IsSelectable; } catch { }
                    detail = "method=" + MethodSignature(method) + "; before=" + (before ? "1" : "0") + "; after=" + (after ? "1" : "0");
                    // A setter that runs but leaves IsSelectable unchanged still returns false.
                    return after == selectable;
                }

                // Used only when no matching SetSelectable method exists: a writable IsSelectable
                // property of any visibility is set directly.
                PropertyInfo prop = t.GetProperty("IsSelectable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(sim, selectable, null);
                    bool after = false;
                    try { after = sim.IsSelectable; } catch { }
                    detail = "property=IsSelectable; before=" + (before ? "1" : "0") + "; after=" + (after ? "1" : "0");
                    return after == selectable;
                }

                // If neither route exists, the method fails without changing the sim.
                detail = "SetSelectable(bool) missing; before=" + (before ? "1" : "0");
                return false;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message + "; before=" + (before ? "1" : "0");
                LogException("GRAVE_PORTRAIT PREDEATH_SELECTABLE", ex);
                return false;
            }
        }

        /// <summary>
        /// Drops one sim's cached pre-death picture. If a valid key was cached, the in-use mark on
        /// its painting texture is cleared first. Both dictionaries lose the entry whether or not
        /// one existed, and a log line is always written for non-zero ids.
        /// </summary>
        private static void ReleaseCachedPreDeathPortrait(ulong simId, string reason)
        {
            // Id 0 is never used as a cache key, so it is ignored without logging.
            if (simId == 0UL) return;
            ResourceKey oldKey;
            if (sPreDeathPortraitKeys.TryGetValue(simId, out oldKey))
            {
                try
                {
                    // The invalid key was never marked in use, so it is not cleared. Errors from
                    // the world call are ignored so that the dictionary cleanup still runs.
                    if (oldKey != ResourceKey.kInvalidResourceKey)
                        World.SetIsPaintingTextureInUse(oldKey, false, false);
                }
                catch { }
            }
            sPreDeathPortraitKeys.Remove(simId);
            sPreDeathPortraitDetails.Remove(simId);
            Log("GRAVE_PORTRAIT PREDEATH_RELEASE simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " reason=" + SafeName(reason));
        }

        /// <summary>
        /// Takes a picture of a sim while the sim is still alive and caches its resource key by
        /// SimDescriptionId, for later use by TryAttachCachedPreDeathPortrait. Generators are tried
        /// in a fixed order. If all of them fail for a sim that cannot be selected, the sim is made
        /// selectable for a retry and is always restored afterwards.
        /// </summary>
        private static bool TryCapturePreDeathPortraitResource(SimDescription description, string reason, out string detail)
        {
            detail = "";
            if (description == null)
            {
                detail = "description=null";
                return false;
            }

            ulong simId = description.SimDescriptionId;
            if (simId == 0UL)
            {
                detail = "simId=0";
                return false;
            }

            ResourceKey existing;
            // A valid cached key short-circuits with success. A new picture is taken only after
            // ReleaseCachedPreDeathPortrait or a successful attach has removed the entry.
            if (sPreDeathPortraitKeys.TryGetValue(simId, out existing) &&
                existing != ResourceKey.kInvalidResourceKey)
            {
                detail = "already-cached";
                return true;
            }

            Sim sim = null;
            // A picture can only be made from a sim that exists in the world. A description with
            // no created sim, or a destroyed one, is skipped and logged.
            try { sim = description.CreatedSim; } catch { sim = null; }
            if (sim == null || sim.HasBeenDestroyed)
            {
                detail = "CreatedSim missing/destroyed";
                Log("GRAVE_PORTRAIT PREDEATH_SKIP simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + SafeName(reason) + " detail=" + SafeName(detail));
                return false;
            }

            // wasSelectable decides both whether the forced-selectable retry is allowed and
            // whether the finally block has anything to undo.
            bool wasSelectable = false;
            try { wasSelectable = sim.IsSelectable; } catch { }
            Household household = null;
            try { household = description.Household; } catch { household = null; }

            Log("GRAVE_PORTRAIT PREDEATH_ENTRY simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " createdSim=1 destroyed=0 selectable=" + (wasSelectable ? "1" : "0") +
                " household=" + (household == null ? "none" : household.HouseholdId.ToString(CultureInfo.InvariantCulture)) +
                " reason=" + SafeName(reason));

            // These are declared outside the try block so that the finally block and the failure
            // detail can read them.
            bool forcedSelectable = false;
            string selectableDetail = "not-needed";
            ResourceKey k = ResourceKey.kInvalidResourceKey;
            bool ok = false;
            string generator = "";

            try
            {
                ulong objectId = sim.ObjectId.Value;

                // The native single-portrait capture is tried first. Its generator name is set
                // whenever it reports success, even before the key is checked.
                ok = TryCaptureNativeSinglePortrait(description, sim, out k);
                if (ok) generator = "PromLivingSingle";

                if (!ok)
                {
                    Log("GRAVE_PORTRAIT PREDEATH_CAPTURE_BEGIN simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " generator=SelfPhotoLiving selectable=" + (wasSelectable ? "1" : "0"));
                    // Second attempt: a self-photo of the living sim at large size.
                    ok = ThumbnailManager.GenerateSelfPhotoPicture(objectId, 0UL, ThumbnailSizeMask.Large, out k);
                    Log("GRAVE_PORTRAIT PREDEATH_CAPTURE_END simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " generator=SelfPhotoLiving ok=" + (ok ? "1" : "0") +
                        " keyValid=" + (k == ResourceKey.kInvalidResourceKey ? "0" : "1"));
                    if (ok && k != ResourceKey.kInvalidResourceKey) generator = "SelfPhotoLiving";
                }

                // Third attempt: a photo-booth picture. It also runs when an earlier generator
                // reported success but returned the invalid key, which is why k is reset first.
                if (!ok || k == ResourceKey.kInvalidResourceKey)
                {
                    k = ResourceKey.kInvalidResourceKey;
                    Log("GRAVE_PORTRAIT PREDEATH_CAPTURE_BEGIN simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " generator=PhotoBoothLivingSingle selectable=" + (wasSelectable ? "1" : "0"));
                    ok = ThumbnailManager.GeneratePhotoBoothPicture(objectId, 0UL, ThumbnailSizeMask.Large, out k);
                    Log("GRAVE_PORTRAIT PREDEATH_CAPTURE_END simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " generator=PhotoBoothLivingSingle ok=" + (ok ? "1" : "0") +
                        " keyValid=" + (k == ResourceKey.kInvalidResourceKey ? "0" : "1"));
                    if (ok && k != ResourceKey.kInvalidResourceKey) generator = "PhotoBoothLivingSingle";
                }

                if (!ok || k == ResourceKey.kInvalidResourceKey)
                {
                    // Only a sim that was not selectable gets the forced retry. A selectable sim
                    // whose attempts all failed goes straight to the failure branch.
                    if (!wasSelectable)
                    {
                        forcedSelectable = TrySetPortraitSelectableWithoutHousehold(sim, true, out selectableDetail);
                        if (forcedSelectable)
                        {
                            // A one-tick sleep after the selectable change, before the photo-booth
                            // retry. The self-photo retry runs only if that photo-booth attempt
                            // fails.
                            try { Simulator.Sleep(1U); } catch { }
                            k = ResourceKey.kInvalidResourceKey;
                            ok = ThumbnailManager.GeneratePhotoBoothPicture(objectId, 0UL, ThumbnailSizeMask.Large, out k);
                            if (ok && k != ResourceKey.kInvalidResourceKey) generator = "PhotoBoothLivingSingleForcedSelectable";

                            if (!ok || k == ResourceKey.kInvalidResourceKey)
                            {
                                k = ResourceKey.kInvalidResourceKey;
                                ok = ThumbnailManager.GenerateSelfPhotoPicture(objectId, 0UL, ThumbnailSizeMask.Large, out k);
                                if (ok && k != ResourceKey.kInvalidResourceKey) generator = "SelfPhotoLivingForcedSelectable";
                            }
                        }
                    }
                }

                // Nothing is cached on failure. detail records whether selectable was forced and
                // how that went.
                if (!ok || k == ResourceKey.kInvalidResourceKey)
                {
                    detail = "live generators false; beforeSelectable=" + (wasSelectable ? "1" : "0") +
                        "; forcedSelectable=" + (forcedSelectable ? "1" : "0") +
                        "; selectableDetail=" + selectableDetail;
                    Log("GRAVE_PORTRAIT PREDEATH_FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " reason=" + SafeName(reason) + " " + SafeName(detail));
                    return false;
                }

                // Every success path records the same final source label. Only the generator name
                // tells the paths apart.
                string finalSource = "single_native_resource";

                // rawBoothFallback is 1 for both photo-booth generators, because both names start
                // with "PhotoBooth". nativeSaveVerified is always written as 0 here.
                LogPortraitPersistence("PORTRAIT_FINAL_SOURCE simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " source=" + finalSource +
                    " generator=" + generator +
                    " nativeSaveVerified=0 rawBoothFallback=" + (generator.StartsWith("PhotoBooth", StringComparison.Ordinal) ? "1" : "0") +
                    " key=" + PortraitKeyText(k) +
                    " exists=" + PortraitResourceExists(k));

                // The texture is marked in use before the key is cached.
                // ReleaseCachedPreDeathPortrait clears that mark if the entry is dropped without
                // framing.
                try { World.SetIsPaintingTextureInUse(k, true, false); } catch { }
                sPreDeathPortraitKeys[simId] = k;
                detail = "generator=" + generator +
                    "; finalSource=" + finalSource +
                    "; beforeSelectable=" + (wasSelectable ? "1" : "0") +
                    "; forcedSelectable=" + (forcedSelectable ? "1" : "0") +
                    "; selectableDetail=" + selectableDetail;
                sPreDeathPortraitDetails[simId] = detail;
                Log("GRAVE_PORTRAIT PREDEATH_CACHE_STORE simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " generator=" + SafeName(generator));

                Log("GRAVE_PORTRAIT PREDEATH_PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + SafeName(reason) +
                    " keyType=0x" + k.TypeId.ToString("X8") +
                    " keyGroup=0x" + k.GroupId.ToString("X8") +
                    " keyInstance=0x" + k.InstanceId.ToString("X16") + " " + SafeName(detail));
                return true;
            }
            catch (ResetException)
            {
                // A ResetException is passed on instead of being turned into a false return. The
                // finally block still runs first.
                throw;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                LogException("GRAVE_PORTRAIT PREDEATH_CAPTURE", ex);
                return false;
            }
            finally
            {
                // Undoes a forced selectable change on every exit path, including failures and a
                // rethrown reset. The restore result is only logged, not checked.
                if (forcedSelectable && !wasSelectable)
                {
                    string restoreDetail;
                    TrySetPortraitSelectableWithoutHousehold(sim, false, out restoreDetail);
                    Log("GRAVE_PORTRAIT PREDEATH_SELECTABLE_RESTORE simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                        " detail=" + SafeName(restoreDetail));
                }
            }
        }

        /// <summary>
        /// Chooses the sim that will be passed to CreateDeadPortraitProofPhoto as the painter. The
        /// burial routing probe is preferred when it exists and is not destroyed. Otherwise the
        /// first sim returned by Queries.GetObjects&lt;Sim&gt; that is not destroyed is used.
        /// Returns null when there are none.
        /// </summary>
        private static Sim GetAutomaticGravePortraitPainter()
        {
            Sim sim = null;

            try
            {
                // An exception from the probe lookup counts as having no probe, and the scan below
                // runs.
                sim = GetRealBurialRoutingProbe();
            }
            catch
            {
                sim = null;
            }

            if (sim != null && !sim.HasBeenDestroyed)
                return sim;

            try
            {
                // The fallback takes any living sim object in enumeration order, with no check on
                // household, lot or distance.
                Sim[] all = Queries.GetObjects<Sim>();
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Sim candidate = all[i];
                        if (candidate == null || candidate.HasBeenDestroyed)
                            continue;

                        sim = candidate;
                        break;
                    }
                }
            }
            catch
            {
                sim = null;
            }

            return sim;
        }

        /// <summary>
        /// Frames a sim's cached pre-death picture at that sim's grave. The cache entry is consumed
        /// only when a photograph is actually created, so a failed attempt can be retried later
        /// with the same picture.
        /// </summary>
        private static bool TryAttachCachedPreDeathPortrait(Urnstone grave, string reason, out string detail)
        {
            detail = "";
            if (grave == null)
            {
                detail = "grave=null";
                return false;
            }

            SimDescription dead = null;
            try { dead = grave.DeadSimsDescription; } catch { dead = null; }
            // The grave must have a dead-sim description with a non-zero id, because that id is
            // the cache key.
            if (dead == null || dead.SimDescriptionId == 0UL)
            {
                detail = "DeadSimsDescription missing";
                return false;
            }

            ulong simId = dead.SimDescriptionId;
            ResourceKey k;
            // Without a valid cached key there is nothing to frame.
            // TryCapturePreDeathPortraitResource must have succeeded while the sim was alive.
            if (!sPreDeathPortraitKeys.TryGetValue(simId, out k) || k == ResourceKey.kInvalidResourceKey)
            {
                detail = "no cached pre-death picture";
                return false;
            }

            Sim painter = GetAutomaticGravePortraitPainter();
            if (painter == null)
            {
                detail = "painter missing";
                Log("GRAVE_PORTRAIT AUTO_CACHED_FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + SafeName(reason) + " detail=" + SafeName(detail));
                return false;
            }

            // The texture is marked in use again before framing. The mark is left in place if the
            // frame creation below fails, and the entry stays cached.
            try { World.SetIsPaintingTextureInUse(k, true, false); } catch { }
            string frameDetail;
            // CreateDeadPortraitProofPhoto receives the painter, the dead sim's description, the
            // cached key and the grave, and reports its own detail through frameDetail.
            Photograph photo = CreateDeadPortraitProofPhoto(painter, dead, k, grave, out frameDetail);
            if (photo == null)
            {
                detail = "frame failed: " + frameDetail;
                Log("GRAVE_PORTRAIT AUTO_CACHED_FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + SafeName(reason) + " detail=" + SafeName(detail));
                return false;
            }

            string captureDetail;
            sPreDeathPortraitDetails.TryGetValue(simId, out captureDetail);
            // After success the entries are removed without clearing the texture's in-use mark,
            // unlike ReleaseCachedPreDeathPortrait. A second call for the same grave then reports
            // that no picture is cached.
            sPreDeathPortraitKeys.Remove(simId);
            sPreDeathPortraitDetails.Remove(simId);

            // The returned detail combines the stored capture detail, which is null if none was
            // recorded, with the frame detail.
            detail = "PASS; capture={" + captureDetail + "}; frame={" + frameDetail + "}";
            Log("GRAVE_PORTRAIT AUTO_CACHED_PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " reason=" + SafeName(reason) + " " + SafeName(detail));
            return true;
        }

    }
}
