/*
 * Resource gathering function with one workforce shared by a gathering group handler and a
 * logistic request handler. The request handler takes scavenger requests only and sorts scavenge
 * requests with the gathering group's sort. A tribe filter handler removes workers of disallowed
 * tribes from that workforce. The gathering group handler doubles as the resource limit handler,
 * and its collecting range is the building range.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using IXRANEX;
using System.Linq;

namespace PC
{
    public class PCBuildingFunctionResourceGathering : PCBuildingFunctionWithWorkforces, IPCBuildingFunctionModuleRequestHandlerProvider, IPCBuildingFunctionModuleResourceLimitHandlerProvider, IPCBuildingFunctionModuleGatheringGroupHandlerProvider, IRangeClient, IPCBuildingCitizenTribeFilterHandlerProvider
    {
        [SerializeField] private PCBuildingFunctionModuleGatheringGroupHandler _GatheringGroupHandler;
        [SerializeField] private PCBuildingFunctionModuleRequestHandler _RequestHandler;
        [SerializeField] private PCBuildingCitizenTribeFilterHandler CitizenTribeFilterHandler;
        
        public float GetActiveRangePercent() => 1;
        public PCBuildingRange GetBuildingRange() => GatheringGroupHandler.CollectingRange;
        
        public PCBuildingFunctionModuleGatheringGroupHandler GatheringGroupHandler => _GatheringGroupHandler;
        /// <summary>
        /// The same gathering group object serves as the resource limit handler, so limits and
        /// gathering share state.
        /// </summary>
        public IPCBuildingFunctionModuleResourceLimitHandler ResourceLimitHandler => _GatheringGroupHandler;
        public PCBuildingFunctionModuleRequestHandler RequestHandler => _RequestHandler;
        public PCBuildingCitizenTribeFilterHandler GetCitizenTribeFilterHandler()
        {
            return CitizenTribeFilterHandler;
        }
        
        protected override void OnInitialize()
        {
            base.OnInitialize();
            InitializeWorkforces(1);
            
            _GatheringGroupHandler = GenericFactory.Create<PCBuildingFunctionModuleGatheringGroupHandler>(this);
            _GatheringGroupHandler.Initialize(this, Workforces[0]);
            
            _RequestHandler = GenericFactory.Create<PCBuildingFunctionModuleRequestHandler>(this);
            // Registers a sorter for PCLogisticRequestScavenge requests, keyed by type, and passes
            // the scavenger constraint as well as a set holding it.
            _RequestHandler.Initialize(this, Workforces[0], ERequestConstrain.Scavenger, new HashSet<ERequestConstrain>() {ERequestConstrain.Scavenger}, new Dictionary<Type, Func<IEnumerable<PCLogisticRequest>, IOrderedEnumerable<PCLogisticRequest>>>()
            {
                { typeof(PCLogisticRequestScavenge), _GatheringGroupHandler.ScavengeRequestsSort }
            });
            
            CitizenTribeFilterHandler = GenericFactory.Create<PCBuildingCitizenTribeFilterHandler>(this);
            // The callback ignores which tribe changed and removes every worker whose tribe is no
            // longer in the allowed set.
            CitizenTribeFilterHandler.Initialize(this, ClearTribeWorkers);
            
            // Fills workforces only after the tribe filter exists, so the filter is in place when
            // filling.
            CallFillUpWorkforces();
        }

        private void ClearTribeWorkers(PCCitizenTribe tribe)
        {
            Workforces[0]?.RemoveNotAllowedWorkers(CitizenTribeFilterHandler.CitizenTribeFilter.GetAllowedTribes());
        }
        
        protected override void OnDisposing()
        {
            base.OnDisposing();
            
            // Disposes the tribe filter handler created during initialization.
            CitizenTribeFilterHandler.Dispose();
        }
    }
}
