/*
 * Access point function that holds a resource depot, a citizen tribe filter and, when its mode has
 * a range, a building range. Modules are created in OnInitialize and owned by this function. The
 * tribe filter calls back to remove citizens of a filtered tribe from the building's usage slots.
 * The range limits its targets to buildings whose active function holds citizens.
 */
using Newtonsoft.Json;
using PC.Citizens;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC
{
    /// <summary>
    /// Acts as its own range limiter and range client, with the full range always active.
    /// </summary>
    public class PCBuildingFunctionAccessPoint : PCBuildingFunctionAbstract,
                                                IPCBuildingFunctionModuleResourceDepotProvider,
                                                IPCBuildingCitizenTribeFilterHandlerProvider,
                                                IRangeClient,
                                                IPCBuildingRangeLimiter
    {
        [SerializeField] private PCBuildingFunctionModuleResourceDepot ResourceDepotModule;
        [SerializeField] private PCBuildingCitizenTribeFilterHandler CitizenTribeFilterHandler;
        [SerializeField] private PCBuildingRange Range;
        
        public PCBuildingFunctionModuleResourceDepot GetResourceDepotModule()
        {
            return ResourceDepotModule;
        }
        public PCBuildingCitizenTribeFilterHandler GetCitizenTribeFilterHandler()
        {
            return CitizenTribeFilterHandler;
        }
        
        //
        //Range
        //
        public float GetActiveRangePercent() => 1;
        /// <summary>
        /// Null when the mode's range is 0, because no range is created then.
        /// </summary>
        public PCBuildingRange GetBuildingRange() => Range;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            
            // The range is created only for a positive default range, and it is given this
            // function as both limiter and client.
            if (Function.DefaultRange > 0)
            {
                Range = GenericFactory.Create<PCBuildingRange>(this);
                Range.RangeLimiter = this;
                Range.Initialize(BuildingInstance, Function.DefaultRange, this);   
            }
            
            ResourceDepotModule = GenericFactory.Create<PCBuildingFunctionModuleResourceDepot>(this);
            ResourceDepotModule.Initialize(this);
            
            CitizenTribeFilterHandler = GenericFactory.Create<PCBuildingCitizenTribeFilterHandler>(this);
            // The handler receives ClearAccommodatedTribeCitizens as its callback for clearing a
            // tribe's citizens.
            CitizenTribeFilterHandler.Initialize(this, ClearAccommodatedTribeCitizens);
        }

        /// <summary>
        /// Removes each active or incoming user of the given tribe from the usage slots.
        /// </summary>
        private void ClearAccommodatedTribeCitizens(PCCitizenTribe tribe)
        {
            var structureContentUsageSlots = BuildingInstance.GetUsageSlots();
            // Copies both collections into a new list first, because RemoveSingleUser changes the
            // slot lists during the loop.
            var citizens = new List<PC.Citizens.PCCitizen>(structureContentUsageSlots.ActiveUsers);
            citizens.AddRange(structureContentUsageSlots.IncomingUsers);
            foreach (var citizen in citizens.Where(citizen => citizen.Tribe == tribe))
            {
                structureContentUsageSlots.RemoveSingleUser(citizen);
            }
        }

        /// <summary>
        /// The range is checked before disposing because it may not exist; the depot module is not
        /// disposed here.
        /// </summary>
        protected override void OnDisposing()
        {
            base.OnDisposing();
            CitizenTribeFilterHandler.Dispose();
            if(Range) Range.Dispose();
        }
        
        

        //Range
        public bool IsAvailableForRange(PCStructureInstance structureInstance, PCBuildingRange.RangeType rangeType)
        {
            // Only structures with a building whose active function holds citizens can fall within
            // this range.
            return structureInstance.BuildingInstance && structureInstance.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleCitizensHolderProvider;
        }
    }
}
