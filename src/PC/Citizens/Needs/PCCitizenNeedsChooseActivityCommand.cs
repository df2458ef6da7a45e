/*
 * Chooses the next need-driven activity for a citizen and the structure where it will happen, as a
 * pooled command. Run resets the per-search state and walks the candidate activities from the
 * owner's needs, highest group value first. For each candidate it asks the activity's fulfillments
 * for a target structure: the residence, the workplace, or the nearest qualifying building in the
 * citizen's cluster. The first hit becomes pending execution data, which CompleteCommand re-checks
 * and hands to Completed listeners, or disposes before the search resumes.
 * CheckedFulfillmentsInStructures is shared by all these steps so a resumed search moves past
 * pairs already handed out. Initialize must run before Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Buildings;
using PC.Logistics;
using PC.PooledActions;
using UnityEngine;
using IXRANEX;
using Random = UnityEngine.Random;

namespace PC.Citizens.Needs
{
    /// <summary>
    /// Runs as a command whose Completed result is the chosen execution data; Failed is raised with
    /// null when no activity could be placed.
    /// </summary>
    public class PCCitizenNeedsChooseActivityCommand : VMSerializableScriptableObject, ICommand<ICitizenNeedActivityExecuteCommand>, IVMPoolable
    {
        /// <summary>
        /// Structure and fulfillment pairs already turned into execution data during the current
        /// search. The structure lookups skip them, so each retry from CompleteCommand targets a
        /// new pair and the retry chain ends. Run and Clear empty it.
        /// </summary>
        [SerializeField] private List<(PCStructureInstance, PCCitizenFulfillmentInstance)> CheckedFulfillmentsInStructures = new();

        [field: SerializeField] public event Action<ICitizenNeedActivityExecuteCommand> Completed;
        [field: SerializeField] public event Action<ICitizenNeedActivityExecuteCommand> Failed;
        [field: SerializeField] public event Action<ICitizenNeedActivityExecuteCommand> Canceled;
        [field: SerializeField] public event Action<ICitizenNeedActivityExecuteCommand> Disposed;

        public PCLogisticPath GetPathDuringCalculation => PathDuringCalculation;

        /// <summary>
        /// True only while execution data is pending, through the type's conversion to bool.
        /// </summary>
        public bool HasPotentialExecutionData => PotentialExecutionData;

        [SerializeField] protected PCCitizenNeedsDataManager NeedsDataManager;
        [SerializeField] protected PCCitizenNeedsManager NeedsManager;

        [SerializeField] private PCLogisticPath PathDuringCalculation;
        [SerializeField] private PCCitizenNeedActivityExecutionData PotentialExecutionData;

        /// <summary>
        /// Reused across searches and cleared before each fill, so entries from an earlier search
        /// never leak into a new one.
        /// </summary>
        [NonSerialized] private List<(PCDataNeedsWorkplaceSheetTuple.ActivityThresholdTuple activityThreshold, PCCitizenNeedInstance need)> _PossibleActivitiesCache = new();
        
        /// <summary>
        /// Must be called before Run, because every search reads both managers; the data manager is
        /// always taken from the given needs manager.
        /// </summary>
        public void Initialize(PCCitizenNeedsManager needsManager)
        {
            NeedsManager = needsManager;
            NeedsDataManager = NeedsManager.GetNeedsDataManager();
        }

        /// <summary>
        /// Drops any earlier pending data reference and the checked pairs, so a new run starts a
        /// fresh search.
        /// </summary>
        public virtual void Run()
        {
            PotentialExecutionData = null;
            CheckedFulfillmentsInStructures.Clear();
            
            FindActivityToExecute();
        }

        /// <summary>
        /// Gives the first activity that finds a structure to CompleteCommand. Otherwise it may
        /// trigger death or, after all candidates fail, raises Failed.
        /// </summary>
        private void FindActivityToExecute()
        {
            // A locked current command, a missing owner or a dead owner ends the search silently,
            // with neither Completed nor Failed raised.
            if (NeedsManager.CurrentExecutionCommand is {IsLocked: true} || !NeedsManager.Owner || !NeedsManager.Owner.IsAlive())
            {
                return;
            }

            // An owner flagged to be killed is killed here instead of being given an activity.
            if (NeedsManager.Owner.ShouldBeKilled)
            {
                NeedsManager.Owner.Kill(true);
                return;
            }

            _PossibleActivitiesCache.Clear();

            foreach (PCCitizenNeedInstance needInstance in NeedsManager.Needs)
            {
                needInstance.AddPossibleActivitiesToList(_PossibleActivitiesCache, needInstance);
            }

            // Groups candidates by the threshold's fourth element, largest first. For example,
            // values 3, 3 and 1 give the two 3s in random order (the shuffle below) and then the
            // 1.
            var activitiesGroupedByPriority = _PossibleActivitiesCache
                .GroupBy(a => a.Item1.Item4)
                .OrderByDescending(a => a.Key);

            foreach (var thresholdsGroup in activitiesGroupedByPriority)
            {
                var activitiesInPriorityList = thresholdsGroup.ToList();
                activitiesInPriorityList.Shuffle();
                
                foreach (var activityData in activitiesInPriorityList)
                {
                    // A threshold naming an unknown activity ID is logged and skipped, so one bad
                    // entry does not stop the search.
                    if (!NeedsDataManager.GetState().ActivitiesByID.TryGetValue(activityData.activityThreshold.Item3, out var activity))
                    {
                        Debug.LogError($"There is no activity with ID: [{activityData.activityThreshold.Item3}]");
                        continue;
                    }

                    // Any earlier pending data is disposed before it is replaced, so it is not
                    // leaked.
                    if (TryToCreateActivityExecutionData(activity, out var activityExecutionData, out var failureCause))
                    {
                        if (PotentialExecutionData)
                        {
                            PotentialExecutionData.Dispose();
                        }
                        PotentialExecutionData = activityExecutionData;
                        CompleteCommand();

                        return;
                    }

                    // failureCause holds the last cause set while checking that activity's
                    // fulfillments. A Phase failure never leads to death here.
                    if (activityData.need.Data.CauseDeath && failureCause != PCCitizenFulfillmentInstance.CheckFailureCause.Phase)
                    {
                        // Death only happens when the need sits exactly on its limit. With a range
                        // of (0, 100), a positive need must be at 0 and a negative one at 100.
                        if (activityData.need.Value == (activityData.need.Data.IsPositive ? activityData.need.Data.NeedValueRange.x : activityData.need.Data.NeedValueRange.y))
                        {
                            if (activityData.need.Data.StatusesThreshold.Length > 0)
                            {
                                // A positive need takes the status ID from the first threshold
                                // entry and a negative need from the last one.
                                var statusID = activityData.need.Data.IsPositive ? activityData.need.Data.StatusesThreshold.First().Item2 : activityData.need.Data.StatusesThreshold.Last().Item2;
                                NeedsManager.Owner.StatusManager.DeathCauseStatusInstance = NeedsDataManager.GetStatusInstanceByID(statusID);
                            }
                            
                            NeedsManager.Owner.StatusManager.ActivateStatus("Death", -1, true);
                            return;
                        }
                    }
                }
            }

            // Reached only when every candidate in every group failed without causing death.
            Failed?.Invoke(null);
        }
        
        /// <summary>
        /// Completes at once when the citizen already stands at the target's logistic point.
        /// Otherwise it starts an asynchronous path calculation that reports back through
        /// OnPathToPotentialActivityDestinationCalculated.
        /// </summary>
        private void CalculatePath()
        {
            if (NeedsManager.Owner.PositionManager.LogisticPoint == PotentialExecutionData.ActivityStructureTarget.LogisticPoint)
            {
                CompleteCommand();
                return;
            }

            // The path is kept in a serialized field so OnGameLoaded can restart a calculation
            // that was interrupted by saving.
            PathDuringCalculation = GenericFactory.Create<PCLogisticPath>(this);

            PathDuringCalculation.Initialize(NeedsManager.Owner.PositionManager, PotentialExecutionData.ActivityStructureTarget.LogisticPoint, NeedsManager.Owner.PositionManager.AllowedTerrain, NeedsManager.Owner.PositionManager.Modifiers);
            
            PathDuringCalculation.Calculate(OnPathToPotentialActivityDestinationCalculated);
        }

        /// <summary>
        /// Finishes the command only for the path currently awaited, so results from an older
        /// calculation are ignored.
        /// </summary>
        private void OnPathToPotentialActivityDestinationCalculated(PCLogisticPath logisticPath)
        {
            if (PathDuringCalculation == logisticPath)
            {
                CompleteCommand();
            }

            // The path object is always destroyed here. CompleteCommand has already set the field
            // to null, so Clear cannot destroy it a second time.
            DestroyImmediate(logisticPath);
        }

        private void CompleteCommand()
        {
            // Clearing the path field first makes a path result arriving later count as stale.
            PathDuringCalculation = null;
            PCCitizenFulfillmentInstance.CheckFailureCause failureCause = PCCitizenFulfillmentInstance.CheckFailureCause.Undefined;
            
            // Conditions are checked again, now including the usage slots, because the state may
            // have changed since the data was created (for example, while a path was being
            // calculated). Passing data is handed out. Failing data is dropped and the search
            // starts again.
            if (PotentialExecutionData && PotentialExecutionData.FulfillmentInstance.CheckConditions(
                    PotentialExecutionData.ActivityInstance, PotentialExecutionData.ActivityStructureTarget, NeedsManager.Owner, ref failureCause, PotentialExecutionData.RelatedUsageSlots))
            {
                NeedsManager.LockLeisureFulfillment(PotentialExecutionData.FulfillmentInstance);
                
                // Handed over before the event: a listener that starts a new search disposes this
                // command, which would dispose the execution data it has just handed over.
                PCCitizenNeedActivityExecutionData executionData = PotentialExecutionData;
                PotentialExecutionData = null;
                Completed?.Invoke(executionData);
            }
            else
            {
                if (PotentialExecutionData)
                {
                    PotentialExecutionData.Dispose();
                }
                PotentialExecutionData = null;
                // The retry reuses the checked pairs, so the structure that just failed is not
                // offered again for the same fulfillment.
                FindActivityToExecute();
            }
        }

        /// <summary>
        /// Walks the fulfillment IDs available for the activity and stops at the first one that
        /// finds a structure. That pair is recorded and pooled execution data is built for it.
        /// failureCause keeps the last cause reported across all the fulfillments tried.
        /// </summary>
        private bool TryToCreateActivityExecutionData(PCCitizenActivityInstance activity, out PCCitizenNeedActivityExecutionData activityExecutionData, out PCCitizenFulfillmentInstance.CheckFailureCause failureCause)
        {
            var activityAvailableFulfillments = NeedsManager.GetActivityAvailableFulfillments(activity);
            failureCause = PCCitizenFulfillmentInstance.CheckFailureCause.Undefined;

            foreach (string id in activityAvailableFulfillments)
            {
                // Uses the dictionary indexer, so an ID missing from the state throws instead of
                // being skipped.
                var fulfillmentInstance = NeedsDataManager.GetState().ActivitiesFulfillmentsByID[id];

                if (TryToFindActivityFulfillmentStructure(activity, fulfillmentInstance, out var structure, ref failureCause))
                {
                    CheckedFulfillmentsInStructures.Add((structure, fulfillmentInstance));

                    activityExecutionData =
                        PoolingManager.Create<PCCitizenNeedActivityExecutionData>(NeedsManager);

                    activityExecutionData.Initialize(activity, fulfillmentInstance, structure, NeedsManager.Owner);

                    return true;
                }
            }

            activityExecutionData = null;

            return false;
        }

        /// <summary>
        /// A returned structure has always passed the fulfillment's conditions and is never in the
        /// checked pairs. Activity types not handled by the switch leave it null, which returns
        /// false.
        /// </summary>
        private bool TryToFindActivityFulfillmentStructure(PCCitizenActivityInstance activity, PCCitizenFulfillmentInstance fulfillment, out PCStructureInstance targetStructure, ref PCCitizenFulfillmentInstance.CheckFailureCause failureCause)
        {
            targetStructure = null;

            // A citizen with no cluster manager can only look for work, unless it lives in a
            // traveler residence.
            if (!NeedsManager.Owner.ClusterCitizenManager && activity.Asset.Data.Type != PCDataCitizenActivitiesTuple.EType.Work && !NeedsManager.Owner.LiveInTravelerResidence)
                return false;
                
            switch (activity.Asset.Data.Type)
            {
                case PCDataCitizenActivitiesTuple.EType.Rest:

                    // Only the designated rest asset rests at home, at the residence's root
                    // structure; a citizen with no residence gets a null target. Other rest
                    // activities search the cluster like leisure activities do.
                    if (activity.Asset == NeedsDataManager.ActivityAssetSet.RestActivityAsset)
                    {
                        if (fulfillment.CheckConditions(activity, targetStructure = NeedsManager.Owner.Residence?.RootFunction.BuildingInstance.GetStructureInstance(), NeedsManager.Owner, ref failureCause) && !CheckedFulfillmentsInStructures.Contains((targetStructure, fulfillment)))
                        {
                        }
                        else
                        {
                            targetStructure = null;
                        }

                        break;
                    }

                    // A rest activity that is not the designated rest asset searches nearby
                    // buildings like leisure does.
                    targetStructure = CheckClusterPointWork(ref failureCause);
                    
                    break;
                case PCDataCitizenActivitiesTuple.EType.Work:

                    // Work always targets the structure at the workplace's workforce-provider
                    // logistic point. Any null step along that chain gives a null target.
                    if (fulfillment.CheckConditions(activity, targetStructure = NeedsManager.Owner.Workplace?.GetWorkforceProvider().LogisticPoint?.StructureInstance, NeedsManager.Owner, ref failureCause) && !CheckedFulfillmentsInStructures.Contains((targetStructure, fulfillment)))
                    {
                        
                    }
                    else
                    {
                        targetStructure = null;
                    }

                    break;
                case PCDataCitizenActivitiesTuple.EType.Leisure:
                case PCDataCitizenActivitiesTuple.EType.Emergency:
                case PCDataCitizenActivitiesTuple.EType.NotWork:
                case PCDataCitizenActivitiesTuple.EType.Default:

                    targetStructure = CheckClusterPointWork(ref failureCause);

                    break;
            }

            // Returns whether a target was found, through the structure type's conversion to bool.
            return targetStructure;

            // Finds the nearest qualifying building in the citizen's cluster, measured from the
            // last logistic point tile. The fulfillment's groups are tried in order and the first
            // group with a match wins, so an earlier group beats a closer building in a later
            // group.
            PCStructureInstance CheckClusterPointWork(ref PCCitizenFulfillmentInstance.CheckFailureCause clusterFailureCause)
            {
                PCStructureInstance foundStructure = null;
                var positionManager = NeedsManager.Owner.PositionManager;

                // Gives no result unless the citizen is standing at a logistic point.
                if (!positionManager || !positionManager.AtLogisticPoint)
                    return foundStructure;
                
                var fulfillingBuildingModes = fulfillment.BuildingModesByNeedBonuses;
                float closestDistSqr = float.MaxValue;
                var pointPos = positionManager.LastLogisticPointTile.CenterPosition;
                    
                foreach (var buildingModes in fulfillingBuildingModes)
                {
                    // Shuffling the group before the scan randomizes the order among equally
                    // suitable building modes.
                    buildingModes.Shuffle();

                    var count = buildingModes.Count;
                    
                    for (int i = 0; i < count; i++)
                    {
                        var entry = buildingModes[i];

                        if (entry.Key.BuildingInstancesWithActiveMode.Count == 0)
                            continue;
                        
                        foreach (var buildingInstance in entry.Key.BuildingInstancesWithActiveMode)
                        {
                            // A citizen without a cluster manager matches no building, so it
                            // always finds nothing here.
                            if (!NeedsManager.Owner.ClusterCitizenManager || buildingInstance.ClusterInfo.Cluster !=
                                NeedsManager.Owner.ClusterCitizenManager.Cluster)
                                continue;
                            
                            if (CheckedFulfillmentsInStructures.Contains((buildingInstance.GetStructureInstance(), fulfillment)))
                                continue;
                                                    
                            if (!fulfillment.CheckConditions(activity, buildingInstance.GetStructureInstance(), NeedsManager.Owner, ref clusterFailureCause))
                                continue;

                            // A social building whose access point has a range is usable only if
                            // the citizen's residence lies in its active range. The check is
                            // skipped when there is no range or no residence.
                            if (buildingInstance.Building.Asset.Data.SocialBuilding)
                            {
                                if (buildingInstance.ActiveFunction is PCBuildingFunctionAccessPoint accessPoint)
                                {
                                    if (accessPoint.GetBuildingRange() && NeedsManager.Owner.Residence && !accessPoint.GetBuildingRange().IsInRange(NeedsManager.Owner.Residence.RootFunction.BuildingInstance.GetStructureInstance(), PCBuildingRange.RangeType.Active))
                                    {
                                        continue;
                                    }
                                }
                            }

                            // A shelter that holds citizens, unless it is also a stock provider,
                            // is usable only by citizens already accommodated in it.
                            if (buildingInstance.ActiveFunction is IPCBuildingFunctionModuleShelterCitizensHolderProvider
                                    moduleProvider &&
                                !(buildingInstance.ActiveFunction is IPCBuildingFunctionModuleStockProvider))
                            {
                                if (!moduleProvider.CitizensHolderModule.AccommodatedCitizens.Contains(NeedsManager.Owner))
                                {
                                    continue;
                                }
                            }
                            
                            // Squared distances are compared without a square root, which keeps
                            // the same order. For example, 4 beats 9.
                            var sqrDistance = Vector3.SqrMagnitude(pointPos - buildingInstance.GetStructureInstance().CenterTile.CenterPosition);

                            // Distances within 0.01 of the best are a tie, settled by a coin flip:
                            // Random.Range with ints excludes the upper bound, so it gives 0 or 1.
                            // For example, 4.005 against 4.0 replaces the best half the time.
                            if (sqrDistance < closestDistSqr || (Math.Abs(sqrDistance - closestDistSqr) < 0.01f && Random.Range(0,2) == 0))
                            {
                                closestDistSqr = sqrDistance;
                                foundStructure = buildingInstance.GetStructureInstance();
                            }
                        }
                    }

                    // Stops after the first group that produced a structure, so later groups are
                    // never checked.
                    if (foundStructure != null)
                        break;
                }

                return foundStructure;
            }
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// Destroys any path still being calculated, disposes pending data and empties both lists.
        /// It also drops the managers and every event subscriber, so a reused instance needs
        /// Initialize and new subscriptions.
        /// </summary>
        public virtual void Clear()
        {
            if (PathDuringCalculation)
            {
                DestroyImmediate(PathDuringCalculation);
            }
            PathDuringCalculation = null;
            
            CheckedFulfillmentsInStructures.Clear();
            _PossibleActivitiesCache.Clear();

            if (PotentialExecutionData)
            {
                PotentialExecutionData.Dispose();
            }
            PotentialExecutionData = null;
            NeedsDataManager = null;
            NeedsManager = null;

            // Removing subscribers keeps a pooled instance from raising events to listeners from
            // its earlier use.
            Completed = null;
            Failed = null;
            Canceled = null;
            Disposed = null;
        }

        /// <summary>
        /// Returns the command to the pool rather than destroying it.
        /// </summary>
        public void Dispose()
        {
            PoolingManager.ReturnToPool(this);
        }
        
        protected void InvokeCompletedEvent(ICitizenNeedActivityExecuteCommand command)
        {
            Completed?.Invoke(command);
        }
        
        protected void InvokeFailedEvent(ICitizenNeedActivityExecuteCommand command)
        {
            Failed?.Invoke(command);
        }

        /// <summary>
        /// After loading, a saved path that was still being calculated is calculated again and
        /// reports to the same callback.
        /// </summary>
        public void OnGameLoaded()
        {
            if (PathDuringCalculation == null)
                return;

            if (!PathDuringCalculation.IsCalculated())
            {
                PathDuringCalculation.Calculate(OnPathToPotentialActivityDestinationCalculated);
            }
        }

        /// <summary>
        /// Clears the command when it returns to the pool, so it holds no state from its last
        /// search.
        /// </summary>
        public void OnReturnToPool()
        {
            Clear();
        }

        /// <summary>
        /// Clears first so a pending path or pending data is released before the object goes away.
        /// </summary>
        public override void OnDestroy()
        {
            Clear();
            base.OnDestroy();
        }
    }
}
