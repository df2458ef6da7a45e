/*
 * Moves citizens between two piers as one transport. Initialize creates a water-bound position
 * manager at the source pier. It then issues a position change order toward the target pier,
 * carrying a copy of the transferred citizens, and executes it. When the order reports arrival,
 * the transfer is completed. Orders created here are tracked so that their handlers can be removed
 * on destroy. Each order's own destroyed event drops it from the list first.
 */
using System.Collections.Generic;
using UnityEngine;
using PC.Citizens;
using PC.Positions;
using Sirenix.Serialization;
using IXRANEX;

namespace PC
{
    public class PCPierTransportInstance : IXRANEX.VMSerializableScriptableObject
    {
        /// <summary>
        /// Set at the start of OnDestroy so late arrival callbacks can detect a destroyed
        /// transport.
        /// </summary>
        [field: UnityEngine.SerializeField]
        public bool WasDisposed { get; private set; }
        
        [SerializeField] private PCBuildingFunctionModulePierHandlerTransfer Transfer;
        [SerializeField] private PCPierTransportPositionManager PositionManager;
        [SerializeField] private List<PCCitizenPositionChangeOrder> OrdersInvokedByInitialize = new List<PCCitizenPositionChangeOrder>();

        public PCBuildingFunctionModulePierHandlerTransfer ProvideTransfer => Transfer;
        public PCPierTransportPositionManager ProvidePositionManager => PositionManager;

        /// <summary>
        /// PositionManager is assigned only after the order has executed, so ProvidePositionManager
        /// still returns the old value during Execute.
        /// </summary>
        public PCPierTransportInstance Initialize(PCBuildingFunctionModulePierHandlerTransfer transfer)
        {
            Transfer = transfer;
            var positionManager = GenericFactory.Create<PCPierTransportPositionManager>(this);
            positionManager.Initialize();
            positionManager.SetNewPosition(transfer.RelatedPierHandler.RootFunction.BuildingInstance.LogisticPoint);
            
            var order = GenericFactory.Create<PCPierTransportPositionChangeOrder>(this);
            order.Initialize(positionManager, transfer.TargetPier.RootFunction.BuildingInstance.LogisticPoint, null, null,
                OnTransportReachedDestination, null, null);
            order.SetTransferredCitizens(transfer.TransferCitizenHolder.AccommodatedCitizens);
            // Tracked before Execute so the handlers can be unbound on destroy whenever the order
            // finishes.
            AddOrderInvokedByInitialize(order);
            order.SetPierTransportInstance(this);
            order.Execute();
            
            PositionManager = positionManager;

            return this;
        }

        private void AddOrderInvokedByInitialize(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByInitialize.Add(order as PCCitizenPositionChangeOrder);
            order.EventDestroyed += RemoveOrderInvokedByInitialize;
        }

        private void RemoveOrderInvokedByInitialize(PCAbstractPositionChangeOrder order)
        {
            OrdersInvokedByInitialize.Remove(order as PCCitizenPositionChangeOrder);
        }

        private void UnbindFromOrdersInvokedByInitialize()
        {
            // Entries may be destroyed orders; the Unity bool check skips those when unbinding.
            if (OrdersInvokedByInitialize.IsNullOrEmpty())
            {
                return;
            }
            
            foreach (var order in OrdersInvokedByInitialize)
            {
                if (order)
                {
                    order.EventCompleted -= OnTransportReachedDestination;
                    order.EventDestroyed -= RemoveOrderInvokedByInitialize;
                }
            }

            OrdersInvokedByInitialize.Clear();
        }

        /// <summary>
        /// Ignores arrival after destruction, logging an error instead of completing the transfer.
        /// </summary>
        private void OnTransportReachedDestination(PCAbstractPositionChangeOrder order)
        {
            if (!this || WasDisposed)
            {
                Debug.LogError("OnTransportReachedDestination invoked on destroyed " + this);
                return;
            }
            
            Transfer.CompleteTransfer();
        }

        public override void OnDestroy()
        {
            // Set before the CanExecuteOnDestroyMethod check, so callbacks are ignored even when
            // unbinding is skipped.
            WasDisposed = true;
            
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                UnbindFromOrders();
            }
            
            base.OnDestroy();
        }

        private void UnbindFromOrders()
        {
            UnbindFromOrdersInvokedByInitialize();
        }
    }
}
