/*
 * Groups electricity generators into one grid and decides which electricity-consuming buildings in
 * their ranges receive power. AddGenerator subscribes to a generator's range events and to
 * function activation of the buildings it covers, so changes to ranges or functions lead to
 * DistributeEnergy. DistributeEnergy rebuilds EnergyDistribution from scratch, refreshes each
 * generator's active range and raises EventGridRecalculated. IsAvailableForRange reads
 * EnergyDistribution so that active ranges reach only powered buildings. Merge moves generators
 * between grids, and a grid that loses its last generator destroys itself; OnDestroy then
 * unregisters it from the grids manager when CanExecuteOnDestroyMethod allows.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Extensions;
using PC.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCElectricityGrid : VMSerializableScriptableObject, IPCBuildingRangeLimiter
    {
        [Inject] PCBuildingManager BuildingManager;
        [Inject] PCElectricityGridsManager ElectricityGridsManager;
        [field: SerializeField] public HashSet<PCBuildingFunctionModuleElectricityService> Generators { get; private set; }
        [field: SerializeField] public HashSet<PCBuildingInstance> EnergyDistribution { get; private set; } //buildings that have to receive the energy
        [field: SerializeField] public event Action EventGridRecalculated;
        
        public int CountOfBuildingsWithDistributedEnergy => EnergyDistribution.Count;
        
        /// <summary>
        /// Creates empty sets. Adding, removing and distributing read these sets, so they need this
        /// call or deserialized values first.
        /// </summary>
        public void Initialize()
        {
            Generators = new HashSet<PCBuildingFunctionModuleElectricityService>();
            EnergyDistribution = new HashSet<PCBuildingInstance>();
        }

        /// <summary>
        /// A generator that is already in the grid returns at once, so nothing is subscribed twice.
        /// For a new generator, every structure already in its full range is handled as if it had
        /// just entered. Each such building that needs electricity triggers a full redistribution.
        /// The range events are then subscribed and the generator is pointed at this grid.
        /// </summary>
        public void AddGenerator(PCBuildingFunctionModuleElectricityService generator)
        { 
            if (!Generators.Add(generator))
                return;
            
            foreach(var structureInRange in generator.GetRange().GetStructureInstancesInFullRange())
                OnStructureChange(structureInRange, true);
            
            generator.GetRange().EventRegisteredNewStructureInRange -= OnStructureAddedToGeneratorRange;
            generator.GetRange().EventRegisteredNewStructureInRange += OnStructureAddedToGeneratorRange;
            generator.GetRange().EventUnregisteredStructureInRange -= OnStructureRemovedFromGeneratorRange;
            generator.GetRange().EventUnregisteredStructureInRange += OnStructureRemovedFromGeneratorRange;
            generator.SetElectricityGrid(this);
        }

        private void OnStructureAddedToGeneratorRange(PCStructureInstance structureInstance) => OnStructureChange(structureInstance, true);

        private void OnStructureRemovedFromGeneratorRange(PCStructureInstance structureInstance) => OnStructureChange(structureInstance, false);

        /// <summary>
        /// assignToEvents is true when a structure enters a range and false when it leaves. A
        /// building with no active function is lazily initialized before ServiceNeeded is read. The
        /// grid redistributes only when that function needs the electricity service, so
        /// non-electric buildings never cause a recalculation.
        /// </summary>
        private void OnStructureChange(PCStructureInstance structureInstance, bool assignToEvents)
        {
            if (structureInstance is null)
            {
                Debug.LogError("Structure is null");
                return;
            }
            var structureBuildingInstance = structureInstance.BuildingInstance;
            if (!structureBuildingInstance)
                return;
            
            structureBuildingInstance.EventFunctionActivated -= OnBuildingInstanceFunctionActivated;
            // A building leaving one range stays subscribed while another generator still covers it.
            if (assignToEvents || Generators.Any(g => g.GetRange().GetStructureInstancesInFullRange().Contains(structureInstance)))
                structureBuildingInstance.EventFunctionActivated += OnBuildingInstanceFunctionActivated;
            
            if (structureBuildingInstance.ActiveFunction == null)
                structureBuildingInstance.ProvideStructureInstance.LazyInitialization();
            
            if (structureBuildingInstance.ActiveFunction.Function.ServiceNeeded == BuildingManager.GetState().ElectricityService)
                DistributeEnergy();
        }

        private void OnBuildingInstanceFunctionActivated() => DistributeEnergy();

        public bool ContainsGenerator(PCBuildingFunctionModuleElectricityService generator) => Generators.Contains(generator);

        /// <summary>
        /// The generators are copied to a list first, because RemoveGenerator changes
        /// gridToJoin.Generators inside the loop. Removing before adding unhooks the old grid's
        /// handlers before this grid takes over. When its last generator leaves, gridToJoin
        /// destroys itself.
        /// </summary>
        public void Merge(PCElectricityGrid gridToJoin)
        {
            var generatorsList = gridToJoin.Generators.ToList();
            foreach (var generator in generatorsList)
            {
                gridToJoin.RemoveGenerator(generator);
                AddGenerator(generator);
            }
        }

        /// <summary>
        /// A generator that is not in the grid is ignored. It leaves the set before the loop, so it
        /// no longer counts as covering its own buildings. A building keeps the activation handler
        /// only while some remaining generator covers it.
        /// </summary>
        public void RemoveGenerator(PCBuildingFunctionModuleElectricityService generator)
        {
            if (!Generators.Remove(generator))
                return;

            foreach (var structureRemovedInRange in generator.GetRange().GetStructureInstancesInFullRange())
            {
                if (!structureRemovedInRange.BuildingInstance)
                    continue;
                
                var generatorsWithStructureInRange = Generators.Any(g => g.GetRange().GetStructureInstancesInFullRange().Contains(structureRemovedInRange));
                if (!generatorsWithStructureInRange)
                    structureRemovedInRange.BuildingInstance.EventFunctionActivated -= OnBuildingInstanceFunctionActivated;
            }
            
            generator.GetRange().EventRegisteredNewStructureInRange -= OnStructureAddedToGeneratorRange;
            generator.GetRange().EventUnregisteredStructureInRange -= OnStructureRemovedFromGeneratorRange;
            generator.UnsetElectricityGrid();
            // An empty grid is destroyed immediately, so this instance must not be used after its
            // last generator is removed.
            if (Generators.Count == 0)
                DestroyImmediate(this);
        }

        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
                ElectricityGridsManager.UnregisterGrid(this);
            base.OnDestroy();
        }

        public bool IsAvailableForRange(PCStructureInstance structureInstance, PCBuildingRange.RangeType rangeType)
        {
            // Only service ranges are limited; every other range type is always allowed.
            // RangeType has no Service: Active is the range a service serves, while the grid finds
            // its energy users in the Full range, so limiting Full would power nothing.
            if (rangeType != PCBuildingRange.RangeType.Active)
                return true;
            
            // The answer follows the most recent DistributeEnergy run, because EnergyDistribution
            // only changes there.
            return structureInstance.BuildingInstance && EnergyDistribution.Contains(structureInstance.BuildingInstance);
        }

        /// <summary>
        /// Sums ProvidedEnergy over every generator. A sum of 0 or less leaves every building
        /// unpowered.
        /// </summary>
        public int CalculateTotalEnergy => Generators.Sum(g => g.ProvidedEnergy);
        
        public void DistributeEnergy()
        {
            EnergyDistribution.Clear();
            int energyToDistribute = CalculateTotalEnergy;
            // For each generator, holds the buildings still waiting for power. The helper removes
            // entries as it powers them or finds them already powered, so later passes only see
            // the buildings left over.
            Dictionary<PCBuildingFunctionModuleElectricityService, List<PCBuildingInstance>> energyUsers = new Dictionary<PCBuildingFunctionModuleElectricityService, List<PCBuildingInstance>>();
            // With no energy, EnergyDistribution stays empty, but ranges are still refreshed and
            // the event still fires, so listeners see the unpowered state.
            if (energyToDistribute <= 0)
            {
                RefreshGeneratorStructuresInRange();
                EventGridRecalculated?.Invoke();
                return;
            }
            
            foreach (var generator in Generators)
            {
                // Structures without a building map to null here; the Where below drops them. Lazy
                // initialization guarantees an ActiveFunction before ServiceNeeded is read.
                List<PCBuildingInstance> buildingsInGenRange = generator.GetRange().GetStructureInstancesInFullRange().Select(s => s.BuildingInstance).ToList();
                foreach (var building in buildingsInGenRange)
                {
                    if (building && building.ActiveFunction == null)
                        building.ProvideStructureInstance.LazyInitialization();
                }

                // Buildings are sorted farthest first, but the helper walks from the last index,
                // so the nearest building is served first.
                var energyHungryBuildingsInRange = buildingsInGenRange
                    .Where(b => b && b.ActiveFunction.Function.ServiceNeeded && b.ActiveFunction.Function.ServiceNeeded == BuildingManager.GetState().ElectricityService)
                    .OrderByDescending(b => Vector2Int.Distance(b.LogisticPoint.TilePosIndex, generator.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex))
                    .ToList();
                energyUsers.Add(generator, energyHungryBuildingsInRange);
                // Pass one: each generator spends only its own mode Energy on its nearest
                // buildings and stops at the first one it cannot fund. Every grant is also
                // subtracted from the grid total, energyToDistribute.
                DistributeEnergyFromPool(generator.RootFunction.Function.RelatedBuildingMode.Asset.Data.Energy, energyHungryBuildingsInRange, false, false);
            }
            bool sufficientEnergyForDistribution = true;
            // Pass two: rounds over the generators, each funding at most one building per call
            // from the remaining grid total, until no call funds anything. A building that cannot
            // be funded still ends that generator's call.
            while (sufficientEnergyForDistribution)
            {
                sufficientEnergyForDistribution = false;
                foreach (var user in energyUsers)
                {
                    if (DistributeEnergyFromPool(energyToDistribute, user.Value, true, false))
                        sufficientEnergyForDistribution = true;
                }
            }
            sufficientEnergyForDistribution = true;
            // Pass three repeats pass two, but skips buildings that cannot be funded. Example with
            // a total of 8, own energy 6, and buildings needing 4, 5 and 1, nearest first: pass
            // one funds 4, leaving 4 in total. Pass two stops at 5, and pass three skips 5 and
            // funds 1. The result is that 4 and 1 are powered.
            while (sufficientEnergyForDistribution) //making sure every building in range has an energy
            {
                sufficientEnergyForDistribution = false;
                foreach (var user in energyUsers)
                {
                    if (DistributeEnergyFromPool(energyToDistribute, user.Value, true, true))
                        sufficientEnergyForDistribution = true;
                }
            }
            RefreshGeneratorStructuresInRange();
            EventGridRecalculated?.Invoke();

            //there can be sufficientEnergyForDistribution where there are not enough units to distribute to every user
            //that's because those units go to the users that are closer to generator
            //if any energy remains it will begin second iteration with allowed skippable distribution for every user
            //skippable distribution will go through all the users that are in range and can get some units smaller than required to receive
            bool DistributeEnergyFromPool(int energyPool, List<PCBuildingInstance> energyUsers, bool breakAfterFirstDistribution, bool allowSkip)
            {
                // Walking from the end gives nearest-first order, and RemoveAt(i) leaves lower
                // indices unchanged. A building already powered through another generator is
                // dropped here. The function returns true only when breakAfterFirstDistribution is
                // set and a building was funded; pass one ignores the result.
                for (int i = energyUsers.Count - 1; i >= 0; i--)
                {
                    if (EnergyDistribution.Contains(energyUsers[i]))
                    {
                        energyUsers.RemoveAt(i);
                        continue;
                    }
                    // The absolute value makes the sign of a building's mode Energy irrelevant. A
                    // building that needs 0 is funded even from an empty pool.
                    int energyPerUser = Mathf.Abs(energyUsers[i].ActiveFunction.Function.RelatedBuildingMode.Asset.Data.Energy);

                    // Without skipping, the first building that cannot be funded ends the walk, so
                    // nearer buildings keep priority. With skipping, it is passed over and
                    // farther, cheaper buildings are tried until the pool reaches 0.
                    if (energyPool >= energyPerUser)
                    {
                        energyPool -= energyPerUser;
                        energyToDistribute -= energyPerUser;
                        EnergyDistribution.Add(energyUsers[i]);
                        energyUsers.RemoveAt(i);
                        if (breakAfterFirstDistribution)
                            return true;
                    }
                    else if (!allowSkip || energyPool <= 0)
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs after every distribution, including the no-energy case, so each generator's active
        /// range is rebuilt after EnergyDistribution changes.
        /// </summary>
        private void RefreshGeneratorStructuresInRange()
        {
            foreach (var g in Generators)
            {
                g.GetRange().RefreshStructuresInActiveRange();
            }
        }

        /// <summary>
        /// Removes generators that compare equal to null after loading, as destroyed Unity objects
        /// do. Generators that remain but lack a grid reference are linked back to this grid.
        /// </summary>
        public void OnGameLoaded()
        {
            Generators.RemoveWhere(g => g == null);
            foreach (var generator in Generators)
            {
                if (generator.ElectricityGrid == null)
                    generator.SetElectricityGrid(this);
            }
        }
    }
}
