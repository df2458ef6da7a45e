/*
 * Tracks, for each building service, which service module functions currently cover this object,
 * and raises events when one registers or unregisters. Lookups by enum or by name resolve the
 * service through the building manager first. An unknown service or an untracked one yields a
 * fresh empty list that is not stored. The full-range notifications only forward to their
 * non-serialized events and do not touch the tracked lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using IXRANEX;

namespace PC
{

    public class PCBuildingServicesInfluenceCache : VMSerializableScriptableObject
    {
        [Inject] private PCBuildingManager BuildingManager;

        [field: SerializeField] 
        public event Action<PCBuildingFunctionModuleService> OnRegisteredServiceEvent;

        [field: SerializeField] 
        public event Action<PCBuildingFunctionModuleService> OnUnregisteredServiceEvent;


        /// <summary>
        /// Keyed by the service that each module function returns from GetService. Registration
        /// does not check for duplicates, and Remove drops one occurrence. Emptied lists stay as
        /// keys, but IsInRangeOfService still returns false for them because it checks the count.
        /// </summary>
        [SerializeField]
        private Dictionary<PCBuildingService, List<PCBuildingFunctionModuleService>> InRangeOfBuildingFunctions = new Dictionary<PCBuildingService, List<PCBuildingFunctionModuleService>>();
        public event Action<PCBuildingFunctionModuleService> NonSerializedRegisteredInFullServiceRangeEvent;
        public event Action<PCBuildingFunctionModuleService> NonSerializedUnregisteredInFullServiceRangeEvent;
        public List<PCBuildingFunctionModuleService> GetInfluencingFunctions(PCBuildingService.ServiceType serviceType)
        {
            return GetInfluencingFunctions(serviceType.ToString());
        }
        public List<PCBuildingFunctionModuleService> GetInfluencingFunctions(string serviceType)
        {
            PCBuildingService service;
            // Returns an empty list when the building manager cannot resolve the service name.
            if (BuildingManager.TryGetBuildingService(serviceType, out service))
            {
                return GetInfluencingFunctions(service);
            }

            return new List<PCBuildingFunctionModuleService>();
        }

        /// <summary>
        /// When we need to provide information about Full infusion.
        /// </summary>
        public void NotifyRegisteredInFullServiceRange(PCBuildingFunctionModuleService service)
        {
            NonSerializedRegisteredInFullServiceRangeEvent?.Invoke(service);
        }

        /// <summary>
        /// When we need to provide information about Full infusion.
        /// </summary>
        public void NotifyUnregisteredInFullServiceRange(PCBuildingFunctionModuleService service)
        {
            NonSerializedUnregisteredInFullServiceRangeEvent?.Invoke(service);
        }
        public List<PCBuildingFunctionModuleService> GetInfluencingFunctions(PCBuildingService service)
        {
            // Returns the stored list itself, so callers see later registrations and removals
            // through it.
            if (InRangeOfBuildingFunctions.TryGetValue(service, out var list))
            {
                return list;
            }

            return new List<PCBuildingFunctionModuleService>();
        }

        public void RegisterServiceInRange(PCBuildingFunctionModuleService service)
        {
            // The first registration for a service creates its list. The registered event is
            // raised after the list has been updated.
            if (InRangeOfBuildingFunctions.TryGetValue(service.GetService(), out List<PCBuildingFunctionModuleService> list))
            {
                list.Add(service);
            }
            else
            {
                list = new List<PCBuildingFunctionModuleService>();
                list.Add(service);
                InRangeOfBuildingFunctions.Add(service.GetService(), list);
            }


            OnRegisteredServiceEvent?.Invoke(service);
        }
        public void UnregisterServiceInRange(PCBuildingFunctionModuleService service)
        {
            if (InRangeOfBuildingFunctions.TryGetValue(service.GetService(), out List<PCBuildingFunctionModuleService> list))
            {
                list.Remove(service);
            }

            // The unregistered event is raised even when the service was not tracked or not in the
            // list.
            OnUnregisteredServiceEvent?.Invoke(service);
        }

        public bool IsInRangeOfService(PCBuildingService service)
        {
            return GetInfluencingFunctions(service).Count > 0;
        }
    }

}
