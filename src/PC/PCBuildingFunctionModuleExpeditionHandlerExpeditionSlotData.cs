/*
 * Holds the citizens and resources requested for one expedition slot, along with the resources
 * collected so far, as a serializable object. Initialize copies the citizen counts and makes this
 * object the parent of both resource sets. It then gives the collected set a zero entry for every
 * requested resource.
 */
using System.Collections.Generic;
using PC.Citizens;
using UnityEngine;

namespace PC
{
    public class PCBuildingFunctionModuleExpeditionHandlerExpeditionSlotData : IXRANEX.VMSerializableScriptableObject
    {
        [SerializeField] private Dictionary<PCCitizenTribe, int> _RequestedCitizens;
        [SerializeField] private PCResourceSet _RequestedResources;
        [SerializeField] private PCResourceSet _CollectedResources;
        public bool ResourcesAllocated;

        public IReadOnlyDictionary<PCCitizenTribe, int> RequestedCitizens => _RequestedCitizens;

        public PCResourceSet RequestedResources => _RequestedResources;
        public PCResourceSet CollectedResources => _CollectedResources;

        public void Initialize(Dictionary<PCCitizenTribe, int> requestedCitizens, PCResourceSet requestedResources, PCResourceSet collectedResources)
        {
            // The caller's dictionary is copied, so later changes to it do not reach this slot.
            _RequestedCitizens = new Dictionary<PCCitizenTribe, int>(requestedCitizens);
            _RequestedResources = requestedResources;
            _RequestedResources.SetParent(this);
            _CollectedResources = collectedResources;
            _CollectedResources.SetParent(this);
            foreach (KeyValuePair<PCResource, int> resourcePair in _RequestedResources.ValueByResource)
            {
                _CollectedResources.AddResource(resourcePair.Key, 0, 1f);
            }
        }
    }
}
