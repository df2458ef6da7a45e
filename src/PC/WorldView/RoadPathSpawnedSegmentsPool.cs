/*
 * Keeps spawned segment instances for reuse, grouped in lists keyed by the source asset each was
 * built from. Segments are moved in under their asset, can be hidden or destroyed in bulk, and are
 * taken out one at a time. TryGetSpawnedObjectFromPool prefers an instance already at the wanted
 * position and rotation, then one at the wanted position, then any live instance. Taking an
 * instance reactivates it and removes it from the pool, and an asset's list is dropped once it
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PC.WorldView
{
    [Serializable]
    public class RoadPathSpawnedSegmentsPool
    {
        [SerializeField]
        [HideInInspector]
        private readonly Dictionary<UnityEngine.Object, List<RoadPathSegmentComponent>> PrefabToSegmentInstancesPool =
            new Dictionary<UnityEngine.Object, List<RoadPathSegmentComponent>>();

        public void MoveAllSpawnedObjectsToPool(List<RoadPathSegmentComponent> spawnedSegments)
        {
            foreach (var spawnedObject in spawnedSegments)
            {
                MoveSpawnedObjectToPool(spawnedObject);
            }
        }

        /// <summary>
        /// The source asset is the dictionary key, so it must not be null. Null or destroyed
        /// instances are skipped. List.Add keeps duplicates, so pooling an instance twice lists it
        /// twice.
        /// </summary>
        public void MoveSpawnedObjectToPool(RoadPathSegmentComponent segmentInstance)
        {
            if (segmentInstance)
            {
                var segmentAsset = segmentInstance.GetSourceSegmentAsset();
                if (!PrefabToSegmentInstancesPool.TryGetValue(segmentAsset, out var pooledSegments))
                {
                    pooledSegments = new List<RoadPathSegmentComponent>();
                    PrefabToSegmentInstancesPool.Add(segmentAsset, pooledSegments);
                }

                pooledSegments.Add(segmentInstance);
            }
        }

        /// <summary>
        /// Deactivates pooled instances but keeps them listed; TryGetSpawnedObjectFromPool
        /// reactivates the one it returns.
        /// </summary>
        public void HideAllSpawnedObjectsInPool()
        {
            if (PrefabToSegmentInstancesPool == null)
            {
                return;
            }

            foreach (var pooledObjects in PrefabToSegmentInstancesPool)
            {
                foreach (var pooledObject in pooledObjects.Value)
                {
                    if (pooledObject.SafeIsUnityNull() == false)
                    {
                        pooledObject.gameObject.TrySetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Immediately destroys the GameObject of every live pooled instance, then empties the
        /// whole pool.
        /// </summary>
        public void DestroyAllPooledObjects()
        {
            if (PrefabToSegmentInstancesPool == null)
            {
                return;
            }

            foreach (var pooledObjects in PrefabToSegmentInstancesPool)
            {
                foreach (var pooledObject in pooledObjects.Value)
                {
                    if (pooledObject.SafeIsUnityNull() == false)
                    {
                        GameObject.DestroyImmediate(pooledObject.gameObject);
                    }
                }
            }

            PrefabToSegmentInstancesPool.Clear();
        }

        public RoadPathSegmentComponent TryGetSpawnedObjectFromPool(
            Object sourceSegmentAsset, Vector3 preferredPosition, int preferredRotationIndex)
        {
            if (sourceSegmentAsset == null)
            {
                return null;
            }

            if (PrefabToSegmentInstancesPool == null)
            {
                return null;
            }

            if (!PrefabToSegmentInstancesPool.TryGetValue(sourceSegmentAsset, out var segmentInstances))
            {
                return null;
            }

            RoadPathSegmentComponent spawnedObject = null;
            bool bFoundExactlyMatching = false;

            int exactlyMatchingIndex = -1;
            RoadPathSegmentComponent exactlyMatching = null;
            
            int pooledInstancesCount = segmentInstances.Count;
            int rangeEnd = -1;

            // Walks backward so destroyed entries can be removed in place. The first live entry
            // seen, at the highest index, becomes the fallback. A match on both position and
            // rotation is taken at once, while position-only matches are remembered, ending at the
            // lowest such index. Example: for [A at the position with the wrong rotation, B
            // elsewhere, C elsewhere], C becomes the fallback and then A is picked.
            for (int index = pooledInstancesCount - 1; index >= 0; --index)
            {
                var segmentInstance = segmentInstances[index];
                if (segmentInstance.SafeIsUnityNull())
                {
                    segmentInstances.RemoveAt(index);
                    continue;
                }

                bool bIsBetterTransformMatch = segmentInstance.transform.position.IsAlmostEqual(preferredPosition);
                bool bIsBetterAllMatch = bIsBetterTransformMatch
                              && segmentInstance.PreferredRotationIndex == preferredRotationIndex;

                if (bIsBetterAllMatch || exactlyMatchingIndex == -1)
                {
                    exactlyMatchingIndex = index;
                    exactlyMatching = segmentInstance;
                }
                
                if (bIsBetterAllMatch)
                {
                    bFoundExactlyMatching = true;
                    break;
                }
                else if (bIsBetterTransformMatch)
                {
                    rangeEnd = index;
                    spawnedObject = segmentInstance;
                }
            }

            // With no full match, a position-only match beats the fallback.
            if (!bFoundExactlyMatching && rangeEnd >= 0)
            {
                exactlyMatchingIndex = rangeEnd;
                exactlyMatching = spawnedObject;
            }

            // The index stays -1 only when no live instance exists, in which case null is
            // returned.
            if (exactlyMatchingIndex >= 0)
            {
                spawnedObject = exactlyMatching;
                spawnedObject.gameObject.TrySetActive(true);
                segmentInstances.Remove(spawnedObject);
            }

            // This also removes the key when every entry was destroyed and purged above.
            if (segmentInstances.Count <= 0)
            {
                PrefabToSegmentInstancesPool.Remove(sourceSegmentAsset);
            }

            return spawnedObject;
        }
    }
}
