/*
 * Runtime instance of a citizen activity that turns its asset's fulfillment resource IDs into
 * fulfillment instances. Initialize must run before FulfillmentInstances is read, and it looks
 * each ID up in the needs data manager state's dictionary.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens.Needs
{
    public class PCCitizenActivityInstance : VMSerializableScriptableObject
    {
        [field: SerializeField] public PCCitizenActivityAsset Asset { get; private set; }

        [SerializeField] [UsedImplicitly] private List<PCCitizenFulfillmentInstance>
            _FulfillmentInstances;

        public IReadOnlyList<PCCitizenFulfillmentInstance> FulfillmentInstances => _FulfillmentInstances;

        public void Initialize(PCCitizenActivityAsset data, PCCitizenNeedsDataManagerState needsDataManagerState)
        {
            Asset = data;
            // Sized for every ID up front; the lookups below may add fewer.
            _FulfillmentInstances = new List<PCCitizenFulfillmentInstance>(Asset.Data.ActivityFulfillmentsResources.Length);

            foreach (string resourceId in Asset.Data.ActivityFulfillmentsResources)
            {
                if (needsDataManagerState.ActivitiesFulfillmentsByID.TryGetValue(resourceId, out PCCitizenFulfillmentInstance fulfillmentInstance))
                {
                    _FulfillmentInstances.Add(fulfillmentInstance);
                }
                else
                {
                    // An unknown ID is logged and skipped, so three IDs with one unknown yield two
                    // entries.
                    Debug.LogError($"Fulfillment not exists! [{resourceId}]");
                }
            }
        }
    }
}
