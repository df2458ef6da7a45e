/*
 * A move order bound to one citizen, carrying an extra callback for completion. Initialize stores
 * the citizen and adds the callback. It then passes the citizen's PositionManager and the other
 * arguments to the base Initialize, and finally subscribes a handler to EventCompleted that
 * invokes the callback.
 */
using System;
using PC.Logistics;
using PC.Positions;
using UnityEngine;

namespace PC.Citizens
{
    public class PCCitizenPositionChangeOrder : PCAbstractPositionChangeOrder
    {
        [field: SerializeField] public PCCitizen Citizen { get; private set; }
        [field: SerializeField] public Action AdditionalActionOnCompleted { get; private set; }

        public void Initialize(PCCitizen citizen, PCLogisticPoint logisticPointDestination, Action onStarted = null,
            Action<int, int> onProgress = null, Action<PCAbstractPositionChangeOrder> onCompleted = null, Action onPathCalculationStarted = null,
            Func<bool> canStartNowFunc = null, Action additionalActionOnCompleted = null)
        {
            Citizen = citizen;
            // Combined with +=, so a null argument adds nothing. Calling Initialize again on the
            // same order adds another action and another EventCompleted subscription.
            AdditionalActionOnCompleted += additionalActionOnCompleted;

            Initialize(citizen.PositionManager, logisticPointDestination, onStarted, onProgress, onCompleted, onPathCalculationStarted, canStartNowFunc);
            EventCompleted += InvokeAdditionalActionOnCompleted;
        }

        private void InvokeAdditionalActionOnCompleted(PCAbstractPositionChangeOrder order)
        {
            AdditionalActionOnCompleted?.Invoke();
        }

        /// <summary>
        /// Removes one previously added delegate. Removing one that was never added leaves the
        /// callback unchanged.
        /// </summary>
        public void UnsubscribeAdditionalActionOnCompleted(Action additionalActionOnCompleted)
        {
            AdditionalActionOnCompleted -= additionalActionOnCompleted;
        }
    }
}
