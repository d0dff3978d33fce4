/*
 * Handles weeds on cemetery graves, some grave decoration helpers and a household funds setter.
 * During summer, each grave on a registered cemetery lot gets a fixed 12% roll per six-hour
 * window; a hit spawns a front/under pair of Weeds objects, records it in sActiveGraveWeedPairs
 * and sets a 24-hour cooldown in sGraveWeedNextEligibleTicks. Cleaning through the grave or
 * through either weed destroys both weeds, removes the record and renews the cooldown. Two sync
 * passes destroy the remaining weed when only one of a pair is left. The decoration helpers find a
 * ground anchor under the grave portrait, apply an object designer preset and remove a previous
 * decoration of the same replace group near that anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Talsavel.Performance;
using Sims3.SimIFace;
using Sims3.Gameplay;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Objects.Gardening;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Utilities;
using Sims3.Metadata;

namespace ZenneLor
{
    public partial class Bootstrap
    {
        /// <summary>
        /// Fails with a Russian detail message at the first blocking step. On success both weeds
        /// exist, the grave has a registry entry, and its cooldown runs 24 game hours from now. The
        /// weed interaction changes and the registration can fail without affecting the result;
        /// those failures are only logged or ignored.
        /// </summary>
        internal static bool SpawnGraveWeeds(Urnstone grave, out string detail)
        {
            detail = "";
            if (grave == null || grave.HasBeenDestroyed)
            {
                detail = "Могила недоступна.";
                return false;
            }

            ulong lotId;
            LotLocation underLocation;
            LotLocation frontLocation;
            Vector3 underPosition;
            Vector3 frontPosition;
            if (!TryGetGraveCareCells(grave, out lotId, out underLocation, out frontLocation, out underPosition, out frontPosition))
            {
                detail = "Не удалось определить клетки могилы.";
                return false;
            }

            Weeds existingUnder;
            Weeds existingFront;
            // Any weed that FindGraveWeeds returns, front or under, blocks a new spawn, so a grave
            // never gets a second pair on top of an existing one.
            FindGraveWeeds(grave, out existingUnder, out existingFront);
            if (existingUnder != null || existingFront != null)
            {
                detail = "На этой могиле сорняки уже есть.";
                return false;
            }

            Weeds front = CreateGraveWeedsAt(frontPosition, grave.ForwardVector);
            if (front == null)
            {
                detail = "Не удалось создать сорняки перед памятником.";
                return false;
            }

            // The front weed already exists at this point. It is destroyed if the under weed
            // fails, so a failed spawn leaves no single weed behind.
            Weeds under = CreateGraveWeedsAt(underPosition, grave.ForwardVector);
            if (under == null)
            {
                try { front.Destroy(); } catch {}
                detail = "Не удалось создать сорняки под памятником.";
                return false;
            }

            // Each weed loses the stock Weeds.Weed interaction and gains
            // CleanGraveWeedPairInteraction. Each of the four calls has its own try block, so one
            // failure does not stop the others.
            try { front.RemoveInteractionByType(Weeds.Weed.Singleton); }
            catch (Exception exception) { LogException("GRAVE_CARE FRONT_NATIVE_WEED_REMOVE", exception); }
            try { under.RemoveInteractionByType(Weeds.Weed.Singleton); }
            catch (Exception exception) { LogException("GRAVE_CARE UNDER_NATIVE_WEED_REMOVE", exception); }

            try { front.AddInteraction(CleanGraveWeedPairInteraction.Singleton); }
            catch (Exception exception) { LogException("GRAVE_CARE FRONT_WEED_MENU_ADD", exception); }
            try { under.AddInteraction(CleanGraveWeedPairInteraction.Singleton); }
            catch (Exception exception) { LogException("GRAVE_CARE UNDER_WEED_MENU_ADD", exception); }

            try
            {
                // If this add throws, the pair has no registry entry. CleanGraveWeeds then falls
                // back to FindGraveWeeds, and only SyncGraveWeedPairs, not the registry sync, will
                // handle it.
                GraveWeedPairState pair = new GraveWeedPairState();
                pair.Grave = grave;
                pair.Front = front;
                pair.Under = under;
                sActiveGraveWeedPairs.Add(pair);
            }
            catch
            {
            }

            // A key of 0 records no cooldown. UpdateSummerGraveWeeds also skips graves whose key
            // is 0.
            ulong key = GraveCareKey(grave);
            if (key != 0UL)
            {
                // Same 24-hour window that SetGraveWeedCooldown writes, keyed by GraveCareKey and
                // compared against SimClock.CurrentTicks in the summer update.
                try { sGraveWeedNextEligibleTicks[key] = SimClock.CurrentTicks + SimClock.ConvertToTicks(24f, TimeUnit.Hours); }
                catch {}
            }

            Log("GRAVE_CARE WEEDS_SPAWN PASS grave=" + grave.ObjectId.ToString() + " front=" + front.ObjectId.ToString() + " under=" + under.ObjectId.ToString() + " gravePos=" + FormatVector(grave.Position) + " graveForward=" + FormatVector(grave.ForwardVector) + " underCell=" + underLocation.mX.ToString(CultureInfo.InvariantCulture) + "," + underLocation.mZ.ToString(CultureInfo.InvariantCulture) + " frontCell=" + frontLocation.mX.ToString(CultureInfo.InvariantCulture) + "," + frontLocation.mZ.ToString(CultureInfo.InvariantCulture) + " underPoint=" + FormatVector(underPosition) + " frontPoint=" + FormatVector(frontPosition));
            detail = "Сорняки появились перед памятником и под ним.";
            return true;
        }

        /// <summary>
        /// Scans the registry from the end, so RemoveAt on stale entries does not skip items, and
        /// the newest entry for a grave is found first. A grave matches by reference or by
        /// ObjectId. Only live weeds are returned. If the newest matching entry has both weeds
        /// destroyed, the method returns false without looking at older entries.
        /// </summary>
        private static bool TryGetRegisteredGraveWeedPair(Urnstone grave, out Weeds front, out Weeds under)
        {
            front = null;
            under = null;
            if (grave == null) return false;
            try
            {
                for (int i = sActiveGraveWeedPairs.Count - 1; i >= 0; i--)
                {
                    GraveWeedPairState pair = sActiveGraveWeedPairs[i];
                    if (pair == null || pair.Grave == null || pair.Grave.HasBeenDestroyed)
                    {
                        sActiveGraveWeedPairs.RemoveAt(i);
                        continue;
                    }
                    if (pair.Grave == grave || pair.Grave.ObjectId == grave.ObjectId)
                    {
                        if (pair.Front != null && !pair.Front.HasBeenDestroyed) front = pair.Front;
                        if (pair.Under != null && !pair.Under.HasBeenDestroyed) under = pair.Under;
                        return front != null || under != null;
                    }
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_CARE PAIR_LOOKUP", exception);
            }
            return false;
        }

        /// <summary>
        /// Destroys whichever given weeds are still alive, removes every registry entry for the
        /// grave, and renews its cooldown even when nothing was destroyed. It returns true only if
        /// at least one weed was destroyed, and the detail text comes from AfterlifeText.Detail.
        /// </summary>
        private static bool DestroyGraveWeedPair(Urnstone grave, Weeds front, Weeds under, out string detail)
        {
            detail = "";
            if (grave == null || grave.HasBeenDestroyed)
            {
                detail = AfterlifeText.Detail("Могила недоступна.", "The grave is unavailable.");
                return false;
            }

            ulong frontId = 0UL;
            ulong underId = 0UL;
            // The ids are only used for the BEGIN log. They stay 0 for a null weed or when reading
            // the id throws.
            try { if (front != null) frontId = front.ObjectId.Value; } catch {}
            try { if (under != null) underId = under.ObjectId.Value; } catch {}
            Log("GRAVE_CARE WEEDS_CLEAN BEGIN grave=" + grave.ObjectId.ToString() + " front=" + frontId.ToString(CultureInfo.InvariantCulture) + " under=" + underId.ToString(CultureInfo.InvariantCulture));

            int removed = 0;
            // Both weeds are set to zero opacity before any Destroy call.
            try { if (front != null && !front.HasBeenDestroyed) front.SetOpacity(0f, 0f); } catch {}
            // If front and under are the same object, it is faded and destroyed once and counted
            // once, so removed is 1 rather than 2.
            try { if (under != null && !under.HasBeenDestroyed && (front == null || under.ObjectId != front.ObjectId)) under.SetOpacity(0f, 0f); } catch {}
            try
            {
                if (front != null && !front.HasBeenDestroyed)
                {
                    front.Destroy();
                    removed++;
                }
            }
            catch (Exception exception) { LogException("GRAVE_CARE FRONT_WEED_DESTROY", exception); }
            try
            {
                if (under != null && !under.HasBeenDestroyed && (front == null || under.ObjectId != front.ObjectId))
                {
                    under.Destroy();
                    removed++;
                }
            }
            catch (Exception exception) { LogException("GRAVE_CARE UNDER_WEED_DESTROY", exception); }

            try
            {
                for (int i = sActiveGraveWeedPairs.Count - 1; i >= 0; i--)
                {
                    GraveWeedPairState pair = sActiveGraveWeedPairs[i];
                    // Besides entries for this grave, entries that are null or have no grave are
                    // also dropped here.
                    if (pair == null || pair.Grave == null || pair.Grave == grave || pair.Grave.ObjectId == grave.ObjectId)
                        sActiveGraveWeedPairs.RemoveAt(i);
                }
            }
            catch {}
            // The cooldown is set even when removed is 0, so a grave found with no live weeds
            // still waits 24 hours before the next summer roll.
            SetGraveWeedCooldown(grave);
            Log("GRAVE_CARE WEEDS_CLEAN PASS grave=" + grave.ObjectId.ToString() + " removed=" + removed.ToString(CultureInfo.InvariantCulture));
            detail = removed > 0 ? AfterlifeText.Detail("Сорняки у могилы убраны.", "The weeds around the grave have been cleared.") : AfterlifeText.Detail("У этой могилы уже нет сорняков.", "There are no weeds left at this grave.");
            return removed > 0;
        }

        /// <summary>
        /// Maps a single weed to its registered pair by ObjectId, matching either the front or the
        /// under member, then destroys the whole pair through DestroyGraveWeedPair. A weed with no
        /// registry entry, including one whose pair failed to register, gets the "not linked"
        /// detail and stays in place.
        /// </summary>
        internal static bool CleanGraveWeedPairFromWeed(Sim actor, Weeds target, out string detail)
        {
            detail = "";
            if (target == null || target.HasBeenDestroyed)
            {
                detail = AfterlifeText.Detail("Сорняки недоступны.", "The weeds are unavailable.");
                return false;
            }

            try
            {
                for (int i = sActiveGraveWeedPairs.Count - 1; i >= 0; i--)
                {
                    GraveWeedPairState pair = sActiveGraveWeedPairs[i];
                    // Entries whose grave is gone are pruned during the search, the same way
                    // TryGetRegisteredGraveWeedPair does it.
                    if (pair == null || pair.Grave == null || pair.Grave.HasBeenDestroyed)
                    {
                        sActiveGraveWeedPairs.RemoveAt(i);
                        continue;
                    }
                    bool matches = (pair.Front != null && pair.Front.ObjectId == target.ObjectId) || (pair.Under != null && pair.Under.ObjectId == target.ObjectId);
                    // The newest matching entry wins. Its grave, not the weed's position, decides
                    // which grave's cooldown is renewed.
                    if (matches) return DestroyGraveWeedPair(pair.Grave, pair.Front, pair.Under, out detail);
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_CARE PAIR_CLEAN_FROM_WEED", exception);
            }
            detail = AfterlifeText.Detail("Эти сорняки не связаны с могилой Afterlife.", "These weeds are not linked to an Afterlife grave.");
            return false;
        }

        /// <summary>
        /// Writes now plus 24 game hours for the grave's key. A null grave or a key of 0 leaves the
        /// table unchanged.
        /// </summary>
        private static void SetGraveWeedCooldown(Urnstone grave)
        {
            if (grave == null) return;
            ulong key = GraveCareKey(grave);
            if (key == 0UL) return;
            try { sGraveWeedNextEligibleTicks[key] = SimClock.CurrentTicks + SimClock.ConvertToTicks(24f, TimeUnit.Hours); }
            catch {}
        }

        /// <summary>
        /// The registry is tried first. If it has no live member for this grave, FindGraveWeeds
        /// supplies the weeds. Only when both sources give nothing does it fail without touching
        /// the cooldown.
        /// </summary>
        internal static bool CleanGraveWeeds(Sim actor, Urnstone grave, out string detail)
        {
            detail = "";
            if (grave == null || grave.HasBeenDestroyed)
            {
                detail = AfterlifeText.Detail("Могила недоступна.", "The grave is unavailable.");
                return false;
            }

            Weeds under;
            Weeds front;
            if (!TryGetRegisteredGraveWeedPair(grave, out front, out under))
            {
                FindGraveWeeds(grave, out front, out under);
            }

            if ((under == null) && (front == null))
            {
                detail = AfterlifeText.Detail("У этой могилы нет сорняков.", "This grave has no weeds.");
                return false;
            }

            return DestroyGraveWeedPair(grave, front, under, out detail);
        }

        /// <summary>
        /// Works on the registry only, without querying the world. Entries whose grave is gone are
        /// dropped. If exactly one weed is alive, it is faded, destroyed, the cooldown is renewed
        /// and the entry is dropped. If both are dead, the entry is dropped with no cooldown
        /// change. If both are alive, the entry stays.
        /// </summary>
        private static void SyncActiveGraveWeedPairs()
        {
            try
            {
                for (int i = sActiveGraveWeedPairs.Count - 1; i >= 0; i--)
                {
                    GraveWeedPairState pair = sActiveGraveWeedPairs[i];
                    if (pair == null || pair.Grave == null || pair.Grave.HasBeenDestroyed)
                    {
                        sActiveGraveWeedPairs.RemoveAt(i);
                        continue;
                    }

                    bool frontAlive = pair.Front != null && !pair.Front.HasBeenDestroyed;
                    bool underAlive = pair.Under != null && !pair.Under.HasBeenDestroyed;
                    // Cases: front alive and under dead gives true != false, so the survivor is
                    // removed. Both dead skips the inner block and only drops the entry.
                    if (!frontAlive || !underAlive)
                    {
                        if (frontAlive != underAlive)
                        {
                            try { if (frontAlive) { pair.Front.SetOpacity(0f, 0f); pair.Front.Destroy(); } } catch {}
                            try { if (underAlive) { pair.Under.SetOpacity(0f, 0f); pair.Under.Destroy(); } } catch {}
                            SetGraveWeedCooldown(pair.Grave);
                            Log("GRAVE_CARE WEEDS_PAIR_LIGHT_SYNC grave=" + pair.Grave.ObjectId.ToString() + " frontAlive=" + (frontAlive ? "1" : "0") + " underAlive=" + (underAlive ? "1" : "0"));
                        }
                        sActiveGraveWeedPairs.RemoveAt(i);
                    }
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_CARE WEEDS_PAIR_LIGHT_SYNC", exception);
            }
        }

        /// <summary>
        /// Covers every Urnstone in the world that passes IsSeasonalHumanGrave and stands on a
        /// registered cemetery lot. It relies on FindGraveWeeds rather than the registry, so it can
        /// reach pairs that the registry pass never sees. It does not change registry entries.
        /// </summary>
        private static void SyncGraveWeedPairs()
        {
            try
            {
                Urnstone[] graves = Queries.GetObjects<Urnstone>();
                if (graves == null) return;
                for (int i = 0; i < graves.Length; i++)
                {
                    Urnstone grave = graves[i];
                    if (grave == null || grave.HasBeenDestroyed || !IsSeasonalHumanGrave(grave)) continue;
                    Lot lot = null;
                    try { lot = grave.LotCurrent; } catch {}
                    if (lot == null || !IsRegisteredCemeteryLotId(lot.LotId)) continue;

                    Weeds under;
                    Weeds front;
                    FindGraveWeeds(grave, out front, out under);
                    bool frontAlive = front != null && !front.HasBeenDestroyed;
                    bool underAlive = under != null && !under.HasBeenDestroyed;
                    // Both alive is a whole pair, and both absent means the grave has no weeds.
                    // Neither case needs action; only a lone survivor is removed.
                    if (frontAlive == underAlive) continue;

                    try { if (frontAlive) { front.SetOpacity(0f, 0f); front.Destroy(); } } catch {}
                    try { if (underAlive) { under.SetOpacity(0f, 0f); under.Destroy(); } } catch {}
                    SetGraveWeedCooldown(grave);
                    Log("GRAVE_CARE WEEDS_PAIR_SYNC grave=" + grave.ObjectId.ToString() + " front=" + (frontAlive ? "1" : "0") + " under=" + (underAlive ? "1" : "0") + " action=remove-remaining");
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_CARE WEEDS_PAIR_SYNC", exception);
            }
        }

        /// <summary>
        /// Both timing tokens are closed in the finally block, so the early returns for a
        /// non-summer season or a null grave list still end the measurements.
        /// </summary>
        private static void UpdateSummerGraveWeeds()
        {
            long callbackToken = AfterlifeCallbackTiming.Begin("UpdateSummerGraveWeeds");
            long profileToken = ProfileClient.Begin("Afterlife", "UpdateSummerGraveWeeds");
            try
            {
            if (!IsCurrentSeason("Summer")) return;
            try
            {
                Urnstone[] graves = Queries.GetObjects<Urnstone>();
                if (graves == null) return;
                // The weeds list is queried once per call and shared by every grave's
                // HasGraveWeedsInSnapshot check, which avoids a world query per grave.
                Weeds[] weedObjects = Queries.GetObjects<Weeds>();
                long now = SimClock.CurrentTicks;
                long checkPeriodTicks = SimClock.ConvertToTicks(6f, TimeUnit.Hours);
                // checkPeriod is the index of the current six-hour window, counted from tick 0.
                // The guard leaves it at 0 if the tick conversion returns zero or less, which
                // avoids dividing by zero.
                long checkPeriod = checkPeriodTicks <= 0L ? 0L : now / checkPeriodTicks;
                for (int i = 0; i < graves.Length; i++)
                {
                    Urnstone grave = graves[i];
                    if (grave == null || grave.HasBeenDestroyed) continue;
                    Lot lot = null;
                    try { lot = grave.LotCurrent; } catch {}
                    if (lot == null || !IsRegisteredCemeteryLotId(lot.LotId)) continue;
                    if (HasGraveWeedsInSnapshot(grave, weedObjects)) continue;
                    ulong key = GraveCareKey(grave);
                    if (key == 0UL) continue;
                    long nextEligible;
                    // A grave still in its cooldown window is skipped before the roll. A grave
                    // with no entry in the table is eligible right away.
                    if (sGraveWeedNextEligibleTicks.TryGetValue(key, out nextEligible) && now < nextEligible) continue;
                    unchecked
                    {
                        // The roll is a pure function of the grave key and the window index, so
                        // every call within the same six-hour window gives a grave the same
                        // result. Example: key 1000 in window 0 gives 1000 ^ 12345 = 13265, and
                        // 13265 % 100 = 65, so there is no spawn. unchecked lets checkPeriod *
                        // 1103515245 wrap instead of throwing.
                        ulong roll = key ^ (ulong)(checkPeriod * 1103515245L + 12345L);
                        int chance = (int)(roll % 100UL);
                        // Values 0 to 11 out of 0 to 99 spawn, which gives 12 chances in 100 per
                        // eligible grave per window.
                        if (chance >= 12) continue;
                        string detail;
                        // The result is ignored. A failed spawn sets no cooldown, so the grave
                        // rolls the same value and tries again on every later call in the same
                        // window.
                        SpawnGraveWeeds(grave, out detail);
                    }
                }
            }
            catch (Exception exception)
            {
                LogException("GRAVE_CARE SUMMER_WEEDS", exception);
            }
            }
            finally
            {
                ProfileClient.End(profileToken);
                AfterlifeCallbackTiming.End(callbackToken);
            }
        }

        /// <summary>
        /// Tries four routes in a fixed order: a SetFamilyFunds(int) method, a
        /// ModifyFamilyFunds(int) method with the difference, a writable FamilyFunds property, then
        /// an mFamilyFunds field. A route counts only if FamilyFunds reads back exactly newFunds,
        /// and detail then names that route. An exception from any single attempt moves on to the
        /// next route.
        /// </summary>
        private static bool TrySetHouseholdFunds(Household household, int newFunds, out string detail)
        {
            detail = "";
            if (household == null)
            {
                detail = "household missing";
                return false;
            }

            int oldFunds = 0;
            try { oldFunds = household.FamilyFunds; }
            catch { detail = "FamilyFunds read failed"; return false; }

            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            try
            {
                MethodInfo[] methods = typeof(Household).GetMethods(flags);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    // Members are matched by name and by a single int parameter. Other overloads
                    // with the same name are skipped rather than invoked.
                    if (method == null || method.Name != "SetFamilyFunds") continue;
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 1 && p[0].ParameterType == typeof(int))
                    {
                        try
                        {
                            method.Invoke(household, new object[] { newFunds });
                            int current = household.FamilyFunds;
                            if (current == newFunds)
                            {
                                detail = "SetFamilyFunds(int)";
                                return true;
                            }
                        }
                        catch {}
                    }
                }

                // The difference is based on the balance read before the first route was tried.
                // Example: old 500 and new 200 give -300 passed to ModifyFamilyFunds.
                int delta = newFunds - oldFunds;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "ModifyFamilyFunds") continue;
                    ParameterInfo[] p = method.GetParameters();
                    if (p.Length == 1 && p[0].ParameterType == typeof(int))
                    {
                        try
                        {
                            method.Invoke(household, new object[] { delta });
                            int current = household.FamilyFunds;
                            if (current == newFunds)
                            {
                                detail = "ModifyFamilyFunds(int)";
                                return true;
                            }
                        }
                        catch {}
                    }
                }

                PropertyInfo prop = typeof(Household).GetProperty("FamilyFunds", flags);
                if (prop != null && prop.CanWrite)
                {
                    try
                    {
                        prop.SetValue(household, newFunds, null);
                        if (household.FamilyFunds == newFunds)
                        {
                            detail = "FamilyFunds property";
                            return true;
                        }
                    }
                    catch {}
                }

                FieldInfo field = typeof(Household).GetField("mFamilyFunds", flags);
                if (field != null)
                {
                    try
                    {
                        field.SetValue(household, newFunds);
                        if (household.FamilyFunds == newFunds)
                        {
                            detail = "mFamilyFunds field";
                            return true;
                        }
                    }
                    catch {}
                }
            }
            catch (Exception exception)
            {
                // Only an exception from the reflection lookups themselves reaches here. Failed
                // invocations are handled inside each route.
                detail = exception.GetType().FullName + ": " + exception.Message;
                return false;
            }

            detail = "no supported household funds setter";
            return false;
        }


        /// <summary>
        /// Never fails. It copies the PearlescentCandleInstance constant into the static
        /// sPearlescentCandleInstance and reports it as 16 hex digits.
        /// </summary>
        private static bool TryResolvePearlescentCandleInstance(out ulong instance, out string detail)
        {
            instance = PearlescentCandleInstance;
            sPearlescentCandleInstance = instance;
            detail = "saved=0x" + instance.ToString("X16");
            return true;
        }

        /// <summary>
        /// The horizontal position comes from the grave's portrait overlay placement, and the
        /// height comes from the grave's base, so decorations sit on the ground under the portrait.
        /// The second placement output is not used. On failure, position stays at zero and forward
        /// stays at +Z.
        /// </summary>
        private static bool TryGetGraveDecorationAnchor(Urnstone grave, out Vector3 position, out Vector3 forward, out string detail)
        {
            position = Vector3.Zero;
            forward = Vector3.UnitZ;
            detail = "";
            if (grave == null)
            {
                detail = "grave missing";
                return false;
            }

            Vector3 portraitPlacement;
            if (!TryGetGravePortraitOverlayPlacement(grave, out position, out portraitPlacement))
            {
                detail = "portrait anchor failed";
                return false;
            }

            Vector3 graveBase = grave.Position;
            position.y = graveBase.y;
            forward = NormalizeHorizontalForward(grave.ForwardVector);
            // NormalizeHorizontalForward can give a near-zero vector, for example if the grave
            // faces straight up or down. Anything under 0.001 on both x and z is replaced by +Z so
            // callers always get a usable direction.
            if (Math.Abs(forward.x) < 0.001f && Math.Abs(forward.z) < 0.001f) forward = Vector3.UnitZ;
            Log("GRAVE_DECOR ANCHOR portraitXZ_groundY graveBase=" + FormatVector(graveBase) + " decor=" + FormatVector(position));
            return true;
        }

        /// <summary>
        /// A null object or a negative index is treated as "keep the default look" and returns true
        /// without opening the object designer. Otherwise it captures the object's patterns, opens
        /// a designer session, looks up the preset, applies it through a design swap and commits
        /// with EndDesigning(true).
        /// </summary>
        private static bool TryApplyBuiltInObjectPreset(GameObject obj, int presetIndex, out string detail)
        {
            detail = "";
            if (obj == null || presetIndex < 0)
            {
                detail = "default";
                return true;
            }

            bool designerOpen = false;
            try
            {
                SortedList<string, bool> visibilityList = new SortedList<string, bool>();
                // Patterns and part visibility are taken from the object before SetObject opens
                // the session. SetupDesignSwap later receives the same lists.
                SortedList<string, Complate> patterns = Complate.ExtractPatterns(obj.ObjectId, visibilityList);
                bool setOk = ObjectDesigner.SetObject(obj.ObjectId);
                // designerOpen records whether a session is in progress, so the catch block closes
                // it with EndDesigning(false) only when SetObject succeeded and no End call has
                // run yet.
                designerOpen = setOk;
                if (!setOk)
                {
                    detail = "ObjectDesigner.SetObject=false";
                    return false;
                }

                string preset = ObjectDesigner.GetDesignPreset((uint)presetIndex);
                if (string.IsNullOrEmpty(preset))
                {
                    // An empty preset name for the index closes the session without committing and
                    // fails. The object keeps its current look.
                    ObjectDesigner.EndDesigning(false);
                    designerOpen = false;
                    detail = "preset-empty index=" + presetIndex.ToString(CultureInfo.InvariantCulture);
                    return false;
                }

                ObjectDesigner.SetPresetInfo(obj.ObjectId, preset);
                DesignModeSwap swap = Complate.SetupDesignSwap(obj.ObjectId, patterns, false, visibilityList);
                if (swap != null) swap.ApplyToObject();
                ObjectDesigner.EndDesigning(true);
                designerOpen = false;
                detail = "preset=" + presetIndex.ToString(CultureInfo.InvariantCulture);
                Log("GRAVE_DECOR PRESET_APPLY PASS objectId=" + obj.ObjectId.ToString() + " index=" + presetIndex.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception exception)
            {
                if (designerOpen)
                {
                    try { ObjectDesigner.EndDesigning(false); } catch {}
                }
                detail = exception.GetType().Name + ": " + exception.Message;
                LogException("GRAVE_DECOR PRESET_APPLY index=" + presetIndex.ToString(CultureInfo.InvariantCulture), exception);
                return false;
            }
        }
        /// <summary>
        /// Group 1 is the resolved candle, and a candle instance of 0 never matches. Group 2 is the
        /// funeral wreath, and group 3 is either funeral vase. Any other group matches nothing.
        /// </summary>
        private static bool IsGraveDecorationInReplaceGroup(ulong instance, int replaceGroup, ulong candleInstance)
        {
            if (replaceGroup == 1)
            {
                return candleInstance != 0UL && instance == candleInstance;
            }
            if (replaceGroup == 2)
            {
                return instance == FuneralWreath;
            }
            if (replaceGroup == 3)
            {
                return instance == FuneralVase1 || instance == FuneralVase2;
            }
            return false;
        }

        /// <summary>
        /// Returns how many objects were destroyed. A grave with no lot, no anchor, or a replace
        /// group of 0 or less returns 0 without scanning.
        /// </summary>
        private static int RemovePreviousGraveDecoration(Urnstone grave, GameObject keep, int replaceGroup, ulong candleInstance)
        {
            if (grave == null || replaceGroup <= 0) return 0;
            Vector3 anchor;
            Vector3 forward;
            string detail;
            if (!TryGetGraveDecorationAnchor(grave, out anchor, out forward, out detail)) return 0;

            // Limit checks to the current grave lot; removal must still match
            // the exact resource instance too.
            Lot lot = null;
            try { lot = grave.LotCurrent; } catch {}
            if (lot == null)
            {
                Log("GRAVE_DECOR REPLACE_REMOVE SKIP no-lot");
                return 0;
            }

            int removed = 0;
            int resourceChecks = 0;
            int near = 0;
            try
            {
                GameObject[] objects = lot.GetObjects<GameObject>();
                if (objects == null) return 0;
                float radius = 0.75f;
                float radiusSqr = radius * radius;
                for (int i = 0; i < objects.Length; i++)
                {
                    GameObject existing = objects[i];
                    if (existing == null || existing.HasBeenDestroyed) continue;
                    if (keep != null && existing.ObjectId == keep.ObjectId) continue;
                    // The keep object is the newly placed decoration, and the grave is skipped by
                    // reference, so neither can be removed even if its instance matches the group.
                    if (existing == grave) continue; // never remove the tombstone itself

                    Vector3 pos;
                    try { pos = existing.Position; }
                    catch { continue; }
                    float dx = pos.x - anchor.x;
                    float dz = pos.z - anchor.z;
                    float dy = Math.Abs(pos.y - anchor.y);
                    // Objects are checked against a horizontal circle of radius 0.75 around the
                    // anchor and a vertical distance of at most 1.5. Example: dx 0.5 and dz 0.6
                    // give 0.25 + 0.36 = 0.61, which is more than 0.5625, so the object is
                    // skipped.
                    if (dx * dx + dz * dz > radiusSqr || dy > 1.50f) continue;
                    near++;
                    // Both counters go up together for every nearby object and only feed the scope
                    // log line.
                    resourceChecks++;

                    ulong existingInstance;
                    string existingName;
                    // Objects whose resource instance cannot be read are left in place. Being near
                    // the anchor is never enough for removal.
                    if (!TryGetObjectResourceInstance(existing, out existingInstance, out existingName)) continue;
                    if (!IsGraveDecorationInReplaceGroup(existingInstance, replaceGroup, candleInstance)) continue;

                    try { existing.Destroy(); removed++; }
                    catch {}
                }
                Log("GRAVE_DECOR REPLACE_SCOPE lot=" + lot.LotId.ToString(CultureInfo.InvariantCulture) + " objects=" + objects.Length.ToString(CultureInfo.InvariantCulture) + " near=" + near.ToString(CultureInfo.InvariantCulture) + " resourceChecks=" + resourceChecks.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception) { LogException("GRAVE_DECOR REPLACE_REMOVE", exception); }
            Log("GRAVE_DECOR REPLACE_REMOVE group=" + replaceGroup.ToString(CultureInfo.InvariantCulture) + " removed=" + removed.ToString(CultureInfo.InvariantCulture));
            return removed;
        }

        /// <summary>
        /// Public entry for buying and placing a grave decoration. It forwards every argument
        /// unchanged to TryPlaceGraveDecorationCore, with false as the extra flag before detail.
        /// </summary>
        internal static bool TryPurchaseAndPlaceGraveDecoration(Sim actor, Urnstone grave, ulong objectInstance, bool resolvePearlescentCandle, int cost, string label, int presetIndex, int replaceGroup, out string detail)
        {
            return TryPlaceGraveDecorationCore(actor, grave, objectInstance, resolvePearlescentCandle, cost, label, presetIndex, replaceGroup, false, out detail);
        }
    }
}
