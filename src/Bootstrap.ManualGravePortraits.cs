/*
 * Places persistent dead-sim portraits at graves, and migrates certain human graves on cemetery
 * lots to a replacement grave model. Portraits are created either for the nearest grave or for a
 * whole lot. Each path first checks, by proximity, whether a photograph already stands at the
 * grave's portrait spot; if not, it generates a picture resource, paints it onto the grave and
 * builds a photograph frame. The migration pass walks the configured cemetery lots and picks human
 * townie graves by a hash bucket and a saved burial-slot match. It swaps each picked grave for a
 * newly created one bound to the same dead sim, and rolls back on failure. Progress is kept as
 * comma-separated id strings in static fields, so a sim migrated once is skipped later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.Objects.HobbiesSkills;
using Sims3.SimIFace;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Reports whether a photograph frame already stands within 0.3 units of the spot where
        /// this grave's portrait overlay would be placed. Returns false with an explanatory detail
        /// when the grave, its lot or the placement is unavailable, and also when the lot scan
        /// throws. Detail stays empty if the lot returns no object array.
        /// </summary>
        private static bool HasExistingGravePortrait(Urnstone grave, out string detail)
        {
            detail = "";
            if (grave == null)
            {
                detail = "grave=null";
                return false;
            }

            Lot lot = null;
            try
            {
                // Any exception while reading the lot is treated the same as having no lot.
                lot = grave.LotCurrent;
            }
            catch
            {
                lot = null;
            }

            if (lot == null)
            {
                detail = "grave lot missing";
                return false;
            }

            Vector3 expected;
            Vector3 ignoredRotation;
            // The expected position comes from the same placement helper used for the overlay, so
            // a frame counts only if it sits where one would be created. The rotation output is
            // not needed here.
            if (!TryGetGravePortraitOverlayPlacement(grave, out expected, out ignoredRotation))
            {
                detail = "placement unavailable";
                return false;
            }

            try
            {
                // Do not filter by object category here; a direct proximity
                // scan over every lot object finds each photograph frame.
                GameObject[] objects = lot.GetObjects<GameObject>();
                if (objects == null)
                {
                    return false;
                }

                // 0.09 is 0.3 squared, so comparing squared distances avoids a square root per
                // object. Example: a frame offset by (0.2, 0, 0.2) gives 0.04 + 0 + 0.04 = 0.08,
                // which matches.
                float matchDistanceSqr = 0.09f;

                for (int i = 0; i < objects.Length; i++)
                {
                    Photograph frame = objects[i] as Photograph;
                    if (frame == null || frame.HasBeenDestroyed)
                    {
                        continue;
                    }

                    Vector3 position;
                    // A frame whose position cannot be read is skipped rather than ending the
                    // scan.
                    try
                    {
                        position = frame.Position;
                    }
                    catch
                    {
                        continue;
                    }

                    float dx = position.x - expected.x;
                    float dy = position.y - expected.y;
                    float dz = position.z - expected.z;
                    float distance = (dx * dx) + (dy * dy) + (dz * dz);

                    if (distance <= matchDistanceSqr)
                    {
                        // The square root is taken only here, for the log text, giving the real
                        // distance to three decimals.
                        detail = "existing photo objectId=" + frame.ObjectId.ToString() + "; distance=" + Math.Sqrt(distance).ToString("F3", CultureInfo.InvariantCulture);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the scan makes the method return false, so callers go
                // on to create a portrait.
                detail = ex.GetType().Name + ": " + ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Builds one portrait for a dead human townie's grave: generates a picture resource,
        /// paints it directly onto the grave, then creates a photograph frame. Only the frame is
        /// required for success. A failed direct paint is logged and reported in detail, but it
        /// does not stop the frame. With skipIfPresent set, an existing frame at the grave counts
        /// as success with an ALREADY_PRESENT detail.
        /// </summary>
        private static bool TryCreatePersistentPortraitForGrave(Sim actor, Urnstone grave, bool skipIfPresent, out string detail)
        {
            detail = "";
            if (actor == null || grave == null)
            {
                detail = "actor/grave missing";
                return false;
            }

            SimDescription sim = null;
            try
            {
                sim = grave.DeadSimsDescription;
            }
            catch
            {
                sim = null;
            }

            if (sim == null)
            {
                detail = "DeadSimsDescription missing";
                return false;
            }

            // Only human townie graves are eligible.
            if (!IsHumanTownieDescription(sim))
            {
                detail = "non-human grave skipped";
                return false;
            }

            string existingDetail;
            if (skipIfPresent && HasExistingGravePortrait(grave, out existingDetail))
            {
                detail = "ALREADY_PRESENT; " + existingDetail;
                return true;
            }

            ResourceKey key;
            string resourceDetail;

            // No texture has been marked in use yet on this path, so returning here needs no
            // cleanup.
            if (!TryGenerateDeadSimPictureResource(actor, grave, sim, out key, out resourceDetail))
            {
                detail = "resource failed: " + resourceDetail;
                Log("GRAVE_PORTRAIT PERSISTENT_FAIL simId=" + sim.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " stage=resource detail=" + SafeName(resourceDetail));
                return false;
            }

            bool directUrnSucceeded = false;
            string directDetail = "";
            try
            {
                // The texture is marked in use before it is assigned to the grave; the same key is
                // later handed to the frame.
                World.SetIsPaintingTextureInUse(key, true, false);
                World.ObjectSetPainting(grave.ObjectId, key, 5u);
                directUrnSucceeded = true;
            }
            catch (Exception directEx)
            {
                directDetail = directEx.GetType().Name + ": " + directEx.Message;
                LogException("GRAVE_PORTRAIT DIRECT_URN", directEx);
            }

            string frameDetail;
            Photograph createdPhoto = CreateDeadPortraitProofPhoto(actor, sim, key, grave, out frameDetail);
            if (createdPhoto == null)
            {
                // When the frame cannot be built, the in-use mark set above is cleared, ignoring
                // any error from that call.
                try { World.SetIsPaintingTextureInUse(key, false, false); } catch { }
                detail = "frame failed: " + frameDetail;
                Log("GRAVE_PORTRAIT PERSISTENT_FAIL simId=" + sim.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " stage=frame detail=" + SafeName(frameDetail));
                return false;
            }

            // These static fields hold the most recent portrait created by any caller, overwriting
            // the previous one.
            sGravePortraitTestPhoto = createdPhoto;
            sGravePortraitTestPictureKey = key;
            sGravePortraitTestSimId = sim.SimDescriptionId;

            // Detail records whether the direct paint worked (1 or 0), plus the nested resource
            // and frame details.
            detail = "CREATED; direct=" + (directUrnSucceeded ? "1" : "0") + "; directError=" + SafeName(directDetail) + "; resource={" + resourceDetail + "}; frame={" + frameDetail + "}";
            Log("GRAVE_PORTRAIT PERSISTENT_PASS simId=" + sim.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(sim.FullName) + " grave=" + grave.ObjectId.ToString() + " " + SafeName(detail));
            return true;
        }

        /// <summary>
        /// Adds portraits to every human townie grave on the lot where the actor stands, processed
        /// in order of the dead sim's name. Returns a user-facing multi-line summary in detail. If
        /// the actor, lot or object list cannot be found, it returns false with a message.
        /// </summary>
        internal static bool AddPortraitsToAllGravesOnCurrentLot(Sim actor, out string detail)
        {
            detail = "";

            if (actor == null)
            {
                detail = "Активный сим не найден.";
                return false;
            }

            Lot lot = null;
            try
            {
                lot = actor.LotCurrent;
            }
            catch
            {
                lot = null;
            }

            if (lot == null)
            {
                detail = "Активный сим сейчас не находится на участке.";
                return false;
            }

            GameObject[] allObjects = null;
            try
            {
                allObjects = lot.GetObjects<GameObject>();
            }
            catch (Exception readEx)
            {
                detail = "Не удалось прочитать объекты участка: " + readEx.Message;
                return false;
            }

            // An empty lot is reported as an error instead of producing an empty summary.
            if (allObjects == null || allObjects.Length == 0)
            {
                detail = "На текущем участке нет объектов.";
                return false;
            }

            List<Urnstone> graves = new List<Urnstone>();
            for (int i = 0; i < allObjects.Length; i++)
            {
                Urnstone grave = allObjects[i] as Urnstone;
                if (grave == null || grave.HasBeenDestroyed)
                {
                    continue;
                }

                SimDescription sim = null;
                try
                {
                    sim = grave.DeadSimsDescription;
                }
                catch
                {
                    sim = null;
                }

                // Graves whose dead sim cannot be read or is not a human townie are left out of
                // the count shown to the user.
                if (sim != null && IsHumanTownieDescription(sim))
                {
                    graves.Add(grave);
                }
            }

            // Sorting by full name, case-insensitive and ordinal, keeps the processing and log
            // order stable between runs. A name that cannot be read becomes an empty string and
            // sorts first.
            graves.Sort(delegate(Urnstone a, Urnstone b)
            {
                string an = "";
                string bn = "";
                try { if (a != null && a.DeadSimsDescription != null) an = a.DeadSimsDescription.FullName; } catch { }
                try { if (b != null && b.DeadSimsDescription != null) bn = b.DeadSimsDescription.FullName; } catch { }
                return string.Compare(an, bn, StringComparison.OrdinalIgnoreCase);
            });

            int created = 0;
            int alreadyPresent = 0;
            int failed = 0;
            List<string> failureSamples = new List<string>();

            Log("GRAVE_PORTRAIT BULK_BEGIN lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture) + " graves=" + graves.Count.ToString(CultureInfo.InvariantCulture));

            for (int graveIndex = 0; graveIndex < graves.Count; graveIndex++)
            {
                Urnstone grave = graves[graveIndex];
                SimDescription sim = null;
                try { sim = grave.DeadSimsDescription; } catch { sim = null; }
                string name = sim == null ? "?" : SafeName(sim.FullName);

                string itemDetail;
                // The existing-portrait check runs here, not through skipIfPresent, so skipped
                // graves are counted separately from created ones. The create call below is then
                // told not to check again.
                if (HasExistingGravePortrait(grave, out itemDetail))
                {
                    alreadyPresent++;
                    Log("GRAVE_PORTRAIT BULK_SKIP_ALREADY index=" + graveIndex.ToString(CultureInfo.InvariantCulture) + " sim=" + name + " " + SafeName(itemDetail));
                    continue;
                }

                bool ok = TryCreatePersistentPortraitForGrave(actor, grave, false, out itemDetail);
                if (ok)
                {
                    created++;
                    Log("GRAVE_PORTRAIT BULK_CREATED index=" + graveIndex.ToString(CultureInfo.InvariantCulture) + " sim=" + name + " detail=" + SafeName(itemDetail));
                }
                else
                {
                    failed++;
                    // Only the first five failures are kept for the summary; every failure is
                    // still logged.
                    if (failureSamples.Count < 5)
                    {
                        failureSamples.Add(name + ": " + itemDetail);
                    }
                    Log("GRAVE_PORTRAIT BULK_FAIL index=" + graveIndex.ToString(CultureInfo.InvariantCulture) + " sim=" + name + " detail=" + SafeName(itemDetail));
                }

                // Give the game a turn before constructing the next frame.
                try { Simulator.Sleep(1u); } catch { }
            }

            Log("GRAVE_PORTRAIT BULK_END lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture) +
                " total=" + graves.Count.ToString(CultureInfo.InvariantCulture) +
                " created=" + created.ToString(CultureInfo.InvariantCulture) +
                " already=" + alreadyPresent.ToString(CultureInfo.InvariantCulture) +
                " failed=" + failed.ToString(CultureInfo.InvariantCulture));

            detail = "Могил людей на участке: " + graves.Count.ToString(CultureInfo.InvariantCulture) +
                     "\nПортретов создано: " + created.ToString(CultureInfo.InvariantCulture) +
                     "\nУже были на месте: " + alreadyPresent.ToString(CultureInfo.InvariantCulture) +
                     "\nНе удалось: " + failed.ToString(CultureInfo.InvariantCulture);

            if (failureSamples.Count > 0)
            {
                detail += "\n\nПервые ошибки:";
                for (int i = 0; i < failureSamples.Count; i++)
                {
                    detail += "\n• " + failureSamples[i];
                }
            }

            // Returns false only when nothing was created, nothing was already present and at
            // least one grave failed. Examples: zero graves gives true; three graves with none
            // created, none present and three failed gives false; one created and two failed gives
            // true.
            return created > 0 || failed == 0 || alreadyPresent > 0;
        }

        /// <summary>
        /// Handles a single grave: finds the named grave nearest the actor and creates a portrait
        /// there if no frame already stands at it. An existing portrait returns true without
        /// creating another.
        /// </summary>
        internal static bool TestNearestGravePortrait(Sim actor, out string detail)
        {
            detail = "";
            if (actor == null)
            {
                detail = "Активный сим не найден.";
                return false;
            }

            float bestDistance;
            // bestDistance is used only in the log line below.
            Urnstone nearest = FindNearestNamedUrnstone(actor, out bestDistance);
            if (nearest == null)
            {
                detail = "Рядом на этом участке не найдено именной EA-могилы.";
                return false;
            }

            SimDescription sim = null;
            try
            {
                // A failed read leaves sim null, which the check below reports.
                sim = nearest.DeadSimsDescription;
            }
            catch
            {
            }

            if (sim == null)
            {
                detail = "У ближайшей могилы нет DeadSimsDescription.";
                return false;
            }

            string existingDetail;
            if (HasExistingGravePortrait(nearest, out existingDetail))
            {
                detail = "У этой могилы портрет уже стоит." + "\n" + existingDetail;
                return true;
            }

            string persistentDetail;
            // skipIfPresent is false because the presence check was just done above.
            bool persistent = TryCreatePersistentPortraitForGrave(actor, nearest, false, out persistentDetail);
            Log("GRAVE_PORTRAIT RESOURCE_TEST simId=" + sim.SimDescriptionId.ToString(CultureInfo.InvariantCulture) +
                " sim=" + SafeName(sim.FullName) + " distance=" + bestDistance.ToString("F2", CultureInfo.InvariantCulture) + " persistent=" + (persistent ? "1" : "0") + " detail=" + SafeName(persistentDetail));

            if (!persistent)
            {
                detail = "Не удалось создать портрет для " + SafeName(sim.FullName) + ".\n" + persistentDetail;
                return false;
            }

            detail = "Портрет поставлен: " + SafeName(sim.FullName) + "\nПредыдущие портреты больше не удаляются.";
            return true;
        }

        /// <summary>
        /// Puts a sim id into a fixed pseudo-random bucket. The id is mixed with shifts, XORs and a
        /// multiplication that wraps at 64 bits, then reduced modulo 100, and results 0 to 14
        /// belong to the bucket. The same id always gives the same answer, so repeated migration
        /// passes select the same graves.
        /// </summary>
        private static bool WasLegacySmallHumanBucket(ulong simDescriptionId)
        {
            ulong value = simDescriptionId;
            value ^= value >> 33;
            value *= 0xff51afd7ed558ccdul;
            value ^= value >> 33;
            return (value % 100ul) < 15ul;
        }

        /// <summary>
        /// Looks up an id in the comma-separated decimal list in sHumanTwoModelMigrationStore. Each
        /// entry is compared whole and ordinally, so id 12 does not match a stored 123. Zero is
        /// never reported as present.
        /// </summary>
        private static bool HumanTwoModelMigrationContains(ulong simId)
        {
            if (simId == 0ul || string.IsNullOrEmpty(sHumanTwoModelMigrationStore))
            {
                return false;
            }

            string needle = simId.ToString(CultureInfo.InvariantCulture);
            string[] parts = sHumanTwoModelMigrationStore.Split(new char[] { ',' });
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i], needle, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends an id to the same list, skipping zero and ids already present, so each id
        /// appears at most once. The first entry is stored without a leading comma.
        /// </summary>
        private static void MarkHumanTwoModelMigrated(ulong simId)
        {
            if (simId == 0ul || HumanTwoModelMigrationContains(simId))
            {
                return;
            }

            string text = simId.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(sHumanTwoModelMigrationStore))
            {
                sHumanTwoModelMigrationStore = text;
            }
            else
            {
                sHumanTwoModelMigrationStore = sHumanTwoModelMigrationStore + "," + text;
            }
        }

        /// <summary>
        /// Tells whether the grave lies within 0.6 units, measured horizontally, of any saved
        /// burial slot on its own lot. The store holds records separated by ';'. Each record splits
        /// on '@' into exactly six fields: field 1 is the lot id in plain digits, and field 5 holds
        /// slot samples as 'x,z' pairs separated by '|'. Malformed records and samples are skipped.
        /// </summary>
        private static bool IsNearSavedAfterlifeBurialSlot(Urnstone grave)
        {
            if (grave == null || grave.HasBeenDestroyed || string.IsNullOrEmpty(sCemeterySectorLayoutStore))
            {
                return false;
            }

            Lot lot = null;
            Vector3 position;
            try
            {
                lot = grave.LotCurrent;
                position = grave.Position;
            }
            catch
            {
                return false;
            }

            if (lot == null)
            {
                return false;
            }

            string[] sectorRecords = sCemeterySectorLayoutStore.Split(new char[] { ';' });
            for (int s = 0; s < sectorRecords.Length; s++)
            {
                string record = sectorRecords[s];
                if (string.IsNullOrEmpty(record))
                {
                    continue;
                }

                string[] header = record.Split(new char[] { '@' });
                ulong recordedLotId;
                // NumberStyles.None accepts only digits, so a lot id with a sign, spaces or
                // separators causes the record to be skipped.
                if (header == null || header.Length != 6 ||
                    !ulong.TryParse(header[1], NumberStyles.None, CultureInfo.InvariantCulture, out recordedLotId) ||
                    recordedLotId != lot.LotId)
                {
                    continue;
                }

                string[] samples = header[5].Split(new char[] { '|' });
                for (int i = 0; i < samples.Length; i++)
                {
                    string[] coordinates = samples[i].Split(new char[] { ',' });
                    float sampleX;
                    float sampleZ;
                    if (coordinates == null || coordinates.Length != 2 ||
                        !float.TryParse(coordinates[0], NumberStyles.Float, CultureInfo.InvariantCulture, out sampleX) ||
                        !float.TryParse(coordinates[1], NumberStyles.Float, CultureInfo.InvariantCulture, out sampleZ))
                    {
                        continue;
                    }

                    // A 0.60 m tolerance around the saved slot coordinates.
                    float dx = position.x - sampleX;
                    float dz = position.z - sampleZ;
                    // Height is ignored. Example: a grave at x 10.3, z 5.0 against sample "10,5"
                    // gives 0.09 + 0 = 0.09, within 0.36, so it matches; at x 10.7 it gives 0.49
                    // and does not.
                    if ((dx * dx) + (dz * dz) <= 0.36f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Puts a grave that was taken out of the world back at its saved position and facing. The
        /// placement is set both before and after re-adding it, so the last values applied are the
        /// saved ones even if re-adding moves it. Failures of AddToWorld and OnHandToolMovement are
        /// ignored, and any other exception is only logged.
        /// </summary>
        private static void RestoreMigrationOriginalGrave(Urnstone original, Lot lot, Vector3 position, Vector3 forward)
        {
            if (original == null || original.HasBeenDestroyed)
            {
                return;
            }

            try
            {
                original.SetPosition(position);
                original.SetForward(forward);
                try { original.AddToWorld(); } catch { }
                original.SetPosition(position);
                original.SetForward(forward);
                try { original.OnHandToolMovement(); } catch { }
            }
            catch (Exception ex)
            {
                LogException("GRAVE_MIGRATION RESTORE_ORIGINAL", ex);
            }
        }

        /// <summary>
        /// Replaces selected human graves on the configured cemetery lot and any additional
        /// cemetery lots. A grave qualifies when it is not a test burial, belongs to a human
        /// townie, falls in the legacy bucket, is not yet recorded as migrated, and sits on a saved
        /// burial slot. Each qualifying grave is taken out of the world, and a new grave is
        /// created, bound to the same dead sim and moved to the old spot. Only then is the original
        /// destroyed, a portrait queued and the sim id recorded.
        /// </summary>
        private static void MigrateLegacySmallHumanGraves()
        {
            try
            {
                // The configured cemetery lot comes first; additional ids already in the list are
                // not added twice.
                List<ulong> lotIds = new List<ulong>();
                if (sCemeteryLotConfigured && sCemeteryLotId != 0ul)
                {
                    lotIds.Add(sCemeteryLotId);
                }

                List<ulong> additionalLotIds = GetAdditionalCemeteryLotIds();
                for (int i = 0; i < additionalLotIds.Count; i++)
                {
                    if (!lotIds.Contains(additionalLotIds[i]))
                    {
                        lotIds.Add(additionalLotIds[i]);
                    }
                }

                int converted = 0;
                for (int li = 0; li < lotIds.Count; li++)
                {
                    Lot lot = null;
                    try { lot = LotManager.GetLot(lotIds[li]); } catch { lot = null; }
                    if (lot == null)
                    {
                        continue;
                    }

                    Urnstone[] graves = null;
                    try { graves = lot.GetObjects<Urnstone>(); } catch { graves = null; }
                    if (graves == null)
                    {
                        continue;
                    }

                    for (int gi = 0; gi < graves.Length; gi++)
                    {
                        Urnstone original = graves[gi];
                        if (original == null || original.HasBeenDestroyed)
                        {
                            continue;
                        }
                        // Graves in the test burial set are left alone.
                        if (sTestBurialGraves != null && sTestBurialGraves.Contains(original))
                        {
                            continue;
                        }

                        SimDescription sim = null;
                        try { sim = original.DeadSimsDescription; } catch { sim = null; }
                        if (sim == null || !IsHumanTownieDescription(sim))
                        {
                            continue;
                        }

                        ulong simId = sim.SimDescriptionId;
                        // The id is recorded only after a full success, so a grave that failed on
                        // this pass is tried again on the next one.
                        if (!WasLegacySmallHumanBucket(simId) || HumanTwoModelMigrationContains(simId))
                        {
                            continue;
                        }

                        // Only a grave whose coordinates match a saved cemetery
                        // slot is migrated; all others remain untouched.
                        if (!IsNearSavedAfterlifeBurialSlot(original))
                        {
                            continue;
                        }

                        Vector3 position;
                        Vector3 forward;
                        try
                        {
                            // Position and facing are captured before removal, because they are
                            // needed both to place the new grave and to restore the original on
                            // rollback.
                            position = original.Position;
                            forward = original.ForwardVector;
                        }
                        catch
                        {
                            continue;
                        }

                        // On any failure the replacement is discarded and the
                        // original grave is restored in place.
                        Urnstone clone = null;
                        bool originalRemovedForClone = false;
                        try
                        {
                            try
                            {
                                // If removal throws, the pass continues with the original still in
                                // the world, and the rollback paths below skip restoring it.
                                InvokeFirstNoArgMethod(original, new string[] { "RemoveFromWorld" });
                                originalRemovedForClone = true;
                            }
                            catch
                            {
                                originalRemovedForClone = false;
                            }

                            // The new grave is created out of the world; it is moved to the grave
                            // spot only after the binding check below passes.
                            clone = GlobalFunctions.CreateObject("UrnstoneHuman", Vector3.OutOfWorld, 0, Vector3.UnitZ) as Urnstone;

                            if (clone == null)
                            {
                                if (originalRemovedForClone)
                                {
                                    RestoreMigrationOriginalGrave(original, lot, position, forward);
                                }
                                continue;
                            }

                            string bindDetail = BindTestUrnstoneToDeadSimTemplate(clone, sim);
                            // Binding is judged by this check, not by the returned detail string.
                            // A grave not bound to this sim is discarded and the original
                            // restored.
                            if (!RealUrnBelongsToSim(clone, simId))
                            {
                                try { DiscardDuplicateUrnstone(clone, original, simId, "migration-rollback"); } catch { }
                                if (originalRemovedForClone) { RestoreMigrationOriginalGrave(original, lot, position, forward); }
                                Log("GRAVE_MIGRATION SKIP simId=" + simId.ToString(CultureInfo.InvariantCulture) + " reason=bind-failed " + SafeName(bindDetail));
                                continue;
                            }

                            string moveDetail;
                            if (!TryMoveRealUrnstoneToBurialSlot(clone, lot, position, forward, out moveDetail))
                            {
                                try { DiscardDuplicateUrnstone(clone, original, simId, "migration-rollback"); } catch { }
                                if (originalRemovedForClone) { RestoreMigrationOriginalGrave(original, lot, position, forward); }
                                Log("GRAVE_MIGRATION SKIP simId=" + simId.ToString(CultureInfo.InvariantCulture) + " reason=move-failed " + SafeName(moveDetail));
                                continue;
                            }

                            // These steps run only after the new grave has been bound and moved
                            // into place.
                            DestroyReplacedOriginalGrave(original, clone, simId);
                            QueueCommittedRealBurialPortrait(clone, original, simId);
                            MarkHumanTwoModelMigrated(simId);

                            converted++;
                            Log("GRAVE_MIGRATION PASS simId=" + simId.ToString(CultureInfo.InvariantCulture) +
                                " sim=" + SafeName(sim.FullName) + " old=UrnstoneHumanPoor new=UrnstoneHuman position=" + FormatVector(position));
                        }
                        catch (Exception ex)
                        {
                            // An exception from any step discards the new grave if one exists, and
                            // restores the original only if it was removed and still exists. The
                            // loop then moves on to the next grave.
                            if (clone != null)
                            {
                                try { DiscardDuplicateUrnstone(clone, original, simId, "migration-rollback"); } catch { }
                            }
                            if (originalRemovedForClone && original != null && !original.HasBeenDestroyed)
                            {
                                RestoreMigrationOriginalGrave(original, lot, position, forward);
                            }
                            LogException("GRAVE_MIGRATION simId=" + simId.ToString(CultureInfo.InvariantCulture), ex);
                        }
                    }
                }

                Log("GRAVE_MIGRATION COMPLETE converted=" + converted.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // This outer catch ends the whole pass on errors outside the per-grave handling,
                // such as while building the lot id list.
                LogException("GRAVE_MIGRATION", ex);
            }
        }

        /// <summary>
        /// Records a sim id in the comma-separated list in sDeletedSmallHumanGraveStore, ignoring
        /// zero and ids already listed (matched as whole entries), so each id is kept once.
        /// </summary>
        private static void RememberDeletedSmallHumanGrave(ulong simId)
        {
            if (simId == 0ul)
            {
                return;
            }

            string text = simId.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(sDeletedSmallHumanGraveStore))
            {
                string[] parts = sDeletedSmallHumanGraveStore.Split(new char[] { ',' });
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == text)
                    {
                        return;
                    }
                }

                sDeletedSmallHumanGraveStore = sDeletedSmallHumanGraveStore + "," + text;
            }
            else
            {
                sDeletedSmallHumanGraveStore = text;
            }
        }

        /// <summary>
        /// Tells whether a grave matches a wanted object identity. A non-zero wanted resource
        /// instance equal to the grave's own instance is enough. Otherwise both catalog names must
        /// be non-empty and ordinally equal. A missing or destroyed grave never matches, and an
        /// empty wanted catalog with no instance match gives false.
        /// </summary>
        private static bool SameCatalogIdentity(Urnstone grave, ulong wantedInstance, string wantedCatalog)
        {
            if (grave == null || grave.HasBeenDestroyed)
            {
                return false;
            }

            ulong graveInstance;
            string graveResource;
            bool graveHasInstance = TryGetObjectResourceInstance(grave, out graveInstance, out graveResource);
            if (wantedInstance != 0ul && graveHasInstance && graveInstance == wantedInstance)
            {
                return true;
            }

            string graveCatalog = "";
            // A failure to read the catalog name counts as empty, which never matches.
            try { graveCatalog = GetObjectCatalogName(grave); } catch { graveCatalog = ""; }
            return !string.IsNullOrEmpty(wantedCatalog) && !string.IsNullOrEmpty(graveCatalog) && string.Equals(graveCatalog, wantedCatalog, StringComparison.Ordinal);
        }
    }
}
