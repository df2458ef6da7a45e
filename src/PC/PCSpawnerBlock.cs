/*
 * Scene component that marks where a resource deposit spawner should be created. In play mode it
 * removes its editor placeholder. It then waits until the game is ready to play and asks the
 * spawners manager state to create a spawner at its position, then disables itself. No spawner is
 * created when the game loads from a save, when the scene is not loaded, when the block sits under
 * a map square controller, or when no terrain tile is at its position.
 */
using System;
using PC.TerrainGrid;
using PC.WorldView;
using PC.LevelGenerator;
using Sirenix.Serialization;
using UnityEngine;
using Zenject;

namespace PC
{
    [Serializable, ExecuteInEditMode]
    public class PCSpawnerBlock : MonoBehaviour
    {
        [SerializeField] private PCTerrainGridManager TerrainGridManager;
        [SerializeField] private GameObject VisualPlaceholder;
        
        [field: SerializeField, BlockFieldToCopy]  public PCResourceDepositSpawnerAsset SpawnerAsset { get; private set; }

        [Inject] private PCResourceDepositSpawnersManager ResourceDepositSpawnersManager;
        [Inject] private IGameManager GameManager;

        private PCSpawnerInstance SpawnerInstance;


        /// <summary>
        /// The component also runs in edit mode, so the placeholder is destroyed only while playing
        /// and stays visible in the editor.
        /// </summary>
        private void OnEnable()
        {
            if (Application.isPlaying)
            {
                if (VisualPlaceholder)
                {
                    Destroy(VisualPlaceholder);
                }
            }
        }


        private void Start()
        {
            if (Application.isPlaying)
            {
                if (GameManager.IsGameReadyToPlay())
                {
                    OnGameReadyToPlay();
                } 
                else 
                {
                    // Waits for the event when the game is not yet ready. OnGameReadyToPlay
                    // removes the listener again if it was invoked.
                    GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
                }
                enabled = false;
            }
        }
        
        
        private void OnGameReadyToPlay()
        {
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            Initialize();
        }
        
        
        private void Initialize()
        {
            if (GameManager.IsGameLoadingFromSave())
                return;
            
            // Blocks placed under a map square controller are skipped here and create no spawner
            // through this path.
            if (!gameObject.scene.isLoaded || GetComponentInParent<PCMapSquareController>())
                return;
            
            if (PCTerrainGridController.Instance.GetTileAtPos(transform.position) == null)
            {
                Debug.LogError("CreateSpawner() for " + SpawnerAsset?.ToString() + " - No Tile at: " + transform.position);
                return;
            }
            
            // A missing asset leaves SpawnerInstance null without logging.
            if (SpawnerAsset != null)
            {
                SpawnerInstance = ResourceDepositSpawnersManager.GetState().CreateSpawner(SpawnerAsset, transform.position);
            }
        }

        
        /// <summary>
        /// Detaches both game manager listeners, so a destroyed block is never initialized late.
        /// </summary>
        private void OnDestroy()
        {
            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                GameManager?.RemoveOnGameInitializedListener(Initialize);
            }
        }
    }
}
