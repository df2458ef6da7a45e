/*
 * Keeps a first-in, first-out line of executors waiting to take logistic requests. An executor is
 * admitted only while the primary workforce still has enough free slots for the executors already
 * queued plus those still incoming. While an executor is queued, its completed and canceled events
 * are forwarded as one parameterless event. Initialize must run before
 * TryToAddExecutorReadyToWork, because the admission check reads the workforce provider. Taking,
 * clearing and OnDestroy each unsubscribe executors as they leave.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC.Logistics
{
    /// <summary>
    /// Class that handles queue from waiting executor(citizen) that is waiting in hold wait area, the executors are ready to execute requests.
    /// </summary>
    public class PCLogisitcRequestWaitingExecutorsQueue : VMSerializableScriptableObject
    {
        #region SerializedData

        [SerializeField] private Queue<PCLogisticRequestExecutor>
            _ExecutorsReadyToWork = new Queue<PCLogisticRequestExecutor>();
        
        [SerializeField]
        private IWorkforceProvider WorkforceProvider;
        
        #endregion
        
        #region Events
        /// <summary>
        /// Invoked when one of citizens inside of queue finished request and can be ordered to next movement - tracker reservation system, because it act like an invlidator object.
        /// </summary>
        [field: SerializeField]
        public event Action EventQueuedExecutorFinishedRequest;
        #endregion
        
        #region Properties
        
        public IReadOnlyCollection<PCLogisticRequestExecutor> ExecutorsReadyToWork => _ExecutorsReadyToWork;

        #endregion
        public PCLogisitcRequestWaitingExecutorsQueue Initialize(IWorkforceProvider workforceProvider)
        {
            WorkforceProvider = workforceProvider;
            return this;
        }

        public bool TryToAddExecutorReadyToWork(PCLogisticRequestExecutor executor, int incomingExecutors)
        {
            // Refuses duplicates, then requires free slots minus already-queued executors to be at
            // least incomingExecutors. Example: 5 free slots and 3 queued leave 2, so 2 incoming
            // are accepted but 3 are refused.
            if (_ExecutorsReadyToWork.Contains(executor) || WorkforceProvider.GetPrimaryWorkforce().GetFreeSlotsCount()-ExecutorsReadyToWork.Count < incomingExecutors)
            {
                return false;
            }
            
            _ExecutorsReadyToWork.Enqueue(executor);
            // Both events go to one handler, so listeners cannot tell a completed request from a
            // canceled one.
            executor.EventRequestCompleted += OnRequestFinishedByExecutor;
            executor.EventRequestCanceled += OnRequestFinishedByExecutor;
            return true;
        }

        public PCLogisticRequestExecutor TakeReadyExecutor()
        {
            if (_ExecutorsReadyToWork.Count > 0)
            {
                // Handlers are removed from the head while it is still queued, so the returned
                // executor no longer raises the queue's event; an empty queue yields null.
                _ExecutorsReadyToWork.Peek().EventRequestCompleted -= OnRequestFinishedByExecutor;
                _ExecutorsReadyToWork.Peek().EventRequestCanceled -= OnRequestFinishedByExecutor;
                return _ExecutorsReadyToWork.Dequeue();
            }
            return null;
        }

        public void ClearQueue()
        {
            while (_ExecutorsReadyToWork.Count > 0)
            {
                PCLogisticRequestExecutor executor = _ExecutorsReadyToWork.Dequeue();
                executor.EventRequestCompleted -= OnRequestFinishedByExecutor;
                executor.EventRequestCanceled -= OnRequestFinishedByExecutor;
            }
        }
        
        /// <summary>
        /// The executor argument is dropped; listeners only learn that some queued executor
        /// finished.
        /// </summary>
        private void OnRequestFinishedByExecutor(PCLogisticRequestExecutor executor)
        {
            EventQueuedExecutorFinishedRequest?.Invoke();
        }

        public override void OnDestroy()
        {
            // deregisters all events, etc.
            ClearQueue();
            base.OnDestroy();
        }
    }
}
