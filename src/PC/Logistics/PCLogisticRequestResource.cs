/*
 * Base for resource transfer requests; it holds the resource, the goal amount and the amount in
 * flight, and stamps a UTC wall-clock time both at initialization and when the request starts.
 */
using System;
using UnityEngine;

namespace PC.Logistics
{
    public abstract class PCLogisticRequestResource : PCLogisticRequest
    {
        [field: SerializeField] public PCResource Resource { get; private set; }
        public int GoalAmount;
        public int ExecutingAmount;
        [field: SerializeField] public event Action<int> EventExecutingAmountChanged;
        [field: SerializeField] public DateTime creationTime { get; private set; }

        /// <summary>
        /// Read during Initialize when no constraints are given, so it must already resolve by
        /// then.
        /// </summary>
        public abstract ILogisticPoint Provider { get; }

        public void Initialize(PCResource resource, int goalAmount, ELogisticRequestDirection direction, ERequestConstrain? constarains)
        {
            // With null constraints, Initialize falls back to those of the provider structure's
            // resource manager.
            ERequestConstrain constrains = constarains ?? Provider.LogisticPoint.StructureInstance.StructureResourceManager.RequestsConstrains;
            Resource = resource;
            GoalAmount = goalAmount;
            base.Initialize(constrains);
            Direction = direction;
            creationTime = DateTime.UtcNow;
        }

        protected override void StartRequested()
        {
            base.StartRequested();
            // Starting the request resets the timestamp.
            creationTime = DateTime.UtcNow;
        }

        public void SetExecutingAmount(int value)
        {
            ExecutingAmount = value;
        
            EventExecutingAmountChanged?.Invoke(value);
        }
        
        public void ChangeGoalAmount(int newGoalAmount)
        {
            GoalAmount = newGoalAmount;
        }

        /// <summary>
        /// Completes the request and then the executor's side; an Executor must be assigned.
        /// </summary>
        public void ForceCompleteRequest()
        {
            CompleteRequest();
            Executor.CompleteRequest();
        }

    
    }
}
