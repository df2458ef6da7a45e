/*
 * Links a building's workforce to a logistic request receiver, giving each citizen who becomes an
 * active user of the workforce's usage slots a request executor and removing it when the citizen
 * leaves the slots or their skill slots close. Initialize must run first: it creates and
 * configures the receiver at the structure's logistic point, gives executors to current active
 * users, adopts busy executors from this tile and only then subscribes to workforce,
 * resource-manager and root-function events. OnDestroying unsubscribes those handlers and destroys
 * the receiver, while pausing unregisters the receiver and unpausing registers it again. As the
 * resource-limit handler, it checks limits and adjusts IncomingValue only for resources with
 * global access from the building, and treats all other resources as unlimited.
 */
using PC.Citizens;
using PC.Logistics;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleRequestHandler : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleResourceLimitHandler
    {
        [Inject] private PCExecutorsManager ExecutorsManager;
        [Inject] private PCResourceManager ResourceManager;

        [field: SerializeField] public PCCitizenWorkforce Workforce { get; protected set; }
        [SerializeField] private PCLogisticRequestReceiver LogisticRequestReceiver;

        public PCLogisticRequestReceiver GetLogisticRequestReceiver()
        {
            return LogisticRequestReceiver;
        }

        [field: SerializeField]
        public event Action<PCBuildingFunctionModuleRequestHandler> EventExecutorsUpdated;

        public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce, ERequestConstrain requestsConstrains, HashSet<ERequestConstrain> worksOnlyWithDedicatedProviders = null, Dictionary<Type, Func<IEnumerable<PCLogisticRequest>, IOrderedEnumerable<PCLogisticRequest>>> requestSortByRequestType = null)
        {
            base.Initialize(rootFunction);
            Workforce = workforce;
            Workforce.SetParent(this);

            LogisticRequestReceiver = GenericFactory.Create<PCLogisticRequestReceiver>(this);
            LogisticRequestReceiver.Initialize(
                RootFunction.BuildingInstance.GetStructureInstance().LogisticPoint,
                requestsConstrains,
                Workforce,
                worksOnlyWithDedicatedProviders,
                requestSortByRequestType);

            // The speed modifier is applied only for a positive ActionTime, so zero or a negative
            // value leaves the receiver's default execution speed.
            if (RootFunction.Function.RelatedBuildingMode.Asset.Data.ActionTime > 0)
            {
                LogisticRequestReceiver.ApplyRequestExecutionSpeedModifier(RootFunction.Function.RelatedBuildingMode.Asset.Data.ActionTime);
            }

            if (Workforce == null)
            {
                UnityEngine.Debug.LogWarning("PCBuildingFunctionModuleRequestHandler: Initialize: workforce is null");
                return;
            }

            // Citizens who were already active before the subscriptions below go through the same
            // handler, so those without an executor get one now.
            foreach (var activeUser in Workforce.GetUsageSlots().ActiveUsers)
            {
                OnCitizenAddedAsActiveToUsageSlots(Workforce.GetUsageSlots(), activeUser);
            }

            // Adopts executors whose base's logistic point is on this building's tile and that are
            // away from base, executing a request, or moving under a running position command,
            // moving them onto this receiver.
            foreach (var executor in ExecutorsManager.Executors.Where(
                e => e.SafeIsUnityNull() == false &&
                e.ExecutorBase != null &&
                e.ExecutorBase.LogisticPoint.Tile == RootFunction.BuildingInstance.LogisticPoint.Tile &&
                (e.IsInBase == false || e.IsExecutingRequest() || e.Citizen.PositionManager.PositionChangeCommand != null && e.Citizen.PositionManager.PositionChangeCommand.IsRunning)))
            {
                executor.ExecutorBase.ReassignExecutorToNewBase(executor, LogisticRequestReceiver, true);
            }

            EventExecutorsUpdated?.Invoke(this);

            // Subscriptions come after the initial pass, so the current active users are handled
            // once, by the loop above.
            foreach (var skillSlot in Workforce.WorkforceSkillsSlots)
            {
                skillSlot.EventClosingSlots += OnClosingWorkforceSkillSlots;
            }
            Workforce.GetUsageSlots().EventUserAddedAsActive += OnCitizenAddedAsActiveToUsageSlots;
            Workforce.GetUsageSlots().EventUserRemoved += OnCitizenRemovedFromUsageSlots;
            ResourceManager.GetState().EventResourceLimitUnreached += OnResourceLimitUnreached;

            rootFunction.EventPrepareLogisticRequestRecieversToCancelRequests += OnEventPrepareLogisticRequestRecieversToCancelRequests;
        }

        private void OnEventPrepareLogisticRequestRecieversToCancelRequests()
        {
            LogisticRequestReceiver.PrepareToCancelRequestsWhenDestroyed();
        }

        private void OnCitizenAddedAsActiveToUsageSlots(PCStructureContentUsageSlots usageSlots, PCCitizen citizen)
        {
            // A citizen who already has an executor on this receiver gets no second one.
            if (LogisticRequestReceiver.GetExecutors().Any(e => e.Citizen == citizen))
            {
                // One back at work: the requests queued while it was away are offered again.
                OnCitizenReassignedAsActiveToUsageSlots(usageSlots, citizen);
                return;
            }

            // The new executor is created for the structure instance, bound to this receiver and
            // citizen, then added to the receiver.
            var executor = GenericFactory.Create<PCLogisticRequestExecutor>(RootFunction.BuildingInstance.GetStructureInstance());
            executor.Initialize(LogisticRequestReceiver, citizen);
            LogisticRequestReceiver.AddExecutor(executor, false, false);

            EventExecutorsUpdated?.Invoke(this);
        }

        private void OnCitizenReassignedAsActiveToUsageSlots(PCStructureContentUsageSlots usageSlots, PCCitizen citizen)
        {
            TryToRedistributeRequests();
        }

        private void OnResourceLimitUnreached(PCResource resource)
        {
            TryToRedistributeRequests();
        }

        /// <summary>
        /// Shared by citizen reassignment and the resource manager's limit-unreached event, since
        /// both can let queued requests proceed.
        /// </summary>
        private void TryToRedistributeRequests()
        {
            LogisticRequestReceiver.TryToRedistributeQueuedRequests();
            EventExecutorsUpdated?.Invoke(this);
        }


        private void RemoveLogisticExecutor(PCCitizen citizen)
        {
            // Citizens without an executor here are ignored and raise no update event.
            var executor = LogisticRequestReceiver.GetExecutors().FirstOrDefault(e => e.Citizen == citizen);
            if (executor != null)
            {
                executor.RemoveInBase = true;
                // RemoveInBase is set before removal, and the second argument is true only when
                // the citizen is dead.
                LogisticRequestReceiver.RemoveExecutor(executor, !citizen.IsAlive());
                EventExecutorsUpdated?.Invoke(this);
            }
        }

        private void RemoveLogisticExecutors(List<PCCitizen> citizens)
        {
            foreach (var citizen in citizens)
            {
                RemoveLogisticExecutor(citizen);
            }
        }

        private void OnCitizenRemovedFromUsageSlots(PCStructureContentUsageSlots usageSlots, PCCitizen citizen)
        {
            RemoveLogisticExecutor(citizen);
        }

        private void OnClosingWorkforceSkillSlots(PCCitizenWorkforceSkillSlots skillSlots, List<PCCitizen> citizens)
        {
            RemoveLogisticExecutors(citizens);
        }


        protected override void OnPaused()
        {
            base.OnPaused();
            LogisticRequestReceiver.UnregisterReceiver();
        }

        protected override void OnUnpaused()
        {
            base.OnUnpaused();
            LogisticRequestReceiver.RegisterReceiver();
        }

        /// <summary>
        /// For a resource without global access from this building, availableCount is int.MaxValue
        /// and the result is always true.
        /// </summary>
        public bool CanGatherMoreResource(PCResource resource, out int availableCount)
        {
            if (resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance))
            {
                return ResourceManager.CanGatherMoreResource(resource, out availableCount);
            }
            else
            {
                availableCount = int.MaxValue;
                return true;
            }
        }

        /// <summary>
        /// Adds count to the resource's IncomingValue, doing nothing for resources without global
        /// access, matching CanGatherMoreResource.
        /// </summary>
        public void ReserveResource(PCResource resource, int count)
        {
            if (resource.CheckGlobalAccessFromBuilding(RootFunction.BuildingInstance) == false)
            {
                return;
            }
            resource.IncomingValue += count;
        }

        public void UnreserveResource(PCResource resource, int count)
        {
            // Passes the negated count, so unreserving 5 lowers IncomingValue by 5.
            ReserveResource(resource, -count);
        }

        protected override void OnDestroying()
        {
            base.OnDestroying();

            Workforce.GetUsageSlots().EventUserAddedAsActive -= OnCitizenAddedAsActiveToUsageSlots;
            Workforce.GetUsageSlots().EventUserRemoved -= OnCitizenRemovedFromUsageSlots;
            ResourceManager.GetState().EventResourceLimitUnreached -= OnResourceLimitUnreached;

            RootFunction.EventPrepareLogisticRequestRecieversToCancelRequests -= OnEventPrepareLogisticRequestRecieversToCancelRequests;

            // These are the same skill slots subscribed in Initialize.
            foreach (var skillSlot in Workforce.WorkforceSkillsSlots)
            {
                skillSlot.EventClosingSlots -= OnClosingWorkforceSkillSlots;
            }

            // Runs last, after every handler that uses the receiver has been unsubscribed.
            ScriptableObject.DestroyImmediate(LogisticRequestReceiver);
        }
    }
}
