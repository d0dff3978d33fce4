/*
 * Manages human grave objects (Urnstone) on cemetery lots in three ways: deleting graves whose
 * model resource instance equals the poor human grave's, rebuilding human graves with a per-sim
 * stable choice between the medium and wealthy models, and burying a dead sim's real urnstone into
 * a burial slot. The deletion methods create reference graves out of world only to read their
 * resource instances, and destroy them in finally blocks. Replacement follows a fixed order: the
 * new grave is created and bound, then moved into place, and only then is the original discarded
 * through DiscardDuplicateUrnstone. The surviving grave keeps the dead sim's description. When a
 * step fails, the replacement is discarded and the original kept or restored. Portraits are queued
 * only once the original no longer holds the sim.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Services;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.Metadata;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        // Price (§) of the pearlescent candle at a grave, as the Place a Candle interaction charges.
        internal const int GraveDecorCandleCost = 50;

        /// <summary>
        /// Deletes poor-model human townie graves that sit near saved afterlife burial slots on the
        /// configured cemetery lot and any additional cemetery lots, and remembers each deleted sim
        /// id. It writes only to the log and does not report a result.
        /// </summary>
        private static void DeleteSmallHumanGravesInSavedSectors()
        {
            Urnstone poorTemplate = null;
            Urnstone mediumTemplate = null;
            Urnstone wealthyTemplate = null;
            try
            {
                // The three templates are created out of world only so their resource instances
                // can be read for comparison. The finally block destroys whichever were created.
                poorTemplate = GlobalFunctions.CreateObject("UrnstoneHumanPoor",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                mediumTemplate = GlobalFunctions.CreateObject("UrnstoneHuman",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                wealthyTemplate = GlobalFunctions.CreateObject("UrnstoneHumanWealthy",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                // Only the poor template is needed for matching. A missing medium or wealthy
                // template just leaves its instance at zero in the log.
                if (poorTemplate == null)
                {
                    Log("GRAVE_DELETE_SMALL FAIL reason=poor-template-null");
                    return;
                }
                ulong poorInstance = 0;
                ulong mediumInstance = 0;
                ulong wealthyInstance = 0;
                string poorResource;
                // The success flag is ignored here. If the lookup fails, poorInstance stays 0, and
                // the poorInstance != 0 check below then prevents any grave from matching.
                TryGetObjectResourceInstance(poorTemplate, out poorInstance, out poorResource);
                string mediumResource;
                if (mediumTemplate != null)
                    TryGetObjectResourceInstance(mediumTemplate, out mediumInstance, out mediumResource);
                else mediumResource = "template-null";
                string wealthyResource;
                if (wealthyTemplate != null)
                    TryGetObjectResourceInstance(wealthyTemplate, out wealthyInstance, out wealthyResource);
                else wealthyResource = "template-null";
                string poorCatalog = GetObjectCatalogName(poorTemplate);
                string mediumCatalog = mediumTemplate == null ? "" : GetObjectCatalogName(mediumTemplate);
                string wealthyCatalog = wealthyTemplate == null ? "" : GetObjectCatalogName(wealthyTemplate);
                Log("GRAVE_DELETE_SMALL TEMPLATE poorInstance=0x" + poorInstance.ToString("X16") +
                    " mediumInstance=0x" + mediumInstance.ToString("X16") +
                    " wealthyInstance=0x" + wealthyInstance.ToString("X16") +
                    " poorCatalog=" + SafeName(poorCatalog) +
                    " mediumCatalog=" + SafeName(mediumCatalog) +
                    " wealthyCatalog=" + SafeName(wealthyCatalog));

                // Lot list is the configured cemetery lot (when set and nonzero) followed by the
                // extra lots with duplicates removed. For example, a configured lot 12 and extras
                // [12, 40] give [12, 40].
                List<ulong> lots = new List<ulong>();
                if (sCemeteryLotConfigured && sCemeteryLotId != 0) lots.Add(sCemeteryLotId);
                List<ulong> extra = GetAdditionalCemeteryLotIds();
                for (int i = 0; i < extra.Count; i++) if (!lots.Contains(extra[i])) lots.Add(extra[i]);
                int scanned = 0;
                int matched = 0;
                int deleted = 0;
                for (int li = 0; li < lots.Count; li++)
                {
                    Lot lot = null;
                    // A lot that cannot be resolved, or whose objects cannot be listed, is skipped
                    // rather than aborting the whole scan.
                    try { lot = LotManager.GetLot(lots[li]); } catch { lot = null; }
                    if (lot == null) continue;
                    Urnstone[] objects = null;
                    try { objects = lot.GetObjects<Urnstone>(); } catch { objects = null; }
                    if (objects == null) continue;
                    for (int oi = 0; oi < objects.Length; oi++)
                    {
                        Urnstone urn = objects[oi];
                        if (urn == null || urn.HasBeenDestroyed) continue;
                        // Test burial graves and graves away from saved burial slots are left
                        // alone. Only graves holding a human townie's description are counted in
                        // scanned.
                        if (sTestBurialGraves != null && sTestBurialGraves.Contains(urn)) continue;
                        if (!IsNearSavedAfterlifeBurialSlot(urn)) continue;
                        SimDescription description = null;
                        try { description = urn.DeadSimsDescription; } catch { description = null; }
                        if (description == null || !IsHumanTownieDescription(description)) continue;
                        scanned++;
                        ulong instance = 0;
                        string objectResource;
                        bool resourceOk = TryGetObjectResourceInstance(urn, out instance, out objectResource);
                        // A grave matches only when its own resource lookup succeeded and its
                        // instance equals the nonzero poor instance. Medium and wealthy graves
                        // fall through to continue.
                        bool isPoorHuman = resourceOk && poorInstance != 0 && instance == poorInstance;
                        string catalog = GetObjectCatalogName(urn);
                        Log("GRAVE_DELETE_SMALL SCAN simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                            " instance=0x" + instance.ToString("X16") +
                            " catalog=" + SafeName(catalog) +
                            " poorInstance=0x" + poorInstance.ToString("X16") +
                            " isPoor=" + (isPoorHuman ? "1" : "0"));
                        if (!isPoorHuman) continue;
                        matched++;
                        ulong simId = description.SimDescriptionId;
                        // The sim id is recorded before any removal step runs, so it is remembered
                        // even if the destroy below throws.
                        RememberDeletedSmallHumanGrave(simId);
                        try
                        {
                            string detail;
                            // The urn is taken out of inventory, removed from the world by
                            // reflection (errors ignored), then destroyed. Only reaching Destroy
                            // without an exception counts as deleted.
                            TryRemoveRealUrnFromInventory(urn, out detail);
                            try { InvokeFirstNoArgMethod(urn, new[] { "RemoveFromWorld" }); } catch { }
                            urn.Destroy();
                            deleted++;
                            Log("GRAVE_DELETE_SMALL PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                                " sim=" + SafeName(description.FullName));
                        }
                        catch (Exception ex)
                        {
                            // A failure on one grave is logged and the loop moves on to the next
                            // grave.
                            LogException("GRAVE_DELETE_SMALL simId=" + simId.ToString(CultureInfo.InvariantCulture), ex);
                        }
                    }
                }
                Log("GRAVE_DELETE_SMALL COMPLETE scanned=" + scanned.ToString(CultureInfo.InvariantCulture) +
                    " matched=" + matched.ToString(CultureInfo.InvariantCulture) +
                    " deleted=" + deleted.ToString(CultureInfo.InvariantCulture) +
                    " savedIds=" + SafeName(sDeletedSmallHumanGraveStore));
            }
            catch (Exception ex)
            {
                LogException("GRAVE_DELETE_SMALL", ex);
            }
            finally
            {
                // Templates are destroyed even after an early return or an exception. Each destroy
                // is guarded so one failure does not skip the others.
                if (poorTemplate != null) { try { poorTemplate.Destroy(); } catch { } }
                if (mediumTemplate != null) { try { mediumTemplate.Destroy(); } catch { } }
                if (wealthyTemplate != null) { try { wealthyTemplate.Destroy(); } catch { } }
            }
        }

        /// <summary>
        /// Deletes every poor-model human townie grave in the whole world, without the lot,
        /// burial-slot or test-grave filters. It fills detail with a user-facing summary and
        /// returns true when no deletion threw.
        /// </summary>
        internal static bool DeleteAllSmallHumanGravesNow(out string detail)
        {
            detail = "";
            Urnstone poorTemplate = null;
            Urnstone mediumTemplate = null;
            Urnstone wealthyTemplate = null;
            try
            {
                poorTemplate = GlobalFunctions.CreateObject("UrnstoneHumanPoor",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                mediumTemplate = GlobalFunctions.CreateObject("UrnstoneHuman",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                wealthyTemplate = GlobalFunctions.CreateObject("UrnstoneHumanWealthy",
                    Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                if (poorTemplate == null)
                {
                    detail = "Не удалось создать эталон UrnstoneHumanPoor.";
                    Log("GRAVE_DELETE_BUTTON FAIL reason=poor-template-null");
                    return false;
                }
                ulong poorInstance = 0;
                ulong mediumInstance = 0;
                ulong wealthyInstance = 0;
                string poorResource;
                TryGetObjectResourceInstance(poorTemplate, out poorInstance, out poorResource);
                string mediumResource;
                if (mediumTemplate != null)
                    TryGetObjectResourceInstance(mediumTemplate, out mediumInstance, out mediumResource);
                else mediumResource = "template-null";
                string wealthyResource;
                if (wealthyTemplate != null)
                    TryGetObjectResourceInstance(wealthyTemplate, out wealthyInstance, out wealthyResource);
                else wealthyResource = "template-null";
                string poorCatalog = GetObjectCatalogName(poorTemplate);
                string mediumCatalog = mediumTemplate == null ? "" : GetObjectCatalogName(mediumTemplate);
                string wealthyCatalog = wealthyTemplate == null ? "" : GetObjectCatalogName(wealthyTemplate);
                Urnstone[] everyUrn = null;
                // Queries every Urnstone in the world rather than only the objects on cemetery
                // lots.
                try { everyUrn = Queries.GetObjects<Urnstone>(); } catch { everyUrn = null; }
                // No graves at all counts as success, with zero counts logged.
                if (everyUrn == null || everyUrn.Length == 0)
                {
                    detail = "В мире не найдено могил.";
                    Log("GRAVE_DELETE_BUTTON COMPLETE found=0 deleted=0");
                    return true;
                }
                int human = 0;
                int small = 0;
                int deleted = 0;
                int failed = 0;
                for (int oi = 0; oi < everyUrn.Length; oi++)
                {
                    Urnstone urn = everyUrn[oi];
                    if (urn == null || urn.HasBeenDestroyed) continue;
                    SimDescription description = null;
                    try { description = urn.DeadSimsDescription; } catch { description = null; }
                    // Only graves bound to a human townie description count toward human. small
                    // counts those that also match the poor instance, using the same nonzero rule
                    // as the sector scan.
                    if (description == null || !IsHumanTownieDescription(description)) continue;
                    human++;
                    ulong instance = 0;
                    string objectResource;
                    bool resourceOk = TryGetObjectResourceInstance(urn, out instance, out objectResource);
                    bool isPoorHuman = resourceOk && poorInstance != 0 && instance == poorInstance;
                    Log("GRAVE_DELETE_BUTTON SCAN simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                        " instance=0x" + instance.ToString("X16") +
                        " poorInstance=0x" + poorInstance.ToString("X16") +
                        " isPoor=" + (isPoorHuman ? "1" : "0"));
                    if (!isPoorHuman) continue;
                    small++;
                    ulong simId = 0;
                    // simId stays 0 if reading the id throws, so the log lines below can still be
                    // written.
                    try { simId = description.SimDescriptionId; } catch { }
                    try
                    {
                        // The tracked portrait is dropped first, then the urn leaves inventory and
                        // the world before it is destroyed. Unlike the sector scan, the sim id is
                        // not remembered here.
                        RemoveTrackedPortraitForDeletedGrave(urn);
                        string transferDetail;
                        TryRemoveRealUrnFromInventory(urn, out transferDetail);
                        try { urn.RemoveFromWorld(); } catch { }
                        urn.Destroy();
                        deleted++;
                        Log("GRAVE_DELETE_BUTTON PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                            " sim=" + SafeName(description.FullName));
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        LogException("GRAVE_DELETE_BUTTON simId=" + simId.ToString(CultureInfo.InvariantCulture), ex);
                    }
                }
                // User-facing summary text. The error count is appended only when some deletion
                // failed.
                detail = "Найдено человеческих могил: " + human.ToString(CultureInfo.InvariantCulture) +
                    ".\nМаленьких: " + small.ToString(CultureInfo.InvariantCulture) +
                    ".\nУдалено: " + deleted.ToString(CultureInfo.InvariantCulture) +
                    (failed > 0 ? ".\nОшибок: " + failed.ToString(CultureInfo.InvariantCulture) : ".");
                Log("GRAVE_DELETE_BUTTON COMPLETE human=" + human.ToString(CultureInfo.InvariantCulture) +
                    " small=" + small.ToString(CultureInfo.InvariantCulture) +
                    " deleted=" + deleted.ToString(CultureInfo.InvariantCulture) +
                    " failed=" + failed.ToString(CultureInfo.InvariantCulture));
                // Example: 5 human graves, 2 small, 2 deleted, 0 failed returns true. Any failure
                // returns false even if other graves were deleted.
                return failed == 0;
            }
            catch (Exception ex)
            {
                detail = "Ошибка: " + ex.GetType().Name + ": " + ex.Message;
                LogException("GRAVE_DELETE_BUTTON", ex);
                return false;
            }
            finally
            {
                if (poorTemplate != null) { try { poorTemplate.Destroy(); } catch { } }
                if (mediumTemplate != null) { try { mediumTemplate.Destroy(); } catch { } }
                if (wealthyTemplate != null) { try { wealthyTemplate.Destroy(); } catch { } }
            }
        }

        /// <summary>
        /// Replaces every human townie grave near a saved burial slot on the cemetery lots with a
        /// freshly created grave of the stable variant, at the same position and facing. It reports
        /// counts in detail.
        /// </summary>
        internal static bool RebuildHumanGravesInSavedSectors(out string detail)
        {
            detail = "";
            try
            {
                // Same lot list as the deletion scan: the configured lot first, then the extra
                // lots without duplicates.
                List<ulong> lots = new List<ulong>();
                if (sCemeteryLotConfigured && sCemeteryLotId != 0) lots.Add(sCemeteryLotId);
                List<ulong> extra = GetAdditionalCemeteryLotIds();
                for (int i = 0; i < extra.Count; i++) if (!lots.Contains(extra[i])) lots.Add(extra[i]);

                int found = 0;
                int rebuilt = 0;
                int failed = 0;
                for (int li = 0; li < lots.Count; li++)
                {
                    Lot lot = null;
                    try { lot = LotManager.GetLot(lots[li]); } catch { lot = null; }
                    if (lot == null) continue;
                    Urnstone[] objects = null;
                    try { objects = lot.GetObjects<Urnstone>(); } catch { objects = null; }
                    if (objects == null) continue;
                    for (int oi = 0; oi < objects.Length; oi++)
                    {
                        Urnstone original = objects[oi];
                        if (original == null || original.HasBeenDestroyed) continue;
                        if (sTestBurialGraves != null && sTestBurialGraves.Contains(original)) continue;
                        // Same filters as the deletion scan. Graves already using the medium or
                        // wealthy model are rebuilt as well.
                        if (!IsNearSavedAfterlifeBurialSlot(original)) continue;

                        SimDescription description = null;
                        try { description = original.DeadSimsDescription; } catch { description = null; }
                        if (description == null || !IsHumanTownieDescription(description)) continue;
                        found++;
                        ulong simId = description.SimDescriptionId;
                        Sims3.SimIFace.Vector3 oldPosition, oldForward;
                        // The old position and facing are captured before anything is removed,
                        // because the replacement is moved to exactly this spot. If they cannot be
                        // read, the grave is counted as failed and left untouched.
                        try
                        {
                            oldPosition = original.Position;
                            oldForward = original.ForwardVector;
                        }
                        catch { failed++; continue; }

                        Urnstone replacement = null;
                        string createDetail;
                        // A failed creation leaves the original in place, since nothing has been
                        // removed yet.
                        if (!TryCreateVariedHumanGrave(description, original, out replacement, out createDetail) || replacement == null)
                        {
                            failed++;
                            Log("GRAVE_REBUILD_50_50 FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                                " reason=create " + SafeName(createDetail));
                            continue;
                        }

                        bool originalRemoved = false;
                        try
                        {
                            // originalRemoved records whether the reflective RemoveFromWorld call
                            // returned without throwing. Only then does a rollback need to put the
                            // original back.
                            try { InvokeFirstNoArgMethod(original, new[] { "RemoveFromWorld" }); originalRemoved = true; }
                            catch { originalRemoved = false; }
                            string moveDetail;
                            // The replacement is moved into the original's old position and facing
                            // on this lot.
                            if (!TryMoveRealUrnstoneToBurialSlot(replacement, lot, oldPosition, oldForward, out moveDetail))
                            {
                                // Do not destroy the original yet. On failure, remove the newly created
                                // replacement and attempt to restore the still-intact original to avoid losing the grave.
                                try { DiscardDuplicateUrnstone(replacement, original, simId, "rebuild-rollback"); } catch { }
                                // When removal had thrown, the original never left the world, so
                                // it is not restored.
                                if (originalRemoved) RestoreMigrationOriginalGrave(original, lot, oldPosition, oldForward);
                                failed++;
                                Log("GRAVE_REBUILD_50_50 FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                                    " reason=move " + SafeName(moveDetail));
                                continue;
                            }
                            // The original is discarded only after the move succeeded, so the
                            // sim's description passes to the placed replacement. The portrait is
                            // queued afterwards, and it waits while the original still holds the
                            // sim.
                            DestroyReplacedOriginalGrave(original, replacement, simId);
                            QueueCommittedRealBurialPortrait(replacement, original, simId);
                            rebuilt++;
                            Log("GRAVE_REBUILD_50_50 PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                                " sim=" + SafeName(description.FullName) +
                                " new=" + ChooseStableHumanGraveVariant(simId) +
                                " position=" + FormatVector(oldPosition));
                        }
                        catch (Exception ex)
                        {
                            // Any exception after creation rolls back in the same way: discard a
                            // still-live replacement, then restore the original if it was removed
                            // and still exists.
                            try
                            {
                                if (replacement != null && !replacement.HasBeenDestroyed)
                                    DiscardDuplicateUrnstone(replacement, original, simId, "rebuild-rollback");
                            } catch { }
                            if (originalRemoved && original != null && !original.HasBeenDestroyed)
                                RestoreMigrationOriginalGrave(original, lot, oldPosition, oldForward);
                            failed++;
                            LogException("GRAVE_REBUILD_50_50 simId=" + simId.ToString(CultureInfo.InvariantCulture), ex);
                        }
                    }
                }
                // User-facing summary that also states the new scheme: medium or wealthy only,
                // never small.
                detail = "Найдено человеческих могил в сохранённых секторах: " + found.ToString(CultureInfo.InvariantCulture) +
                         ". Пересобрано: " + rebuilt.ToString(CultureInfo.InvariantCulture) +
                         ". Ошибок: " + failed.ToString(CultureInfo.InvariantCulture) +
                         ". Новая схема: 50% средние / 50% высокие; маленькие для людей больше не создаются.";
                Log("GRAVE_REBUILD_50_50 COMPLETE found=" + found.ToString(CultureInfo.InvariantCulture) +
                    " rebuilt=" + rebuilt.ToString(CultureInfo.InvariantCulture) +
                    " failed=" + failed.ToString(CultureInfo.InvariantCulture));
                // Success needs at least one rebuild and no failures. For example, found=3,
                // rebuilt=3, failed=0 gives true; found=0 gives false even though nothing failed.
                return found > 0 && rebuilt > 0 && failed == 0;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVE_REBUILD_50_50", ex);
                return false;
            }
        }

        /// <summary>
        /// Maps a sim id to a grave model deterministically, so the same sim gets the same variant
        /// on every rebuild or burial. It never returns the poor model.
        /// </summary>
        private static string ChooseStableHumanGraveVariant(ulong simDescriptionId)
        {
            ulong key = simDescriptionId;
            // Xor-shift and multiply steps spread the id's bits before the modulo, so neighbouring
            // ids do not all land in the same bucket. Overflow of the multiply wraps, because the
            // build does not enable checked arithmetic.
            key ^= key >> 33;
            key *= 0xff51afd7ed558ccdul;
            key ^= key >> 33;
            // Values 0–49 of key % 100 pick medium, and 50–99 pick wealthy. For example, simId 0
            // stays 0 through every step, 0 % 100 = 0 < 50, so the result is "UrnstoneHuman".
            int bucket = key % 100ul < 50ul ? 0 : 1;
            return bucket == 0 ? "UrnstoneHuman" : "UrnstoneHumanWealthy";
        }

        /// <summary>
        /// Creates an out-of-world grave of the stable variant for the sim and binds it to the
        /// sim's description. It returns true only when the binding is confirmed. On any failure it
        /// discards the new grave and returns false with replacement null, so the caller keeps the
        /// original.
        /// </summary>
        private static bool TryCreateVariedHumanGrave(SimDescription description,
                                                      Urnstone original,
                                                      out Urnstone replacement,
                                                      out string detail)
        {
            replacement = null;
            detail = "";
            if (description == null || original == null)
            {
                detail = "description/original missing";
                return false;
            }
            // Non-human descriptions are refused, so callers keep whatever grave they already
            // have.
            if (!IsHumanTownieDescription(description))
            {
                detail = "not-human; keep original";
                return false;
            }
            ulong simId = description.SimDescriptionId;
            string key = ChooseStableHumanGraveVariant(simId);
            Log("GRAVE_VARIANT CHOOSE simId=" + simId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(description.FullName) + " key=" + key);
            try
            {
                // The replacement is created out of world. The callers move it into a burial slot
                // later.
                replacement = GlobalFunctions.CreateObject(
                    key, Sims3.SimIFace.Vector3.OutOfWorld, 0, Sims3.SimIFace.Vector3.UnitZ) as Urnstone;
                if (replacement == null)
                {
                    detail = "CreateObject(" + key + ") returned null";
                    Log("GRAVE_VARIANT REPLACE_FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(detail));
                    return false;
                }
                // The binding helper's text goes into detail, but success is judged separately by
                // checking that the grave now belongs to this sim id.
                string binding = BindTestUrnstoneToDeadSimTemplate(replacement, description);
                if (!RealUrnBelongsToSim(replacement, simId))
                {
                    detail = key + "; " + binding + "; replacement not bound to deceased";
                    // The unbound replacement is discarded with the original as keeper, and the
                    // result is ignored. replacement is cleared so callers never see a half-made
                    // grave.
                    try { DiscardDuplicateUrnstone(replacement, original, simId, "variant-create-rollback"); } catch { }
                    replacement = null;
                    Log("GRAVE_VARIANT REPLACE_FAIL simId=" + simId.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(detail));
                    return false;
                }
                detail = "key=" + key + "; " + binding;
                Log("GRAVE_VARIANT REPLACE_READY simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " sim=" + SafeName(description.FullName) + " " + SafeName(detail));
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.GetType().FullName + ": " + ex.Message;
                LogException("GRAVE_VARIANT CREATE simId=" + simId.ToString(CultureInfo.InvariantCulture), ex);
                // replacement is non-null here only if the exception came after creation, so the
                // rollback runs only for an object that exists.
                if (replacement != null)
                {
                    try { DiscardDuplicateUrnstone(replacement, original, simId, "variant-create-rollback"); } catch { }
                    replacement = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes a duplicate grave while making sure the dead sim's description stays on the
        /// keeper grave. It returns true only when discard ends up destroyed, or was already gone.
        /// </summary>
        private static bool DiscardDuplicateUrnstone(Urnstone discard, Urnstone keep, ulong simId, string reason)
        {
            // Nothing to discard counts as done. DestroyReplacedOriginalGrave then logs the old
            // grave as removed.
            if (discard == null || discard.HasBeenDestroyed) return true;
            // The discard is refused without touching anything when the afterlife world is
            // closing, when the keeper is missing, destroyed or the same object, or when simId is
            // 0.
            if (sAfterlifeWorldClosing || keep == null || keep.HasBeenDestroyed
                || object.ReferenceEquals(discard, keep) || simId == 0)
            {
                Log("GRAVE_VARIANT DISCARD_SKIPPED reason="
                    + SafeName(reason) + " guard=keeper-unavailable");
                return false;
            }
            SimDescription keepDescription = keep.DeadSimsDescription;
            SimDescription discardDescription = discard.DeadSimsDescription;
            // The keeper must hold this sim's description, and the discarded grave must hold
            // either none or the same sim. For example, discard bound to sim 8 while simId is 7 is
            // skipped.
            if (keepDescription == null || keepDescription.SimDescriptionId != simId
                || (discardDescription != null && discardDescription.SimDescriptionId != simId))
            {
                Log("GRAVE_VARIANT DISCARD_SKIPPED reason="
                    + SafeName(reason) + " guard=deceased-mismatch");
                return false;
            }
            // The discarded grave is detached from the deceased before any removal, so only the
            // keeper still references the description while the object is torn down.
            discard.DeadSimsDescription = null;
            Log("GRAVE_VARIANT DISCARD_DETACHED simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                " reason=" + SafeName(reason) + " retainedByOtherGrave=1");
            try {
                string transferDetail;
                // The transfer result is ignored. What matters is whether the keeper is still
                // intact afterwards.
                TryRemoveRealUrnFromInventory(discard, out transferDetail);
                // If the keeper was destroyed or lost its description during inventory removal,
                // the description is reattached to the discard grave when that grave still exists
                // and is empty. The method then returns false, so the sim is not left without a
                // grave holding it.
                if (keep.HasBeenDestroyed
                    || keep.DeadSimsDescription != keepDescription) {
                    if (!discard.HasBeenDestroyed
                        && discard.DeadSimsDescription == null)
                        discard.DeadSimsDescription = discardDescription;
                    Log("GRAVE_VARIANT DISCARD_ABORT simId="
                        + simId.ToString(CultureInfo.InvariantCulture)
                        + " keeper-changed=1");
                    return false;
                }
                // Removal from the world goes through reflection, then the object is destroyed. A
                // grave already destroyed by the inventory step is not touched again.
                if (!discard.HasBeenDestroyed) {
                    InvokeFirstNoArgMethod(discard, new[] { "RemoveFromWorld" });
                    discard.Destroy();
                }
                // The result reflects the object's actual state rather than whether the calls
                // returned.
                bool destroyed = discard.HasBeenDestroyed;
                Log("GRAVE_VARIANT DISCARD_RESULT simId="
                    + simId.ToString(CultureInfo.InvariantCulture) +
                    " removed=" + (destroyed ? "1" : "0") +
                    " descriptionRetained=1 reason=" + SafeName(reason));
                return destroyed;
            } catch (ResetException) {
                throw;
            } catch (Exception ex) {
                LogException("GRAVE_VARIANT DISCARD reason=" + SafeName(reason), ex);
                return false;
            }
        }

        /// <summary>
        /// Discards the original with the replacement as keeper and logs only when the original was
        /// actually destroyed.
        /// </summary>
        private static void DestroyReplacedOriginalGrave(Urnstone original, Urnstone replacement, ulong simId)
        {
            if (DiscardDuplicateUrnstone(original, replacement, simId, "replaced-original"))
                Log("GRAVE_VARIANT OLD_REMOVED simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                    " descriptionRetained=1");
        }

        /// <summary>
        /// Queues the automatic portrait only for a grave that is in the world, not destroyed, and
        /// bound to simId. It also requires that no other live grave still holds the same sim.
        /// </summary>
        private static void QueueCommittedRealBurialPortrait(Urnstone grave, Urnstone original, ulong simId)
        {
            if (sAfterlifeWorldClosing || grave == null || grave.HasBeenDestroyed
                || simId == 0 || !grave.InWorld
                || grave.DeadSimsDescription == null
                || grave.DeadSimsDescription.SimDescriptionId != simId)
                return;
            // If the original grave still holds this sim (for example, because its discard was
            // skipped), the portrait is deferred and only a wait is logged.
            if (original != null && !object.ReferenceEquals(original, grave)
                && !original.HasBeenDestroyed
                && original.DeadSimsDescription != null
                && original.DeadSimsDescription.SimDescriptionId == simId)
            {
                Log("REAL_BURIAL PORTRAIT_COMMIT_WAIT simId="
                    + simId.ToString(CultureInfo.InvariantCulture));
                return;
            }
            Log("REAL_BURIAL PLACEMENT_COMMITTED simId="
                + simId.ToString(CultureInfo.InvariantCulture)
                + " objectId=" + grave.ObjectId
                + " portrait=queued-after-commit");
            QueueAutomaticGravePortrait(
                grave, "real-burial-committed");
        }

        /// <summary>
        /// Buries a dead sim's real urnstone, or a recovered native one when allowed, into the
        /// first free burial slot. A stable-variant replacement is used when one can be made.
        /// Returns true with a detail line on success; on failure detail says which stage stopped.
        /// </summary>
        private static bool TryBuryRealUrnstone(SimDescription description, bool allowNativeRecovery, out string detail)
        {
            detail = "";
            if (description == null) { detail = "SimDescription потерян."; return false; }
            string source;
            Urnstone urn = FindRealUrnstoneForSim(description, out source);
            // Native recovery is tried only when the caller allows it. Its failure text is
            // appended to the search source for the final detail.
            if (urn == null && allowNativeRecovery)
            {
                string createDetail;
                Urnstone recovered = TryCreateMissingNativeUrnstone(description, out createDetail);
                if (recovered != null) { urn = recovered; source = createDetail; }
                else source += "; native recovery: " + createDetail;
            }
            if (urn == null) { detail = source; return false; }

            Urnstone original = urn;
            Urnstone replacement = null;
            string variantDetail;
            // When no variant can be made, burial goes ahead with the original grave.
            bool replaced = TryCreateVariedHumanGrave(description, original, out replacement, out variantDetail);
            if (replaced && replacement != null)
            {
                urn = replacement;
                source += "; variant={" + variantDetail + "}";
            }
            else
            {
                Log("GRAVE_VARIANT KEEP_ORIGINAL simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(variantDetail));
            }

            int sectorIndex;
            Lot targetLot;
            Sims3.SimIFace.Vector3 targetPosition, targetForward;
            string targetDetail;
            // The slot search uses urn, which is the replacement when one was created. On failure
            // the replacement is discarded with the original as keeper, so the original keeps the
            // sim.
            if (!TryFindFirstRealBurialSlot(urn, out sectorIndex, out targetLot, out targetPosition, out targetForward, out targetDetail))
            {
                if (replaced && replacement != null)
                    try { DiscardDuplicateUrnstone(replacement, original, description.SimDescriptionId, "burial-rollback"); } catch { }
                detail = "Urnstone найден (" + source + "), но место не найдено: " + targetDetail;
                return false;
            }

            string moveDetail;
            // A failed move rolls back the same way as a failed slot search, and the original is
            // left where it was.
            if (!TryMoveRealUrnstoneToBurialSlot(urn, targetLot, targetPosition, targetForward, out moveDetail))
            {
                if (replaced && replacement != null)
                    try { DiscardDuplicateUrnstone(replacement, original, description.SimDescriptionId, "burial-rollback"); } catch { }
                detail = "Urnstone найден (" + source + "), сектор " + sectorIndex.ToString(CultureInfo.InvariantCulture) + ", но перенос не удался: " + moveDetail;
                return false;
            }
            // The original is discarded only after the replacement is in its slot. Sims in the
            // legacy small bucket are then marked as migrated to the two-model scheme.
            if (replaced && replacement != null)
            {
                DestroyReplacedOriginalGrave(original, urn, description.SimDescriptionId);
                Log("GRAVE_VARIANT REPLACE_PASS simId=" + description.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(description.FullName) + " " + SafeName(variantDetail));
                if (WasLegacySmallHumanBucket(description.SimDescriptionId))
                    MarkHumanTwoModelMigrated(description.SimDescriptionId);
            }
            // The original is passed along so the portrait waits if the discard left it still
            // holding the sim.
            QueueCommittedRealBurialPortrait(urn, original, description.SimDescriptionId);
            detail = "sim=" + SafeName(description.FullName)
                   + "; sector=" + sectorIndex.ToString(CultureInfo.InvariantCulture)
                   + "; lotId=" + targetLot.LotId.ToString(CultureInfo.InvariantCulture)
                   + "; position=" + FormatVector(targetPosition)
                   + "; source=" + source + "; " + moveDetail;
            Log("REAL_BURIAL PASS " + SafeName(detail));
            return true;
        }
    }
}
