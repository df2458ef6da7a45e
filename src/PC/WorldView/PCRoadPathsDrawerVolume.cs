/*
 * Marks the terrain tile under this object's position as a road path through the terrain grid's
 * roads drawer, and unmarks it when the object leaves that tile or is disabled. If a
 * PCWorldViewBuilding is found among the parents, road strength follows that building's percent in
 * steps of 0.1 through EventPercentChanged; otherwise the road is set at 1. OnEnable does nothing
 * until Start has run, so the first registration happens in Start once the parent is bound. Each
 * tile change also rescales the object according to the tile's AngleToFlatGround.
 */
namespace PC.WorldView
{
    using System;
    using UnityEngine;
    using PC.TerrainGrid;

    public class PCRoadPathsDrawerVolume : MonoBehaviour
    {
        private PCWorldViewBuilding ParentViewBuilding;
        private PCTerrainGridTile TileUnder;
		
        /// <summary>
        /// Last strength sent for the tile, in 0.1 steps; reset to 0 on disable so the next enable
        /// sends even an unchanged step again.
        /// </summary>
        private float LastBuildingDeltaFactor;

        /// <summary>
        /// Guards OnEnable, which Unity calls before Start on the first activation; Start then
        /// calls it by hand.
        /// </summary>
        private Boolean WasStart;
        
        private Vector3 LastPosition;
        /// <summary>
        /// Captured from localScale on the first tile change and used as the base for slope
        /// scaling; zero means not yet captured.
        /// </summary>
        private Vector3 DefaultSize = Vector3.zero;

        private PCTerrainGridController TerrainGridController =>
            PCTerrainGridController.RuntimeOrInEditorInstance;
        
        private void OnEnable()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (!TerrainGridController)
            {
                return;
            }

            if (!this.WasStart)
            {
                return;
            }
            
            BindParentViewBuilding();
            
            // With a parent, binding has already pushed the building's current percent, so only
            // parentless volumes set full strength here.
            if (!ParentViewBuilding)
            {
                this.UpdateTileUnder();
                if (this.TileUnder != null)
                {
                    TerrainGridController.TerrainGridRoadsDrawerController.TrySetRoadPathAtTile(TileUnder, 
                        true, 
                        1.0f);
                }
            }
        }

        private void Start()
        {
            WasStart = true;

            if (!TerrainGridController)
            {
                return;
            }
            
            if (!ParentViewBuilding)
            {
                BindParentViewBuilding();
            }

            // Without a parent building the road is drawn at full strength, as on a later enable.
            if (!ParentViewBuilding)
            {
                OnEnable();
            }
        }

        private void OnDisable()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (PCGameController.gameReloadingOrQuitting)
            {
                return;
            }
            
            if (!TerrainGridController)
            {
                return;
            }

            // TileUnder is kept after disabling, so a re-enable at the same position reuses it
            // without a new lookup.
            UnbindParentViewBuilding();

            if (this.TileUnder != null)
            {
                this.TryUnsetRoadPathDrawer();
                LastBuildingDeltaFactor = 0.0f;
            }
        }

        private void BindParentViewBuilding()
        {
            if (!ParentViewBuilding)
            {
                ParentViewBuilding = GetComponentInParent<PCWorldViewBuilding>();
            }

            if (ParentViewBuilding)
            {
                // Removing before adding keeps a single subscription when binding runs again on
                // each enable.
                ParentViewBuilding.EventPercentChanged -= OnBuildingPercentChanged;
                ParentViewBuilding.EventPercentChanged += OnBuildingPercentChanged;
				
                // Pushes the building's present percent at once so the road matches progress
                // without waiting for an event.
                OnBuildingPercentChanged(ParentViewBuilding.GetCurrentPercent());
            }
        }

        private void UnbindParentViewBuilding()
        {
            if (ParentViewBuilding)
            {
                ParentViewBuilding.EventPercentChanged -= OnBuildingPercentChanged;
            }
        }

        private void OnBuildingPercentChanged(Single percent)
        {
            this.UpdateTileUnder();
            
            if (this.TileUnder == null)
            {
                return;
            }
            
            // Percent is on a 0 to 100 scale: 47 gives Round(4.7) = 5, times 0.1 = 0.5, and 100
            // gives 1. The drawer is called only when this step changes.
            var newBuildingDeltaFactor = Mathf.Clamp(Mathf.Round(percent * 0.1f) * 0.1f, 0f, 1f);
            
            if (!LastBuildingDeltaFactor.IsAlmostEqual(newBuildingDeltaFactor))
            {
                LastBuildingDeltaFactor = newBuildingDeltaFactor;
                TerrainGridController.TerrainGridRoadsDrawerController.TrySetRoadPathAtTile(TileUnder, 
                    true, 
                    LastBuildingDeltaFactor);
            }
        }

        private void UpdateTileUnder()
        {
            var currentPosition = transform.position;
            
            // Skips the lookup while a tile is known and the object has not moved.
            if (this.TileUnder != null && LastPosition.IsAlmostEqual(currentPosition))
            {
                return;
            }
            
            var tile = TerrainGridController.GetTileAtPos(currentPosition);
            
            if (!ReferenceEquals(TileUnder, tile))
            {
                // Clears the road on the tile being left before switching to the new one.
                this.TryUnsetRoadPathDrawer();
                TileUnder = tile;
                
                if (DefaultSize.IsAlmostEqual(Vector3.zero))
                {
                    DefaultSize = this.transform.localScale;
                }

                if (TileUnder != null)
                {
                    // Steeper tiles get a larger volume: an AngleToFlatGround of 2.5 gives t =
                    // 0.5, so scale becomes 1.1x wide and 2.5x tall, and 5 or more gives 1.2x and
                    // 4x.
                    this.transform.localScale = Vector3.Lerp(
                        DefaultSize, 
                        new Vector3(DefaultSize.x * 1.2f, DefaultSize.y * 4f, DefaultSize.z * 1.2f), 
                        Mathf.Clamp01(TileUnder.AngleToFlatGround / 5)
                    );
                }
                else
                {
                    this.transform.localScale = DefaultSize;
                }
            }
            
            LastPosition = transform.position;
        }
        
        private void TryUnsetRoadPathDrawer()
        {
            if (TileUnder != null)
            {
                // A tile that the roads drawer reports as still having a visible road is left set.
                if (PCTerrainGridRoadsDrawerController.CheckTileHasVisibleRoad(TileUnder))
                {
                    return;
                }
                
                TerrainGridController.TerrainGridRoadsDrawerController.TrySetRoadPathAtTile(TileUnder, 
                    false, 
                    0f);
            }
        }
    }
}
