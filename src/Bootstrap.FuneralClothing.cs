/*
 * Builds funeral clothing for a coffin body and tracks whether the player's cemeteries still have
 * free grave spots. FuneralBodyOutfit starts from the sim's first everyday outfit and has
 * ApplyFuneralClothing swap in age- and gender-matched parts, each with a preset adjusted by
 * FuneralClothingPreset. It caches the result as a special outfit and records its name, key and
 * revision on the CoffinBodyBinding, so later calls reuse it until the source outfit or profile
 * changes. DestroyCoffinBodyVisual must succeed before ReleaseFuneralBodyClothing removes that
 * outfit. PreviewFuneralClothing puts a living sim in a calibration coffin, and the alignment
 * helpers label calibration commands for it. MaintainPlayerCemeteryCapacity recomputes the full
 * flag only when grave positions or sector stores change.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Misc;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Pre-incremented for each build and appended to the cache name, so two builds in the same
        /// tick still get distinct names.
        /// </summary>
        private static int sFuneralClothingSerial;
        /// <summary>
        /// ReleaseFuneralBodyClothing removes a special outfit only if its name starts with this
        /// prefix.
        /// </summary>
        private const string FuneralClothingPrefix = "ZenneLorFuneralClothing.";
        /// <summary>
        /// Written to the binding only after a verified build; a cached outfit whose stored
        /// revision differs is rebuilt instead of reused.
        /// </summary>
        private const int FuneralClothingRevision = 1;
        /// <summary>
        /// True only after a scan where every saved sector was complete and no layout spot was
        /// free; any free spot clears it, and the notice fires only when it changes from false to
        /// true.
        /// </summary>
        private static bool sPlayerCemeteryFull;
        /// <summary>
        /// Set when the last capacity scan finished on a complete sector set; with the stamp and
        /// the four saved values below it lets MaintainPlayerCemeteryCapacity skip a scan when
        /// nothing has changed.
        /// </summary>
        private static bool sPlayerCemeteryCapacityReady;
        /// <summary>
        /// Order-independent XOR of the per-grave hashes from the last scan.
        /// </summary>
        private static ulong sPlayerCemeteryCapacityStamp;
        private static ulong sPlayerCemeteryCapacityMain;
        private static string sPlayerCemeteryCapacityLayouts;
        private static string sPlayerCemeteryCapacitySectors;
        private static string sPlayerCemeteryCapacityLots;

        /// <summary>
        /// Walks from the reference part up its ParentKey chain, at most 8 steps, stopping at an
        /// invalid or already visited key, and returns the first part that fits the sim and the
        /// reference's type; if none fits, it tries a renamed variant and otherwise throws.
        /// </summary>
        private static CASPart ResolveFuneralClothingPart(CeremonyUniformPart reference, SimDescription d)
        {
            CASPart current = new CASPart(reference.Key);
            List<ResourceKey> seen = new List<ResourceKey>();
            for (int depth = 0;
                depth < 8 && current.Key != ResourceKey.kInvalidResourceKey && !seen.Contains(current.Key);
                depth++)
            {
                if (CeremonyUniformPartFits(current, d, reference.Type)) return current;
                seen.Add(current.Key);
                if (current.ParentKey == ResourceKey.kInvalidResourceKey) break;
                current = new CASPart(current.ParentKey);
            }

            // Fallback by name: the first two characters of the reference asset name become an age
            // letter (t teen, e elder, a otherwise) plus a gender letter, e.g. "afTop" for an
            // elder male becomes "emTop".
            string prefix = d.Age == CASAgeGenderFlags.Teen ? "t"
                : (d.Elder ? "e" : "a");
            string suffix = ((d.Gender & CASAgeGenderFlags.Female) != 0) ? "f" : "m";
            string assetName = prefix + suffix + reference.AssetName.Substring(2);
            // The hash of that name becomes the instance of a key with a fixed type and the
            // reference's group.
            ulong key = CeremonyUniformNameHash(assetName);
            CASPart replacement = new CASPart(new ResourceKey(key, 0x034AEECBu, reference.Key.GroupId));
            if (CeremonyUniformPartFits(replacement, d, reference.Type)) return replacement;

            // FuneralBodyOutfit catches this, counts a failed attempt and shows the message to the
            // player.
            throw new InvalidOperationException("Не найден подходящий возрастной вариант одежды: " + assetName + ". Проверьте наличие этой одежды и дополнения в игре.");
        }

        private static string FuneralClothingPreset(CeremonyUniformPart reference, CASPart part)
        {
            // An unchanged part keeps the saved preset exactly; only a substituted part gets a
            // rewritten copy.
            if (part.Key == reference.Key) return reference.Preset;

            // Сохранённый в игре DNA-пресет привязан к исходной кассете. Подставляем данные выбранного substitute только
            // по точному ключу; остальная геометрия сима остаётся обычной.
            XmlDocument document = new XmlDocument();
            document.LoadXml(reference.Preset);
            string actualAsset = CASUtils.PartDataGetName(part.Key);
            // Only value elements found by FuneralPresetValues are touched. daeFileName gets the
            // actual asset name, or the reference name when the lookup is empty. age gets T, E or
            // A from the part's flags, with teen checked first.
            foreach (XmlNode node in FuneralPresetValues(document))
            {
                XmlElement value = node as XmlElement;
                if (value == null) continue;
                if (value.GetAttribute("key") == "daeFileName")
                    value.SetAttribute("value", string.IsNullOrEmpty(actualAsset) ? reference.AssetName : actualAsset);
                else if (value.GetAttribute("key") == "age")
                    value.SetAttribute("value", (part.Age & CASAgeGenderFlags.Teen) != 0 ? "T" : ((part.Age & CASAgeGenderFlags.Elder) != 0 ? "E" : "A"));
            }
            // Other values and attributes of the preset pass through unchanged.
            return document.OuterXml;
        }

        private static void ApplyFuneralClothing(SimBuilder builder, SimDescription d)
        {
            // A null set means this sim's age has no funeral outfit, and nothing on the builder
            // has been changed yet.
            CeremonyUniformPart[] references = FuneralClothingReferences(d);
            if (references == null) throw new InvalidOperationException("Для этого возраста нет комплекта одежды для прощания.");

            List<CASPart> replacements = new List<CASPart>();
            // Every part is resolved before the builder is touched, so a part that cannot be
            // resolved throws while the everyday outfit is still intact.
            foreach (CeremonyUniformPart reference in references) replacements.Add(ResolveFuneralClothingPart(reference, d));

            // Clears whole-body, top, bottom, shoes and two further body types given by number, so
            // old pieces do not stay under the new ones.
            builder.RemoveParts(new BodyTypes[] { BodyTypes.FullBody, BodyTypes.UpperBody, BodyTypes.LowerBody,
                BodyTypes.Shoes, (BodyTypes)25, (BodyTypes)24 });
            // references and replacements share indexes, so references[i] is always the source of
            // replacements[i].
            for (int i = 0; i < replacements.Count; i++)
            {
                if (!builder.AddPart(replacements[i]))
                    throw new InvalidOperationException("Не удалось применить одежду: " + references[i].AssetName);
                string preset = FuneralClothingPreset(references[i], replacements[i]);
                // The preset is both applied to the part's look and stored as that part's preset
                // on the builder.
                OutfitUtils.ApplyPresetStringToPart(builder, replacements[i], preset);
                builder.SetPartPreset(replacements[i].Key, null, preset);
            }
        }

        private static void ReleaseFuneralBodyClothing(CoffinBodyBinding binding)
        {
            // Does nothing while a live body still exists, so a body that could not be destroyed
            // keeps its outfit registered.
            if (binding == null || (binding.Body != null && !binding.Body.HasBeenDestroyed)) return;
            try
            {
                if (binding.Dead != null && !String.IsNullOrEmpty(binding.ClothingName)
                    && binding.ClothingName.StartsWith(FuneralClothingPrefix, StringComparison.Ordinal))
                {
                    SimOutfit current = binding.Dead.GetSpecialOutfit(binding.ClothingName);
                    // The outfit is removed only if the stored key still matches, so another
                    // outfit saved under the same name is left alone.
                    if (current != null && current.Key == binding.ClothingKey)
                        binding.Dead.RemoveSpecialOutfit(binding.ClothingName);
                }
            }
            catch (ResetException) { throw; } catch (Exception ex) { LogException("FUNERAL_CLOTHES RELEASE", ex); }
            // Cleared even if removal failed or logged an error, so the next FuneralBodyOutfit
            // call builds a new outfit.
            binding.ClothingName = null;
            binding.ClothingKey = ResourceKey.kInvalidResourceKey;
            binding.ClothingRevision = 0;
        }

        /// <summary>
        /// Non-preview bindings use CanDisplayFuneralBody. A fitting also needs diagnostics
        /// enabled, a living human townie with a non-empty clothing profile, the coffin pose clip
        /// and a valid everyday outfit. detail gives the reason for a false result.
        /// </summary>
        private static bool CanRenderFuneralBody(CoffinBodyBinding binding, out string detail)
        {
            if (binding == null || !binding.ClothingPreview)
                return CanDisplayFuneralBody(binding == null ? null : binding.Dead, out detail);
            detail = "";
            SimDescription d = binding.Dead;
            if (!AfterlifeDiagnosticsEnabled || d == null || !IsHumanTownieDescription(d) || FuneralClothingProfile(d).Length == 0 || IsAfterlifeDead(d))
            {
                detail = "Для примерки нужен живой персонаж выбранного возраста и пола, а также включённое тестовое меню.";
                return false;
            }

            if (!Animation.ClipExists(CoffinPoseProfile.PoseInstance, 0))
            {
                detail = "Не найдена встроенная поза в гробу.";
                return false;
            }
            SimOutfit outfit = d.GetOutfit(OutfitCategories.Everyday, 0);
            if (outfit == null || !outfit.IsValid) { detail = "Не найдена внешность персонажа для примерки."; return false; }
            return true;
        }

        private static SimOutfit FuneralBodyOutfit(CoffinBodyBinding binding, out string detail)
        {
            detail = "";
            SimDescription d = binding.Dead;
            SimOutfit outfit = d.GetOutfit(OutfitCategories.Everyday, 0);
            if (outfit == null || !outfit.IsValid) { detail = "Не найдена внешность персонажа."; return null; }

            string profile = FuneralClothingProfile(d);
            // The cached outfit counts only while the everyday outfit key and profile match the
            // ones it was built from.
            bool haveStoredCache = binding.ClothingSourceKey == outfit.Key && binding.ClothingProfile == profile;
            SimOutfit stored;
            // Fast path: it returns the registered outfit when revision, name and key all still
            // match.
            if (haveStoredCache && binding.ClothingRevision == FuneralClothingRevision
                && !String.IsNullOrEmpty(binding.ClothingName))
            {
                stored = d.GetSpecialOutfit(binding.ClothingName);
                if (stored != null && stored.IsValid && stored.Key == binding.ClothingKey) return stored;
            }
            // Attempt count and failure text reset when the source changed or the binding's
            // attempt marker differs from 75.
            if (!haveStoredCache || binding.ClothingAttemptRevision != 75)
            {
                binding.ClothingAttempts = 0;
                binding.ClothingFailure = null;
                binding.ClothingAttemptRevision = 75;
            }
            // After two failed builds it stops retrying for this source; a fitting gets null, a
            // real funeral falls back to the plain everyday outfit.
            if (binding.ClothingAttempts >= 2)
            {
                detail = binding.ClothingFailure ?? "Не удалось подготовить костюм.";
                return binding.ClothingPreview ? null : outfit;
            }
            // The busy flag is shared with other builder work; building while it or world
            // compositing is active is refused, not queued.
            if (sPortraitNativeCaptureBusy || World.sIsCompositing)
            {
                detail = "Игра занята подготовкой внешности. Повторите примерку через несколько секунд.";
                return binding.ClothingPreview ? null : outfit;
            }
            // The old body must be gone before its outfit is released, because
            // ReleaseFuneralBodyClothing does nothing while a live body exists.
            DestroyCoffinBodyVisual(binding);
            if (binding.Body != null && !binding.Body.HasBeenDestroyed)
            {
                detail = "Предыдущая модель ещё используется игрой. Повторите примерку позже.";
                // For a real funeral it keeps the outfit the surviving body already shows.
                return binding.ClothingPreview ? null : new SimOutfit(binding.RenderedOutfitKey);
            }
            ReleaseFuneralBodyClothing(binding);
            // Recorded before building, so a failure is counted against this source and not reset
            // by the check above on the next call.
            binding.ClothingSourceKey = outfit.Key;
            binding.ClothingProfile = profile;
            SimBuilder builder = null;
            // Held for the whole build; the nested finally clears it even if Dispose throws.
            sPortraitNativeCaptureBusy = true;
            try
            {
                builder = new SimBuilder();
                builder.UseCompression = true;
                OutfitUtils.SetOutfit(builder, outfit, d, false);
                ApplyFuneralClothing(builder, d);
                // The name is the prefix plus sim id, coffin object id, UTC ticks and serial in
                // invariant culture, e.g. prefix + "12.34.<ticks>.5".
                string cacheName = FuneralClothingPrefix + d.SimDescriptionId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                    + binding.Coffin.ObjectId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                    + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                    + (++sFuneralClothingSerial).ToString(System.Globalization.CultureInfo.InvariantCulture);
                ResourceKey key = builder.CacheOutfit(cacheName);
                SimOutfit replacement = new SimOutfit(key);
                if (!replacement.IsValid) throw new InvalidOperationException("Игра не подготовила выбранный костюм.");
                binding.ClothingName = cacheName;
                binding.ClothingKey = key;
                // The outfit is registered on the sim and then read back; a missing or different
                // key counts as failure.
                d.AddSpecialOutfit(replacement, binding.ClothingName);
                stored = d.GetSpecialOutfit(binding.ClothingName);
                if (stored == null || !stored.IsValid || stored.Key != key)
                    throw new InvalidOperationException("Игра не сохранила подготовленный костюм.");
                // The revision is set only after verification, so a half-finished build is never
                // taken for a cached one.
                binding.ClothingRevision = FuneralClothingRevision;
                binding.ClothingAttempts = 0;
                binding.ClothingFailure = null;
                Log("FUNERAL_CLOTHES READY simId=" + d.SimDescriptionId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " group=" + profile + " ownAppearance=1");
                return replacement;
            }
            catch (ResetException)
            {
                // On a reset the partial outfit is removed and the reset continues upward without
                // counting as an attempt.
                ReleaseFuneralBodyClothing(binding);
                throw;
            }
            catch (Exception ex)
            {
                ReleaseFuneralBodyClothing(binding);
                // Other errors count toward the two-attempt limit, and their message becomes both
                // the stored failure and this call's detail.
                binding.ClothingAttempts++;
                binding.ClothingFailure = detail = ex.Message;
                LogException("FUNERAL_CLOTHES PREPARE group=" + profile, ex);
                return binding.ClothingPreview ? null : outfit;
            }
            finally
            {
                try { if (builder != null) builder.Dispose(); }
                finally { sPortraitNativeCaptureBusy = false; }
            }
        }

        /// <summary>
        /// If Destroy leaves the body alive, the binding keeps the body and its rendered key, and
        /// callers see that it is still in use.
        /// </summary>
        private static void DestroyCoffinBodyVisual(CoffinBodyBinding binding)
        {
            if (binding == null) return;
            Mannequin body = binding.Body;
            if (body != null && !body.HasBeenDestroyed)
            {
                try { body.Destroy(); }
                catch (Exception ex) { LogException("COFFIN_BODY DESTROY", ex); }
                if (!body.HasBeenDestroyed) return;
            }
            binding.Body = null;
            binding.RenderedOutfitKey = ResourceKey.kInvalidResourceKey;
        }

        private static string FuneralClothingGroup(int group)
        {
            // Index 0 to 7 maps to a group name; any other value gives an empty string, which
            // callers treat as an invalid group.
            string[] groups = { "teen-female", "teen-male", "young-female", "young-male", "adult-female", "adult-male", "elder-female", "elder-male" };
            return group < 0 || group >= groups.Length ? "" : groups[group];
        }

        internal static bool CanPreviewFuneralClothing(Sim keeper)
        {
            // Unlike CanExpandPlayerCemetery, fitting also needs diagnostics enabled.
            return AfterlifeDiagnosticsEnabled && !sAfterlifeWorldClosing && IsConfiguredCemeteryKeeper(keeper);
        }

        internal static bool HasFuneralClothingPreview()
        {
            // Any binding marked as a fitting counts, whether or not its body exists.
            foreach (CoffinBodyBinding binding in sCoffinBodies)
                if (binding != null && binding.ClothingPreview) return true;
            return false;
        }

        internal static void StopFuneralClothingPreview(string reason)
        {
            // Clears the whole chapel preview, with the reason attached to the clear call.
            if (HasFuneralClothingPreview()) ClearChapelPreview("clothing-fitting-" + reason);
        }

        private static SimDescription PickFuneralClothingPreviewSource(int group)
        {
            // Searches three sources in turn, each only when the previous one found nobody: the
            // active household, then other households (only sims with a valid everyday outfit),
            // then the afterlife sim snapshot.
            string wanted = FuneralClothingGroup(group);
            List<SimDescription> candidates = new List<SimDescription>();
            Household active = Household.ActiveHousehold;
            if (active != null)
                foreach (SimDescription d in active.SimDescriptions)
                    if (d != null && !IsAfterlifeDead(d) && FuneralClothingProfile(d) == wanted) candidates.Add(d);

            if (candidates.Count == 0 && Household.sHouseholdList != null)
                foreach (Household household in new List<Household>(Household.sHouseholdList))
                {
                    if (household == null || household == active) continue;
                    foreach (SimDescription d in new List<SimDescription>(household.AllSimDescriptions))
                    {
                        if (d == null || IsAfterlifeDead(d) || FuneralClothingProfile(d) != wanted || candidates.Contains(d)) continue;
                        SimOutfit outfit = d.GetOutfit(OutfitCategories.Everyday, 0);
                        if (outfit != null && outfit.IsValid) candidates.Add(d);
                    }
                }

            if (candidates.Count == 0)
                foreach (Sim s in new List<Sim>(GetAfterlifeSimSnapshot() ?? new Sim[0]))
                    if (s != null && !s.HasBeenDestroyed && s.SimDescription != null && !IsAfterlifeDead(s.SimDescription)
                        && FuneralClothingProfile(s.SimDescription) == wanted && !candidates.Contains(s.SimDescription)) candidates.Add(s.SimDescription);
            if (candidates.Count == 0) return null;
            // One candidate is returned without asking; several open a single-choice picker, and
            // cancelling returns null.
            if (candidates.Count == 1) return candidates[0];

            List<ObjectPicker.HeaderInfo> headers = new List<ObjectPicker.HeaderInfo>();
            headers.Add(new ObjectPicker.HeaderInfo("Персонаж для примерки", null, 220));
            List<ObjectPicker.RowInfo> rows = new List<ObjectPicker.RowInfo>();
            foreach (SimDescription d in candidates)
            {
                List<ObjectPicker.ColumnInfo> values = new List<ObjectPicker.ColumnInfo>();
                values.Add(new ObjectPicker.TextColumn(d.FullName));
                rows.Add(new ObjectPicker.RowInfo(d, values));
            }
            List<ObjectPicker.TabInfo> tabs = new List<ObjectPicker.TabInfo>();
            tabs.Add(new ObjectPicker.TabInfo("shop_all_r2", "Персонажи", rows));
            List<ObjectPicker.RowInfo> picked = ObjectPickerDialog.Show("Примерка одежды для прощания", "Выбрать", "Отмена", tabs, headers, 1);
            return picked == null || picked.Count == 0 ? null : picked[0].Item as SimDescription;
        }

        internal static bool PreviewFuneralClothing(Sim keeper, int group, out string detail)
        {
            detail = "";
            if (!CanPreviewFuneralClothing(keeper) || FuneralClothingGroup(group).Length == 0) return false;
            // Refused while any real funeral is present, running, scheduled or waiting for
            // evening.
            if (HasActualFuneralInChapel() || sCeremonyStarted || sCeremonyScheduled || sCeremonyEveningPending)
            { detail = "Начните примерку после завершения текущего прощания."; return false; }
            if (sPortraitNativeCaptureBusy || World.sIsCompositing)
            { detail = "Игра занята подготовкой внешности. Повторите через несколько секунд."; return false; }
            SimDescription dead = PickFuneralClothingPreviewSource(group);
            if (dead == null)
            { detail = "Персонаж не выбран. Для этой группы нужен живой сим соответствующего возраста и пола в вашей семье или среди жителей города."; return false; }

            // Builds the saved chapel layout as a preview; its first calibration coffin receives
            // the body.
            if (!PreviewChapelLayout(1, out detail)) return false;
            foreach (GameObject target in sChapelPreviewObjects)
            {
                if (!IsCalibrationCoffin(target)) continue;
                CoffinBodyBinding binding = new CoffinBodyBinding();
                binding.Dead = dead; binding.Coffin = target; binding.Preview = true;
                binding.ClothingPreview = true; binding.CalibrationGroup = FuneralClothingGroup(group);
                // The fitting starts from the saved pose profile for the sim's clothing group,
                // which CoffinBodyProfile then prefers while valid.
                binding.CalibrationProfile = SavedCoffinProfile(dead);
                // On failure the body and the whole preview are removed, so no half-built fitting
                // remains.
                if (!EnsureCoffinBody(binding, out detail))
                {
                    DestroyCoffinBody(binding);
                    ClearChapelPreview("clothing-fitting-failed");
                    return false;
                }
                sCoffinBodies.Add(binding);
                FocusHomeCoffinCamera(target);
                Log("FUNERAL_CLOTHES PREVIEW name=" + SafeName(dead.FullName) + " group=" + FuneralClothingGroup(group) + " realDeath=0");
                return true;
            }
            // No calibration coffin in the saved layout; the preview just built is removed.
            detail = "В сохранённой сцене не найден открытый гроб.";
            ClearChapelPreview("clothing-fitting-no-coffin");
            return false;
        }

        private static void ResetCemeteryExpansionState()
        {
            // Clearing the ready flag forces a full rescan on the next maintenance call.
            sPlayerCemeteryFull = sPlayerCemeteryCapacityReady = false;
            sPlayerCemeteryCapacityLots = null;
            sPlayerCemeteryCapacitySectors = null;
            sPlayerCemeteryCapacityLayouts = null;
        }

        private static bool PlayerCathedralExists()
        {
            // The lot must be configured, have a non-zero id and still be found by LotManager.
            return sCemeteryLotConfigured && sCemeteryLotId != 0 && LotManager.GetLot(sCemeteryLotId) != null;
        }

        private static void MaintainPlayerCemeteryCapacity()
        {
            long timing = Talsavel.Performance.AfterlifeCallbackTiming.Begin("MaintainPlayerCemeteryCapacity");
            try
            {
                if (sAfterlifeWorldClosing || !PlayerCathedralExists()) return;
                try
                {
                    // Grave positions are grouped by lot; graves destroyed, outside the world, in
                    // inventory or on unregistered lots are skipped.
                    Dictionary<ulong, List<CathedralPoint>> mainOccupied =
                        new Dictionary<ulong, List<CathedralPoint>>();
                    ulong stamp = 0;
                    foreach (Urnstone grave in GetCemeteryGraveSnapshot())
                    {
                        if (grave == null || grave.HasBeenDestroyed || !grave.InWorld || grave.InInventory
                                || grave.LotCurrent == null || !IsRegisteredCemeteryLotId(grave.LotCurrent.LotId)) continue;
                        ulong lot = grave.LotCurrent.LotId;
                        CathedralPoint point = CathedralValue(grave.Position);
                        List<CathedralPoint> occupied;
                        if (!mainOccupied.TryGetValue(lot, out occupied))
                        {
                            occupied = new List<CathedralPoint>();
                            mainOccupied.Add(lot, occupied);
                        }
                        occupied.Add(point);
                        // Each grave's hash mixes object id, lot and the point's X and Z by XOR
                        // and multiplication with a large constant; XOR-ing them into the stamp
                        // makes grave order irrelevant.
                        ulong h = grave.ObjectId.Value ^ (lot * 1099511628211UL);
                        h = (h ^ (uint)point.X.GetHashCode()) * 1099511628211UL;
                        h = (h ^ (uint)point.Z.GetHashCode()) * 1099511628211UL;
                        stamp ^= h;
                    }

                    // No scan when graves, main lot and the three stored strings are the same as
                    // in the last complete scan.
                    if (sPlayerCemeteryCapacityReady && stamp == sPlayerCemeteryCapacityStamp
                            && sPlayerCemeteryCapacityMain == sCemeteryLotId
                            && String.Equals(sPlayerCemeteryCapacityLayouts, sCemeterySectorLayoutStore, StringComparison.Ordinal)
                            && String.Equals(sPlayerCemeteryCapacitySectors, sCemeterySectorStore, StringComparison.Ordinal)
                            && String.Equals(sPlayerCemeteryCapacityLots, sAdditionalCemeteryLotStore, StringComparison.Ordinal)) return;
                    sPlayerCemeteryCapacityReady = true;
                    sPlayerCemeteryCapacityStamp = stamp;
                    sPlayerCemeteryCapacityMain = sCemeteryLotId;
                    sPlayerCemeteryCapacityLayouts = sCemeterySectorLayoutStore;
                    sPlayerCemeteryCapacitySectors = sCemeterySectorStore;
                    sPlayerCemeteryCapacityLots = sAdditionalCemeteryLotStore;

                    bool hasFree = false, complete = false, incomplete = false;
                    foreach (int number in GetSavedCemeterySectorNumbers())
                    {
                        bool planned; ulong lotId; int spaces; Vector3 origin;
                        // A sector is incomplete when its raw data is missing, it is not planned,
                        // its lot is unregistered, or its layout is missing or on another lot.
                        if (!TryGetCemeterySectorRaw(number, out planned, out lotId, out spaces, out origin, out origin)
                                || !planned || !IsRegisteredCemeteryLotId(lotId)) { incomplete = true; continue; }
                        Lot selectedLot; Vector3 anchor; float floor; List<Vector3> layout; string tuning;
                        if (!TryGetCemeterySectorLayout(number, out selectedLot, out anchor, out floor, out layout, out tuning)
                                || selectedLot == null || selectedLot.LotId != lotId) { incomplete = true; continue; }
                        complete = true;
                        List<CathedralPoint> occupied;
                        if (!mainOccupied.TryGetValue(lotId, out occupied)) occupied = new List<CathedralPoint>();
                        // Occupancy is checked against graves on the sector's lot at the sector
                        // floor; the first unoccupied layout point means free space and ends the
                        // scan.
                        CemeteryCapacityIndex columns = new CemeteryCapacityIndex(occupied, floor);
                        foreach (Vector3 target in layout)
                        {
                            if (columns.Occupied(CathedralValue(target))) continue;
                            hasFree = true;
                            break;
                        }
                        if (hasFree) break;
                    }
                    // Even with free space found, an incomplete set leaves the cache unready.
                    if (incomplete || !complete) sPlayerCemeteryCapacityReady = false;
                    if (hasFree) sPlayerCemeteryFull = false;
                    else if (complete && !incomplete)
                    {
                        bool wasFull = sPlayerCemeteryFull;
                        sPlayerCemeteryFull = true;
                        // The notice shows only on the change to full, not on every check.
                        if (!wasFull) ShowAfterlifePlayerNotice(AfterlifeText.Player(
                            "На кладбищах закончились свободные места. У смотрителя доступно меню «Расширить кладбище».",
                            "The cemeteries have no free spaces left. The keeper now has an \"Expand the Cemetery\" menu."), false);
                    }
                }
                catch (ResetException) { throw; } catch (Exception ex) { sPlayerCemeteryCapacityReady = false; LogException("CEMETERY_CAPACITY", ex); }
            }
            finally { Talsavel.Performance.AfterlifeCallbackTiming.End(timing); }
        }

        internal static bool CanExpandPlayerCemetery(Sim keeper)
        {
            // Needs only a configured keeper and an open world, not diagnostics.
            return !sAfterlifeWorldClosing && IsConfiguredCemeteryKeeper(keeper);
        }

        private static List<XmlNode> FuneralPresetValues(XmlDocument document)
        {
            List<XmlNode> values = new List<XmlNode>();
            XmlElement root = document == null ? null : document.DocumentElement;
            // Only value elements under complate elements directly under a preset root are
            // returned; any other shape gives an empty list, and the preset is left as it is.
            if (root == null || root.Name != "preset") return values;
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement complate = node as XmlElement;
                if (complate == null || complate.Name != "complate") continue;
                foreach (XmlNode child in complate.ChildNodes)
                {
                    XmlElement value = child as XmlElement;
                    if (value != null && value.Name == "value") values.Add(value);
                }
            }
            return values;
        }

        private static CoffinPoseProfile SavedCoffinProfile(SimDescription description)
        {
            // Looks up the pose profile for the sim's clothing group and falls back to the saved
            // general profile.
            return CoffinPoseGroups.Resolve(sFuneralGroupPoseProfiles, FuneralClothingProfile(description), SavedCoffinProfile());
        }

        private static CoffinPoseProfile CoffinBodyProfile(CoffinBodyBinding binding)
        {
            // A fitting with a valid calibration profile uses it, so alignment changes show before
            // they are saved.
            if (binding != null && binding.ClothingPreview && binding.CalibrationProfile != null && binding.CalibrationProfile.IsValid())
                return binding.CalibrationProfile;
            return SavedCoffinProfile(binding == null ? null : binding.Dead);
        }

        private static CoffinBodyBinding FuneralAlignmentPreview()
        {
            // Picks the first fitting with a live body in a calibration coffin whose group has a
            // label and still equals the sim's current clothing profile.
            foreach (CoffinBodyBinding binding in sCoffinBodies)
                if (binding != null && binding.ClothingPreview && binding.Dead != null
                    && binding.Body != null && !binding.Body.HasBeenDestroyed && IsCalibrationCoffin(binding.Coffin)
                    && CoffinPoseGroups.Label(binding.CalibrationGroup).Length != 0
                    && binding.CalibrationGroup == FuneralClothingProfile(binding.Dead)) return binding;
            return null;
        }

        internal static bool CanAlignFuneralClothing(Sim keeper, int command)
        {
            if (!CanPreviewFuneralClothing(keeper)) return false;
            // Command 28 is allowed whenever a fitting could be started, even without a current
            // fitting body.
            if (command == 28) return true;
            // Other commands must be in the calibration range, not ApplyAll, outside world
            // compositing, and have a matching fitting body.
            return command >= CoffinCalibrationCommand.ShowValues && command <= CoffinCalibrationCommand.MoveStep90Cm && command != CoffinCalibrationCommand.ApplyAll
                && !World.sIsCompositing && FuneralAlignmentPreview() != null;
        }

        internal static string FuneralAlignmentName(int command, string label)
        {
            CoffinBodyBinding binding = FuneralAlignmentPreview();
            if (binding == null) return label;
            string profile = CoffinPoseGroups.Label(binding.CalibrationGroup);
            if (command == CoffinCalibrationCommand.ShowValues) return "Текущая группа: " + profile;
            if (command == CoffinCalibrationCommand.Save) return "Сохранить: " + profile;
            CoffinPoseProfile current = CoffinBodyProfile(binding);
            // Commands 10 to 15 show the move step in centimetres (MoveStep 0.05 shows "5 см"); 16
            // to 21 show the turn step in degrees.
            if (command >= 10 && command <= 21)
            {
                string delta = command < 16
                    ? (current.MoveStep * 100D).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " см"
                    : current.TurnStep.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "°";
                return label + " (" + delta + ")";
            }
            return label;
        }
    }
}
