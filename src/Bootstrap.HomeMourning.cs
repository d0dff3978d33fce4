/*
 * Moves a death's mourning display from the family home to the chapel scene at the city graveyard,
 * restores that display and its timers after a load, and runs the 48-hour home mourning before the
 * funeral. TransferFuneralGroupToChapel builds one table and open coffin per funeral member,
 * pausing on WaitForCeremonyMaterials between steps, and changes the shared scene lists only after
 * everything is built and checked again. ResumeSavedCoffinFuneral runs after a load and re-creates
 * alarms, which are never persisted, for whichever stage was saved. The home-phase helpers pick a
 * room for the coffin, protect it, arm the end-of-mourning alarm and decide which sims may mourn.
 * All state lives in static fields of the partial Bootstrap class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.ObjectComponents;
using Sims3.Gameplay.Autonomy;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interfaces;
using Sims3.Gameplay.Socializing;
using Sims3.Gameplay.Careers;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;
using Sims3.Metadata;
using Sims3.UI;
using Sims3.Gameplay.ActorSystems;

namespace ZenneLor {
    public partial class Bootstrap {
        /// <summary>
        /// The coffin that stands for the mourning: the home coffin before the transfer, then the
        /// first chapel coffin. Mourn checks compare against it by reference.
        /// </summary>
        private static GameObject sMourningCoffin;
        /// <summary>
        /// Table paired with sMourningCoffin; the transfer replaces it with the first new chapel
        /// table.
        /// </summary>
        private static GameObject sMourningTable;
        /// <summary>
        /// SimDescriptionId of the deceased. It owns the delivery record and is the fallback lookup
        /// key when the funeral group is empty.
        /// </summary>
        private static ulong sMourningDeceasedSimId;
        /// <summary>
        /// Sim-clock tick at which home mourning ends; the alarm delay is derived from this minus
        /// the current ticks.
        /// </summary>
        private static long sMourningEndTicks;
        /// <summary>
        /// Set only by a successful transfer. Once true, home protection and home restore are
        /// skipped, chapel coffins become mournable and autonomous mourning is turned off.
        /// </summary>
        private static bool sCoffinAtCeremonyLot;
        private static ulong sCeremonyLotId;
        /// <summary>
        /// Save-format marker: 0 means only sMourningEndTicks is known; anything below 2 is
        /// migrated by RestoreHomeMourning, and BeginHomeMourning writes 2 directly.
        /// </summary>
        private static int sHomeMourningRevision;
        /// <summary>
        /// Household whose members count as the mourning family; ResetHomeMourning sets it to 0.
        /// </summary>
        private static ulong sHomeMourningHouseholdId;
        private static long sHomeMourningBeganTicks;
        /// <summary>
        /// Zeroed by begin, restore and reset, so the next maintenance pass starts fresh.
        /// </summary>
        private static long sHomeMourningMaintenanceTicks;
        // Length of the home mourning before the funeral: the "48 hours of mourning".
        internal const float HomeMourningHours = 48f;

        /// <summary>
        /// Returns true only after all coffins are placed and committed. It checks mourning state,
        /// group size, chapel scene and re-entry, then builds each member's table and coffin in its
        /// saved slot, re-checking through WaitForCeremonyMaterials between steps. New objects go
        /// both into local lists and into the delivery record, so a failure at any step still
        /// leaves them in the record that finally hands to CleanupCeremonyDelivery. Only after the
        /// group and the mourning coffin are confirmed unchanged does it replace the scene lists,
        /// the mourning pair and the lot id, and then destroy the old home pair.
        /// </summary>
        private static bool TransferFuneralGroupToChapel(out string detail) {
            detail="";
            if(!sMourningActive || sMourningCoffin==null || sMourningCoffin.HasBeenDestroyed) {
                detail="Траурная композиция не найдена.";
                return false;
            }
            // With no saved group, one member is built from the deceased: first the ceremony
            // description, then the ghost grave's description. It is added to sFuneralMembers for
            // good, even if the transfer later fails.
            if(sFuneralMembers.Count==0) {
                SimDescription dead=FindCeremonyDescription(sMourningDeceasedSimId);
                Urnstone urn=FindCemeteryGhostGrave(sMourningDeceasedSimId);
                if(dead==null && urn!=null) dead=urn.DeadSimsDescription;
                if(dead==null) {
                    detail="Не найден умерший для прощания.";
                    return false;
                }
                FuneralMember single=new FuneralMember();
                single.Dead=dead;
                single.Tier=sMourningTier;
                sFuneralMembers.Add(single);
            }
            int count=sFuneralMembers.Count;
            Lot cemetery;
            string reason;
            // The chapel scene keeps layouts for one to three coffins only, so any other group
            // size is refused before the graveyard is searched.
            if(count<1 || count>3 || !TryFindCityGraveyard(out cemetery,out reason)) {
                detail="Не найдено кладбище или неверно число гробов.";
                return false;
            }
            // Both the chapel room and the saved scene must belong to this graveyard, and the
            // scene must be complete for this count; for example, a group of 2 needs the
            // two-coffin layout saved.
            if(!sChapelRoomConfigured || sChapelRoomLotId!=cemetery.LotId ||
               sChapelSceneLotId!=cemetery.LotId || !IsChapelSceneComplete(count)) {
                detail="Нужна полностью сохранённая сцена собора на "+
                    count.ToString(CultureInfo.InvariantCulture)+" гроб(а).";
                return false;
            }
            // Re-entry guard: the flag stays set while this call builds, so a second request
            // returns at once.
            if(sCeremonyDeliveryBuilding) {
                detail="Доставка уже выполняется."; return false;
            }
            // A delivery record is reused only when it belongs to the same deceased; otherwise the
            // old one is cleaned up and replaced.
            if(sCeremonyDelivery==null ||
               sCeremonyDelivery.Owner!=sMourningDeceasedSimId) {
                CleanupCeremonyDelivery(sCeremonyDelivery);
                sCeremonyDelivery=new CeremonyDeliveryRecord();
                sCeremonyDelivery.Owner=sMourningDeceasedSimId;
            }
            CeremonyDeliveryRecord delivery=sCeremonyDelivery;
            if(delivery.Objects==null) delivery.Objects=new List<GameObject>();
            if(delivery.Bodies==null) delivery.Bodies=new List<CoffinBodyBinding>();
            // Snapshot of generation and owner. Each wait is checked against them, and finally
            // releases the building flag only if the generation is unchanged.
            int deliveryToken=sCeremonyDeliveryGeneration;
            ulong deliveryOwner=sMourningDeceasedSimId;
            // Kept so the final check can detect that the mourning coffin was replaced while this
            // call was waiting.
            GameObject expectedFuneralCoffin=sMourningCoffin;
            sCeremonyDeliveryBuilding=true;
            // Only these local lists are committed to the scene; delivery.Objects and
            // delivery.Bodies hold the same objects for cleanup.
            List<GameObject> createdTables=new List<GameObject>();
            List<GameObject> createdCoffins=new List<GameObject>();
            List<CoffinBodyBinding> newBodies=new List<CoffinBodyBinding>();
            try {
                // Rejects a deceased listed twice. If members 0 and 2 share an id, slots 0 and 1
                // are built before slot 2 fails.
                Dictionary<ulong,bool> deliveredDead = new Dictionary<ulong,bool>();
                // The loop index is both the member index and the chapel slot for this group size.
                for(int created=0; created<count; created++) {
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    // Rechecked on every pass because the waits can let the group change, and
                    // sFuneralMembers[created] relies on the original count.
                    if(sFuneralMembers.Count!=count) {
                        detail="Состав прощания изменился. Повторите доставку.";
                        return false;
                    }
                    FuneralMember current=sFuneralMembers[created];
                    if(!CaptureFuneralMemberAppearance(current,out detail)) {
                        return false;
                    }
                    if(!CanDisplayFuneralBody(current.Dead,out detail)) {
                        return false;
                    }
                    if(deliveredDead.ContainsKey(current.Dead.SimDescriptionId)) {
                        detail="Один умерший указан дважды.";
                        return false;
                    }
                    deliveredDead.Add(current.Dead.SimDescriptionId,true);
                    Vector3 tablePos,tableForward,bodyPos,bodyForward;
                    int tableRoom,bodyRoom;
                    string layoutMarker;
                    // The table comes from the scene point and the coffin from the coffin
                    // snapshot, both keyed by group size and slot.
                    if(!TryGetChapelScenePoint(count,created,out tablePos,out tableForward,
                        out tableRoom,out layoutMarker) ||
                       !TryGetChapelSceneCoffinSnapshot(count,created,
                        out bodyPos,out bodyForward,out bodyRoom)) {
                        detail="Не найдена сохранённая позиция гроба.";
                        return false;
                    }
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    // Created out of the world and posed before AddToWorld, so it first appears
                    // already in its slot.
                    GameObject table=GlobalFunctions.CreateObjectOutOfWorld(
                        FuneralKey(CoffinTable)) as GameObject;
                    if(table==null) {
                        detail="Не удалось создать стол для гроба.";
                        return false;
                    }
                    // Recorded before any later step can fail, so a half-built slot stays listed
                    // for cleanup.
                    createdTables.Add(table);
                    delivery.Objects.Add(table);
                    table.SetPosition(tablePos);
                    table.SetForward(tableForward);
                    table.AddToWorld();
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    if(!TryApplyFuneralObjectAppearance(table,current.TablePreset,out detail)) {
                        return false;
                    }
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    // The open coffin model is chosen from the member's tier.
                    GameObject coffin=GlobalFunctions.CreateObjectOutOfWorld(
                        FuneralKey(OpenCoffinInstance(current.Tier))) as GameObject;
                    if(coffin==null) {
                        detail="Не удалось создать гроб.";
                        return false;
                    }
                    createdCoffins.Add(coffin);
                    delivery.Objects.Add(coffin);
                    coffin.SetPosition(bodyPos);
                    coffin.SetForward(bodyForward);
                    coffin.AddToWorld();
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    if(!TryApplyFuneralObjectAppearance(coffin,current.CoffinPreset,out detail)) {
                        return false;
                    }
                    // The binding is registered in both lists before EnsureCoffinBody so that a
                    // failed body is still tracked.
                    CoffinBodyBinding binding=new CoffinBodyBinding();
                    binding.Dead=current.Dead;
                    binding.Coffin=coffin;
                    newBodies.Add(binding);
                    delivery.Bodies.Add(binding);
                    if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                        return false;
                    }
                    if(!EnsureCoffinBody(binding,out detail)) {
                        return false;
                    }
                }
                if(!WaitForCeremonyMaterials(deliveryToken,deliveryOwner,out detail)) {
                    return false;
                }
                // Commit only if the group size and the mourning coffin are the same as when the
                // build started.
                if(sFuneralMembers.Count!=count ||
                   !ReferenceEquals(sMourningCoffin,expectedFuneralCoffin)) {
                    detail="Состояние прощания изменилось. Повторите доставку.";
                    return false;
                }
                // Pairwise id check: newBodies[i] was built from member i, so a reorder or a
                // swapped member shows up as a mismatch.
                for(int validateMember=0; validateMember<count; validateMember++) {
                    if(sFuneralMembers[validateMember].Dead==null ||
                       newBodies[validateMember].Dead==null ||
                       sFuneralMembers[validateMember].Dead.SimDescriptionId!=
                       newBodies[validateMember].Dead.SimDescriptionId) {
                        detail="Состав прощания изменился. Повторите доставку.";
                        return false;
                    }
                }
                // Kept so the home pair can be destroyed after the state has been switched to the
                // chapel.
                GameObject oldCoffin=sMourningCoffin;
                GameObject oldTable=sMourningTable;
                ClearChapelPreview("actual-funeral-transfer");
                ClearFuneralSceneObjects();
                sFuneralTables.AddRange(createdTables);
                sFuneralCoffins.AddRange(createdCoffins);
                sCoffinBodies.AddRange(newBodies);
                // The first chapel pair takes over as the mourning pair; the attach call that
                // follows also covers the other coffins because sCoffinAtCeremonyLot is already
                // true.
                sMourningTable=createdTables[0];
                sMourningCoffin=createdCoffins[0];
                sCeremonyLotId=cemetery.LotId;
                sCoffinAtCeremonyLot=true;
                AttachFuneralCoffinMournInteractions();
                // The new tables and coffins are the meshes that props must not overlap.
                List<GameObject> newMeshes=new List<GameObject>(createdTables);
                newMeshes.AddRange(createdCoffins);
                RemoveOverlappingChapelProps(
                    newMeshes,"actual-funeral-transfer");
                ClearCeremonyBenchCache();
                // Each old object is destroyed in its own try, so a failure is only logged and
                // does not turn a completed transfer into a failure.
                try {
                    if(oldCoffin!=null && !oldCoffin.HasBeenDestroyed) {
                        oldCoffin.Destroy();
                    }
                } catch(Exception oldCoffinException) {
                    LogException("COFFIN_FUNERAL OLD_COFFIN",oldCoffinException);
                }
                try {
                    if(oldTable!=null && !oldTable.HasBeenDestroyed) {
                        oldTable.Destroy();
                    }
                } catch(Exception oldTableException) {
                    LogException("COFFIN_FUNERAL OLD_TABLE",oldTableException);
                }
                Log("COFFIN_FUNERAL CHAPEL_READY count="+
                    count.ToString(CultureInfo.InvariantCulture)+
                    " uniqueDeceased=1 authorProfile=1");
                detail="PASS. В соборе размещено гробов с умершими: "+
                    count.ToString(CultureInfo.InvariantCulture);
                return true;
            } catch(ResetException) {
                throw;
            } catch(Exception ex) {
                detail=ex.GetType().Name+": "+ex.Message;
                LogException("COFFIN_FUNERAL TRANSFER",ex);
                return false;
            } finally {
                CleanupCeremonyDelivery(delivery);
                if(deliveryToken==sCeremonyDeliveryGeneration) {
                    sCeremonyDeliveryBuilding=false;
                    if(!sCeremonyDeliveryWorker &&
                       ReferenceEquals(sCeremonyDelivery,delivery)) {
                        sCeremonyDelivery=null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the one-coffin test layout and binds the grave's deceased into the first
        /// calibration coffin as a preview body. If the body cannot be made, the binding and the
        /// whole preview are removed; if no calibration coffin exists, the preview stays and false
        /// is returned.
        /// </summary>
        internal static bool PreviewDeceasedInChapel(Urnstone grave,out string detail) {
            detail="";
            if(grave==null ||
               !CanDisplayFuneralBody(grave.DeadSimsDescription,out detail)) {
                return false;
            }
            if(!PreviewChapelLayout(1,out detail)) {
                return false;
            }
            foreach(GameObject candidate in sChapelPreviewObjects) {
                if(IsCalibrationCoffin(candidate)) {
                    CoffinBodyBinding binding=new CoffinBodyBinding();
                    binding.Dead=grave.DeadSimsDescription;
                    binding.Coffin=candidate;
                    binding.Preview=true;
                    if(!EnsureCoffinBody(binding,out detail)) {
                        DestroyCoffinBody(binding);
                        ClearChapelPreview("deceased-body-failed");
                        return false;
                    }
                    sCoffinBodies.Add(binding);
                    detail="Умерший размещён в открытом гробу по авторскому эталону.";
                    return true;
                }
            }
            detail="В тестовой сцене не найден открытый гроб.";
            return false;
        }

        /// <summary>
        /// Rebuilds runtime state after a load: resets delivery and finale state, stops effects,
        /// clears any test preview when a real funeral is in the chapel, re-protects meshes and
        /// retries every body. It then resumes the saved stage: home mourning, waiting for the
        /// ceremony, or a ceremony already under way. It returns before ResumeCeremonyDelivery when
        /// mourning is inactive or the evening farewell has resumed.
        /// </summary>
        private static void ResumeSavedCoffinFuneral() {
            ResetCeremonyDelivery(false);
            ProtectHomeMourningDisplay();
            ResumeCeremonySpeakingClock();
            StopCeremonyFinaleEffects(true);
            sCeremonyFinaleRealAt=0L;
            sCeremonyFinaleRetryAt=0L;
            sCeremonyFinaleBusy=false;
            StopCeremonyGraveEffects(true);
            sCeremonySpeechControllerPending = false;
            if(HasActualFuneralInChapel()) {
                ClearChapelPreview("loaded-actual-funeral");
            }
            if(HasActualFuneralInChapel()) {
                // Protected set made of all chapel coffins and tables plus the mourning pair, each
                // added once.
                List<GameObject> protectedMeshes =
                    new List<GameObject>(sFuneralCoffins);
                protectedMeshes.AddRange(sFuneralTables);
                if(!protectedMeshes.Contains(sMourningCoffin)) {
                    protectedMeshes.Add(sMourningCoffin);
                }
                if(!protectedMeshes.Contains(sMourningTable)) {
                    protectedMeshes.Add(sMourningTable);
                }
                RemoveOverlappingChapelProps(protectedMeshes,"loaded-actual-funeral");
            } else if(sChapelPreviewObjects.Count>0) {
                RemoveOverlappingChapelProps(sChapelPreviewObjects,"loaded-test-preview");
            }
            // Zeroing attempts gives MaintainCoffinBodies a fresh try at each binding after the
            // load.
            foreach(CoffinBodyBinding binding in sCoffinBodies) {
                if(binding!=null) binding.Attempts=0;
            }
            AttachFuneralCoffinMournInteractions();
            MaintainCoffinBodies();
            if(!sMourningActive) return;
            if(ResumeCeremonyEveningFarewell()) return;
            if(!sMourningReadyForCeremony) {
                RestoreHomeMourning();
            } else if(sCoffinAtCeremonyLot && !sCeremonyStarted) {
                // Alarms are NeverPersisted, so they are created again from the saved start tick;
                // both delays are at least one minute.
                RepairCeremonyScheduleAfterLoad();
                float remaining=Math.Max(1f,(float)SimClock.ConvertFromTicks(
                    sCeremonyStartTicks-SimClock.CurrentTicks,TimeUnit.Minutes));
                AlarmManager.Global.AddAlarm(remaining,TimeUnit.Minutes,
                    new AlarmTimerCallback(OnCeremonyStartAlarm),
                    "Afterlife restored farewell",AlarmType.NeverPersisted,null);
                // Family gathering is set for 360 minutes before the start. With 600 minutes left
                // it fires after 240; with less than 361 left it fires after one minute.
                AlarmManager.Global.AddAlarm(Math.Max(1f,remaining-360f),
                    TimeUnit.Minutes,
                    new AlarmTimerCallback(OnCeremonyFamilyGatherAlarm),
                    "Afterlife restored family gathering",
                    AlarmType.NeverPersisted,null);
            } else if(sCoffinAtCeremonyLot && sCeremonyStarted) {
                BeginCeremonyFamilyGathering("coffin-funeral-loaded");
                ScheduleCeremonySpeechSequence();
            }
            ResumeCeremonyDelivery();
        }


        /// <summary>
        /// Substring test on the lower-cased full type name; any type whose name contains one of
        /// these words counts as a passage.
        /// </summary>
        private static bool HomeMourningPortal(GameObject obj) {
            string t=obj.GetType().FullName.ToLowerInvariant();
            return t.IndexOf("door")>=0 || t.IndexOf("arch")>=0 ||
                   t.IndexOf("stair")>=0 || t.IndexOf("elevator")>=0;
        }

        /// <summary>
        /// A point is usable only on the home lot, inside the given room, and not near any passage.
        /// Near means a height difference under 1.5 and a horizontal distance under 2.25 (5.0625 is
        /// 2.25 squared); a passage at dx 2, dz 1 gives 5 and blocks the point.
        /// </summary>
        private static bool HomeMourningPlacementClear(Lot home,int room,
            Vector3 point,List<GameObject> portals) {
            if(LotManager.GetLotAtPoint(point)!=home || World.GetRoomId(point)!=room) {
                return false;
            }
            foreach(GameObject portal in portals) {
                Vector3 delta=portal.Position-point;
                if(Math.Abs(delta.y)<1.5f && delta.x*delta.x+delta.z*delta.z<5.0625f) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Groups the home's own objects by private visible room, ranks the rooms by Score, and
        /// asks FindGoodLocation for a spot aligned with the lot's axes. The room tests are also
        /// given to the search and checked again on its result. It moves and turns the table while
        /// searching, and stops after 20 searches in total.
        /// </summary>
        private static bool TryFindHomeMourningPlacement(Household family,
            GameObject table,out Vector3 position,out Vector3 forward,out string detail) {
            position=new Vector3();
            forward=Vector3.UnitZ;
            detail="";
            Lot home=family==null ? null : family.LotHome;
            if(home==null || table==null) {
                detail="home-or-table-missing";
                return false;
            }
            try {
                GameObject[] objects=home.GetObjects<GameObject>();
                Dictionary<int,HomeMourningRoom> rooms=new Dictionary<int,HomeMourningRoom>();
                List<GameObject> portals=new List<GameObject>();
                foreach(GameObject obj in objects) {
                    // Objects on another lot and the table itself are left out of the room
                    // statistics.
                    if(obj==null || obj.HasBeenDestroyed || ReferenceEquals(obj,table) ||
                       !ReferenceEquals(obj.LotCurrent,home)) {
                        continue;
                    }
                    if(HomeMourningPortal(obj)) {
                        portals.Add(obj);
                        continue;
                    }
                    int roomId=obj.RoomId;
                    // Room ids of zero or less, hidden rooms and public rooms never become
                    // candidates.
                    if(roomId<=0 || home.IsRoomHidden(roomId) || home.IsRoomPublic(roomId)) {
                        continue;
                    }
                    HomeMourningRoom room;
                    if(!rooms.TryGetValue(roomId,out room)) {
                        room=new HomeMourningRoom();
                        room.Id=roomId;
                        room.First=obj.Position;
                        // Quadrant count divided by four gives the room size in tiles; it is used
                        // only in the log detail.
                        room.Area=World.GetInformationAboutRoom(home.LotId,roomId)
                            .roomData.sizeInTileQuadrants/4.0;
                        rooms.Add(roomId,room);
                    }
                    room.Sum=room.Sum+obj.Position;
                    room.Count++;
                    string name=obj.GetType().FullName.ToLowerInvariant();
                    // The Shared, Bath and Bed flags come from type-name substrings and feed the
                    // room's Score.
                    room.Shared |= name.IndexOf("sofa")>=0 || name.IndexOf("loveseat")>=0 ||
                        name.IndexOf("television")>=0 || name.IndexOf("dining")>=0 ||
                        name.IndexOf("piano")>=0;
                    room.Bath |= name.IndexOf("toilet")>=0 || name.IndexOf("shower")>=0 ||
                        name.IndexOf("bathtub")>=0;
                    room.Bed |= name.IndexOf(".beds.")>=0 || name.IndexOf("doublebed")>=0 ||
                        name.IndexOf("singlebed")>=0 || name.IndexOf("crib")>=0;
                }
                List<HomeMourningRoom> candidates=new List<HomeMourningRoom>(rooms.Values);
                // Highest score first; equal scores fall back to the lower room id so the order
                // does not change between runs.
                candidates.Sort(delegate(HomeMourningRoom a,HomeMourningRoom b) {
                    int score=b.Score.CompareTo(a.Score);
                    if(score==0) return a.Id.CompareTo(b.Id);
                    return score;
                });
                // Horizontal lot axis taken from the world-to-lot transform and normalized, with
                // UnitZ when it is near zero. For example, right.z 0 and at.z 1 give axis (0,0,1)
                // and cross axis (1,0,0).
                Vector3 lotAxis=new Vector3(home.mWorldToLotTransform.right.z,0f,
                    home.mWorldToLotTransform.at.z);
                float lotAxisLength=(float)Math.Sqrt(lotAxis.x*lotAxis.x+lotAxis.z*lotAxis.z);
                lotAxis=lotAxisLength>0.001f ? lotAxis*(1f/lotAxisLength) : Vector3.UnitZ;
                Vector3 lotCrossAxis=new Vector3(lotAxis.z,0f,-lotAxis.x);
                int searches=0;
                foreach(HomeMourningRoom room in candidates) {
                    // Starts from the centroid of the room's objects; if the centroid lies outside
                    // the room, as in an L-shaped room, the first object's position is used
                    // instead.
                    Vector3 start=room.Sum*(1f/room.Count);
                    if(World.GetRoomId(start)!=room.Id) start=room.First;
                    Vector3[] starts=new Vector3[]{start,room.First};
                    foreach(Vector3 from in starts) {
                        for(int axis=0; axis<2; axis++) {
                            // The counter covers all rooms, and each room uses up to four searches
                            // (two starts times two axes), so at most five rooms are tried before
                            // this gives up.
                            if(searches++>=20) {
                                detail="bounded-home-placement-no-space";
                                return false;
                            }
                            Vector3 axisForward=axis==0 ? lotAxis : lotCrossAxis;
                            // The table is posed first because the facing mask searches only its
                            // current orientation.
                            table.SetPosition(from);
                            table.SetForward(axisForward);
                            World.FindGoodLocationParams p=new World.FindGoodLocationParams(from);
                            p.BooleanConstraints|=(FindGoodLocationBooleans)16406;
                            // An extra constraint is added when the axis lies along a world axis,
                            // meaning one component is near zero.
                            if(Math.Abs(axisForward.x)<0.001f ||
                               Math.Abs(axisForward.z)<0.001f) {
                                p.BooleanConstraints|=(FindGoodLocationBooleans)8;
                            }
                            p.RequiredRoomID=room.Id;
                            p.FacingMask=World.FacingMaskUseCurrentOrientationOnly;
                            p.MaximumSearchRadius=8f;
                            p.PlacementCheckFunc=
                                delegate(float x,float y,float z,float angle) {
                                    return HomeMourningPlacementClear(
                                        home,room.Id,new Vector3(x,y,z),portals);
                                };
                            Vector3 found;
                            Vector3 foundForward;
                            // The result must pass the room and passage test again, face within
                            // the chosen axis (dot product at least 0.999) and stay level.
                            if(GlobalFunctions.FindGoodLocation(table,p,out found,
                                out foundForward) &&
                               HomeMourningPlacementClear(home,room.Id,found,portals) &&
                               foundForward.x*axisForward.x+foundForward.z*axisForward.z>=0.999f &&
                               Math.Abs(foundForward.y)<=0.001f) {
                                position=found;
                                forward=foundForward;
                                detail="home-room="+room.Id.ToString(CultureInfo.InvariantCulture)+
                                    ";area="+room.Area.ToString("0.0",CultureInfo.InvariantCulture)+
                                    ";shared="+(room.Shared ? "1" : "0")+
                                    ";aligned=1;searches="+searches.ToString(CultureInfo.InvariantCulture);
                                Log("HOME_MOURNING PLACEMENT "+detail);
                                return true;
                            }
                        }
                    }
                }
                detail="no-free-indoor-home-room";
                return false;
            } catch(ResetException) {
                throw;
            } catch(Exception ex) {
                LogException("HOME_MOURNING PLACEMENT",ex);
                detail="home-placement-failed";
                return false;
            }
        }

        /// <summary>
        /// Sets an object flag and removes the owning lot, logging failures other than
        /// ResetException.
        /// </summary>
        private static void ProtectHomeMourningObject(GameObject obj) {
            if(obj==null || obj.HasBeenDestroyed) return;
            try {
                obj.SetFlags((GameObject.FlagField)64,true);
                if(obj.GetOwnerLot()!=null) obj.SetOwnerLot(null);
            } catch(ResetException) {
                throw;
            } catch(Exception ex) {
                LogException("HOME_MOURNING PROPERTY_PROTECTION",ex);
            }
        }

        /// <summary>
        /// Applies only during home mourning and never while the world is closing or compositing.
        /// </summary>
        private static void ProtectHomeMourningDisplay() {
            if(sAfterlifeWorldClosing || World.sIsCompositing || !sMourningActive ||
               sCoffinAtCeremonyLot) {
                return;
            }
            ProtectHomeMourningObject(sMourningTable);
            ProtectHomeMourningObject(sMourningCoffin);
        }

        /// <summary>
        /// The handle is cleared before removal, so a failed removal still leaves no stale handle
        /// and a second call returns at once.
        /// </summary>
        private static void StopHomeMourningAlarm() {
            if(sHomeMourningEndAlarm==AlarmHandle.kInvalidHandle) return;
            AlarmHandle old=sHomeMourningEndAlarm;
            sHomeMourningEndAlarm=AlarmHandle.kInvalidHandle;
            try {
                AlarmManager.Global.RemoveAlarm(old);
            } catch(Exception ex) {
                LogException("HOME_MOURNING ALARM_RELEASE",ex);
            }
        }

        /// <summary>
        /// Delay is clamped to at least one minute, so an end time that passed during a load fires
        /// almost at once; the alarm is not saved and must be re-armed after loading.
        /// </summary>
        private static void ArmHomeMourningAlarm() {
            StopHomeMourningAlarm();
            float remaining=Math.Max(1f,(float)SimClock.ConvertFromTicks(
                sMourningEndTicks-SimClock.CurrentTicks,TimeUnit.Minutes));
            sHomeMourningEndAlarm=AlarmManager.Global.AddAlarm(remaining,
                TimeUnit.Minutes,new AlarmTimerCallback(OnMourningPeriodEnded),
                "Afterlife home mourning",AlarmType.NeverPersisted,null);
        }

        /// <summary>
        /// Starts the 48-hour clock from now, sets every member's first cry at now plus
        /// HomeMourningCryMinutes in a new dictionary, and attaches the mourn interaction before
        /// arming the end alarm.
        /// </summary>
        private static void BeginHomeMourning(Household family) {
            StopHomeMourningAlarm();
            sHomeMourningRevision=2;
            sHomeMourningHouseholdId=family.HouseholdId;
            sHomeMourningBeganTicks=SimClock.CurrentTicks;
            sMourningEndTicks=sHomeMourningBeganTicks+
                SimClock.ConvertToTicks(HomeMourningHours,TimeUnit.Hours);
            sHomeMourningNextCryTicks=
                new Dictionary<ulong,long>();
            long first=SimClock.CurrentTicks+
                SimClock.ConvertToTicks(HomeMourningCryMinutes,TimeUnit.Minutes);
            foreach(SimDescription member in family.SimDescriptions) {
                if(member!=null) sHomeMourningNextCryTicks[member.SimDescriptionId]=first;
            }
            sHomeMourningMaintenanceTicks=0L;
            AddInteraction(sMourningCoffin,HomeCoffinMourn.Singleton);
            ArmHomeMourningAlarm();
        }

        /// <summary>
        /// Resumes home mourning after a load, or first finishes a pending coffin introduction.
        /// Saves older than revision 2 are migrated: revision 0 derives the start as end minus 48
        /// hours, and revision 1 keeps the saved start and recomputes the end from it. A missing
        /// household id is taken from the first funeral member.
        /// </summary>
        private static void RestoreHomeMourning() {
            if(!sMourningActive || sCoffinAtCeremonyLot || sMourningReadyForCeremony) {
                return;
            }
            if(sHomeCoffinIntroPending) {
                ScheduleHomeCoffinIntroduction();
                return;
            }
            if(sHomeMourningRevision<2) {
                if(sHomeMourningRevision==0) sHomeMourningBeganTicks=
                    sMourningEndTicks-SimClock.ConvertToTicks(HomeMourningHours,TimeUnit.Hours);
                sMourningEndTicks=sHomeMourningBeganTicks+
                    SimClock.ConvertToTicks(HomeMourningHours,TimeUnit.Hours);
                if(sHomeMourningHouseholdId==0 && sFuneralMembers.Count>0) {
                    sHomeMourningHouseholdId=sFuneralMembers[0].HouseholdId;
                }
                sHomeMourningRevision=2;
            }
            // A missing dictionary is recreated empty; unlike BeginHomeMourning, no cry times are
            // set here.
            if(sHomeMourningNextCryTicks==null) {
                sHomeMourningNextCryTicks=
                    new Dictionary<ulong,long>();
            }
            sHomeMourningMaintenanceTicks=0L;
            AddInteraction(sMourningCoffin,HomeCoffinMourn.Singleton);
            ArmHomeMourningAlarm();
        }

        /// <summary>
        /// Clears the home-mourning state; the cry dictionary is emptied rather than dropped.
        /// </summary>
        private static void ResetHomeMourning() {
            ResetHomeCoffinIntroduction();
            StopHomeMourningAlarm();
            sHomeMourningHouseholdId=0UL;
            sHomeMourningBeganTicks=0L;
            sHomeMourningRevision=0;
            sHomeMourningMaintenanceTicks=0L;
            if(sHomeMourningNextCryTicks!=null) sHomeMourningNextCryTicks.Clear();
        }

        /// <summary>
        /// Adds the mourn interaction to the mourning coffin and, after the transfer, to every
        /// other live chapel coffin; the reference check skips the mourning coffin, which was
        /// already handled.
        /// </summary>
        private static void AttachFuneralCoffinMournInteractions() {
            if(sAfterlifeWorldClosing || !sMourningActive || World.sIsCompositing) return;
            if(sMourningCoffin!=null && !sMourningCoffin.HasBeenDestroyed) {
                AddInteraction(sMourningCoffin,HomeCoffinMourn.Singleton);
            }
            if(!sCoffinAtCeremonyLot || sFuneralCoffins==null) return;
            foreach(GameObject coffin in sFuneralCoffins) {
                if(coffin!=null && !coffin.HasBeenDestroyed &&
                   !ReferenceEquals(coffin,sMourningCoffin)) {
                    AddInteraction(coffin,HomeCoffinMourn.Singleton);
                }
            }
        }

        /// <summary>
        /// A living, human, undestroyed actor may mourn the mourning coffin, or any chapel coffin
        /// once the transfer is done; only child through elder ages pass the final mask.
        /// </summary>
        internal static bool CanMournHomeCoffin(Sim actor,GameObject coffin) {
            if(sAfterlifeWorldClosing || !sMourningActive || coffin==null ||
               coffin.HasBeenDestroyed || actor==null || actor.HasBeenDestroyed ||
               actor.SimDescription==null || !actor.SimDescription.IsHuman ||
               actor.SimDescription.IsDead) {
                return false;
            }
            if(!ReferenceEquals(coffin,sMourningCoffin)) {
                if(!sCoffinAtCeremonyLot || sFuneralCoffins==null ||
                   !sFuneralCoffins.Contains(coffin)) {
                    return false;
                }
            }
            CASAgeGenderFlags age=actor.SimDescription.Age;
            return (age & (CASAgeGenderFlags.Child | CASAgeGenderFlags.Teen |
                CASAgeGenderFlags.YoungAdult | CASAgeGenderFlags.Adult |
                CASAgeGenderFlags.Elder))!=0;
        }

        /// <summary>
        /// Blocked only at the ceremony lot, for actors whose SimDescriptionId is in the family
        /// autonomy lock.
        /// </summary>
        internal static bool IsCoffinMournBlockedByCeremony(Sim actor) {
            return sCoffinAtCeremonyLot && actor!=null && actor.SimDescription!=null &&
                sCeremonyFamilyAutonomyLock!=null &&
                sCeremonyFamilyAutonomyLock.ContainsKey(actor.SimDescription.SimDescriptionId);
        }

        /// <summary>
        /// Autonomy targets only the home coffin before the transfer, and only for the mourning
        /// family.
        /// </summary>
        internal static bool CanAutonomouslyMournHomeCoffin(Sim actor,
            GameObject coffin) {
            return !sCoffinAtCeremonyLot && ReferenceEquals(coffin,sMourningCoffin) &&
                IsHomeMourningFamily(actor);
        }

        /// <summary>
        /// Membership is a plain comparison with the stored household id.
        /// </summary>
        internal static bool IsHomeMourningFamily(Sim actor) {
            return actor!=null && actor.Household!=null &&
                actor.Household.HouseholdId==sHomeMourningHouseholdId;
        }

    }
}
