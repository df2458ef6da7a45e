/*
 * Tracks which deposit groups are gathering one resource, in a serializable asset named after that
 * resource's ID. Groups are added without duplicates and removed freely, and the data counts as
 * active only while at least one group remains.
 */
using PC.Buildings;
using UnityEngine;

namespace PC
{
    using System.Collections.Generic;

    public class PCResourceDepositGatheringData : IXRANEX.VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCResource Resource { get; private set; }
        [field: SerializeField]
        public List<IDepositGroup> Groups { get; private set; } = new List<IDepositGroup>();
        
        /// <summary>
        /// Resource must be set before the name is taken from its ID, which is why the assignment
        /// comes first.
        /// </summary>
        public void Initialize(PCResource resource)
        {
            Resource = resource;
            name = Resource.GetId();
        }
        
        public void AddGroup(IDepositGroup group)
        {
            if (!Groups.Contains(group))
                Groups.Add(group);
        }
        
        public void RemoveGroup(IDepositGroup group)
        {
            Groups.Remove(group);
        }
        
        public bool IsActive()
        {
            return Groups.Count > 0;
        }
    }
}
