/*
 * Once the game is ready, and only when SnapPositionToWaterLevel is set, moves the object's height
 * to the water manager's shallow water level plus OffsetToWaterLevel. The grid controller, game
 * manager and water manager are looked up on every access, so they come back null when no grid
 * controller exists.
 */
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.WorldView
{
    public class PCWaterObject : MonoBehaviour
    {
        public bool SnapPositionToWaterLevel = true;
        
        public float OffsetToWaterLevel;
        
        PCTerrainGridController TerrainGridController => PCTerrainGridController.RuntimeOrInEditorInstance;
        IGameManager GameManager => TerrainGridController ? TerrainGridController.GameManager : null;
        IWaterManager WaterManager => TerrainGridController ? TerrainGridController.WaterManager : null;

        void Start()
        {
            if (Application.isPlaying == false) return;

            // Without a game manager the snap runs at once instead of waiting for the event.
            if (GameManager != null && !GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        void OnDestroy()
        {
            if (Application.isPlaying == false) return;

            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            }
        }

        void OnGameReadyToPlay()
        {
            if (GameManager != null)
            {
                GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            }

            if (SnapPositionToWaterLevel && WaterManager != null)
            {
                // Only y changes; x and z are kept.
                Vector3 pos = transform.position;
                pos.y = WaterManager.ShallowWaterLevel + OffsetToWaterLevel;
                transform.position = pos;
            }
        }
    }
}
