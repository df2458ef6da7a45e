/*
 * Caches logistic paths between two groups, ordinary points and warehouses, each wrapped in a
 * PCPoint keyed by its ILogisticPoint. Adding a member of either group requests paths in both
 * directions against every member of the other group that ShouldBeIgnored does not exclude, and
 * removing one drops its path from every member of the other group. Lookups read a PCPoint's
 * cached paths, with shared static empty dictionaries returned for unknown points. Each PCPoint's
 * path-calculated event is wired back here so PointCached fires when a reporting point holds
 * exactly as many paths as there are warehouses. After a load, entries whose logistic point is
 * missing are dropped and all remaining pairs are recalculated.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;
using Debug = UnityEngine.Debug;
using PC.Buildings;

namespace PC.Logistics
{
    public class PCPathCache : VMSerializableScriptableObject
    {
        [Inject]
        IGameManager GameManager;
        [Inject]
        PCDefaults Defaults;

        /// <summary>
        /// Ordinary points; each PCPoint here stores its paths to warehouses.
        /// </summary>
        [SerializeField]
        Dictionary<ILogisticPoint, PCPoint> Points;
        /// <summary>
        /// Warehouses; each PCPoint here stores its paths to ordinary points.
        /// </summary>
        [SerializeField]
        Dictionary<ILogisticPoint, PCPoint> Warehouses;
        /// <summary>
        /// Static fallbacks for unknown points, so every such lookup gets the same dictionary
        /// instance.
        /// </summary>
        static readonly Dictionary<PCLogisticPoint, PCLogisticPath> emptyDirectory = new();
        static readonly Dictionary<PCLogisticPath, PCLogisticPoint> emptySortedDirectory = new();

        [field: SerializeField]
        public event Action PointCached;

        public PCPathCache()
        {
            Points = new Dictionary<ILogisticPoint, PCPoint>();
            Warehouses = new Dictionary<ILogisticPoint, PCPoint>();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            Points?.Clear();
            Warehouses?.Clear();
        }

        public void AddPoint(ILogisticPoint logisticPoint)
        {
            // Adding a point that is already cached does nothing, so its existing paths are kept.
            if (Points.ContainsKey(logisticPoint)) return;

            var point = GenericFactory.Create<PCPoint>(this, nameof(Points));
            point.name = logisticPoint.LogisticPoint.name;
            point.Initialize(logisticPoint);
            Points.Add(logisticPoint, point);

            // Hooked before any path is requested, so calculations finishing later can report to
            // OnPathCalculatedForPathCache.
            point.EventNonSerializedPathCalculated += OnPathCalculatedForPathCache;

            foreach (var warehouse in Warehouses)
            {
                if (!ShouldBeIgnored(warehouse.Value, point))
                {
                    // Both directions are requested, and each path is stored in the PCPoint it
                    // starts from.
                    point.CalculatePath(warehouse.Key);
                    warehouse.Value.CalculatePath(point.Self);
                }
            }
        }

        /// <summary>
        /// Excludes a pair when the point lies farther than WarehouseRange from the warehouse, when
        /// no live structure can be found for the point, or when that structure holds a road or a
        /// building whose active function is a citizen shack. Distance is Euclidean in tiles: a
        /// warehouse at (0,0) and a point at (3,4) are 5 apart, so a range of 4 excludes the pair.
        /// </summary>
        bool ShouldBeIgnored(PCPoint warehousePoint, PCPoint point)
        {
            var dstPoint = point.Self.LogisticPoint;
            if (Vector2Int.Distance(warehousePoint.Self.LogisticPoint.TilePosIndex, dstPoint.TilePosIndex) > Defaults.Data.WarehouseRange)
            {
                return true;
            }
            var structure = dstPoint.StructureInstance;
            // A missing or disposed structure reference falls back to whatever structure the
            // point's tile holds now; only if that also fails is the pair skipped.
            if (structure == null || structure._WasDisposed)
            {
                if (dstPoint.Tile.TryGetStructure(out PCStructureInstance structureInstance))
                {
                    structure = structureInstance;
                }
                if (structure == null || structure._WasDisposed)
                {
                    return true;
                }
            }
            var content = structure.GetStructureContent();
            if (content is PCLogisticRoadInstance || content is PCBuildingInstance building && building.ActiveFunction is PCBuildingFunctionCitizenShack)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unknown points are ignored. The removed PCPoint's own paths are not cleared here; each
        /// warehouse loses its path to this point.
        /// </summary>
        public void RemovePoint(ILogisticPoint logisticPoint)
        {
            if (Points.TryGetValue(logisticPoint, out var point))
            {
                point.EventNonSerializedPathCalculated -= OnPathCalculatedForPathCache;

                Points.Remove(logisticPoint);

                foreach (var warehouse in Warehouses)
                {
                    warehouse.Value.RemovePath(logisticPoint);
                }
            }
        }

        public void AddWarehouse(ILogisticPoint logisticPoint)
        {
            if (Warehouses.ContainsKey(logisticPoint)) return;
            // Receivers whose workforce provider is a moving building instance pass false as
            // CalculatePath's calculate argument; every other warehouse passes true.
            bool shouldUsePathFinding = true;
            if(logisticPoint is PCLogisticRequestReceiver receiver)
            {
                shouldUsePathFinding = receiver.RelatedWorkforce.GetWorkforceProvider() is not PCMovingBuildingInstance;
            }
            var warehouse = GenericFactory.Create<PCPoint>(this, nameof(Warehouses));
            warehouse.name = logisticPoint.LogisticPoint.name;
            warehouse.Initialize(logisticPoint);
            Warehouses.Add(logisticPoint, warehouse);

            warehouse.EventNonSerializedPathCalculated += OnPathCalculatedForPathCache;

            foreach (var point in Points)
            {
                if(!ShouldBeIgnored(warehouse, point.Value))
                {
                    warehouse.CalculatePath(point.Key, shouldUsePathFinding);
                    point.Value.CalculatePath(warehouse.Self, shouldUsePathFinding);
                }
            }
        }

        public void RemoveWarehouse(ILogisticPoint logisticPoint)
        {
            if (Warehouses.TryGetValue(logisticPoint, out var warehouse))
            {
                warehouse.EventNonSerializedPathCalculated -= OnPathCalculatedForPathCache;

                Warehouses.Remove(logisticPoint);

                foreach (var point in Points)
                {
                    point.Value.RemovePath(logisticPoint);
                }
            }
        }

        public IReadOnlyDictionary<ILogisticPoint, PCPoint> GetWarehouses => Warehouses;

        /// <summary>
        /// Returns the warehouse's cached path to the point, or requests a new one, which
        /// CalculatePath also stores in the warehouse's cache. An unregistered warehouse throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        public PCLogisticPath GetPathFromWarehouse(ILogisticPoint warehouse, ILogisticPoint point)
        {
            var warehousePoint = Warehouses[warehouse];
            if (warehousePoint.Costs.TryGetValue(point.LogisticPoint, out var cost))
            {
                return cost;
            }
            return warehousePoint.CalculatePath(point, true);
        }
        /// <summary>
        /// Uses only tile indices, with no pathfinding; the DistanceSquared result is cast to int.
        /// </summary>
        public int GetStraightPathFromWarehouse(ILogisticPoint warehouse, ILogisticPoint point)
        {
            return (int)Vector2IntExtensions.DistanceSquared(warehouse.LogisticPoint.TilePosIndex, point.LogisticPoint.TilePosIndex);
        }

        /// <summary>
        /// Unlike GetPathFromWarehouse, this never calculates: an uncached pair yields null, and an
        /// unregistered point throws KeyNotFoundException.
        /// </summary>
        public PCLogisticPath GetPathFromFromPoint(ILogisticPoint point, ILogisticPoint warehouse)
        {
            var pointPoint = Points[point];
            if (pointPoint.Costs.TryGetValue(warehouse.LogisticPoint, out var cost))
            {
                return cost;
            }
            return null;
        }
        public int GetStraightPathFromFromPoint(ILogisticPoint point, ILogisticPoint warehouse)
        {
            return (int)Vector2IntExtensions.DistanceSquared(point.LogisticPoint.TilePosIndex, warehouse.LogisticPoint.TilePosIndex);
        }


        /// <summary>
        /// Returns the point's live cache itself, so later changes to the cache show through it.
        /// </summary>
        public Dictionary<PCLogisticPoint, PCLogisticPath> GetCosts(ILogisticPoint logisticPoint)
        {
            if (Points.TryGetValue(logisticPoint, out PCPoint point))
            {
                return point.Costs;
            }
            return emptyDirectory;
        }

        /// <summary>
        /// Paths ordered by straight cost, taken from the point's SortedList.
        /// </summary>
        public IReadOnlyDictionary<PCLogisticPath, PCLogisticPoint> GetSortedCosts(ILogisticPoint logisticPoint)
        {
            if (Points.TryGetValue(logisticPoint, out PCPoint point))
            {
                return point.SortedStraightCost;
            }
            return emptySortedDirectory;
        }

        /// <summary>
        /// Fires only while the reporting point's cache size equals the warehouse count: with 3
        /// warehouses it fires on the report that brings Costs to 3 entries, and again on any later
        /// report while it stays at 3.
        /// </summary>
        void OnPathCalculatedForPathCache(PCPoint point)
        {
            if (point.Costs.Count == Warehouses.Count)
            {
                PointCached?.Invoke();
            }
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Deserialized PCPoints start with empty caches, because their caches are JsonIgnore,
            // so recalculation waits for EventGameLoaded.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// Before saving, entries whose key or wrapped logistic point is gone are only reported to
        /// the save command's error list; nothing is removed here.
        /// </summary>
        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            foreach (var point in Points)
            {
                if (point.Key == null || point.Value.Self == null || point.Value.Self.LogisticPoint == null)
                {
                    lock (VMGameSaveCommand.SerializationErrors)
                    {
                        VMGameSaveCommand.SerializationErrors.Add($"There is no LogisticPoint {point.Key} in Points Cache!");
                    }
                }
            }
            foreach (var warehousePoint in Warehouses)
            {
                if (warehousePoint.Key == null || warehousePoint.Value.Self == null || warehousePoint.Value.Self.LogisticPoint == null)
                {
                    lock (VMGameSaveCommand.SerializationErrors)
                    {
                        VMGameSaveCommand.SerializationErrors.Add($"There is no WarehousePoint {warehousePoint.Key} in Warehouses Cache!");
                    }
                }
            }
        }

        void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            // Invalid entries are collected and removed after each loop, since a Dictionary cannot
            // be modified while it is enumerated.
            List<KeyValuePair<ILogisticPoint, PCPoint>> invalidPoints = new();
            List<KeyValuePair<ILogisticPoint, PCPoint>> invalidWarehouses = new();
            // Warehouses are checked first, so the loop below pairs points only with warehouses
            // that are still valid.
            foreach (var warehouse in Warehouses)
            {
                if (warehouse.Key == null || warehouse.Value.Self == null || warehouse.Value.Self.LogisticPoint == null)
                {
                    Debug.LogError($"There is no WarehousePoint {warehouse.Key} in Warehouses Cache!");
                    invalidWarehouses.Add(warehouse);
                    continue;
                }
                warehouse.Value.EventNonSerializedPathCalculated += OnPathCalculatedForPathCache;
            }
            foreach (var warehousePoint in invalidWarehouses)
            {
                Warehouses.Remove(warehousePoint.Key);
            }

            foreach (var point in Points)
            {
                if (point.Key == null || point.Value.Self == null || point.Value.Self.LogisticPoint == null)
                {
                    Debug.LogError($"There is no LogisticPoint {point.Key} in Points Cache!");
                    invalidPoints.Add(point);
                    continue;
                }

                point.Value.EventNonSerializedPathCalculated += OnPathCalculatedForPathCache;
                foreach (var warehouse in Warehouses)
                {
                    if (!ShouldBeIgnored(warehouse.Value, point.Value))
                    {
                        // Unlike AddWarehouse, no pathfinding flag is passed here, so every pair
                        // uses CalculatePath's default of true.
                        point.Value.CalculatePath(warehouse.Key);
                        warehouse.Value.CalculatePath(point.Key);
                    }
                }
            }
            foreach (var invalidPoint in invalidPoints)
            {
                Points.Remove(invalidPoint.Key);
            }
        }
    }
}
