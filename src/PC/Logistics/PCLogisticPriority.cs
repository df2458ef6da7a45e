/*
 * Holds the logistic priority of one provider: a level within the workforce priority range plus a
 * top-priority stamp taken from the shared counter in PCLogisticManagerState. Changes to the level
 * or stamp raise EventPriorityChanged. PropagatePriority copies the level to every provider of the
 * same kind, and SetTopPriority hands out stamps so that IsTopPriority can recognize the most
 * recently raised provider.
 */
using System;
using System.Linq;
using PC.Buildings;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Logistics
{
    public class PCLogisticPriority : VMSerializableScriptableObject
    {
        /// <summary>
        /// Used only in the equality check of IsVeryHighPriority; the range check in SetPriority
        /// uses WorkforcePrioritiesCount instead.
        /// </summary>
        private const int HighestPriority = 4;

        [Inject]
        private PCDefaults Defaults;

        [Inject]
        private PCBuildingManager BuildingManager;
        [Inject]
        private PCDepositGroupManager GroupsManager;

        [Inject]
        private PCLogisticManager LogisticManager;
        
        [SerializeField]
        private int Priority;

        [SerializeField]
        private int TopPriority;

        [field: SerializeField]
        public PCLogisticPoint RelatedLogisticPoint { get; private set; }

        [field: SerializeField]
        public IPCLogisticPriorityProvider PriorityProvider { get; private set; }

        [field: SerializeField]
        public event Action<PCLogisticPriority> EventPriorityChanged;

        public int GetTopPriorityValue => TopPriority;

        public bool TopPriorityModified;

        public PCLogisticPriority Initialize(IPCLogisticPriorityProvider provider,
            PCLogisticPoint relatedLogisticPoint = null)
        {
            PriorityProvider = provider;
            RelatedLogisticPoint = relatedLogisticPoint;

            // Integer halving: a WorkforcePrioritiesCount of 5 or of 4 both give 2.
            SetPriority(Defaults.WorkforcePrioritiesCount / 2); // start with medium priority.

            return this;
        }

        public void Dispose()
        {
            // Skipped once the application is quitting; otherwise this object is destroyed
            // immediately.
            if (PCGameController.wasApplicationQuit)
            {
                return;
            }
            DestroyImmediate(this);
        }

        public int GetPriority(bool useTopPriority = false)
        {
            if (!useTopPriority)
            {
                return Priority;
            }
            // The stamp is added on top of the level. For example, level 2 with stamp 101 gives
            // 103, while an unstamped level 4 gives 4.
            return Priority + TopPriority;
        }

        public bool IsVeryHighPriority(bool useTopPriority = false) =>
            GetPriority(useTopPriority) == HighestPriority;

        public void SetPriority(PCLogisticPriority priorityToCopy)
        {
            // The stamp is copied even if the level is then rejected as out of range, and only the
            // level change raises the event.
            TopPriority = priorityToCopy.TopPriority;
            SetPriority(priorityToCopy.Priority);
        }

        public void SetPriority(int value)
        {
            // Out-of-range values are ignored silently. A valid value raises the event even when
            // it equals the current one.
            if (value < 0 || value >= Defaults.WorkforcePrioritiesCount)
            {
                return;
            }

            Priority = value;
            EventPriorityChanged?.Invoke(this);
        }
        

        public void PropagatePriority()
        {
            if (PriorityProvider is PCBuildingInstance priorityBuilding)
            {
                // Matches buildings of the same building type, including this one, which receives
                // its own level again.
                var buildings = BuildingManager.GetState().CreatedStructures.BuildingInstances.Where(b =>
                    b.Building == priorityBuilding.Building);
                PropagatePriority(buildings);
            }
            else if (PriorityProvider is PCConstructionCommand constructionCommand)
            {
                // Commands match when they share the same buildable archetype, compared by
                // reference.
                var constructionCommands = BuildingManager.GetState().CreatedStructures.Structures
                    .Where(s => s.GetStructureContent() is PCConstructionCommand c && (object)c.GetBuildableArchetype() == (object)constructionCommand.GetBuildableArchetype())
                    .Select(s => s.GetStructureContent() as PCConstructionCommand);
                PropagatePriority(constructionCommands);
            }
            else if (PriorityProvider is PCDeconstructionCommand deconstructionCommand)
            {
                var deconstructionCommands = BuildingManager.GetState().CreatedStructures.Structures
                    .Where(s => s.GetStructureContent() is PCDeconstructionCommand c && (object)c.GetBuildableArchetype() == (object)deconstructionCommand.GetBuildableArchetype())
                    .Select(s => s.GetStructureContent() as PCDeconstructionCommand);
                PropagatePriority(deconstructionCommands);
            }
            else if(PriorityProvider is PCDepositGroup)
            {
                // A deposit group spreads to every group the manager holds; any other kind of
                // provider spreads to nothing.
                PropagatePriority<IDepositGroup>(GroupsManager.Groups);
            }
        }

        private void PropagatePriority<T>(System.Collections.Generic.IEnumerable<T> propagationTargets)
        where T : IPCLogisticPriorityProvider
        {
            foreach (T entity in propagationTargets)
            {
                // Only the level spreads; each target keeps its own top-priority stamp and raises
                // its own change event.
                entity.LogisticPriority.SetPriority(Priority);
            }
        }

        public void SetTopPriority()
        {
            // Takes a fresh value from the shared counter, so this provider now holds the newest
            // stamp.
            TopPriority = LogisticManager.GetState().GetNewTopPriority();
            LogisticManager.GetState().InvokeNonSerializedGlobalTopPriorityChangedEvent();
            EventPriorityChanged?.Invoke(this);
        }

        public void SetTopPriority(int specificPriority)
        {
            // A requested stamp above the shared counter is not used as given; a fresh one is
            // taken instead. With the counter at 105 and a request of 110, the provider gets 106.
            if (LogisticManager.GetState().GetCurrentTopPriorityValue() < specificPriority)
            {
                SetTopPriority();
                return;
            }
            // A value equal to the counter makes this the newest stamp, so the global change event
            // is raised; a lower value is stored without it.
            if (LogisticManager.GetState().GetCurrentTopPriorityValue() == specificPriority)
            {
                LogisticManager.GetState().InvokeNonSerializedGlobalTopPriorityChangedEvent();
            }
            TopPriority = specificPriority;
            EventPriorityChanged?.Invoke(this);
        }

        /// <summary>
        /// Compares with the counter's current value, so this turns false as soon as any newer
        /// stamp is handed out.
        /// </summary>
        public bool IsTopPriority() => LogisticManager.GetState().GetCurrentTopPriorityValue() == TopPriority;
    }
}
