/*
 * Resolves a list of building IDs to buildings through the injected building manager. When the
 * owning trait activates, it lifts the perk lock on those buildings that still have it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitBuildingContentUnlocker : VMSerializableScriptableObject, IPCTraitContentUnlockerProvider
    {
        [Inject] private PCBuildingManager BuildingManager;

        public IReadOnlyDictionary<string, PCBuilding> ProvideBuildingUnlocksByID => BuildingUnlocksByID;

        [SerializeField] private Dictionary<string, PCBuilding> BuildingUnlocksByID = new();

        public void Initialize(List<string> buildingIds)
        {
            foreach (var id in buildingIds)
            {
                // IDs already present, or unknown to the building manager, are skipped, so
                // repeated calls only add new entries.
                if (!BuildingUnlocksByID.ContainsKey(id) && BuildingManager.TryGetBuilding(id, out var building))
                {
                    BuildingUnlocksByID.Add(id, building);
                }
            }
        }

        public void Unlock(bool traitIsActivating)
        {
            // Deactivation leaves buildings as they are; nothing is locked again.
            if (!traitIsActivating)
            {
                return;
            }

            var buildingsToUnlock = BuildingUnlocksByID.Values.Where(building => building.IsPerkLocked());
            foreach (var building in buildingsToUnlock)
            {
                building.UnlockPerkState();
            }
        }
    }
}
