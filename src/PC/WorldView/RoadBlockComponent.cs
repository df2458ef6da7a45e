/*
 * Places the road or bridge described by an assigned logistic road asset onto the terrain grid,
 * then removes its own placeholder object once the built structure lazily initializes. Initialize
 * resolves the runtime road by the asset's ID through the injected logistic manager and calls
 * BuildRoad, which checks that the grid area is free. Roads that connect regions wait for the
 * regions controller's late-initialize event before being created; other roads are created at
 * once. A failed area check flags the component as colliding and leaves it enabled. Width, length,
 * prefab, colour, footprint and ID come from the asset, with neutral fallbacks when none is set.
 */
using PC.Logistics;
using PC.TerrainGrid;
using UnityEngine;
using Zenject;

namespace PC.WorldView
{
    public class RoadBlockComponent : StructureBlockComponent
    {
        [Space]
        [Header("ROAD CONFIG")]
        [SerializeField]
        [BlockFieldToCopy]
        public PCLogisticRoadAsset LogisticRoadAsset;

        /// <summary>
        /// Injected; when it is null, Initialize skips the lookup, Road stays null and BuildRoad
        /// only logs an error.
        /// </summary>
        [SerializeField][Inject]
        PCLogisticManager LogisticManager = null;

        /// <summary>
        /// Resolved in Initialize from the asset's data ID; stays null if the asset is missing or
        /// the lookup fails.
        /// </summary>
        [Header("Runtime")]
        PCLogisticRoad Road = null;


        public override void Initialize()
        {
            base.Initialize();

            if (LogisticManager && LogisticRoadAsset)
            {
                LogisticManager.TryGetLogisticRoad(LogisticRoadAsset.Data.ID, out Road);
            }

            BuildRoad();
        }


        private void BuildRoad()
        {
            if (Road)
            {
                // Computed once and passed to both the position calculation and the area check, so
                // both use the same footprint orientation for this rotation.
                bool swapSlotSizeForRotationIndex = PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(RotationIndex);

                var newPos = CountVisibleObjectBoxPosition(transform.position, Road, swapSlotSizeForRotationIndex, rotationIndex: RotationIndex);

                if (PCTerrainGridController.Instance.IsAvailableAreaForNewObject(Road, newPos, swapSlotSizeForRotationIndex, false, 0, RotationIndex, false, true, false, false))
                {
                    if (Road.IsRegionsConnector())
                    {
                        // The local function removes itself from this event before building, so
                        // one subscription builds the road once.
                        LogisticManager.GetState().RegionsController.EventLateInitializeFinished += RunTryToBuildRoad;
                    }
                    else
                    {
                        RunTryToBuildRoad();
                    }
                }
                else
                {
                    // The placeholder is not destroyed here; it stays in the scene, enabled and
                    // marked as colliding.
                    IsCollideWithOther = true;
                    enabled = true;
                    Debug.LogError("RoadBlockComponent: Can't place " + Road + " on " + newPos);
                }

                void RunTryToBuildRoad()
                {
                    LogisticManager.GetState().RegionsController.EventLateInitializeFinished -= RunTryToBuildRoad;

                    var structure = PCTerrainGridController.Instance.WorldObjectController.CreateNewStructure(Road, newPos, RotationIndex, 0, 0f, true, transform.parent, !Road.IsRegionsConnector(), BeforeCreatingViewEvent, true);

                    var structureInstance = structure.GetStructureInstance();

                    structureInstance.ApplyVisualTransformation(VisualObjectPosition, VisualObjectRotation
                        , VisualObjectScale
                        , VisualData?.VisualObjectTransform
                        , structureInstance);

                    // Destruction of this placeholder is deferred until the structure instance
                    // raises its lazy-initialization event.
                    structure.GetStructureInstance().EventLazyInitizalization += LazyInitialize;

                    enabled = false;
                }
            }
            else
            {
                Debug.LogError("BuildRoad: No Road!");
            }
        }

