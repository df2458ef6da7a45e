/*
 * A serializable Unity asset that records what a radio search targets: a resource, a citizens flag
 * or a tribe. A receiving search leaves all three empty.
 */
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCBuildingFunctionModuleTransmissionHandlerSearchData: VMSerializableScriptableObject
    {
        // Data
        [field: SerializeField] public PCResource Resource { get; private set; }
        [field: SerializeField] public bool Citizens { get; private set; }
        [field: SerializeField] public PCCitizenTribe Tribe { get; private set; }

        /// <summary>
        /// Setters are private, so the target is fixed once this runs right after creation.
        /// </summary>
        public void Initialize(PCResource resource, bool citizens, PCCitizenTribe tribe)
        {
            Resource = resource;
            Citizens = citizens;
            Tribe = tribe;
        }
    }
}
