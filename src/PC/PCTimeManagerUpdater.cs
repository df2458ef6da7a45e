/*
 * Resets the time manager asset when this component wakes and again when it is destroyed; Update
 * only checks a game-state flag and returns.
 */
using UnityEngine;

namespace PC
{
    public class PCTimeManagerUpdater : MonoBehaviour
    {
        [SerializeField] PCTimeManager PCTimeManager;
        void Awake()
        {
            PCTimeManager.Reset();
        }

        void Update()
        {
            if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting)
                return;
        }

        void OnDestroy()
        {
            PCTimeManager.Reset();
        }
    }
}
