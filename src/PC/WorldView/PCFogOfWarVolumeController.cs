/*
 * Holds an injected water manager and an editor height flag; its Awake, OnEnable and OnDisable
 * bodies are empty.
 */
using PC;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC.WorldView
{
    public class PCFogOfWarVolumeController : MonoBehaviour
    {
        [SerializeField, Inject] public PCWaterManager WaterManager;

        public bool AutoFixHeightInEditor = true;

        private void Awake()
        {
        }

        void OnEnable()
        {
        }

        void OnDisable()
        {
        }
    }
}
