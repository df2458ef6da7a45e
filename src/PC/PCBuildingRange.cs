/*
 * Tracks which structures lie within a building's full and active radius and keeps a list of tiles
 * for each radius. Initialize stores the building and its range client, then calls SetRadius.
 * SetRadius computes tiles, derives the active radius from the client's percentage and rescans all
 * created structures. Building-manager events then add or remove structures as buildings and
 * construction commands appear or are disposed. A structure enters the active set only after
 * passing the full-range check, so the active set stays within the full set. When the client is a
 * building function, its mode's deposit replenish modifiers are applied to deposits in full range
 * while the function is active. They are reversed when it deactivates, when the radius changes, or
 * on Dispose.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingRange : IXRANEX.VMSerializableScriptableObject
    {
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private IGameManager GameManager;

        [SerializeField] private PCBuildingInstance BuildingInstance;
        [SerializeField] private IRangeClient RangeClient;
        [SerializeField] private RangeData Range;
        [SerializeField, CanBeNull] private PCBuildingFunctionAbstract RelatedFunction;
        
        /// <summary>
        /// Optional extra filter on structures; null means geometry alone decides membership.
        /// </summary>
        public IPCBuildingRangeLimiter RangeLimiter;
        /// <summary>
        /// Guards against applying the replenish modifiers twice or removing them when they were
        /// never applied.
        /// </summary>
        public bool ReplenishModifiersActive;

        [field: SerializeField]
        public event System.Action<PCStructureInstance> ActiveRangeChangedEvent;
        
        [Serializable]
        public struct RangeData
        {
            public int FullRange;
            public int ActiveRange;

            public RangeData(int fullRange, int activeRange)
            {
                FullRange = fullRange;
                ActiveRange = activeRange;
            }
        }

        public enum RangeType
        {
            Active,
            Full
        }

        public int GetFullRadius()
        {
            return Range.FullRange;
        }
        
        public int GetActiveRadius()
        {
            return Range.ActiveRange;
        }

        public RangeData GetRangeData()
        {
            return Range;
        }

        [field: SerializeField] [field: JsonIgnore] 
        public List<PCTerrainGridTile> FullRangeTiles { get; private set; }
        [field: SerializeField] [field: JsonIgnore]
        public List<PCTerrainGridTile> ActiveRangeTiles { get; private set; }

        [field: SerializeField] public event System.Action<PCStructureInstance> EventRegisteredNewStructureInActiveRange;
        [field: SerializeField] public event System.Action<PCStructureInstance> EventUnregisteredStructureInActiveRange;
        [field: SerializeField] public event System.Action<PCStructureInstance> EventRegisteredNewStructureInRange;
        [field: SerializeField] public event System.Action<PCStructureInstance> EventUnregisteredStructureInRange;

        [SerializeField]
        private HashSet<PCStructureInstance> StructureInstancesInActiveRange = new HashSet<PCStructureInstance>();
        [SerializeField]
        private HashSet<PCStructureInstance> StructureInstancesInFullRange = new HashSet<PCStructureInstance>();

        /// <summary>
        /// wasModifying is true only when a nonzero radius changes. The first call from Initialize,
        /// with FullRange 0, gives false. Going from 5 to 7 gives true, so modifiers come off the
        /// deposits in the old set before the sets are rebuilt, then go back on for the new set.
        /// </summary>
        public void SetRadius(int radius, bool forceTileRefresh = false)
        {
            var wasModifying = Range.FullRange != 0 && radius != Range.FullRange;
            if (wasModifying)
            {
                DeactivatedReplenishModifiers(); 
            }
            
            Range.FullRange = radius;
            FullRangeTiles = PCTerrainGridController.Instance.GetNewListOfTilesInRange(
                Range.FullRange, BuildingInstance.GetStructureInstance().GridCoords, 0f, null, false);
            // The active radius is derived from FullRange, so it must be set after it.
            SetActiveRadius(forceTileRefresh);
            RefreshStructuresInRange();

            // ActivateReplenishModifiers still returns early if the function is currently
            // inactive.
            if (wasModifying && RelatedFunction)
            {
                ActivateReplenishModifiers();
            }
        }

        /// <summary>
        /// Returns the live set, so callers see later changes and can alter the internal state.
        /// </summary>
        public HashSet<PCStructureInstance> GetStructureInstancesInActiveRange()
        {
            return StructureInstancesInActiveRange;
        }

        public HashSet<PCStructureInstance> GetStructureInstancesInFullRange()
        {
            return StructureInstancesInFullRange;
        }

        public PCWorldObjectGridCoords GetRangeCenterCoords()
        {
            return BuildingInstance.GetStructureInstance().GridCoords;
        }
        
        public void Initialize(PCBuildingInstance buildingInstance, int radius, IRangeClient rangeClient)
        {
            BuildingInstance = buildingInstance;
            RangeClient = rangeClient;
            ActiveRangeTiles = new List<PCTerrainGridTile>();
            FullRangeTiles = new List<PCTerrainGridTile>();
            
            // RelatedFunction is set only when the client is a building function; otherwise
            // replenish modifiers are never touched.
            if (RangeClient as PCBuildingFunctionAbstract is { } buildingFunction)
            {
                RelatedFunction = buildingFunction;
            }
            // SetRadius runs before BindEvents, so the first scan covers already created
            // structures and later ones arrive through the events.
            SetRadius(radius);
            BindEvents();
        }
        
        private void BindEvents()
        {
            var buildingManagerState = BuildingManager.GetState();
            buildingManagerState.EventBuildingInstanceCreated += TryAddBuildingInstance;
            buildingManagerState.BuildingInstanceDisposedEvent += RemoveBuildingInstance;
            buildingManagerState.EventConstructionCommandCreated += TryAddConstructionCommand;
            buildingManagerState.EventConstructionCommandDisposed += RemoveConstructionCommand;

            if (RelatedFunction)
            {
                // Before the game is ready, activation hooks are deferred to OnGameReadyToPlay,
                // which also applies the modifiers once.
                if (GameManager.IsGameReadyToPlay())
                {
                    BuildingInstance.EventFunctionActivated += ActivateReplenishModifiers;
                    RelatedFunction.EventDeactivated += DeactivatedReplenishModifiers;
                }
                else
                {
                    GameManager.EventGameReadyToPlay += OnGameReadyToPlay; 
                }

            }
            
        }
        
        private void OnGameReadyToPlay()
        {
            BuildingInstance.EventFunctionActivated += ActivateReplenishModifiers;
            RelatedFunction.EventDeactivated += DeactivatedReplenishModifiers;
            ActivateReplenishModifiers();
        }

        /// <summary>
        /// Skips when the function is inactive or modifiers are already on. Removing before adding
        /// the handler keeps it subscribed only once.
        /// </summary>
        private void ActivateReplenishModifiers()
        {
            if (RelatedFunction.IsActive == false || ReplenishModifiersActive)
            {
                return;
            }
            
            var modeTraitsManager = RelatedFunction.Function.RelatedBuildingMode.ModeTraitsManager;
            modeTraitsManager.EventDepositReplenishRateChanged -= ModifyReplenishRates;
            modeTraitsManager.EventDepositReplenishRateChanged += ModifyReplenishRates;
            ReplenishModifiersActive = true;
            
            // Each modifier pairs a deposit asset ID with an amount added to the replenish rate of
            // matching deposits.
            modeTraitsManager.ReplenishModifiers.ForEach(data => ModifyReplenishRates(data.Key, data.Value));
        }

        /// <summary>
        /// Applies every modifier negated so rates return to their previous values: +3 on deposit
        /// "x" is undone by -3.
        /// </summary>
        private void DeactivatedReplenishModifiers()
        {
            if (ReplenishModifiersActive == false)
            {
                return;
            }
            
            RelatedFunction.Function.RelatedBuildingMode.ModeTraitsManager.EventDepositReplenishRateChanged -=
                ModifyReplenishRates;
            ReplenishModifiersActive = false;

            RelatedFunction.Function.RelatedBuildingMode.ModeTraitsManager.ReplenishModifiers.ForEach(data =>
                ModifyReplenishRates(data.Key, -data.Value));
        }

        /// <summary>
        /// Affects only full-range structures that have a resource deposit instance and whose asset
        /// ID equals the given deposit ID.
        /// </summary>
        private void ModifyReplenishRates(string depositID, int value)
        {
            StructureInstancesInFullRange
                .Where(d => d.GetResourceDepositInstance() != null && d.GetAssetID() == depositID)
                .Select(d => d.GetResourceDepositInstance())
                .ForEach(d => d.ReplenishController.ModifyReplenishRate(value));
        }

        /// <summary>
        /// Modifiers are removed while the full-range set is still populated, so the same deposits
        /// get the reversal. Then the sets are cleared, raising the unregister events, before
        /// handlers are dropped and the object is destroyed.
        /// </summary>
        public void Dispose()
        {
            DeactivatedReplenishModifiers();
            ClearStructuresInRange();
            
            var buildingManagerState = BuildingManager.GetState();
            buildingManagerState.EventBuildingInstanceCreated -= TryAddBuildingInstance;
            buildingManagerState.BuildingInstanceDisposedEvent -= RemoveBuildingInstance;
            buildingManagerState.EventConstructionCommandCreated -= TryAddConstructionCommand;
            buildingManagerState.EventConstructionCommandDisposed -= RemoveConstructionCommand;
            GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;

            if (RelatedFunction)
            {
                BuildingInstance.EventFunctionActivated -= ActivateReplenishModifiers;
                RelatedFunction.EventDeactivated -= DeactivatedReplenishModifiers;
                RelatedFunction.Function.RelatedBuildingMode.ModeTraitsManager.EventDepositReplenishRateChanged -=
                    ModifyReplenishRates;
            }

            DestroyImmediate(this);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Only on internal destruction are references, tile lists, sets and event subscribers
            // cleared.
            if (InternalDestroy)
            {
                ActiveRangeChangedEvent = null;

                BuildingInstance = null;
                RangeClient = null;
                StructureInstancesInActiveRange?.Clear();
                StructureInstancesInFullRange?.Clear();
                RelatedFunction = null;
                RangeLimiter = null;
                FullRangeTiles?.Clear();
                ActiveRangeTiles?.Clear();
                
                EventRegisteredNewStructureInActiveRange = null;
                EventUnregisteredStructureInActiveRange = null;
                EventRegisteredNewStructureInRange = null;
                EventUnregisteredStructureInRange = null;
            }
        }

        /// <summary>
        /// With FullRange 10 and a 3x2 building, the minimum is ceil(3/2)+1 = 3 and the maximum is
        /// 9. A percent of 0.35 gives (int)3.5 = 3, then 3; 0.05 gives 0, clamped to 3; 0.95 gives
        /// 9. Only exactly 1 reaches the full 10.
        /// </summary>
        private void SetActiveRadius(bool forceTileRefresh = false)
        {
            var activeRangePercent = RangeClient.GetActiveRangePercent();

            var oldActiveRange = Range.ActiveRange;

            if (activeRangePercent == 0f || Range.FullRange == 0)
            {
                Range.ActiveRange = 0;
            }
            else if (activeRangePercent == 1)
            {
                Range.ActiveRange = Range.FullRange;
            }
            else
            {
                var buildingSize = BuildingInstance.GetSize();
                var maximumRange = Range.FullRange - 1;
                var minimumRange = Mathf.Min(Mathf.CeilToInt(Mathf.Max(buildingSize.x, buildingSize.y) / 2f) + 1, maximumRange);
                
                Range.ActiveRange = Mathf.Clamp((int)(activeRangePercent * Range.FullRange), minimumRange, maximumRange);
            }
            
            // Tiles are rebuilt only when the active radius changed or a refresh is forced.
            if (forceTileRefresh || oldActiveRange != Range.ActiveRange)
            {
                ActiveRangeTiles = PCTerrainGridController.Instance.GetNewListOfTilesInRange(
                    Range.ActiveRange, BuildingInstance.GetStructureInstance().GridCoords, 0f, null, false);
            }
        }

        public void RefreshActiveRange()
        {
            RefreshActiveRange(true);
        }
        
        /// <summary>
        /// ActiveRangeChangedEvent fires even when the active radius stayed the same.
        /// </summary>
        public void RefreshActiveRange(bool refreshStructures)
        {
            SetActiveRadius();
            
            if (refreshStructures)
            {
                RefreshStructuresInActiveRange(); 
            }
            
            ActiveRangeChangedEvent?.Invoke(BuildingInstance.GetStructureInstance());
        }
        
        /// <summary>
        /// A citizen without a residence is never in range; otherwise the residence building's
        /// structure is checked.
        /// </summary>
        public bool IsInRange(PC.Citizens.PCCitizen citizen, RangeType rangeType = RangeType.Active)
        {
            var residence = citizen.Residence;
            return residence != null && IsInRange(residence.RootFunction.BuildingInstance.GetStructureInstance(), rangeType);
        }
        
        /// <summary>
        /// Checks the cached sets, so the result reflects the last refresh, not current geometry.
        /// </summary>
        public bool IsInRange(PCStructureInstance structureInstance, RangeType rangeType = RangeType.Active)
        {
            if (rangeType == RangeType.Full)
            {
                return StructureInstancesInFullRange.Contains(structureInstance);
            }
         
            return StructureInstancesInActiveRange.Contains(structureInstance);
        }

        /// <summary>
        /// Unlike the structure overload, this is a direct geometric check against the current
        /// radius.
        /// </summary>
        public bool IsInRange(PCTerrainGridTile tile, RangeType rangeType = RangeType.Active)
        {
            return PCWorldObjectController.IsInRange(
                rangeType == RangeType.Full ? Range.FullRange : Range.ActiveRange, GetRangeCenterCoords(), tile);
        }
        
        /// <summary>
        /// Compares full radii of both ranges, whatever their active radii.
        /// </summary>
        public bool IsOverlapping(PCBuildingRange clusterRange)
        {
            return PCWorldObjectController.IsRangesOverlapping(
                GetRangeCenterCoords(), GetFullRadius(), clusterRange.GetRangeCenterCoords(), clusterRange.GetFullRadius());
        }
        
        public bool IsOverlapping(PCTerrainGridTile tile, int range)
        {
            return PCWorldObjectController.IsRangesOverlapping(
                GetRangeCenterCoords(), GetFullRadius(), tile.GetLogisticPosition(), range);
        }

        private bool CheckIfStructureInstanceIsInRange(PCStructureInstance structureInstance, RangeType rangeType = RangeType.Active)
        {
            // Excludes null or destroyed structures and the building's own structure. The limiter,
            // if set, can still veto one that is geometrically in range.
            if (structureInstance && structureInstance != BuildingInstance.GetStructureInstance())
            {
                return PCWorldObjectController.IsStructureInRange(
                           rangeType == RangeType.Full ? Range.FullRange : Range.ActiveRange, BuildingInstance,
                           structureInstance) && (RangeLimiter == null || RangeLimiter.IsAvailableForRange(structureInstance, rangeType));
            }

            return false;
        }

        /// <summary>
        /// Raises both unregister events for every full-range structure, including ones that were
        /// never in the active set.
        /// </summary>
        private void ClearStructuresInRange()
        {
            foreach (var structureInstance in StructureInstancesInFullRange)
            {
                    EventUnregisteredStructureInActiveRange?.Invoke(structureInstance);
                    EventUnregisteredStructureInRange?.Invoke(structureInstance);
            }

            StructureInstancesInFullRange.Clear();
            StructureInstancesInActiveRange.Clear();
        }
        
        /// <summary>
        /// A full rebuild: clear, then test every created structure against both radii.
        /// </summary>
        private void RefreshStructuresInRange()
        {
            ClearStructuresInRange();

            foreach (var structureInstance in BuildingManager.GetState().CreatedStructures.Structures)
            {
                TryAddStructureInstance(structureInstance);
            }
        }
        
        /// <summary>
        /// Reconsiders only structures already in full range; active membership can be gained or
        /// lost.
        /// </summary>
        public void RefreshStructuresInActiveRange()
        {
            foreach (var structureInstance in StructureInstancesInFullRange)
            {
                HandleStructureInstanceInActiveRange(structureInstance);
            }
        }

        private void TryAddBuildingInstance(PCBuildingInstance buildingInstance)
        {
            TryAddStructureInstance(buildingInstance.GetStructureInstance());
        }
        
        private void TryAddConstructionCommand(PCConstructionCommand constructionCommand)
        {
            TryAddStructureInstance(constructionCommand.GetStructureInstance());
        }

        /// <summary>
        /// Full range is tested first; only structures that pass are considered for the active set.
        /// </summary>
        private void TryAddStructureInstance(PCStructureInstance structureInstance)
        {
            if (CheckIfStructureInstanceIsInRange(structureInstance, RangeType.Full))
            {
                    StructureInstancesInFullRange.Add(structureInstance);
                    EventRegisteredNewStructureInRange?.Invoke(structureInstance);
                    HandleStructureInstanceInActiveRange(structureInstance);
            }
        }

        /// <summary>
        /// Events fire only when active membership actually changes.
        /// </summary>
        private void HandleStructureInstanceInActiveRange(PCStructureInstance structureInstance)
        {
            if (CheckIfStructureInstanceIsInRange(structureInstance))
            {
                if (!StructureInstancesInActiveRange.Contains(structureInstance))
                {
                    StructureInstancesInActiveRange.Add(structureInstance);
                    EventRegisteredNewStructureInActiveRange?.Invoke(structureInstance);
                }
            }
            else if (StructureInstancesInActiveRange.Contains(structureInstance))
            {
                StructureInstancesInActiveRange.Remove(structureInstance);
                EventUnregisteredStructureInActiveRange?.Invoke(structureInstance);
            }
        }

        private void RemoveBuildingInstance(PCBuildingInstance buildingInstance)
        {
            RemoveStructureInstance(buildingInstance.GetStructureInstance());
        }
        
        private void RemoveConstructionCommand(PCConstructionCommand constructionCommand)
        {
            RemoveStructureInstance(constructionCommand.GetStructureInstance());
        }

        /// <summary>
        /// Both unregister events fire for any removed structure, whether or not it was in either
        /// set.
        /// </summary>
        private void RemoveStructureInstance(PCStructureInstance structureInstance)
        {
            StructureInstancesInFullRange.Remove(structureInstance);
            if (StructureInstancesInActiveRange.Contains(structureInstance))
            {
                StructureInstancesInActiveRange.Remove(structureInstance);
            }
            
            EventUnregisteredStructureInActiveRange?.Invoke(structureInstance);
            EventUnregisteredStructureInRange?.Invoke(structureInstance);
        }

        /// <summary>
        /// With no workforce or zero slots, the range is fully active (1). With 3 of 4 slots
        /// working, the result is 0.75.
        /// </summary>
        public static float GetActiveRangePercentBasedOnWorkers(PCBuildingInstance buildingInstance)
        {
            var workforce = buildingInstance.GetPrimaryWorkforce();
            if (workforce == null || workforce.GetWorkforceSlots() == 0)
            {
                return 1f;
            }

            return (float)workforce.GetWorkingWorkforceCount() / (float)workforce.GetWorkforceSlots();
        }

        /// <summary>
        /// Tile lists are JsonIgnore, so ranges are rebuilt once the whole game has loaded.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);

            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// Unsubscribes itself so it runs once per load. Resetting ActiveRange and forcing a
        /// refresh rebuilds both tile lists and the structure sets for the saved FullRange.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            Range.ActiveRange = 0;
            SetRadius(Range.FullRange, true);
        }
    }
}
