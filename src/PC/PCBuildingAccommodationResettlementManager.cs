/*
 * Rehouses a cluster's working citizens near their workplaces whenever the schedule reaches the
 * rest phase, and fills a newly registered shelter with citizens who commute far. Initialize
 * stores the distributor, which supplies citizens and registered shelters, and subscribes to the
 * schedule's pre-change event; OnDestroy unsubscribes. Resettlement groups citizens by workplace
 * and ranks each shelter's workplaces by tile distance. It then keeps pairing the nearest shelter
 * and workplace overall, filling free slots or evicting occupants not yet placed in this pass, and
 * finally asks the cluster citizen manager to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingAccommodationResettlementManager : VMSerializableScriptableObject
    {
        [Inject] private PCCitizenScheduleManager ScheduleManager;

        [Inject] private IGameManager GameManager;

        /// <summary>
        /// Read by Resettlement and NotifyNewShelterRegistered for the citizen manager and the
        /// registered shelters.
        /// </summary>
        [SerializeField] private PCBuildingAccommodationDistributor RelatedDistributor;

        /// <summary>
        /// True only while Resettlement runs: set before pairing starts and cleared just before the
        /// citizen manager's refresh call.
        /// </summary>
        public bool IsResettlementing;

        /// <summary>
        /// Each call adds another OnPhaseChanged handler to the event, so calling it twice would
        /// run resettlement twice per phase change.
        /// </summary>
        public void Initialize(PCBuildingAccommodationDistributor relatedDistributor)
        {
            RelatedDistributor = relatedDistributor;
            ScheduleManager.EventPreChangingPhase += OnPhaseChanged;
        }

        private void OnPhaseChanged(string newPhase)
        {
            // Any phase string other than Phase_Rest is ignored.
            if (newPhase != "Phase_Rest") return;
            Resettlement();
        }

        private void Resettlement()
        {
            IsResettlementing = true;

            // Holds every citizen with a residence and marks who may still be evicted. Penetrate
            // removes each citizen once they are placed, or once they are found already living in
            // the chosen shelter, so they stay protected for the rest of the pass.
            var workers = new HashSet<PCCitizen>(
                RelatedDistributor.ClusterCitizenManager.Citizens.Where(c => c.Residence != null));

            var allWorkplaces = new Dictionary<PCCitizenWorkforce, List<PCCitizen>>();


            // Keeps one entry per distinct workforce, holding a copy of its working citizens. Dead
            // citizens, citizens with no workplace, and workforces whose building runs a scavenger
            // camp are skipped.
            foreach (var citizen in RelatedDistributor.ClusterCitizenManager.Citizens)
            {
                if (!citizen.IsAlive() || citizen.Workplace == null) continue;
                if (citizen.Workplace.GetWorkforceProvider() is PCBuildingInstance
                    {
                        ActiveFunction: PCBuildingFunctionScavengerCamp
                    })
                    continue;

                if (!allWorkplaces.ContainsKey(citizen.Workplace))
                {
                    allWorkplaces.Add(citizen.Workplace, citizen.Workplace.WorkingCitizens.ToList());
                }
            }

            var closestWorkplacesToHolders =
                new Dictionary<PCBuildingFunctionModuleCitizensHolder, List<(List<PCCitizen> citizen, float distance)>>();

            // Pairs each workforce with the Euclidean distance between logistic tiles, e.g. (0,0)
            // and (3,4) give 5, then sorts ascending. The lists are shared by reference with
            // allWorkplaces, so a removal made through one shelter is seen by all.
            foreach (var holder in RelatedDistributor.GetRegisteredShelters)
            {
                var closestWorkplace = new List<(List<PCCitizen> citizen, float distance)>();
                foreach (var workplace in allWorkplaces)
                {
                    var distance = Vector2Int.Distance(
                        workplace.Key.GetWorkforceProvider().LogisticPoint.TilePosIndex,
                        holder.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex);

                    closestWorkplace.Add((workplace.Value, distance));
                }

                closestWorkplacesToHolders.Add(holder, closestWorkplace.OrderBy(d => d.distance).ToList());
            }

            List<PCCitizen> closestWorkforce = null;
            PCBuildingFunctionModuleCitizensHolder closestShelter = null;

            var minWorkplaceDistance = float.MaxValue;

            // Each round either empties and drops the chosen workforce, drops it from the chosen
            // shelter, drops the shelter, or ends the loop, so the loop always finishes.
            while (allWorkplaces.Count > 0 && closestWorkplacesToHolders.Count > 0)
            {
                // Strict comparison means a tie keeps the shelter enumerated first; shelter heads
                // at 3 and 2 pick the one at 2.
                foreach (var shelter in closestWorkplacesToHolders)
                {
                    if (shelter.Value.Count == 0) continue;

                    var firstWorkforceDistance = shelter.Value[0].distance;
                    if (minWorkplaceDistance > firstWorkforceDistance)
                    {
                        closestWorkforce = shelter.Value[0].citizen;
                        closestShelter = shelter.Key;
                        minWorkplaceDistance = firstWorkforceDistance;
                    }
                }

                if (closestWorkforce != null)
                {
                    // Workers already living in the chosen shelter leave the list and the
                    // evictable set without moving.
                    foreach (var worker in closestWorkforce.Where(w => w.Residence == closestShelter).ToList())
                    {
                        Penetrate(worker, null);
                    }

                    // Walks backwards so that RemoveAt(i) in Penetrate leaves the unvisited lower
                    // indices valid. Workers whose tribe the shelter does not allow stay in the
                    // list.
                    for (var i = closestWorkforce.Count - 1; i >= 0; i--)
                    {
                        var worker = closestWorkforce[i];
                        if (closestShelter.HasFreeSlot() && closestShelter.CitizenTribeFilter.IsTribeAllowed(worker.Tribe))
                        {
                            closestShelter.AddCitizen(worker);
                            Penetrate(worker, i);
                        }
                        else if (closestShelter.CitizenTribeFilter.IsTribeAllowed(worker.Tribe))
                        {
                            var workerOnWorkplace = true;
                            //if No free slot, then find foreigner inside shelter
                            for (var j = closestShelter.AccommodatedCitizens.Count - 1; j >= 0; j--)
                            {
                                var occupant = closestShelter.AccommodatedCitizens[j];
                                // Scans from the last occupant and evicts the first one still in
                                // the evictable set, so citizens placed earlier in this pass are
                                // never displaced.
                                if (workers.Contains(occupant))
                                {
                                    closestShelter.RemoveCitizen(occupant);
                                    closestShelter.AddCitizen(worker);
                                    Penetrate(worker, i);
                                    workerOnWorkplace = false;
                                    break;
                                }
                            }

                            // With no one left to evict, the shelter is dropped from all further
                            // pairing, and its unplaced workers stay in the list for other
                            // shelters.
                            if (workerOnWorkplace)
                            {
                                closestWorkplacesToHolders.Remove(closestShelter);
                                break;
                            }
                        }
                    }

                    // Workers left here belong to tribes this shelter does not allow, so this
                    // shelter stops offering that workforce.
                    if (closestWorkforce.Count != 0 &&
                        closestWorkplacesToHolders.TryGetValue(closestShelter, out var candidates))
                    {
                        candidates.RemoveAll(c => c.citizen == closestWorkforce);
                    }

                    // Acts only on an emptied list, removing it from every shelter so no later
                    // round picks it.
                    RemoveWorkplace(closestWorkforce);
                }
                else
                {
                    // No shelter offers any workforce any more, e.g. all left are of tribes the
                    // shelters do not allow, so nothing more can be placed.
                    break;
                }

                // Removing emptied workforces lets allWorkplaces.Count reach zero and end the
                // loop.
                var wfToRemove = allWorkplaces.Where(w => w.Value.Count == 0).ToArray();
                foreach (var wf in wfToRemove)
                {
                    allWorkplaces.Remove(wf.Key);
                }

                closestWorkforce = null;
                closestShelter = null;
                minWorkplaceDistance = float.MaxValue;
            }

            IsResettlementing = false;
            RelatedDistributor.ClusterCitizenManager.RefreshCitizensAndTryToAccommodate();

            // Removal by index serves the backward loop; removal by value serves the resident
            // pass. Either way the citizen leaves the evictable set.
            void Penetrate(PCCitizen workerToRemove, int? id)
            {
                if (id.HasValue)
                {
                    closestWorkforce.RemoveAt(id.Value);
                } else{
                    closestWorkforce.Remove(workerToRemove);
                }

                workers.Remove(workerToRemove);
            }

            void RemoveWorkplace(List<PCCitizen> workforceToRemove)
            {
                if (workforceToRemove.Count != 0) return;
                foreach (var shelter in closestWorkplacesToHolders)
                {
                    //if it is array - do not use foreach
                    for (var i = 0; i < shelter.Value.Count; i++)
                    {
                        if (shelter.Value[i].citizen != workforceToRemove) continue;
                        shelter.Value.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing before the game starts or when the shelter is full. Otherwise it collects
        /// citizens flagged with a long path to work whose tribe the shelter allows and for whom
        /// HasLongDirectPathFromWorkplaceToResidence returns false for this tile, then adds them
        /// nearest first.
        /// </summary>
        public void NotifyNewShelterRegistered(PCBuildingFunctionModuleCitizensHolder holder)
        {
            if (!GameManager.IsGameStarted()) return;

            Dictionary<PCCitizen, float> activeWorkerCitizensDistanceFromPosition = new Dictionary<PCCitizen, float>();
            var holderPosition = holder.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex;
            if (!holder.HasFreeSlot()) return;

            foreach (var citizen in RelatedDistributor.ClusterCitizenManager.Citizens)
            {
                if (!citizen.HasLongPathToWork) continue;

                if (!holder.CitizenTribeFilter.IsTribeAllowed(citizen.Tribe)) continue;

                if (citizen.HasLongDirectPathFromWorkplaceToResidence(holderPosition, out var distance)) continue;

                activeWorkerCitizensDistanceFromPosition.Add(citizen, distance);
            }

            // With two slots and candidates at distances 4, 9 and 12, the citizens at 4 and 9 are
            // added.
            foreach (var citizenDistance in activeWorkerCitizensDistanceFromPosition.OrderBy(c => c.Value))
            {
                if (!holder.HasFreeSlot()) return;
                holder.AddCitizen(citizenDistance.Key);
            }
        }

        /// <summary>
        /// Unsubscribes only when PCGameController.CanExecuteOnDestroyMethod allows it;
        /// base.OnDestroy runs regardless.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ScheduleManager.EventPreChangingPhase -= OnPhaseChanged;
            }

            base.OnDestroy();
        }
    }
}
