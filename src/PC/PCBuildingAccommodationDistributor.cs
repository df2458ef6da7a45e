/*
 * Assigns housing to citizens of one cluster. It tracks citizen holders, split by their
 * IsProvidingShelter flag into shelters and shacks, along with registered warehouses. It answers
 * which tribes can still get a free shelter slot and picks the best shelter by score, then by
 * distance to a warehouse, then at random. Homeless citizens go to an existing shack near their
 * work, or a new shack is built on a free tile. Initialize must run before any holder is
 * registered, because shelter registration notifies the resettlement manager it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.TerrainGrid;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;

namespace PC
{
    public class PCBuildingAccommodationDistributor : VMSerializableScriptableObject, IBuildingAccommodationDistributor
    {
        /// <summary>
        /// Injected; only Data.ShackToWorkDistance and ShackConstructionRadius are read here.
        /// </summary>
        [Inject] PCDefaults Defaults = null;
        [Inject] private PCBuildingManager BuildingManager = null;

        /// <summary>
        /// Serialized, but Initialize overwrites it with the building found for the shack asset's
        /// ID; every shack construction and tile check uses it.
        /// </summary>
        [SerializeField] private PCBuilding ShackArchetype;
        
        #region Properties

        [field: SerializeField]
        public PCClusterCitizenManager ClusterCitizenManager { get; private set; }

        [field: SerializeField]
        public PCBuildingAccommodationResettlementManager ResettlementManager { get; private set; }
        /// <summary>
        /// Holders whose IsProvidingShelter is true. The Find* methods and tribe queries only
        /// search this set.
        /// </summary>
        [SerializeField] private HashSet<PCBuildingFunctionModuleCitizensHolder> Shelters = new HashSet<PCBuildingFunctionModuleCitizensHolder>();
        /// <summary>
        /// Holders whose IsProvidingShelter is false. GetAvailableShack reuses them, and new shacks
        /// are placed around them.
        /// </summary>
        [SerializeField] private HashSet<PCBuildingFunctionModuleCitizensHolder> Shacks = new HashSet<PCBuildingFunctionModuleCitizensHolder>();
        [SerializeField] private HashSet<PCBuildingFunctionResourceWarehouse> Warehouses = new HashSet<PCBuildingFunctionResourceWarehouse>();
        public bool ContainsAnyWarehouse => Warehouses.Count > 0;
        public HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShelters => Shelters;
        public HashSet<PCBuildingFunctionModuleCitizensHolder> GetRegisteredShacks => Shacks;
        #endregion

        #region Initialization

        /// <summary>
        /// The resettlement manager is created with this object as its parent and then given a back
        /// reference. Registering a shelter before this runs would call NotifyNewShelterRegistered
        /// on a null manager.
        /// </summary>
        public void Initialize(PCClusterCitizenManager clusterCitizenManager)
        {
            BuildingManager.TryGetBuilding(BuildingManager.ShackAsset.Data.ID, out ShackArchetype);
            ClusterCitizenManager = clusterCitizenManager;
            ResettlementManager = GenericFactory.Create<PCBuildingAccommodationResettlementManager>(this);
            ResettlementManager.Initialize(this);
        }
        
        /// <summary>
        /// Both helpers test the same flag with opposite results, so a holder lands in exactly one
        /// set.
        /// </summary>
        public void RegisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            RegisterShelter(citizenHolder);
            RegisterShack(citizenHolder);
        }

        /// <summary>
        /// The flag must read the same as it did at registration; otherwise the remove targets the
        /// other set and the holder stays where it was.
        /// </summary>
        public void UnregisterCitizenHolder(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            UnregisterShelter(citizenHolder);
            UnregisterShack(citizenHolder);
        }

        private void RegisterShelter(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            if (citizenHolder.IsProvidingShelter)
            {
                Shelters.Add(citizenHolder);
                ResettlementManager.NotifyNewShelterRegistered(citizenHolder);
            }
        }

        private void UnregisterShelter(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            if (citizenHolder.IsProvidingShelter)
            {
                Shelters.Remove(citizenHolder);
            }
        }

        private void RegisterShack(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            if (!citizenHolder.IsProvidingShelter)
            {
                Shacks.Add(citizenHolder);
            }
        }
        
        private void UnregisterShack(PCBuildingFunctionModuleCitizensHolder citizenHolder)
        {
            if (!citizenHolder.IsProvidingShelter)
            {
                Shacks.Remove(citizenHolder);
            }
        }

        public void RegisterWarehouse(PCBuildingFunctionResourceWarehouse warehouse)
        {
            Warehouses.Add(warehouse);
        }

        public void UnregisterWarehouse(PCBuildingFunctionResourceWarehouse warehouse)
        {
            Warehouses.Remove(warehouse);
        }
        
        
        
        /// <summary>
        /// Returns the tribes that at least one shelter with a free slot accepts. A working copy of
        /// all tribes is made, and each free shelter strikes out the tribes it allows. The
        /// struck-out tribes are then recovered as all tribes minus what is left. For example, with
        /// tribes A, B, C and one free shelter allowing only B, the copy ends as [A, C] and the
        /// result is [B].
        /// </summary>
        public List<PCCitizenTribe> GetTribesThatCanBeAllocated()
        {
            List<PCCitizenTribe> tribesCopy = new List<PCCitizenTribe>(ClusterCitizenManager.Tribes);
            
            foreach (PCBuildingFunctionModuleCitizensHolder shelter in Shelters.Where(s => s.HasFreeSlot()))
            {
                // Iterates backwards so RemoveAt does not shift the entries still to be visited.
                for (int i = tribesCopy.Count - 1; i >= 0; i--)
                {
                    
                    if (shelter.CitizenTribeFilter.IsTribeAllowed(tribesCopy[i]))
                    {
                        tribesCopy.RemoveAt(i);
                        
                        // Every tribe is accepted somewhere, so the full list is returned without
                        // checking the other shelters.
                        if (tribesCopy.Count == 0)
                        {
                            return new List<PCCitizenTribe>(ClusterCitizenManager.Tribes);
                        }
                    }
                }
            }
            
            // Except also drops duplicate tribes from the result.
            return ClusterCitizenManager.Tribes.Except(tribesCopy).ToList();
        }
        #endregion

        #region Finding Accommodation

        /// <summary>
        /// Only shelters with a free slot whose tribe filter allows the tribe are candidates.
        /// Returns null when none qualify.
        /// </summary>
        public PCBuildingFunctionModuleCitizensHolder FindBestShelterWithFreeSlot(PCCitizenTribe tribe)
        {
            return FindBestCitizensHolder(Shelters.Where(s => s.HasFreeSlot() && s.CitizenTribeFilter.IsTribeAllowed(tribe)), tribe);
        }

        /// <summary>
        /// Same as the free-slot variant, but full shelters are also candidates.
        /// </summary>
        public PCBuildingFunctionModuleCitizensHolder FindBestShelter(PCCitizenTribe tribe)
        {
            return FindBestCitizensHolder(Shelters.Where(s => s.CitizenTribeFilter.IsTribeAllowed(tribe)), tribe);
        }

        /// <summary>
        /// The workplace position is used only when the citizen's workforce provider is not an
        /// expedition slot and has a logistic point whose structure has a building instance. In
        /// that case an existing shack must lie within ShackToWorkDistance of it, measured as
        /// Euclidean distance to the shack's center logistic position. For example, work at (0,0)
        /// and a shack at (3,4) gives 5, which passes if the limit is 5 or more. Without a
        /// workplace, any free, undisposed shack that allows the tribe is taken.
        /// </summary>
        public PCBuildingFunctionModuleCitizensHolder GetAvailableShack(PCCitizenTribe tribe, PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null)
        {
            Vector2Int? workforcePosition = null;
            PCBuildingInstance workforceBuildingInstance = null;

            if (citizen.Workplace != null 
                && citizen.Workplace.GetWorkforceProvider() is not PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot 
                && citizen.Workplace.GetWorkforceProvider().LogisticPoint
                && citizen.Workplace.GetWorkforceProvider().LogisticPoint.StructureInstance
                && citizen.Workplace.GetWorkforceProvider().LogisticPoint.StructureInstance.BuildingInstance)
            {
                workforcePosition =citizen.Workplace.GetWorkforceProvider().LogisticPoint.TilePosIndex;
                workforceBuildingInstance = citizen.Workplace.GetWorkforceProvider().LogisticPoint.StructureInstance.BuildingInstance;
            }
            
            // Takes the first match in set order, not the nearest one.
            PCBuildingFunctionModuleCitizensHolder shack = Shacks.FirstOrDefault(s => s.HasFreeSlot() 
                                                                                      && !s.RootFunction.WasDisposed()
                                                                                      && s.CitizenTribeFilter.IsTribeAllowed(tribe)
                                                                                      && (workforcePosition == null ||
                                                                                          Vector2Int.Distance(workforcePosition.Value, s.RootFunction.BuildingInstance.GetStructureInstance().CenterTile.GetLogisticPosition()) <=
                                                                                              Defaults.Data.ShackToWorkDistance));

            if (shack != null) return shack;
            
            // The workplace building takes precedence over the caller's buildingsNearby list as
            // the anchor for a new shack.
            shack = CreateShackInBestPlace(tribe, workforceBuildingInstance !=null ? new List<PCBuildingInstance> { workforceBuildingInstance } : buildingsNearby);

            // Flips this tribe's entry in the new shack's filter. GetTheWorstLocatedShacks later
            // reads the first allowed tribe of each shack.
            if (shack) shack.CitizenTribeFilter.ToggleTribeAllow(tribe);
            
            return shack;
        }

       
        #endregion

        #region AccomodationExtension

        /// <summary>
        /// Tries the placement anchors in a fixed order and stops at the first that yields a shack.
        /// The order is the given nearby buildings, then a random existing shack, then the
        /// warehouses, then any building of the cluster.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder CreateShackInBestPlace(PCCitizenTribe tribe, List<PCBuildingInstance> buildingsNearby = null)
        {

            // With no anchor list, it gives up early when the cluster has no buildings or has as
            // many buildings as there are shacks.
            if (buildingsNearby == null)
            {
                if (ClusterCitizenManager.Cluster.ClusterBuildingManager.BuildingInstances.Count == 0 || ClusterCitizenManager.Cluster.ClusterBuildingManager.BuildingInstances.Count == Shacks.Count)
                {
                    return null;
                }
                
            }

            PCBuildingFunctionModuleCitizensHolder newShack = null;
            
            if (buildingsNearby != null)
            {
                newShack = CreateShackNearBuildings(buildingsNearby);
            }
            
            if (newShack != null) return newShack;

            newShack = CreateShackNearExistingShack();

            if (newShack != null) return newShack;

            // An empty warehouse list makes CreateShackNearBuildings return null at once.
            newShack = CreateShackNearBuildings(Warehouses.Select(w => w.BuildingInstance).ToList());

            if (newShack != null) return newShack;

            return CreateShackNearBuildings(ClusterCitizenManager.Cluster.ClusterBuildingManager.BuildingInstances);
        }

        /// <summary>
        /// Shacks are visited in random order. Each one's ShackConstructionRadius area is searched,
        /// and the first shack whose area yields a new shack wins.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder CreateShackNearExistingShack()
        {
            List<PCBuildingFunctionModuleCitizensHolder> shacksCopy = Shacks.ToList();
            shacksCopy.Shuffle();
            for (int i = 0; i < shacksCopy.Count; i++)
            {
                PCStructureInstance structureInstance = shacksCopy[i].RootFunction.BuildingInstance.GetStructureInstance();

                List<PCTerrainGridTile> tilesToSearch =
                    PCTerrainGridController.Instance.GetNewListOfTilesInRange(Defaults.ShackConstructionRadius,
                        structureInstance.GridCoords);

                PCBuildingFunctionModuleCitizensHolder newShack = CreateShackOnFreeTile(tilesToSearch);

                if (newShack != null) return newShack;
            }

            return null;
        }

        /// <summary>
        /// Searches outward in steps of 5 around the buildings, visited in shuffled order. Returns
        /// null when the list is empty.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder CreateShackNearBuildings(List<PCBuildingInstance> structureContents)
        {
            int range = 5;
            int radius = range;
            if (structureContents.Count > 0)
            {
                List<PCBuildingInstance> structures = structureContents.ToList();
                structures.Shuffle();
                while (true)
                {
                    // The third argument trails the radius by 5. The calls are (5, 0), then (10,
                    // 5), then (15, 10), and so on.
                    int searchRadius = radius - range;
                    foreach (PCBuildingInstance structureContent in structures)
                    {
                        PCStructureInstance structureInstance = structureContent.GetStructureInstance();

                        List<PCTerrainGridTile> tilesToSearch =
                            PCTerrainGridController.Instance.GetNewListOfTilesInRange(radius, structureInstance.GridCoords, searchRadius);

                        // One building with an empty tile list ends the whole search, even if
                        // other buildings remain.
                        if (tilesToSearch.Count == 0) return null;

                        PCBuildingFunctionModuleCitizensHolder newShack = CreateShackOnFreeTile(tilesToSearch);
                        if (newShack != null) return newShack;
                    }

                    // Every building has been tried at this radius without success, so the search
                    // widens by another step.
                    radius += range;
                }
            }

            return null;
        }

        private PCBuildingFunctionModuleCitizensHolder CreateShackOnFreeTile(List<PCTerrainGridTile> tilesToSearch)
        {
            return DoActionOnAvailableTile(tilesToSearch, ShackArchetype, CreateShack);
        }

        /// <summary>
        /// Builds the shack archetype at the tile's center and unwraps the new structure into its
        /// building instance. The module is returned only when the active function provides a
        /// citizens holder that is not a shelter; otherwise the result is null.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder CreateShack(PCTerrainGridTile tile)
        {
            PCBuildingInstance instance = (PCTerrainGridController.Instance.WorldObjectController
                .CreateNewStructure(ShackArchetype, tile.CenterPosition).GetStructureInstance()
                .GetStructureContent() as PCBuildingInstance);

            IPCBuildingFunctionModuleCitizensHolderProvider citizensHolder =
                instance.ActiveFunction as IPCBuildingFunctionModuleCitizensHolderProvider;

            return citizensHolder != null && !citizensHolder.CitizensHolderModule.IsProvidingShelter
                ? citizensHolder.CitizensHolderModule
                : null;
        }

        /// <summary>
        /// Collects shacks that have an allowed tribe, whose first allowed tribe is in
        /// tribesFilter, and that house at least one of this cluster's citizens. Among shacks tied
        /// on score, the list is cleared whenever its first entry uses more slots than the current
        /// shack, and the current shack is then appended. For example, slots in use of 3, 1, 2 give
        /// [3], then [1], then [1, 2].
        /// </summary>
        public List<PCBuildingFunctionModuleCitizensHolder> GetTheWorstLocatedShacks(IReadOnlyCollection<PCCitizenTribe> tribesFilter)
        {
            int scoreToBeat = int.MaxValue;
            List<PCBuildingFunctionModuleCitizensHolder> shacksWithEqualAccommodationScore = new List<PCBuildingFunctionModuleCitizensHolder>();

            foreach (PCBuildingFunctionModuleCitizensHolder shack in Shacks)
            {
                // Only the first allowed tribe is used for the filter test.
                PCCitizenTribe allowedTribe = shack.CitizenTribeFilter.GetAllowedTribes().FirstOrDefault();
                if (allowedTribe == null) continue;

                if (!tribesFilter.Contains(allowedTribe)) continue;

                if (!shack.AccommodatedCitizens.Any(c => ClusterCitizenManager.Citizens.Contains(c))) continue;
                
                int shackAccommodationScore = 0;
                
                if (shackAccommodationScore < scoreToBeat)
                {
                    scoreToBeat = shackAccommodationScore;
                    shacksWithEqualAccommodationScore.Clear();
                }
                if (scoreToBeat == shackAccommodationScore)
                {
                    if (shacksWithEqualAccommodationScore.Count > 0 && shacksWithEqualAccommodationScore[0].SlotsInUse > shack.SlotsInUse)
                    {
                        shacksWithEqualAccommodationScore.Clear();
                    }
                    shacksWithEqualAccommodationScore.Add(shack);
                }
            }

            return shacksWithEqualAccommodationScore;
        }
        #endregion

        #region UtilityMethods

        /// <summary>
        /// Count enumerates the filtered query once just to decide the path. Zero or one candidate
        /// returns FirstOrDefault, which is null when there are no candidates.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder FindBestCitizensHolder(IEnumerable<PCBuildingFunctionModuleCitizensHolder> citizensHolders, PCCitizenTribe tribe)
        {
            if (citizensHolders.Count() <= 1) return citizensHolders.FirstOrDefault();

            List<PCBuildingFunctionModuleCitizensHolder> shelterWithTopScore = FindBestCitizensHolderByTierScores(citizensHolders, tribe);
            shelterWithTopScore = FindBestCitizensHolderByWarehouseDistance(shelterWithTopScore);

            // Remaining ties are broken by a random pick.
            if (shelterWithTopScore.Count > 1) return shelterWithTopScore.GetRandomElement();

            return shelterWithTopScore.FirstOrDefault();
        }

        /// <summary>
        /// Keeps the holders tied at the highest tier score; a holder equal to the current best is
        /// appended, and a higher one resets the list.
        /// </summary>
        private List<PCBuildingFunctionModuleCitizensHolder> FindBestCitizensHolderByTierScores(
            IEnumerable<PCBuildingFunctionModuleCitizensHolder> holders, PCCitizenTribe tribe)
        {
            int tierScoreToBeat = 0;
            List<PCBuildingFunctionModuleCitizensHolder> holdersWithTopScore =
                new List<PCBuildingFunctionModuleCitizensHolder>();

            foreach (PCBuildingFunctionModuleCitizensHolder holder in holders)
            {
                int currentHolderTierScore = 0;
                
                if(currentHolderTierScore > tierScoreToBeat)
                {
                    tierScoreToBeat = currentHolderTierScore;
                    holdersWithTopScore.Clear();
                }
                if(tierScoreToBeat == currentHolderTierScore)
                {
                    holdersWithTopScore.Add(holder);
                }
            }
            
            return holdersWithTopScore;
        }

        /// <summary>
        /// For each holder and warehouse pair, it compares grid-center distances and keeps the
        /// holders at the smallest distance found. For example, holders at distances 3, 3 and 7
        /// leave the first two. With no warehouses, nothing is collected and the input list comes
        /// back unchanged.
        /// </summary>
        private List<PCBuildingFunctionModuleCitizensHolder> FindBestCitizensHolderByWarehouseDistance(
            List<PCBuildingFunctionModuleCitizensHolder> citizensHolders)
        {
            if (citizensHolders.Count > 1)
            {
                float bestDistanceToFind = float.MaxValue;
                List<PCBuildingFunctionModuleCitizensHolder> bestHolders = new List<PCBuildingFunctionModuleCitizensHolder>();
                
                foreach (PCBuildingFunctionModuleCitizensHolder citizensHolder in citizensHolders)
                {
                    foreach (PCBuildingFunctionResourceWarehouse warehouse in Warehouses)
                    {
                        float distance = Vector2Int.Distance(citizensHolder.RootFunction.BuildingInstance.GetStructureInstance().GridCoords.CenterTileGridPosition, warehouse.BuildingInstance.GetStructureInstance().GridCoords.CenterTileGridPosition);
                        
                        if(distance < bestDistanceToFind)
                        {
                            bestDistanceToFind = distance;
                            bestHolders.Clear();
                        }
                        if(bestDistanceToFind == distance)
                        {
                            bestHolders.Add(citizensHolder);
                        }
                    }
                }

                // An empty result, which happens when no warehouses exist, falls back to the
                // unfiltered candidates.
                return bestHolders.Count != 0 ? bestHolders : citizensHolders;
            }

            return citizensHolders;
        }

        /// <summary>
        /// A tile qualifies when no construction process has reserved it, it has no content, it
        /// passes the archetype's placement test for its first tile group, and it lies within the
        /// cluster's building range.
        /// </summary>
        private bool IsTileAvailableForAction(PCTerrainGridTile tile, IBuildableArchetype buildableArchetype)
        {
            return  !tile.IsTileReservedByConstructionProcess &&
                    !tile.Content.IsSomeContent() &&
                    tile.IsAvailableForNewContent(buildableArchetype, 
                        false, 
                        false, 
                        false, 
                        false, 
                        true,
                        false, 
                        true, 
                        buildableArchetype.GetFirstTilesGroup(),
                        null) &&
                    ClusterCitizenManager.Cluster.ClusterBuildingManager.IsInRange(tile);
        }
        
        /// <summary>
        /// Shuffles the caller's list in place and acts on the first tile that qualifies only. If
        /// the callback returns null, the other tiles are not tried.
        /// </summary>
        private PCBuildingFunctionModuleCitizensHolder DoActionOnAvailableTile(List<PCTerrainGridTile> tilesToSearch,IBuildableArchetype buildableArchetype, Func<PCTerrainGridTile, PCBuildingFunctionModuleCitizensHolder> onFreeTile)
        {
            tilesToSearch.Shuffle();

            for (int i = 0; i < tilesToSearch.Count; i++)
            {
                if (IsTileAvailableForAction(tilesToSearch[i], buildableArchetype))
                {
                    return tilesToSearch[i] != null ? onFreeTile?.Invoke(tilesToSearch[i]) : null;
                }
            }

            return null;
        }
        
        private void TryToAccommodateCitizensNearWork()
        {
            if (Shacks.Count > 0) return;
            
            List<PCBuildingFunctionModuleCitizensHolder> freeShelters =
                Shelters.Where(s => s.HasFreeSlot()).ToList();

            foreach (PCCitizen citizen in ClusterCitizenManager.Citizens)
            {
                if (citizen.Workplace && citizen.Residence)
                {
                    Vector2Int workPosition = citizen.Workplace.GetWorkforceProvider().LogisticPoint.TilePosIndex;
                
                    int distanceBetweenWorkAndHome = int.MaxValue;
                    if (citizen.Residence != null)
                    {
                        distanceBetweenWorkAndHome =
                            (workPosition - citizen.Residence.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex).sqrMagnitude;
                    }

                    PCBuildingFunctionModuleCitizensHolder freeSheltersWithTheShortestDistanceFromWork = null;
                    int distance = distanceBetweenWorkAndHome;
                    foreach (PCBuildingFunctionModuleCitizensHolder freeShelter in freeShelters)
                    {
                        int d = (workPosition - freeShelter.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex).sqrMagnitude;
                        if (d < distance)
                        {
                            freeSheltersWithTheShortestDistanceFromWork = freeShelter;
                            distance = d;
                        }
                    }

                    if (freeSheltersWithTheShortestDistanceFromWork != null)
                    {
                        
                        if (!citizen.Residence.HasFreeSlot())
                        {
                            freeShelters.Add(citizen.Residence);
                        }
                        
                        freeSheltersWithTheShortestDistanceFromWork.AddCitizen(citizen);
                        
                        if (!freeSheltersWithTheShortestDistanceFromWork.HasFreeSlot())
                        {
                            freeShelters.Remove(freeSheltersWithTheShortestDistanceFromWork);    
                        }
                        
                        
                    }
                }
            }
        }
        
        
        
        /// <summary>
        /// Citizens that already have a residence, are dead, have no citizen manager, or belong to
        /// another cluster are skipped. When no shack can be found or built, nothing happens.
        /// </summary>
        public void TryToAccommodateCitizenInShack(PCCitizen citizen, List<PCBuildingInstance> buildingsNearby = null)
        {
            if (citizen.HasResidence() 
                || !citizen.IsAlive()
                || !citizen.ClusterCitizenManager 
                || citizen.ClusterCitizenManager.Cluster != ClusterCitizenManager.Cluster) return;

            GetAvailableShack(citizen.Tribe, citizen, buildingsNearby)?.AddCitizen(citizen);
        }
        
        /// <summary>
        /// Passes no nearby buildings, so each new shack is anchored to the citizen's workplace or
        /// the fallback chain.
        /// </summary>
        public void TryToAccommodateCitizensInShack(List<PCCitizen> citizens)
        {
            foreach (PCCitizen citizen in citizens)
            {
                TryToAccommodateCitizenInShack(citizen);
            }
        }

        #endregion
        
        

       
    }
}