        /// <summary>
        /// Raises BeforeCreatingViewEvent, unsubscribes so a later lazy initialization does not
        /// call back into this destroyed component, then destroys the placeholder.
        /// </summary>
        void LazyInitialize(PCStructureInstance structureInstance)
        {
            BeforeCreatingViewEvent?.Invoke();

            structureInstance.EventLazyInitizalization -= LazyInitialize;

            Destroy(gameObject);
        }

        public void SetLogisticRoadAsset(PCLogisticRoadAsset asset)
        {
            LogisticRoadAsset = asset;
            // Visual data is rebuilt before the change notification, so OnAssetChanged runs
            // against the new asset's visuals.
            RecreateVisualData();
            OnLogisticRoadAssetChanged();
        }


        protected override bool CanPlaceOnDeepWater()
        {
            // Allows deep water when the asset's footprint contains the deep-water tile type;
            // otherwise the base rule decides.
            if (LogisticRoadAsset && TerrainGridController.TilesDefinitionsManager.IsAnyGroupContainsTileOfType(PCDataTilesTuple.EType.DeepWater, LogisticRoadAsset.Data.Footprint))
            {
                return true;
            }
            return base.CanPlaceOnDeepWater();
        }

        protected override string[] GetFootprint()
        {
            if (!LogisticRoadAsset) return null;

            return LogisticRoadAsset.Data.Footprint;
        }

        public override bool PrefabUseLegacyWorldScale()
        {
            if (LogisticRoadAsset && LogisticRoadAsset.PrefabUseLegacyWorldScale)
            {
                return true;
            }
            return base.PrefabUseLegacyWorldScale();
        }

        private void OnLogisticRoadAssetChangedByUser()
        {
            // Unlike SetLogisticRoadAsset, this path also resets the visual transform and does not
            // recreate visual data.
            ResetVisualObjectTransform();
            OnLogisticRoadAssetChanged();
        }

        private void OnLogisticRoadAssetChanged()
        {
            OnAssetChanged();
        }

        public override int GetWidth()
        {
            if (LogisticRoadAsset)
            {
                return LogisticRoadAsset.GetSize().x;
            }
            return 0;
        }

        public override int GetLength()
        {
            if (LogisticRoadAsset)
            {
                return LogisticRoadAsset.GetSize().y;
            }
            return 0;
        }

        /// <summary>
        /// Returns one by one for any assigned asset, even though GetWidth and GetLength report the
        /// asset's own size.
        /// </summary>
        public override Vector2Int GetSize()
        {
            if (LogisticRoadAsset)
            {
                return Vector2Int.one;
            }
            return Vector2Int.zero;
        }

        public override Color GetPrimitiveColor()
        {
            if (LogisticRoadAsset)
            {
                return LogisticRoadAsset.PrimitiveColor;
            }
            return Color.white;
        }

        public override GameObject GetPrefab()
        {
            if (LogisticRoadAsset)
            {
                return LogisticRoadAsset.Prefab;
            }
            return null;
        }

        public override float GetMinimumHeightPosition()
        {
            // For example, with a shallow water level of 2 and a bridge height of 0.5, a regions
            // connector must sit at or above 2.5; other roads get 0.
            if (LogisticRoadAsset && LogisticRoadAsset.IsRegionsConnector())
            {
                return TerrainGridController.WaterManager.ShallowWaterLevel + TerrainGridController.TerrainGridManager.BridgeHeightAboveWater;
            }
            return 0f;
        }


        public override string GetAssetID()
        {
            if (!LogisticRoadAsset)
            {
                return "";
            }
            // Uses the data ID when it is non-empty and falls back to the asset object's name.
            if (LogisticRoadAsset.Data.ID.Length > 0)
            {
                return LogisticRoadAsset.Data.ID;
            }
            return LogisticRoadAsset.name;
        }
    }
}
