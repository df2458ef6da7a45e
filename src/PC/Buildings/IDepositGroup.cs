/*
 * Describes a group of resource deposits together with the buildings selected in or covered by its
 * area. It is disposable, and its base interfaces give it a logistic priority and a dedicated
 * workforce. It raises events when buildings, resources, worker counts or deposits change. Callers
 * switch gathering on or off per resource through SetResourceGathering and read the resulting
 * states, resources and deposit instances.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Logistics;

namespace PC.Buildings
{
    public interface IDepositGroup : IDisposable, IPCLogisticPriorityProvider, IPCDedicatedCitizenWorkforceProvider
    {
        /// <summary>
        /// The disposal and worker-count events hand listeners the concrete PCDepositGroup, while
        /// the building and resource events pass the IDepositGroup interface together with the item
        /// that changed.
        /// </summary>
        event Action<PCDepositGroup> EventGroupDisposed;
        event Action<PCDepositGroup> EventDepositDisposed;
        event Action<IDepositGroup, PCBuildingInstance> EventBuildingAdded;
        event Action<IDepositGroup, PCBuildingInstance> EventBuildingRemoved;
        event Action<IDepositGroup, PCResource> EventResourceActivated;
        event Action<IDepositGroup, PCResource> EventResourceDeactivated;
        event Action<PCDepositGroup> EventWorkersCountChanged;
        event Action<PCDepositGroup> EventCurrentWorkersCountChanged;
        /// <summary>
        /// This event carries no arguments, so listeners must read Resources themselves to see the
        /// recalculated data.
        /// </summary>
        event Action EventResourcesRecalculated;
        int CurrentWorkersCount { get; }
        int TotalSlotsCount { get; }
        PCDepositGroup.GridArea SelectedArea { get; }
        IReadOnlyCollection<PCBuildingInstance> SelectedBuildings { get; }
        IReadOnlyCollection<PCBuildingInstance> CoveredBuildings { get; }
        IReadOnlyList<PCDepositGroup.ResourceData> Resources { get; }
        /// <summary>
        /// forceActivate defaults to false, so a forced activation happens only when a caller asks
        /// for it explicitly.
        /// </summary>
        void SetResourceGathering(PCResource resource, bool active, bool forceActivate = false);
        float GetAvargeProductionCount();
        List<PCStructureStateData.StructureState> GetCurrentStates();
        bool IsSelectable { get; }
        bool IsDerelictsAllowed { get; }
        PCResourceSet ResourceSet { get; }
        IReadOnlyCollection<PCResourceDepositInstance> DepositInstances { get; }
    }
}
