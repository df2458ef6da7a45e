/*
 * Keeps a registry of logistic request executors and relays each executor's start, complete,
 * cancel and dispose events outward through manager-level events, so listeners subscribe once here
 * instead of to every executor. RegisterExecutor adds an executor to the set and hooks its four
 * events. When an executor reports disposal, OnExecutorDisposed unhooks it, drops it from the set
 * and raises the manager's disposed event. After deserialization the manager waits for the
 * game-loaded event before purging null entries from the set, and OnDestroy clears all outward
 * subscribers and unhooks every remaining executor before discarding the set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;
using Debug = UnityEngine.Debug;

namespace PC.Logistics
{
    public class PCExecutorsManager : VMSerializableScriptableObject
    {
        [Inject]
        IGameManager GameManager;
        /// <summary>
        /// Registering the same executor twice leaves one set entry but attaches its handlers
        /// again, so each relayed event would then fire once per registration.
        /// </summary>
        public HashSet<PCLogisticRequestExecutor> Executors = new HashSet<PCLogisticRequestExecutor>();
        protected override bool CanHaveChildren => false;

        [field: SerializeField]
        public event Action<PCLogisticRequestExecutor> EventExecutorRequestStarted;
        [field: SerializeField]
        public event Action<PCLogisticRequestExecutor> EventExecutorRequestCompleted;
        [field: SerializeField]
        public event Action<PCLogisticRequestExecutor> EventExecutorRequestCanceled;

        [field: SerializeField]
        public event Action<PCLogisticRequestExecutor> EventExecutorAdded;
        [field: SerializeField]
        public event Action<PCLogisticRequestExecutor> EventExecutorDisposed;

        public event Action<PCLogisticRequestExecutor> EventNonSerializedExecutorSet;

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Outward listeners are cleared before the executors are unhooked, so once destroyed
            // the manager holds no references to either side.
            EventExecutorRequestStarted = null;
            EventExecutorRequestCompleted = null;
            EventExecutorRequestCanceled = null;
            EventExecutorAdded = null;
            EventExecutorDisposed = null;

            if (Executors != null)
            {
                foreach (var executor in Executors)
                {
                    // Null entries can remain in the set until OnGameLoaded purges them, so they
                    // are skipped rather than dereferenced.
                    if (executor == null) continue;
                    executor.EventDisposed -= OnExecutorDisposed;
                    executor.EventRequestStarted -= OnRequestStarted;
                    executor.EventRequestCompleted -= OnRequestCompleted;
                    executor.EventRequestCanceled -= OnRequestCanceled;
                }
            }
            Executors?.Clear();
            // After this the manager must not be reused: RegisterExecutor and
            // DebugExecutedRequests read Executors without a null check.
            Executors = null;
            EventNonSerializedExecutorSet = null;
        }

        /// <summary>
        /// Lets outside code raise EventNonSerializedExecutorSet, since a C# event can only be
        /// invoked from inside its declaring class.
        /// </summary>
        public void InvokeEventNonSerializedExecutorSet(PCLogisticRequestExecutor executor)
        {
            EventNonSerializedExecutorSet?.Invoke(executor);
        }

        public void RegisterExecutor(PCLogisticRequestExecutor executor)
        {
            Executors.Add(executor);

            // Listeners hear of the executor before its events are hooked, so anything the
            // executor raises during this callback is not relayed.
            EventExecutorAdded?.Invoke(executor);

            executor.EventDisposed += OnExecutorDisposed;
            executor.EventRequestStarted += OnRequestStarted;
            executor.EventRequestCompleted += OnRequestCompleted;
            executor.EventRequestCanceled += OnRequestCanceled;
        }

        /// <summary>
        /// The three request handlers only forward the executor to the matching manager event;
        /// RegisterExecutor hooks them once per executor.
        /// </summary>
        void OnRequestCompleted(PCLogisticRequestExecutor executor)
        {
            EventExecutorRequestCompleted?.Invoke(executor);
        }
        void OnRequestCanceled(PCLogisticRequestExecutor executor)
        {
            EventExecutorRequestCanceled?.Invoke(executor);
        }

        void OnRequestStarted(PCLogisticRequestExecutor executor)
        {
            EventExecutorRequestStarted?.Invoke(executor);
        }

        void OnExecutorDisposed(PCLogisticRequestExecutor executor)
        {
            // Unhooking comes before removal and notification, so when EventExecutorDisposed
            // listeners run the executor is no longer wired to this manager or held in the set.
            executor.EventDisposed -= OnExecutorDisposed;
            executor.EventRequestStarted -= OnRequestStarted;
            executor.EventRequestCompleted -= OnRequestCompleted;
            executor.EventRequestCanceled -= OnRequestCanceled;

            Executors.Remove(executor);

            EventExecutorDisposed?.Invoke(executor);

        }

        /// <summary>
        /// Collects the current request of every executor that is executing one, then logs and
        /// returns them in descending Weight, one line each with citizen ID, request type, weight,
        /// source and destination.
        /// </summary>
        public string DebugExecutedRequests()
        {
            string result = "Currently executed requests:\n";
            LinkedList<PCLogisticRequest> requests = new LinkedList<PCLogisticRequest>();
            foreach (var executor in Executors)
            {
                if (executor.IsExecutingRequest())
                {
                    requests.AddLast(executor.RequestExecuteCommand.GetRequest());
                }
            }

            foreach (var request in requests.OrderByDescending(r => r.Weight))
            {
                result += "[CitizenID]" + request.Executor.Citizen.ID + "|[Type]" + request.GetType()?.ToString() + "|[Weight]" + request.Weight;
                // Direction picks the source end: FromProvider runs from the provider's point to
                // the executor base, and any other direction runs from the executor base to the
                // provider.
                var provider = request.Direction == ELogisticRequestDirection.FromProvider ? request.GetProvider().LogisticPoint : request.Executor.ExecutorBase.LogisticPoint;
                var destination = request.Direction == ELogisticRequestDirection.FromProvider ? request.Executor.ExecutorBase.LogisticPoint : request.GetProvider().LogisticPoint;
                PCStructureInstance sourceStrcuture = provider.StructureInstance;
                PCStructureInstance destinStrcuture = destination.StructureInstance;
                // A structure name is prefixed only when the point has a structure instance;
                // otherwise only the tile index is written.
                result += "|[From]" + (sourceStrcuture ? sourceStrcuture.GetName() + " " : "") + provider.TilePosIndex +
                    "|[Destination]" + (destinStrcuture ? destinStrcuture.GetName() + " " : "") + destination.TilePosIndex + "\n";
            }
            Debug.Log(result);
            return result;
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // The purge is not run here but waits for EventGameLoaded.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        void OnGameLoaded()
        {
            // The handler unsubscribes itself, so the purge runs once per load.
            GameManager.EventGameLoaded -= OnGameLoaded;
            Executors.RemoveWhere(e => e == null);
        }
    }
}
