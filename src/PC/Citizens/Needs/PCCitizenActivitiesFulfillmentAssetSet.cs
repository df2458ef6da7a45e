/*
 * Editor-creatable collection type of activity-fulfillment assets, tied to their data sheet and
 * row types; it adds no members of its own.
 */
using UnityEngine;

using IXRANEX;

using Zenject;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = nameof(PCCitizenActivitiesFulfillmentAssetSet),
        menuName = "PC/Assets/CitizenActivitiesFulfillmentAssetSet")]
    public class
        PCCitizenActivitiesFulfillmentAssetSet : VMAssetSet<PCCitizenActivitiesFulfillmentAsset,
            PCDataActivitiesFulfillmentsSheet, PCDataActivitiesFulfillmentsTuple>
    {
    }
}
