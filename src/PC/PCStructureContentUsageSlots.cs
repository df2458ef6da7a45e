/*
 * Tracks a fixed number of usage slots on a structure and holds each citizen as either incoming
 * (moving toward the slots' logistic point) or active (using a slot). AssignCitizen is the entry
 * point. It activates a citizen at once, or, when the citizen stands on a different tile from the
 * logistic point, marks them incoming and starts a position change order whose completion callback
 * promotes them to active. Death handlers and order handlers are attached per citizen and detached
 * when that user is removed or this object is destroyed. Initialize needs the injected manager,
 * and shrinking the slot count evicts users from the ends of the lists.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Logistics;
using PC.Positions;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCStructureContentUsageSlots : VMSerializableScriptableObject
    {
        /// <summary>
        /// Initialize calls this without a null check, so injection must happen before Initialize;
        /// OnDestroy tolerates it being null.
        /// </summary>
        [Inject] private PCUsageSlotsManager UsageSlotsManager;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "SC")]
        public int SlotsCount { get; private set; }

        /// <summary>
        /// Citizens reserving a slot while travelling; SetCitizenAsActiveUser moves them out of
        /// this list, so a citizen normally sits in only one of the two lists.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "IU")]
        private List<PCCitizen> _IncomingUsers = new List<PCCitizen>();

        [SerializeField]
        [JsonProperty(PropertyName = "AU")]
        private List<PCCitizen> _ActiveUsers = new List<PCCitizen>();

        /// <summary>
        /// Orders started by AssignCitizen, kept so OnDestroy can detach this object's handlers
        /// from them; an order drops out of the list when it raises EventDestroyed.
        /// </summary>
        [SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByAssignCitizen = new List<PCCitizenPositionChangeOrder>();

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "LP")]
        public ILogisticPoint LogisticPointProvider { get; private set; }

        /// <summary>
        /// True only when the provider is a VMSerializableScriptableObject that Unity does not
        /// treat as destroyed; any other ILogisticPoint implementation counts as no provider.
        /// </summary>
        public bool HasLogisticPointProvider => LogisticPointProvider is VMSerializableScriptableObject vmSerializableScriptableObject && !vmSerializableScriptableObject.SafeIsUnityNull();

        public IReadOnlyList<PCCitizen> IncomingUsers => _IncomingUsers;
        public IReadOnlyList<PCCitizen> ActiveUsers => _ActiveUsers;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EAA")]
        public event Action<PCStructureContentUsageSlots, PCCitizen> EventUserAddedAsActive;

        public event Action<PCStructureContentUsageSlots, PCCitizen> EventNonSerializedUserReassignedAsActive;
        public event Action<PCStructureContentUsageSlots, PCCitizen> EventNonSerializedUserAddedAsIncoming;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EUR")]
        public event Action<PCStructureContentUsageSlots, PCCitizen> EventUserRemoved;

        public event Action<PCStructureContentUsageSlots> EventNonSerializedAllUsersRemoved;

        /// <summary>
        /// Occupancy counts both lists: with SlotsCount 3, one incoming and two active users give
        /// false.
        /// </summary>
        public bool HasFreeSlot()
        {
            return IncomingUsers.Count + ActiveUsers.Count < SlotsCount;
        }

        public int FreeSlotsCount => SlotsCount - (IncomingUsers.Count + ActiveUsers.Count);

        [field: SerializeField]
        public bool WasDisposed { get; private set; } = false;

        /// <summary>
        /// Sets capacity directly without evicting existing users; ChangeUsageSlotsCount is the
        /// path that evicts.
        /// </summary>
        public void Initialize(ILogisticPoint logisticPoint, int maxSlots)
        {
            LogisticPointProvider = logisticPoint;
            SlotsCount = maxSlots;
            UsageSlotsManager.RegisterUsageSlots(this);
        }

        /// <summary>
        /// Returns an order only when movement was started. It returns null when the citizen is
        /// already incoming, when no slot is free, or when the citizen was activated immediately.
        /// An already active citizen uses no new slot and only raises the reassignment event and
        /// callback.
        /// </summary>
        public PCCitizenPositionChangeOrder AssignCitizen(PCCitizen citizen, Action onAddedAsActive = null, bool setPositionOrderToSlots = true)
        {
            if (ContainsIncomingUser(citizen))
            {
                return null;
            }

            if (ContainsActiveUser(citizen))
            {
                EventNonSerializedUserReassignedAsActive?.Invoke(this, citizen);
                onAddedAsActive?.Invoke();
            }
            else
            {
                if (!HasFreeSlot())
                {
                    return null;
                }

                // Unsubscribing first keeps repeated assignments from stacking duplicate death
                // handlers.
                citizen.EventDeath -= RemoveSingleUser;
                citizen.EventDeath += RemoveSingleUser;

                if (HasLogisticPointProvider)
                {
                    PCLogisticPoint logisticPoint = LogisticPointProvider?.LogisticPoint;
                    // Movement happens only when requested, when the point exists, and when the
                    // citizen is not already on its tile; otherwise control falls through to
                    // immediate activation.
                    if (setPositionOrderToSlots && logisticPoint && citizen.PositionManager.TilePosIndex != logisticPoint.TilePosIndex)
                    {
                        // Marking the citizen incoming before the order runs reserves the slot
                        // during travel; onAddedAsActive goes to the order instead of being
                        // invoked here.
                        SetCitizenAsIncomingUser(citizen);
                        PCCitizenPositionChangeOrder positionOrder = GenericFactory.Create<PCCitizenPositionChangeOrder>(citizen);
                        // The order receives SetCitizenAsActiveAfterOrderCompleted, which this
                        // class later detaches from the order's EventCompleted, so it acts as the
                        // completion handler that promotes the citizen.
                        positionOrder.Initialize(citizen, logisticPoint, null, null, SetCitizenAsActiveAfterOrderCompleted, null, null, onAddedAsActive);
                        AddOrderInvokedByAssignCitizen(positionOrder);
                        positionOrder.Execute();
                        return positionOrder;
                    }
                }

                SetCitizenAsActiveUser(citizen);
                onAddedAsActive?.Invoke();
            }

            return null;
        }

        private void AddOrderInvokedByAssignCitizen(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByAssignCitizen.Add(order as PCCitizenPositionChangeOrder);
            // Subscribing to EventDestroyed lets the tracking list prune itself when an order is
            // destroyed.
            order.EventDestroyed += RemoveOrderInvokedByAssignCitizen;
        }


        private void RemoveOrderInvokedByAssignCitizen(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByAssignCitizen.Remove(order as PCCitizenPositionChangeOrder);
        }

        private void UnbindFromOrdersInvokedByAssignCitizen()
        {
            if (OrdersInvokedByAssignCitizen.IsNullOrEmpty())
            {
                return;
            }

            foreach (PCCitizenPositionChangeOrder order in OrdersInvokedByAssignCitizen)
            {
                // Unity's bool conversion skips orders that have already been destroyed.
                if (order)
                {
                    order.EventCompleted -= SetCitizenAsActiveAfterOrderCompleted;
                    order.EventDestroyed -= RemoveOrderInvokedByAssignCitizen;
                }
            }

            OrdersInvokedByAssignCitizen.Clear();
        }

        private void SetCitizenAsActiveAfterOrderCompleted(PCAbstractPositionChangeOrder order)
        {
            // An order can complete after this object is destroyed. "!this" catches Unity
            // destruction, and WasDisposed is set at the start of OnDestroy.
            if (!this || WasDisposed)
            {
                Debug.LogError("SetCitizenAsActiveAfterOrderCompleted invoked on destroyed " + this);
                return;
            }

            SetCitizenAsActiveUser((order as PCCitizenPositionChangeOrder).Citizen);
        }

        /// <summary>
        /// Only the overflow beyond currently unused slots is evicted. Old 5 with 2 users means 3
        /// unused; a new count of 1 gives change -4, then 3 + -4 = -1, so one user is evicted. A
        /// new count of 3 gives 3 + -2 = 1, so nothing is evicted. Eviction takes the last active
        /// user first, then the last incoming user.
        /// </summary>
        public void ChangeUsageSlotsCount(int usageSlots)
        {
            int oldUsageSlots = SlotsCount;
            int unusedSlotsCount = oldUsageSlots - (IncomingUsers.Count + ActiveUsers.Count);

            SlotsCount = usageSlots;
            int change = SlotsCount - oldUsageSlots;

            if (change >= 0)
            {
                return;
            }

            change = unusedSlotsCount + change;
            if (change >= 0)
            {
                return;
            }

            PCCitizen citizen = null;
            for (int i = Mathf.Abs(change); i > 0; i--)
            {
                citizen = null;
                if (_ActiveUsers.Count > 0)
                {
                    citizen = _ActiveUsers.Last();
                } else if (_IncomingUsers.Count > 0)
                {
                    citizen = _IncomingUsers.Last();
                }

                // Both lists are empty, so there is nothing left to evict.
                if (!citizen)
                {
                    break;
                }

                RemoveUser(citizen);

                // The citizen's current command is interrupted only if it belongs to this slot
                // set, after the user has already been removed.
                if (this == citizen.NeedManager.CurrentExecutionCommand?.RelatedUsageSlots)
                {
                    citizen.NeedManager.CurrentExecutionCommand?.Interrupt();
                }
            }
        } 

        private void SetCitizenAsIncomingUser(PCCitizen citizen)
        {
            // Null, dead or already incoming citizens are ignored.
            if (citizen == null || !citizen.IsAlive() || _IncomingUsers.Contains(citizen))
            {
                return;
            }

            _IncomingUsers.Add(citizen);
            EventNonSerializedUserAddedAsIncoming?.Invoke(this, citizen);
        }

        private void SetCitizenAsActiveUser(PCCitizen citizen)
        {
            if (citizen == null || !citizen.IsAlive() || _ActiveUsers.Contains(citizen))
            {
                return;
            }

            // Promotion from incoming to active keeps total occupancy unchanged.
            if (_IncomingUsers.Contains(citizen))
            {
                _IncomingUsers.Remove(citizen);
            }
            _ActiveUsers.Add(citizen);
            EventUserAddedAsActive?.Invoke(this, citizen);
        }

        /// <summary>
        /// Also serves as the EventDeath handler, so a dying citizen frees their slot.
        /// </summary>
        public void RemoveSingleUser(PCCitizen citizen)
        {
            RemoveUser(citizen);
        }

        public void RemoveAllUsers()
        {
            // Iterating backwards is needed because RemoveUser shrinks the list being walked.
            for (int i = _IncomingUsers.Count - 1; i >= 0; i--)
            {
                RemoveUser(_IncomingUsers[i]);
            }

            for (int i = _ActiveUsers.Count - 1; i >= 0; i--)
            {
                RemoveUser(_ActiveUsers[i]);
            }

            // Raised once, after the per-user EventUserRemoved events.
            EventNonSerializedAllUsersRemoved?.Invoke(this);
        }

        private void RemoveUser(PCCitizen citizen)
        {
            // Detaches this object's handlers from the citizen and raises EventUserRemoved, once
            // for each list the citizen was found in.
            void OnRemovedCitizen()
            {
                RemoveCitizenCallback(citizen);
                EventUserRemoved?.Invoke(this, citizen);
            }

            if (_IncomingUsers.Contains(citizen))
            {
                _IncomingUsers.Remove(citizen);
                OnRemovedCitizen();
            }

            if (_ActiveUsers.Contains(citizen))
            {
                _ActiveUsers.Remove(citizen);
                OnRemovedCitizen();
            }
        }

        public bool ContainsIncomingUser(PCCitizen citizen)
        {
            return _IncomingUsers.Contains(citizen);
        }

        public bool ContainsActiveUser(PCCitizen citizen)
        {
            return _ActiveUsers.Contains(citizen);
        }

        public bool ContainsUser(PCCitizen citizen)
        {
            // Checks both lists, so a citizen who is only travelling still counts as a user.
            return ContainsIncomingUser(citizen) || ContainsActiveUser(citizen);
        }

        public void InterruptAllUsers()
        {
            void InterrputUser(PCCitizen user)
            {
                // Only commands tied to this slot set are interrupted, and users stay in the lists
                // here.
                if (user.NeedManager.CurrentExecutionCommand?.RelatedUsageSlots == this)
                {
                    user.NeedManager.CurrentExecutionCommand.Interrupt();
                }
            }

            for (int i = 0; i < ActiveUsers.Count; i++)
            {
                InterrputUser(ActiveUsers[i]);
            }

            for (int i = 0; i < IncomingUsers.Count; i++)
            {
                InterrputUser(IncomingUsers[i]);
            }
        }

        /// <summary>
        /// Detaches handlers but leaves both lists intact, so serialized membership survives
        /// destruction cleanup.
        /// </summary>
        private void ClearCallback()
        {
            foreach (PCCitizen citizen in _ActiveUsers)
            {
                RemoveCitizenCallback(citizen);
            }

            foreach (PCCitizen citizen in _IncomingUsers)
            {
                RemoveCitizenCallback(citizen);
            }
        }

        private void RemoveCitizenCallback(PCCitizen citizen)
        {
            citizen.EventDeath -= RemoveSingleUser;
            // Detaches the completion handler from whatever order the citizen currently has,
            // whether or not AssignCitizen started it.
            if (citizen.PositionManager.PositionChangeCommand.Order)
            {
                citizen.PositionManager.PositionChangeCommand.Order.EventCompleted -= SetCitizenAsActiveAfterOrderCompleted;
            }
        }

        public override void OnDestroy()
        {
            // Set before the guard so late order callbacks are rejected even when cleanup is
            // skipped.
            WasDisposed = true;

            // Unregistering and unbinding run only when the game controller allows OnDestroy work
            // for this object.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                UsageSlotsManager?.UnregisterUsageSlots(this);
                ClearCallback();

                UnbindFromOrders();
            }

            base.OnDestroy();
        }

        private void UnbindFromOrders()
        {
            UnbindFromOrdersInvokedByAssignCitizen();
        }
    }
}
