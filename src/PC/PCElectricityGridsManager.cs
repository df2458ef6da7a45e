/*
 * Groups electricity generators into grids. An active, unpaused generator is merged with every
 * grid that has a generator whose range overlaps it, or it gets a new grid, and energy is then
 * redistributed. A paused generator is removed from its grid, and the remaining generators of that
 * grid are split off and refreshed one by one so they regroup by range. RefreshLock makes refresh
 * requests issued during a merge or split return at once.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCElectricityGridsManager : VMSerializableScriptableObject
    {
        [Inject] private PCBuildingServiceAssetManager BuildingServiceAssetManager;
        [Inject] private PCBuildingManager BuildingManager;
        
        [SerializeField] private List<PCElectricityGrid> _ElectricityGrids;
        [SerializeField] private PCBuildingService _ElectricityServiceInstance;

        /// <summary>
        /// While true, RefreshGridForGenerator returns immediately. It is set around merges and
        /// around the split loop.
        /// </summary>
        [JsonIgnore] private bool RefreshLock;

        public PCBuildingService ElectricityServiceInstance => _ElectricityServiceInstance;
        public IReadOnlyList<PCElectricityGrid> ElectricityGridsReadOnlyList => ElectricityGrids;
        public IReadOnlyList<PCElectricityGrid> ElectricityGrids => _ElectricityGrids;
        
        /// <summary>
        /// Must run before any refresh, because it creates the grid list and looks up the
        /// electricity service instance.
        /// </summary>
        public void Initialize(VMRoot parent)
        {
            this.SetParent((VMScriptableObject) parent);
            _ElectricityGrids = new List<PCElectricityGrid>();

            BuildingManager.TryGetBuildingService(BuildingServiceAssetManager.ElectricityService.Data.ID,
                out _ElectricityServiceInstance);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            _ElectricityGrids?.Clear();
            _ElectricityGrids = null;
            _ElectricityServiceInstance = null;
        }
        
        /// <summary>
        /// The two helpers are mutually exclusive on IsPaused. An inactive, unpaused generator
        /// changes nothing.
        /// </summary>
        public void RefreshGridForGenerator(PCBuildingFunctionModuleElectricityService generator)
        {
            if (RefreshLock) return;
            
            RefreshGridForUnpausedGenerator(generator);
            RefreshGridForPausedGenerator(generator);
        }

        private void RefreshGridForPausedGenerator(PCBuildingFunctionModuleElectricityService generator)
        {
            if (!generator.RootFunction.IsPaused() || generator.ElectricityGrid == null) return;

            // Remove from previous grid
            PCElectricityGrid currentGrid = generator.ElectricityGrid;
            currentGrid.RemoveGenerator(generator);

            if (currentGrid == null || currentGrid.Generators.Count == 0) return;

            // Split previous grid
            List<PCBuildingFunctionModuleElectricityService> streched = currentGrid.Generators.ToList();

            // Removes all generators but one, leaving a single one in the old grid. For example,
            // with B and C left, B is removed and C stays.
            RefreshLock = true;
            while (currentGrid.Generators.Count > 1)
            {
                currentGrid.RemoveGenerator(currentGrid.Generators.First());
            }
            RefreshLock = false;

            // Each former member is merged back with whatever grids overlap it.
            foreach (PCBuildingFunctionModuleElectricityService generatorToRegroup in streched)
            {
                RefreshGridForGenerator(generatorToRegroup);
            }
        }

        private void RefreshGridForUnpausedGenerator(PCBuildingFunctionModuleElectricityService generator)
        {
            if (!generator.RootFunction.IsActive || generator.RootFunction.IsPaused()) return;

            PCElectricityGrid grid = TryToMergeGrids(generator);
            // The implicit object bool is false when no grid overlaps, so a fresh grid is created
            // and registered.
            if (!grid) grid = CreateNewElectricityGrid();
            
            grid.AddGenerator(generator);
            grid.DistributeEnergy();
        }

        /// <summary>
        /// One grid from the set, in unspecified order, survives and absorbs all the others. The
        /// generator's current grid is included. Returns null when the set is empty.
        /// </summary>
        private PCElectricityGrid TryToMergeGrids(PCBuildingFunctionModuleElectricityService generator)
        {
            RefreshLock = true;
            HashSet<PCElectricityGrid> gridsToMerge = GetGridsToMerge(generator);

            if (generator.ElectricityGrid)
            {
                gridsToMerge.Add(generator.ElectricityGrid);
            }

            PCElectricityGrid grid = gridsToMerge.FirstOrDefault();
            
            if (grid != null)
            {
                gridsToMerge.Remove(grid);
                foreach (PCElectricityGrid gridToMerge in gridsToMerge)
                {
                    grid.Merge(gridToMerge);
                }
            }
            RefreshLock = false;
            return grid;
        }

        /// <summary>
        /// Two generators overlap when the Euclidean distance between their center logistic
        /// positions is at most the sum of their full radii. For example, a distance of 6 with
        /// radii 3 and 4 gives 6 ≤ 7, so they merge.
        /// </summary>
        private HashSet<PCElectricityGrid> GetGridsToMerge(PCBuildingFunctionModuleElectricityService generator)
        {
            HashSet<PCElectricityGrid> gridsToMerge = new HashSet<PCElectricityGrid>();

            Vector2Int generatorPos = generator.RootFunction.BuildingInstance.GetStructureInstance().CenterTile
                .GetLogisticPosition();

            foreach (PCElectricityGrid electricityGrid in _ElectricityGrids)
            {
                foreach (PCBuildingFunctionModuleElectricityService providedElectricityGenerator in electricityGrid.Generators)
                {
                    float distance = Vector2Int.Distance(providedElectricityGenerator.RootFunction.BuildingInstance.GetStructureInstance().CenterTile.GetLogisticPosition(), generatorPos);
                    int sumOfRanges = providedElectricityGenerator.GetRange().GetFullRadius() + generator.GetRange().GetFullRadius();

                    if (distance > sumOfRanges) continue;
                    
                    if (electricityGrid.ContainsGenerator(providedElectricityGenerator)) gridsToMerge.Add(electricityGrid);
                    
                }
            }
            
            return gridsToMerge;
        }

        /// <summary>
        /// Created with this manager as parent, then initialized and added to the list.
        /// </summary>
        private PCElectricityGrid CreateNewElectricityGrid()
        {
            PCElectricityGrid newGrid = GenericFactory.Create<PCElectricityGrid>(this);
            newGrid.Initialize();
            _ElectricityGrids.Add(newGrid);

            return newGrid;
        }

        public void UnregisterGrid(PCElectricityGrid grid)
        {
            _ElectricityGrids.Remove(grid);
        }

        public void OnGameLoaded()
        {
            foreach (PCElectricityGrid electricityGrid in ElectricityGrids)
            {
                electricityGrid.OnGameLoaded();
            }
        }
    }
}
