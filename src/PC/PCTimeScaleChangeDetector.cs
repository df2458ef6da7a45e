/*
 * Base component that passes the time manager state's started and stopped events to two abstract
 * handlers. It subscribes in Awake and unsubscribes in OnDestroy, except while the game is
 * reloading or quitting.
 */
using UnityEngine;
using PC;

namespace PC
{
    public abstract class PCTimeScaleChangeDetector : MonoBehaviour
    {
        [SerializeField] protected PCTimeManager TimeManager;

        protected abstract void HandleTimeStarted();
        protected abstract void HandleTimeStoped();

        void Awake()
        {
            TimeManager.GetState().EventTimeStarted += HandleTimeStarted;
            TimeManager.GetState().EventTimeStopped += HandleTimeStoped;
        }

        private void OnDestroy()
        {
            if (PCGameController.gameReloadingOrQuitting == false)
            {
                TimeManager.GetState().EventTimeStarted -= HandleTimeStarted;
                TimeManager.GetState().EventTimeStopped -= HandleTimeStoped;
            }
        }
    }
}
