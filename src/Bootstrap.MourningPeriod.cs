/*
 * Runs a family's home mourning period. When it starts, it builds a coffin table with a closed
 * coffin in the household's home and records the deceased in static mourning state. That state is
 * shared with the timer callback and with CompleteMourningPeriod, which later removes the
 * mourning-days buff and either reports that no cathedral is set up or prompts the player and
 * queues a phone call from a family member to arrange the ceremony. If a second death happens
 * while mourning is active, that sim only joins the existing funeral group. The placement helpers
 * search the home lot for a room anchor and for a free spot near it, relaxing the search
 * constraints step by step. Completion is held back while the home coffin introduction is
 * unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.ActorSystems;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects.Electronics;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.UI;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// CompleteMourningPeriod sets this once the chapel checks pass, and
        /// QueueCeremonyArrangementCall refuses to queue unless it is true. A new mourning start
        /// clears it, so a flag left over from an earlier period cannot skip straight to the
        /// ceremony.
        /// </summary>
        private static bool sMourningReadyForCeremony;
        /// <summary>
        /// Set when the period ended with no usable chapel. While it is true,
        /// CompleteMourningPeriod treats the period as already completed and returns true without
        /// doing anything.
        /// </summary>
        private static bool sCeremonySkippedNoChapel;
        /// <summary>
        /// While true, OnMourningPeriodEnded returns early and CompleteMourningPeriod defers. This
        /// keeps the farewell dialog from appearing before the home coffin introduction is
        /// confirmed.
        /// </summary>
        private static bool sHomeCoffinIntroPending;
        private static bool sHomeCoffinIntroRunning;
        // GUID of the "days of mourning" buff: the same 0x37F012A0581B1C95 that is checked and removed as BuffNames.
        internal const ulong MourningDaysBuffGuid = 4030742146378833045UL;

        /// <summary>
        /// Scans every Sim object and keeps those whose household is the same object reference as
        /// the one passed in, excluding the deceased by id. It gives each of them the buff and
        /// counts a success only if the buff is present afterwards. It returns the number applied,
        /// or 0 when the household or the query result is null. A failure or exception for one sim
        /// is counted as failed and does not stop the loop.
        /// </summary>
        private static int ApplyMourningDaysBuff(Household household, ulong deceasedId)
        {
            if (household == null) return 0;
            int applied = 0, failed = 0;
            try
            {
                Sim[] sims = Queries.GetObjects<Sim>();
                if (sims == null) return 0;
                for (int i = 0; i < sims.Length; i++)
                {
                    Sim sim = sims[i];
                    if (sim == null || sim.HasBeenDestroyed || sim.SimDescription == null || sim.BuffManager == null) continue;
                    if (sim.SimDescription.SimDescriptionId == deceasedId) continue;
                    Household simHousehold = null;
                    // A throwing Household getter leaves this null, so that sim fails the
                    // reference check below and is skipped.
                    try { simHousehold = sim.SimDescription.Household; } catch { }
                    if (simHousehold != household) continue;
                    try
                    {
                        // HasElement and RemoveElement take the enum form, while AddElement below
                        // takes the raw GUID, so the same value is used in both forms.
                        BuffNames buff = (BuffNames)MourningDaysBuffGuid;
                        // Removing an existing copy first means a sim that already mourns gets a
                        // freshly added buff rather than whatever AddElement does with a
                        // duplicate.
                        if (sim.BuffManager.HasElement(buff)) sim.BuffManager.RemoveElement(buff);
                        sim.BuffManager.AddElement(MourningDaysBuffGuid, Origin.None);
                        // Success is confirmed by reading the buff back rather than by trusting
                        // AddElement, so a silent refusal is logged as a failure.
                        if (sim.BuffManager.HasElement(buff)) { applied++; Log("MOURNING_BUFF ADD PASS simId=" + sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " sim=" + SafeName(sim.FullName)); }
                        else { failed++; Log("MOURNING_BUFF ADD FAIL simId=" + sim.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " reason=not-present-after-add"); }
                    }
                    catch (Exception ex) { failed++; LogException("MOURNING_BUFF ADD sim=" + SafeName(sim.FullName), ex); }
                }
            }
            catch (Exception ex) { LogException("MOURNING_BUFF APPLY_ALL", ex); }
            // Example: three survivors where one throws gives applied=2 failed=1, and 2 is
            // returned.
            Log("MOURNING_BUFF APPLY_RESULT applied=" + applied.ToString(CultureInfo.InvariantCulture) + " failed=" + failed.ToString(CultureInfo.InvariantCulture));
            return applied;
        }
        /// <summary>
        /// Removes the buff from every live Sim that has it, whatever their household, and returns
        /// the count. The reason argument is only written to the log.
        /// </summary>
        private static int RemoveMourningDaysBuff(string reason)
        {
            int removed = 0;
            try
            {
                Sim[] sims = Queries.GetObjects<Sim>();
                if (sims == null) return 0;
                BuffNames buff = (BuffNames)MourningDaysBuffGuid;
                for (int i = 0; i < sims.Length; i++)
                {
                    Sim sim = sims[i];
                    if (sim == null || sim.HasBeenDestroyed || sim.BuffManager == null) continue;
                    // Checking HasElement first means only sims that actually had the buff are
                    // counted as removed.
                    try { if (!sim.BuffManager.HasElement(buff)) continue; sim.BuffManager.RemoveElement(buff); removed++; Log("MOURNING_BUFF REMOVE PASS sim=" + SafeName(sim.FullName) + " reason=" + SafeName(reason)); }
                    catch (Exception ex) { LogException("MOURNING_BUFF REMOVE sim=" + SafeName(sim.FullName), ex); }
                }
            }
            catch (Exception ex) { LogException("MOURNING_BUFF REMOVE_ALL", ex); }
            Log("MOURNING_BUFF REMOVE_RESULT count=" + removed.ToString(CultureInfo.InvariantCulture) + " reason=" + SafeName(reason));
            return removed;
        }


        /// <summary>
        /// If mourning is already active, the deceased joins the current funeral group. Otherwise
        /// the table is created out of world, placed in the home, given its default appearance, and
        /// a closed coffin for the tier is set on it. Only then is the shared state filled in and
        /// the home introduction queued. Any failure before that destroys the table, so no stray
        /// object remains. The wealth arguments are only logged. On success, detail ends as "PASS".
        /// </summary>
        private static bool StartMourningForActiveFamily(SimDescription deceased, Household household, int tier, long wealth, string wealthDetail, out string detail)
        {
            detail = "";
            if (deceased == null || household == null) { detail = "deceased-or-household-missing"; Log("MOURNING_START FAIL reason=" + detail); return false; }
            // Recorded before the branch, so a death that only joins an existing group is recorded
            // as well.
            RecordFormerHousehold(deceased.SimDescriptionId, household.HouseholdId);
            if (sMourningActive)
            {
                // Во время активного траура следующий умерший того же Household
                // добавляется в общую похоронную группу.
                bool remembered = RememberFuneralMember(deceased, household, tier, out detail);
                // If the group's coffin is already at the ceremony lot, the newly remembered
                // member is moved there too, and that transfer decides the result.
                if (remembered && sCoffinAtCeremonyLot) return TransferFuneralGroupToChapel(out detail);
                return remembered;
            }

            GameObject table = null;
            GameObject coffin = null;
            try
            {
                // Creating the table out of world lets the placement search use the real object
                // before anything appears in the home.
                table = GlobalFunctions.CreateObjectOutOfWorld(FuneralKey(CoffinTable)) as GameObject;
                if (table == null) { detail = "Coffin Table: CreateObjectOutOfWorld returned null"; Log("MOURNING_START FAIL reason=table-create-null"); return false; }
                Vector3 position; Vector3 forward; string placementDetail;
                if (!TryFindHomeMourningPlacement(household, table, out position, out forward, out placementDetail))
                { table.Destroy(); detail = "Не найдено свободное место для гроба в доме. " + placementDetail; Log("MOURNING_START FAIL reason=no-free-home-location detail=" + SafeName(detail)); return false; }
                // Position and facing are set before AddToWorld, so the table first appears at the
                // chosen spot.
                table.SetPosition(position); table.SetForward(forward); table.AddToWorld();
                string appearanceDetail;
                // An appearance failure is only logged; mourning still starts with the table as
                // created.
                if (!TryApplyFuneralObjectAppearance(table, null, out appearanceDetail))
                    Log("COFFIN_APPEARANCE TABLE_DEFAULT_FAILED " + SafeName(appearanceDetail));

                string coffinPlacementDetail;
                // The tier picks the closed coffin instance, and CoffinModelNumber(tier) is logged
                // beside it.
                coffin = CreateCoffinOnTable(table, ClosedCoffinInstance(tier), out coffinPlacementDetail);
                if (coffin == null)
                { try { table.Destroy(); } catch { } detail = "Не удалось поставить гроб на Coffin Table. " + coffinPlacementDetail; Log("MOURNING_START FAIL reason=coffin-on-table detail=" + SafeName(coffinPlacementDetail)); return false; }

                // The state is set only after both objects exist. Once sMourningActive is true,
                // later deaths take the join branch above.
                sMourningTable = table; sMourningCoffin = coffin;
                sMourningDeceasedSimId = deceased.SimDescriptionId; sMourningDeceasedName = deceased.FullName ?? "";
                sMourningTier = tier; sMourningActive = true;
                ProtectHomeMourningDisplay();
                // Clearing and then re-adding leaves the group holding only this deceased. The
                // detail written by RememberFuneralMember is overwritten with "PASS" below.
                sFuneralMembers.Clear();
                RememberFuneralMember(deceased, household, tier, out detail);
                sMourningReadyForCeremony = false;
                QueueHomeCoffinIntroduction(household);
                Log("MOURNING_DISPLAY PASS deceasedId=" + sMourningDeceasedSimId.ToString(CultureInfo.InvariantCulture) +
                    " deceased=" + SafeName(sMourningDeceasedName) + " tier=" + tier.ToString(CultureInfo.InvariantCulture) +
                    " model=" + CoffinModelNumber(tier).ToString(CultureInfo.InvariantCulture) + " wealth=" + wealth.ToString(CultureInfo.InvariantCulture) +
                    " wealthDetail=" + SafeName(wealthDetail) + " placement=" + SafeName(placementDetail) +
                    " coffinPlacement=" + SafeName(coffinPlacementDetail) +
                    " introduction=pending-confirmation");
                detail = "PASS"; return true;
            }
            catch (Exception ex)
            {
                // Both objects are destroyed and the shared state reset, even if the exception
                // came after sMourningActive was set.
                if (coffin != null) { try { coffin.Destroy(); } catch { } }
                if (table != null) { try { table.Destroy(); } catch { } }
                ResetMourningState("start-exception"); detail = ex.GetType().FullName + ": " + ex.Message; LogException("MOURNING_START", ex); return false;
            }
        }
        /// <summary>
        /// Finds a position and facing in the home. The home lot is read through ReadMember under
        /// two member names. A surviving household sim standing in a room on that lot wins first,
        /// taken in query order. Otherwise non-Sim objects are counted per room, and the room with
        /// the most objects that also has a non-barrier anchor is chosen. If nothing qualifies, the
        /// outputs keep the origin and a +Z facing.
        /// </summary>
        static bool TryFindHomeRoomAnchor(Household household, ulong deceasedId, out Vector3 position, out Vector3 forward, out int roomId, out string detail)
        { position = new Vector3(0f,0f,0f); forward = new Vector3(0f,0f,1f); roomId = 0; detail = ""; if (household == null) { detail = "household-null"; return false; } Lot home = ReadMember(household, new string[] { "LotHome", "mLotHome" }) as Lot; if (home == null) { detail = "LotHome-null"; return false; }
            try {
                Sim[] sims = Queries.GetObjects<Sim>();
                if (sims != null) for (int i = 0; i < sims.Length; i++) { Sim sim = sims[i]; if (sim==null || sim.HasBeenDestroyed || sim.SimDescription==null || sim.SimDescription.SimDescriptionId==deceasedId) continue; Household h=null; try{h=sim.SimDescription.Household;}catch{} if (h!=household || sim.LotCurrent!=home || sim.RoomId<=0) continue; position=sim.Position; forward=sim.ForwardVector; roomId=sim.RoomId; detail="surviving-household-sim:"+SafeName(sim.FullName); return true; }
                // A barrier is any object whose type name contains door, arch, stair or elevator,
                // matched without case. Barriers still add to the room count but never become its
                // anchor, which is the first non-barrier object seen in that room.
                Dictionary<int,int> counts=new Dictionary<int,int>(); Dictionary<int,GameObject> anchors=new Dictionary<int,GameObject>(); GameObject[] objs=Queries.GetObjects<GameObject>(); if(objs!=null) for(int i=0;i<objs.Length;i++){GameObject o=objs[i]; if(o==null||o.HasBeenDestroyed||o is Sim||o.LotCurrent!=home||o.RoomId<=0)continue; string typeName=""; try{typeName=o.GetType().FullName??"";}catch{} string lowerTypeName=typeName.ToLowerInvariant(); bool barrier=lowerTypeName.IndexOf("door")>=0||lowerTypeName.IndexOf("arch")>=0||lowerTypeName.IndexOf("stair")>=0||lowerTypeName.IndexOf("elevator")>=0; int c=0; counts.TryGetValue(o.RoomId,out c); counts[o.RoomId]=c+1; if(!barrier&&!anchors.ContainsKey(o.RoomId)) anchors[o.RoomId]=o;}
                // Example: room 5 has 12 objects, all doors, and room 3 has 8 with a lamp. Room 5
                // has no anchor, so room 3 wins. With bestCount starting at -1, any anchored room
                // qualifies, and on a tie the room enumerated first is kept.
                int bestRoom=0; int bestCount=-1; foreach(KeyValuePair<int,int> kv in counts) if(anchors.ContainsKey(kv.Key)&&kv.Value>bestCount){bestRoom=kv.Key;bestCount=kv.Value;}
                GameObject anchor;
                if(bestRoom>0 && anchors.TryGetValue(bestRoom,out anchor) && anchor!=null){position=anchor.Position;forward=anchor.ForwardVector;roomId=bestRoom;detail="largest-indoor-room:"+bestRoom.ToString(CultureInfo.InvariantCulture)+";objects="+bestCount.ToString(CultureInfo.InvariantCulture)+";anchor="+SafeName(anchor.GetType().FullName);return true;}
                detail="no-survivor-home-and-no-indoor-room-anchor";return false;
            } catch(Exception ex){detail=ex.GetType().FullName+": "+ex.Message;LogException("HOME_ANCHOR",ex);return false;}
        }
        /// <summary>
        /// Runs two FindGoodLocation passes around the anchor: first with the constraint flags this
        /// code calls strict, then with the ones it calls relaxed. On failure, position and forward
        /// keep the anchor's values.
        /// </summary>
        static bool TryFindIndoorEmptyPlacementFromAnchor(Vector3 anchorPosition, Vector3 anchorForward, GameObject table, out Vector3 position, out Vector3 forward, out string detail)
        { position=anchorPosition; forward=anchorForward; detail=""; try { Vector3 p; Vector3 f; World.FindGoodLocationParams fp=new World.FindGoodLocationParams(anchorPosition); fp.BooleanConstraints = fp.BooleanConstraints | (FindGoodLocationBooleans)22; bool ok=GlobalFunctions.FindGoodLocation(table,fp,out p,out f); string mode="strict-empty-routable"; if(!ok){fp=new World.FindGoodLocationParams(anchorPosition); fp.BooleanConstraints = fp.BooleanConstraints | (FindGoodLocationBooleans)6; ok=GlobalFunctions.FindGoodLocation(table,fp,out p,out f); mode="relaxed-empty";}
                if(!ok){detail="FindGoodLocation=false; strict+relaxed; StayInRoom"; return false;}
                // If the found point is too close to a portal, the search is repeated from a point
                // 3 units behind the anchor, that is, the anchor position minus 3 times its
                // forward vector, with the same strict-then-relaxed order. A second point near a
                // portal is a failure.
                string portal; if(IsTooCloseToPortal(p,table,out portal)) { Vector3 shifted=anchorPosition+anchorForward*-3.0f; fp=new World.FindGoodLocationParams(shifted); fp.BooleanConstraints = fp.BooleanConstraints | (FindGoodLocationBooleans)22; ok=GlobalFunctions.FindGoodLocation(table,fp,out p,out f); mode="shifted-strict"; if(!ok){fp=new World.FindGoodLocationParams(shifted); fp.BooleanConstraints = fp.BooleanConstraints | (FindGoodLocationBooleans)6; ok=GlobalFunctions.FindGoodLocation(table,fp,out p,out f); mode="shifted-relaxed";} if(!ok){detail="first-near-portal; shifted strict+relaxed=false";return false;} if(IsTooCloseToPortal(p,table,out portal)){detail="both-points-near-portal:"+portal;return false;} }
                // The detail records which of the four modes produced the spot.
                position=p;forward=f;detail="home-indoor-good-location;"+mode;return true;} catch(Exception ex){detail=ex.GetType().FullName+": "+ex.Message;LogException("HOME_PLACEMENT_SEARCH",ex);return false;} }
        /// <summary>
        /// Used when the first room gives no spot. It gathers one anchor per room on the home lot,
        /// leaving out the table itself and the original room, and tries the rooms in order of
        /// object count from highest to lowest. The first room where
        /// TryFindIndoorEmptyPlacementFromAnchor succeeds wins. Sims are not filtered out here, so
        /// they count toward room size and can serve as anchors.
        /// </summary>
        static bool TryFindAlternateHomeRoomPlacement(Household household, int originalRoomId, GameObject table, out Vector3 position, out Vector3 forward, out int roomId, out string detail)
        { position=new Vector3(0f,0f,0f); forward=new Vector3(0f,0f,1f); roomId=0; detail=""; if(household==null){detail="household-null";return false;} Lot home=ReadMember(household,new string[]{"LotHome","mLotHome"}) as Lot; if(home==null){detail="LotHome-null";return false;}
            try{ GameObject[] objs=Queries.GetObjects<GameObject>(); if(objs==null){detail="objects-null";return false;} Dictionary<int,GameObject> anchors=new Dictionary<int,GameObject>(); Dictionary<int,int> counts=new Dictionary<int,int>(); for(int i=0;i<objs.Length;i++){GameObject o=objs[i]; if(o==null||o.HasBeenDestroyed||o==table||o.LotCurrent!=home||o.RoomId<=0) continue; string typeName=""; try{typeName=o.GetType().FullName??"";}catch{} string lowerTypeName=typeName.ToLowerInvariant(); bool barrier=lowerTypeName.IndexOf("door")>=0||lowerTypeName.IndexOf("arch")>=0||lowerTypeName.IndexOf("stair")>=0||lowerTypeName.IndexOf("elevator")>=0; int c=0; counts.TryGetValue(o.RoomId,out c); counts[o.RoomId]=c+1; if(!barrier && !anchors.ContainsKey(o.RoomId)) anchors[o.RoomId]=o; }
                List<int> roomIds=new List<int>(); foreach(KeyValuePair<int,GameObject> kv in anchors) if(kv.Key!=originalRoomId) roomIds.Add(kv.Key);
                // This is a pairwise swap sort, descending by count. Example: counts {2:4, 7:9,
                // 3:6} give the try order 7, 3, 2.
                for(int i=0;i<roomIds.Count;i++) for(int j=i+1;j<roomIds.Count;j++){int ci=counts.ContainsKey(roomIds[i])?counts[roomIds[i]]:0; int cj=counts.ContainsKey(roomIds[j])?counts[roomIds[j]]:0; if(cj>ci){int tmp=roomIds[i];roomIds[i]=roomIds[j];roomIds[j]=tmp;}}
                for(int i=0;i<roomIds.Count;i++){int rid=roomIds[i]; GameObject a; if(!anchors.TryGetValue(rid,out a)||a==null)continue; Log("HOME_PLACEMENT ALT_TRY room="+rid.ToString(CultureInfo.InvariantCulture)+" objects="+(counts.ContainsKey(rid)?counts[rid]:0).ToString(CultureInfo.InvariantCulture)+" anchor="+SafeName(a.GetType().FullName)); Vector3 pp; Vector3 ff; string d; if(TryFindIndoorEmptyPlacementFromAnchor(a.Position,a.ForwardVector,table,out pp,out ff,out d)){position=pp;forward=ff;roomId=rid;detail="alternate-home-room:"+rid.ToString(CultureInfo.InvariantCulture)+";"+d;Log("HOME_PLACEMENT ALT_PASS room="+rid.ToString(CultureInfo.InvariantCulture)+" detail="+SafeName(d));return true;}else Log("HOME_PLACEMENT ALT_FAIL room="+rid.ToString(CultureInfo.InvariantCulture)+" detail="+SafeName(d));}
                // roomsTried is the number of candidate rooms, including any skipped for having no
                // anchor.
                detail="no-free-location-in-any-indoor-home-room;roomsTried="+roomIds.Count.ToString(CultureInfo.InvariantCulture);return false;} catch(Exception ex){detail=ex.GetType().FullName+": "+ex.Message;LogException("HOME_PLACEMENT ALT",ex);return false;} }

        /// <summary>
        /// Timer callback. The profiling Begin and End calls sit in try/finally, so End runs even
        /// on the early return.
        /// </summary>
        static void OnMourningPeriodEnded()
        {
            long callbackStart = Talsavel.Performance.AfterlifeCallbackTiming.Begin("OnMourningPeriodEnded");
            long profileStart = Talsavel.Performance.ProfileClient.Begin("Afterlife", "OnMourningPeriodEnded");
            try
            {
            // Returns without action when no mourning is active, when the introduction is pending,
            // or when the callback fires before sMourningEndTicks. A later callback can still
            // complete the period.
            if (!sMourningActive || sHomeCoffinIntroPending || SimClock.CurrentTicks < sMourningEndTicks) return;
            CompleteMourningPeriod("48-hours");
            }
            finally
            {
                Talsavel.Performance.ProfileClient.End(profileStart);
                Talsavel.Performance.AfterlifeCallbackTiming.End(callbackStart);
            }
        }

        /// <summary>
        /// Returns false when nothing is mourning or the introduction is unconfirmed. A second call
        /// after completion returns true without repeating work. The one exception is
        /// "manual-test-skip", which re-queues the call while the period is ready and nothing has
        /// been scheduled, started, moved or skipped. A first completion stops the alarm, removes
        /// the buff, checks the chapel, and then either shows the no-cathedral notice or shows the
        /// dialog and queues the call.
        /// </summary>
        internal static bool CompleteMourningPeriod(string reason)
        {
            if (!sMourningActive) { Log("MOURNING_READY FAIL reason=no-active-mourning trigger=" + SafeName(reason)); return false; }
            // Пока домашнее представление гроба не подтверждено, ни принудительное
            // завершение, ни обычный таймер не должны показывать диалог
            // прощального ритуала.
            if (sHomeCoffinIntroPending) { Log("MOURNING_READY DEFER reason=home-introduction-not-confirmed"); return false; }
            string queueDetail;
            if (sMourningReadyForCeremony || sCeremonySkippedNoChapel)
            {
                if (reason == "manual-test-skip" && sMourningReadyForCeremony && !sCeremonySkippedNoChapel && !sCoffinAtCeremonyLot && !sCeremonyScheduled && !sCeremonyStarted)
                {
                    bool retryOk = QueueCeremonyArrangementCall(out queueDetail);
                    Log("CEREMONY_CALL MANUAL_RETRY queued=" + (retryOk ? "1" : "0") + " detail=" + SafeName(queueDetail));
                    return retryOk;
                }
                Log("MOURNING_READY SKIP already-completed trigger=" + SafeName(reason)); return true;
            }

            StopHomeMourningAlarm();
            // Setting the end time to now means later timer callbacks pass the tick test but reach
            // the already-completed branch.
            sMourningEndTicks = SimClock.CurrentTicks;
            Log("MOURNING_PERIOD COMPLETE deceasedId=" + sMourningDeceasedSimId.ToString(CultureInfo.InvariantCulture) + " deceased=" + SafeName(sMourningDeceasedName) + " trigger=" + SafeName(reason));
            // Removes the buff from every Sim that has it, not only the mourning household.
            RemoveMourningDaysBuff("mourning-complete:" + reason);
            string chapelState;
            if (!HasUsableChapelForFarewell(out chapelState))
            {
                sCeremonySkippedNoChapel = true;
                sMourningReadyForCeremony = false;
                Log("CEREMONY SKIPPED NO_CHAPEL deceased=" + SafeName(sMourningDeceasedName) + " detail=" + SafeName(chapelState));
                ShowAfterlifePlayerNotice(AfterlifeText.Player("Время домашнего прощания завершилось. Для проведения церемонии необходимо назначить собор.", "The farewell period at home has ended. A cathedral must be assigned before the ceremony can take place."), false);
                return true;
            }

            // Таймер не запускает церемонию напрямую: после финального диалога
            // член семьи звонит и договаривается о прощании.
            sMourningReadyForCeremony = true;
            Log("MOURNING_READY PASS deceasedId=" + sMourningDeceasedSimId.ToString(CultureInfo.InvariantCulture) + " deceased=" + SafeName(sMourningDeceasedName) + " trigger=" + SafeName(reason) + " chapel=" + SafeName(chapelState));
            // The dialog is shown before the call is queued, so the player sees the prompt even if
            // queuing then fails.
            SimpleMessageDialog.Show(AfterlifeText.Player("Прощальная церемония", "Farewell Ceremony"), AfterlifeText.Player("Траурные дни по ", "The mourning period for ") + sMourningDeceasedName + AfterlifeText.Player(" завершены.\n\n", " has ended.\n\n") + AfterlifeText.Player("Пришло время устроить прощальную церемонию.\n\n", "It is time to arrange the farewell ceremony.\n\n") + AfterlifeText.Player("Нажмите галочку — член семьи позвонит и договорится о прощании.", "Select the check mark to have a family member call and arrange the ceremony."), (ModalDialog.PauseMode)2);
            Log("CEREMONY_NOTICE CENTER_DIALOG PASS deceased=" + SafeName(sMourningDeceasedName));
            string callDetail;
            bool queued = QueueCeremonyArrangementCall(out callDetail);
            // sMourningReadyForCeremony stays true on failure, so the manual-test-skip branch can
            // retry the call later.
            if (!queued)
            {
                SimpleMessageDialog.Show(AfterlifeText.Player("Прощальная церемония", "Farewell Ceremony"), AfterlifeText.Player("Не удалось связаться с собором. Гроб пока останется дома.", "Could not contact the cathedral. The coffin will remain at home for now."), (ModalDialog.PauseMode)2);
                Log("CEREMONY_CALL QUEUE FAIL detail=" + SafeName(callDetail)); return false;
            }
            return true;
        }

        /// <summary>
        /// Runs ordered checks, and the first failure sets the detail. A cemetery lot and a chapel
        /// room must both be configured on the same lot, chapel scene 1 must be saved, and that lot
        /// must be the city graveyard. A scene lot id of 0 counts as unset and is accepted.
        /// </summary>
        static bool HasUsableChapelForFarewell(out string detail)
        {
            detail = "";
            if (!sCemeteryLotConfigured) { detail = "cemetery-lot-not-configured"; return false; }
            if (!sChapelRoomConfigured) { detail = "chapel-room-not-configured"; return false; }
            if (sChapelRoomLotId != sCemeteryLotId) { detail = "chapel-room-not-on-marked-cemetery"; return false; }
            if (!IsChapelSceneComplete(1)) { detail = "chapel-scene-1-not-saved"; return false; }
            Lot graveyardLot; string resolveDetail;
            if (!TryFindCityGraveyard(out graveyardLot, out resolveDetail)) { detail = "graveyard-not-found:" + resolveDetail; return false; }
            // Example detail: chapelLot=12;graveyardLot=40 when the marked chapel is not on the
            // graveyard found by TryFindCityGraveyard.
            if (graveyardLot.LotId != sChapelRoomLotId) { detail = "chapel-lot-does-not-match-city-graveyard;chapelLot=" + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) + ";graveyardLot=" + graveyardLot.LotId.ToString(CultureInfo.InvariantCulture); return false; }
            if (sChapelSceneLotId != 0UL && sChapelSceneLotId != sChapelRoomLotId) { detail = "scene-lot-does-not-match-chapel"; return false; }
            detail = "PASS;lotId=" + sChapelRoomLotId.ToString(CultureInfo.InvariantCulture) + ";roomId=" + sChapelRoomId.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Queues the funeral-arrangement phone call on a family member's cell phone. Failure
        /// details are player-facing messages.
        /// </summary>
        static bool QueueCeremonyArrangementCall(out string detail)
        {
            detail = "";
            if (!sMourningActive || !sMourningReadyForCeremony) { detail = "Траур ещё не готов к церемонии."; return false; }
            // Any call or delivery already under way counts as success, so a repeat call cannot
            // queue a second phone call.
            if (sCeremonyCallQueued || sCeremonyCallInProgress || sCeremonyDeliveryWorker || sCeremonyDeliveryBuilding) { detail = "Звонок уже поставлен в очередь."; return true; }

            Sim caller;
            string callerDetail;
            if (!TryFindCeremonyCaller(out caller, out callerDetail)) { detail = callerDetail; Log("CEREMONY_CALL CALLER FAIL detail=" + SafeName(callerDetail)); return false; }
            PhoneCell phone = null;
            try { phone = caller.Inventory.Find<PhoneCell>(); }
            catch (Exception ex) { LogException("CEREMONY_CALL FIND_PHONE", ex); }
            if (phone == null) { detail = "У выбранного члена семьи не найден мобильный телефон."; Log("CEREMONY_CALL PHONE FAIL caller=" + SafeName(caller.FullName)); return false; }

            try
            {
                // The call is created against the caller's own cell phone from their inventory.
                InteractionInstance call = ArrangeFuneralCall.Singleton.CreateInstance(phone, caller, new InteractionPriority((InteractionPriorityLevel)3), false, true);
                if (call == null) { detail = "Не удалось создать телефонное взаимодействие."; Log("CEREMONY_CALL CREATE FAIL caller=" + SafeName(caller.FullName)); return false; }
                // Звонок является обязательной частью прощального ритуала.
                call.MustRun = true;
                // Cancelling the caller's queue first makes the call run next. Any actions the
                // player had queued for that sim are dropped.
                caller.InteractionQueue.CancelAllInteractions();
                bool queued = caller.InteractionQueue.AddNext(call);
                if (!queued) { detail = "Игра не приняла звонок в очередь действий."; Log("CEREMONY_CALL QUEUE FAIL caller=" + SafeName(caller.FullName)); return false; }
                // Set only after the queue has accepted the call, so a rejected call leaves a
                // retry possible.
                sCeremonyCallQueued = true;
                Log("CEREMONY_CALL QUEUE PASS callerId=" + caller.SimDescription.SimDescriptionId.ToString(CultureInfo.InvariantCulture) + " caller=" + SafeName(caller.FullName) + " source=" + SafeName(callerDetail));
                detail = "PASS"; return true;
            }
            catch (Exception ex) { detail = ex.GetType().FullName + ": " + ex.Message; LogException("CEREMONY_CALL QUEUE", ex); return false; }
        }

        /// <summary>
        /// Prefers the active sim. Otherwise it takes the first SimDescription from GetAll that has
        /// a created sim passing CanMakeCeremonyCall. The default detail is the message returned
        /// when no one qualifies.
        /// </summary>
        static bool TryFindCeremonyCaller(out Sim caller, out string detail)
        {
            caller = null;
            detail = "Не найден член семьи с мобильным телефоном.";
            Sim active = Sim.ActiveActor;
            if (CanMakeCeremonyCall(active)) { caller = active; detail = "selected-family-member"; return true; }
            foreach (SimDescription sd in SimDescription.GetAll((SimDescription.Repository)1))
            {
                if (sd == null || sd.CreatedSim == null || !CanMakeCeremonyCall(sd.CreatedSim)) continue;
                caller = sd.CreatedSim; detail = "living-human-family-member"; return true;
            }
            return false;
        }

        /// <summary>
        /// Requires a live human, teen or older, who is not dead and not in a native death, belongs
        /// to Household.ActiveHousehold, has an interaction queue and inventory, and carries a cell
        /// phone. Because of the household check, the fallback scan can only return
        /// active-household members.
        /// </summary>
        static bool CanMakeCeremonyCall(Sim sim)
        {
            return sim != null && !sim.HasBeenDestroyed && sim.IsHuman && sim.SimDescription != null && sim.SimDescription.TeenOrAbove && !sim.SimDescription.IsDead && !IsNativeDeathInProgress(sim) && sim.SimDescription.Household == Household.ActiveHousehold && sim.InteractionQueue != null && sim.Inventory != null && sim.Inventory.Find<PhoneCell>() != null;
        }

    }
}
