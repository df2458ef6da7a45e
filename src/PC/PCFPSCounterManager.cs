/*
 * Creates an FPS counter from a prefab on the first toggle and afterwards only flips its active
 * state, driven either by the injected input manager's toggle event or by a direct
 * ToggleFPSCounter call.
 */
using PC.PCInput;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    [CreateAssetMenu(fileName = "PCFPSCounterManager", menuName = "PC/FPSCounterManager")]
    [JsonIgnoreSerialization]
    public class PCFPSCounterManager : ScriptableObject
    {
        [Inject]
        private IInputManager InputManager;

        [SerializeField]
        private GameObject FPSCounterPrefab;

        private GameObject FPSCounter;

        [Inject]
        private void Initialize()
        {
            // Removing before adding keeps a single subscription if injection runs again on this
            // asset.
            InputManager.EventToggleFPSCounter -= new System.Action(OnEventToggleFPSCounter);
            InputManager.EventToggleFPSCounter += new System.Action(OnEventToggleFPSCounter);
        }

        public void ToggleFPSCounter()
        {
            OnEventToggleFPSCounter();
        }

        private void OnEventToggleFPSCounter()
        {
            if (FPSCounter == null)
            {
                FPSCounter = Instantiate(FPSCounterPrefab);
            }
            else
            {
                FPSCounter.SetActive(!FPSCounter.activeSelf);
            }
        }
    }
}
