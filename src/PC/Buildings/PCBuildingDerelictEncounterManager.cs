/*
 * Keeps the set of derelict modules recorded as visited and tells listeners whenever that set
 * changes. AddDerelict and RemoveDerelict both update the dictionary first and then raise the same
 * change event. VisitedDerelicModules builds a list of the entries whose flag is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Buildings
{
    public class PCBuildingDerelictEncounterManager : VMSerializableScriptableObject
    {
        [SerializeField]
        Dictionary<PCBuildingDerelictModule, bool> _VisitedDerelicModules = new Dictionary<PCBuildingDerelictModule, bool>();
        public event Action EventNonSerializedAfterDerelictListChanged;
        
        /// <summary>
        /// Returns a new list on each call, so callers can keep or change it without touching the
        /// stored dictionary.
        /// </summary>
        public List<PCBuildingDerelictModule> VisitedDerelicModules()
        {
            List<PCBuildingDerelictModule> derelics = new List<PCBuildingDerelictModule>();
            foreach (KeyValuePair<PCBuildingDerelictModule, bool> item in _VisitedDerelicModules)
            {
                if(item.Value)
                {
                    derelics.Add(item.Key);
                }
            }
            
            return derelics;
        }
        public void AddDerelict(PCBuildingDerelictModule derelict)
        {
            // Modules whose data asks for no citizens to be found are ignored and raise no event.
            if(derelict.DataInstance.CitizensToFound == PCDataDerelictModulesTuple.ECitizensToFound.None)
            {
                return;
            }
            // Re-adding a known module overwrites its flag with true, and the change event still
            // fires.
            _VisitedDerelicModules[derelict] = true;
            EventNonSerializedAfterDerelictListChanged?.Invoke();
        }
        /// <summary>
        /// The change event fires after the entry is removed, so listeners see the new
        /// contents; it never fires for an unknown module.
        /// </summary>
        public bool RemoveDerelict(PCBuildingDerelictModule derelict)
        {
            if (_VisitedDerelicModules.ContainsKey(derelict))
            {
                bool removed = _VisitedDerelicModules.Remove(derelict);
                EventNonSerializedAfterDerelictListChanged?.Invoke();
                return removed;
            }
            return false;
        }
    }
}
