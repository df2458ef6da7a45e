/*
 * Holds point-of-interest state. It keeps a lookup of data instances by ID, a pool of registered
 * instances, an ordered queue, and sets of discovered and scavenged data. Queuing moves every
 * instance that shares a data entry out of the pool or its old queue slot into the queue.
 * Scavenging first marks an instance discovered, and the first scavenge of a data entry appends
 * that asset's follow-up IDs to the queue. The discovery search tries the queue in order, then a
 * distance-weighted random pick from the pool. Initialize must run before the queue and ID
 * methods, since it creates those collections.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    public class PCPointOfInterestManagerState : VMSerializableScriptableObject
    {
        /// <summary>
        /// Registered instances that are not in the queue; the random search draws only from here.
        /// </summary>
        [SerializeField]
        private HashSet<PCPointOfInterestInstance> UnqueuedAvailablePointOfInterestInstances = new HashSet<PCPointOfInterestInstance>();
        /// <summary>
        /// Filled by Initialize; the string indexers on it throw for an ID that has no asset.
        /// </summary>
        [SerializeField] private Dictionary<string, PCPointOfInterestDataInstance> _PointsOfInterestByID;

        public IReadOnlyDictionary<string, PCPointOfInterestDataInstance> PointsOfInterestByID =>
            _PointsOfInterestByID;
        /// <summary>
        /// Checked front to back during discovery, so earlier entries are preferred.
        /// </summary>
        [SerializeField]
        private List<PCPointOfInterestInstance> PointsOfInterestQueue;

        /// <summary>
        /// Keyed by data instance rather than scene instance, so instances sharing data count once.
        /// </summary>
        [SerializeField]
        private HashSet<PCPointOfInterestDataInstance> DiscoveredPointsOfInterest = new HashSet<PCPointOfInterestDataInstance>();

        [SerializeField]
        private HashSet<PCPointOfInterestDataInstance> ScavengedPointsOfInterest = new HashSet<PCPointOfInterestDataInstance>();

        /// <summary>
        /// Dictionary.Add throws if two assets share an ID.
        /// </summary>
        public void Initialize(PCPointOfInterestManager pointOfInterestManager)
        {
            PointsOfInterestQueue = new List<PCPointOfInterestInstance>();
            _PointsOfInterestByID = new Dictionary<string, PCPointOfInterestDataInstance>();
            foreach (var poiAsset in pointOfInterestManager.PointOfInterestAssetSet.GetAssets())
            {
                PCPointOfInterestDataInstance newDataInstance = GenericFactory.Create<PCPointOfInterestDataInstance>(this);
                newDataInstance.Initialize(poiAsset);
                _PointsOfInterestByID.Add(poiAsset.Data.ID, newDataInstance);
            }
        }
        public override void OnDestroy()
        {
            base.OnDestroy();
            _PointsOfInterestByID?.Clear();
            _PointsOfInterestByID = null;
            PointsOfInterestQueue?.Clear();
            PointsOfInterestQueue = null;
            UnqueuedAvailablePointOfInterestInstances?.Clear();
            UnqueuedAvailablePointOfInterestInstances = null;
            DiscoveredPointsOfInterest?.Clear();
            DiscoveredPointsOfInterest = null;
            ScavengedPointsOfInterest?.Clear();
            ScavengedPointsOfInterest = null;
        }

        public void RegisterPointOfInterest(PCPointOfInterestInstance pointOfInterestInstance)
        {
            UnqueuedAvailablePointOfInterestInstances.Add(pointOfInterestInstance);
        }
        public void UnregisterPointOfInterest(PCPointOfInterestInstance pointOfInterestInstance)
        {
            UnqueuedAvailablePointOfInterestInstances.Remove(pointOfInterestInstance);
            PointsOfInterestQueue.Remove(pointOfInterestInstance);
        }
        /// <summary>
        /// Taking the instance out of the pool and queue keeps it from being offered for discovery
        /// again.
        /// </summary>
        public void RegisterPointOfInterestAsDiscovered(PCPointOfInterestInstance pointOfInterestInstance)
        {
            UnregisterPointOfInterest(pointOfInterestInstance);
            DiscoveredPointsOfInterest.Add(pointOfInterestInstance.Data);
        }
        public void RegisterPointOfInterestAsScavenged(PCPointOfInterestInstance pointOfInterestInstance)
        {
            RegisterPointOfInterestAsDiscovered(pointOfInterestInstance);
            // HashSet.Add returns false when the data is already scavenged, so follow-up queuing
            // happens once per data entry.
            if (ScavengedPointsOfInterest.Add(pointOfInterestInstance.Data))
            {
                foreach (string pointToQueueID in pointOfInterestInstance.Data.Asset.Data.QueueAfterScavenge)
                {
                    PCPointOfInterestDataInstance pointDataToQueue = PointsOfInterestByID[pointToQueueID];
                    AddPointToQueueEnd(pointDataToQueue);
                }
            }
        }

        public bool IsPointOfInterestDiscovered(string pointOfInterestID)
        {
            return IsPointOfInterestDiscovered(PointsOfInterestByID[pointOfInterestID]);
        }

        public bool IsPointOfInterestDiscovered(PCPointOfInterestDataInstance dataInstance)
        {
            return DiscoveredPointsOfInterest.Contains(dataInstance);
        }
        
        public bool IsPointOfInterestScavenged(string pointOfInterestID)
        {
            return IsPointOfInterestScavenged(PointsOfInterestByID[pointOfInterestID]);
        }
        public bool IsPointOfInterestScavenged(PCPointOfInterestDataInstance dataInstance)
        {
            return ScavengedPointsOfInterest.Contains(dataInstance);
        }
        /// <summary>
        /// Gathers every registered instance whose Data matches, pool matches first and then queue
        /// matches, and removes them from where they were, so re-queuing moves entries instead of
        /// duplicating them. It returns an empty list when nothing matches, leaving the queue
        /// unchanged.
        /// </summary>
        List<PCPointOfInterestInstance> GetPointsToQueue(PCPointOfInterestDataInstance pointOfInterestDataInstance)
        {
            List<PCPointOfInterestInstance> Chainify(ICollection<PCPointOfInterestInstance> list)
            {
                // ToList snapshots the matches before removal so the collection is not changed
                // while it is being enumerated.
                List<PCPointOfInterestInstance> queuedCopies = list.Where(p => p.Data == pointOfInterestDataInstance).ToList();
                foreach (var copy in queuedCopies)
                {
                    list.Remove(copy);
                }

                return queuedCopies;
            }
            List<PCPointOfInterestInstance> list = Chainify(UnqueuedAvailablePointOfInterestInstances);
            list.AddRange(Chainify(PointsOfInterestQueue));
            return list;
        }
        public void AddPointToQueueBeginning(PCPointOfInterestDataInstance pointOfInterestDataInstance)
        {
            PointsOfInterestQueue.InsertRange(0, GetPointsToQueue(pointOfInterestDataInstance));
        }

        public void AddPointToQueueEnd(PCPointOfInterestDataInstance pointOfInterestDataInstance)
        {
            PointsOfInterestQueue.AddRange(GetPointsToQueue(pointOfInterestDataInstance));
        }
        /// <summary>
        /// Sets metRequirements to true when a queued entry passes the checks, and to false before
        /// the retry without requirements; otherwise the caller's value is left as is.
        /// </summary>
        public PCPointOfInterestInstance FindPointOfInterestAndDiscover(
            PCTerrainGridTile searchSrc,
            ref bool metRequirements,
            PCResource requiredResource = null,
            bool requiresCitizens = false,
            PCCitizenTribe requiredTribe = null)
        {
            PCPointOfInterestInstance pointOfInterest = null;

            for (int i = 0; i < PointsOfInterestQueue.Count; i++)
            {
                if (PointsOfInterestQueue[i].CheckDiscoveryConditions(
                        requiredResource,
                        requiresCitizens,
                        requiredTribe))
                {
                    metRequirements = true;
                    pointOfInterest = PointsOfInterestQueue[i];
                    break;
                }
            }

            // Relies on the type's bool conversion, which is false for a missing instance.
            if (!pointOfInterest)
            {
                // The first pass only accepts unlocked, reachable points; the second pass drops
                // that filter.
                pointOfInterest = FindPointOfInterestWithRandomByDistance(
                    searchSrc,
                    true,
                    requiredResource,
                    requiresCitizens,
                    requiredTribe);
            }
            if (!pointOfInterest)
            {
                pointOfInterest = FindPointOfInterestWithRandomByDistance(
                    searchSrc,
                    false,
                    requiredResource,
                    requiresCitizens,
                    requiredTribe);
            }

            if (pointOfInterest != null)
            {
                pointOfInterest.Discover();
            }
            if (pointOfInterest == null)
            {
                // The retry passes no requirements, so it cannot recurse again.
                if (requiredResource != null || requiresCitizens || requiredTribe != null)
                {
                    metRequirements = false;
                    return FindPointOfInterestAndDiscover(searchSrc, ref metRequirements);
                }
            }
            return pointOfInterest;
        }

        /// <summary>
        /// Collects eligible pool entries, weights each by inverse distance from searchSrc, then
        /// draws until one passes the discovery conditions or none are left, returning null in that
        /// case.
        /// </summary>
        private PCPointOfInterestInstance FindPointOfInterestWithRandomByDistance(PCTerrainGridTile searchSrc, bool onlyUnlocked,
            PCResource requiredResource = null,
            bool requiresCitizens = false,
            PCCitizenTribe requiredTribe = null)
        {
            PCPointOfInterestInstance pointOfInterest = null;
            List<PCPointOfInterestInstance> valids = new List<PCPointOfInterestInstance>();
            foreach (var poi in UnqueuedAvailablePointOfInterestInstances)
            {
                // Skips queue-only assets and instances that have left the Initial state.
                if (!poi.Data.Asset.Data.QueueOnly
                    && poi.CurrentState == PCPointOfInterestInstance.State.Initial)
                {
                    if (onlyUnlocked)
                    {
                        // The lock status is refreshed before IsLocked is read; a locked module is
                        // kept only if it has a key lock and the access key can be used.
                        poi.RelatedDerelictModule.RefreshLockedStatus();
                        if (poi.RelatedDerelictModule.IsLocked
                            && (!poi.RelatedDerelictModule.KeyLock || !poi.RelatedDerelictModule.CanUseAccessKey()))
                        {
                            continue;
                        }
                        PCTerrainGridTile searchDst = poi.RelatedDerelictModule.RelatedStructureInstance.CenterTile;
                        // Rejects targets on unreachable deep water, in closed terrain, or without
                        // an available high region.
                        if ((searchDst.IsDeepWater() && !searchDst.IsDeepWaterReachable())
                            || searchDst.IsInClosedTerrain() || !searchDst.IsHighRegionAvailable())
                        {
                            continue;
                        }
                    }
                    valids.Add(poi);
                }
            }
            List<float> distances = new List<float>(valids.Count);
            float sum = 0;
            foreach (var valid in valids)
            {
                float distance = Vector2Int.Distance(searchSrc.GetLogisticPosition(),
                    valid.RelatedDerelictModule.RelatedStructureInstance.LogisticPoint.TilePosIndex);
                sum += distance;
                distances.Add(distance);
            }

            float distanceWeightedSum = 0;
            for (int i = 0; i < distances.Count; i++)
            {
                // The weight is sum divided by distance, so nearer points weigh more. For example,
                // distances 2 and 8 give a sum of 10, weights of 5 and 1.25, and a total of 6.25,
                // so the nearer point is drawn 80% of the time.
                float invDistanceWeight = sum / distances[i];
                distanceWeightedSum += invDistanceWeight;
                distances[i] = invDistanceWeight;
            }
            while (pointOfInterest == null && distances.Count > 0)
            {
                // Choose a weighted random value
                float index = Random.Range(0, distanceWeightedSum);

                float prelim = 0;
                // Defaults to the last entry in case float rounding leaves the drawn value above
                // the accumulated total.
                int searchIndex = distances.Count - 1;
                for (int i = 0; i < distances.Count; i++)
                {
                    prelim += distances[i];
                    // A running total is compared with the drawn value, so each entry's chance is
                    // its weight divided by the total.
                    if (index <= prelim)
                    {
                        searchIndex = i;
                        break;
                    }
                }

                if (valids[searchIndex].CheckDiscoveryConditions(
                    requiredResource,
                    requiresCitizens,
                    requiredTribe))
                {
                    pointOfInterest = valids[searchIndex];
                }
                else
                {
                    // A failing candidate is removed from the weights, the list and the total
                    // together, keeping indices aligned and ensuring the loop ends.
                    distanceWeightedSum -= distances[searchIndex];
                    distances.RemoveAt(searchIndex);
                    valids.RemoveAt(searchIndex);
                }
            }

            return pointOfInterest;
        }

        /// <summary>
        /// Counts distinct discovered data entries, not scene instances.
        /// </summary>
        public int DiscoveredPointsOfInterestCount => DiscoveredPointsOfInterest.Count;
    }
}
