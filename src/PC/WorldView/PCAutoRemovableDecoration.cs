/*
 * Hides a decoration once the terrain tile beneath its visual center becomes a platform tile. When
 * the game manager reports ready (or straight from Start if it already is), the object looks up
 * the tile under its mesh bounds center, or under its transform position when no mesh renderer is
 * found. It then either deactivates at once or listens to that tile's content changes and
 * deactivates later. The tile reference is kept so OnDisable can drop both the tile listener and
 * the ready listener.
 */
using PC.TerrainGrid;
using UnityEngine;

namespace PC.WorldView
{
    public class PCAutoRemovableDecoration : MonoBehaviour
    {
        [SerializeField] private MeshRenderer MyMeshRenderer;
        
        private PCTerrainGridTile TileUnder;
        private Vector3 VisualCenterPosition;
        
        private PCTerrainGridController TerrainGridController => PCTerrainGridController.RuntimeOrInEditorInstance;
        private IGameManager GameManager => PCGameController.Instance.GetGameManager();

        public void Start()
        {
            if (!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        private void OnGameReadyToPlay()
        {
            if (GameManager != null)
            {
                // The same handler runs as an event listener and is also called directly from
                // Start, so it detaches itself here before the one-time tile lookup.
                GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            }

            if (!gameObject.activeSelf)
            {
                return;
            }

            if (!MyMeshRenderer)
            {
                MyMeshRenderer = GetComponentInChildren<MeshRenderer>();
            }

            if (MyMeshRenderer)
            {
                // Using the bounds center rather than the pivot matches a model whose pivot sits
                // off its visible body to the tile it actually covers.
                VisualCenterPosition = MyMeshRenderer.bounds.center;
            }
            else
            {
                VisualCenterPosition = transform.position;
            }

            TileUnder = TerrainGridController.GetTileAtPos(VisualCenterPosition);
            
            if (TileUnder != null)
            {
                if (CheckCanDisable())
                {
                    gameObject.SetActive(false);
                }
                else
                {
                    TileUnder.EventContentChanged += OnTileContentChanged;
                }
            }
        }

        private void OnDisable()
        {
            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            }
            
            if (TileUnder != null)
            {
                TileUnder.EventContentChanged -= OnTileContentChanged;
            }
        }

        private void OnTileContentChanged(PCTerrainGridTile tile)
        {
            if (CheckCanDisable())
            {
                // Deactivating runs OnDisable, which unsubscribes this handler, so the tile stops
                // notifying a hidden decoration.
                gameObject.SetActive(false);
            }
        }

        private bool CheckCanDisable()
        {
            return TileUnder != null && TileUnder.IsPlatformTile();
        }
    }
}
