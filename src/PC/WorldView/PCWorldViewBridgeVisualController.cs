/*
 * Shows one position-seeded variant of a bridge model and places diagonal connector objects toward
 * neighbouring tiles, keeping both in step with what is built around it. OnPositionChanged finds
 * the tile under the object, subscribes to that tile's content changes and to construction,
 * deconstruction or disposal of its structures, and re-picks the visual. Any of those events calls
 * OnPositionChanged again. Structures on neighbouring tiles are subscribed to EventToggledOrMoved,
 * so they hear when this bridge moves, is enabled or is disabled. UpdateVisualization rebuilds the
 * connectors from a pool per archetype. Static sets stop re-entrant calls on the same instance and
 * record instances marked for update.
 */
using System;
using System.Collections.Generic;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using UnityEngine;
using Zenject;

namespace PC.WorldView
{
    public class PCWorldViewBridgeVisualController : SerializedMonoBehaviour
    {
        public enum EBridgeType
        {
            Static,
            Floating,
        }
        
        /// <summary>
        /// Kept by SerializedMonoBehaviour serialization. ChooseRandomVisualizationByType leaves at
        /// most one object across all these lists active.
        /// </summary>
        [SerializeField]
        Dictionary<EBridgeType, List<GameObject>> TypeVisualizations = new Dictionary<EBridgeType, List<GameObject>>();
        /// <summary>
        /// Connector prefabs. One index is drawn per rebuild, so all connectors of one bridge share
        /// an archetype.
        /// </summary>
        [SerializeField]
        List<GameObject> DiagonalConnectorArchetypes = new List<GameObject>();
        public Transform RootForDiagonalConnectorInstances;
        /// <summary>
        /// Spawned connectors keyed by the archetype they came from. They are reused or
        /// deactivated, never destroyed here.
        /// </summary>
        [NonSerialized]
        Dictionary<GameObject, List<GameObject>> DiagonalConnectorInstances = new Dictionary<GameObject, List<GameObject>>();

        #region Init & Destroy
        
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so fresh sets replace any left
        /// from an earlier play session when static state survives between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(runtimeInitializeLoadType: RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
            Debug.Log($"{nameof(PCWorldViewBridgeVisualController)}.{nameof(ResetStaticFieldsOnGameStart)}()");
            UpdatingRightNow = new HashSet<PCWorldViewBridgeVisualController>();
            MovingRightNow = new HashSet<PCWorldViewBridgeVisualController>();
            MarkedToUpdate = new HashSet<PCWorldViewBridgeVisualController>();
        }

        PCTerrainGridTile CenterTile;

        PCTerrainGridController TerrainGridController => PCTerrainGridController.RuntimeOrInEditorInstance;
        /// <summary>
        /// Hold instances currently inside UpdateVisualization or OnPositionChanged. A nested call
        /// on the same instance finds it already present and returns.
        /// </summary>
        static HashSet<PCWorldViewBridgeVisualController> UpdatingRightNow = new HashSet<PCWorldViewBridgeVisualController>();
        static HashSet<PCWorldViewBridgeVisualController> MovingRightNow = new HashSet<PCWorldViewBridgeVisualController>();
        /// <summary>
        /// Filled by MarkToUpdate. Here, entries are removed only for destroyed instances.
        /// </summary>
        public static HashSet<PCWorldViewBridgeVisualController> MarkedToUpdate = new HashSet<PCWorldViewBridgeVisualController>();
        /// <summary>
        /// Unity calls OnEnable before Start, so this flag keeps the first OnEnable from binding
        /// before Start has done it through OnPositionChanged.
        /// </summary>
        bool WasStart = false;

        /// <summary>
        /// Holds UpdateBridgeVisual of structures on neighbouring tiles. It is invoked on moves,
        /// enables and disables, and cleared on moves, disables and connector rebuilds.
        /// </summary>
        event Action EventToggledOrMoved;

        public void Start()
        {
            OnPositionChanged();

            WasStart = true;
        }

        void OnEnable()
        {
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting == false) return;
            
            if (WasStart == false)
            {
                return;
            }

            // Restores the tile subscriptions dropped in OnDisable and notifies neighbours while
            // keeping their handlers bound.
            BindToCenterTile();
            BindNeighborStructures();

            InvokeToggledOrMoved(false);
        }

        void OnDestroy()
        {
            // During reload or quit the static sets are left untouched.
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting == false) return;
            
            UpdatingRightNow.Remove(this);
            MovingRightNow.Remove(this);
            MarkedToUpdate.Remove(this);
        }

        void OnDisable()
        {
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting == false) return;

            UnbindFromCenterTile();
            
            // Neighbours learn the bridge is gone, and the event is cleared so they are not called
            // again until rebound.
            InvokeToggledOrMoved(true);
        }

        public void MarkToUpdate()
        {
            MarkedToUpdate.Add(this);
        }

        void InvokeToggledOrMoved(bool withReset)
        {
            // The handler list is copied before any clearing, so current subscribers are still
            // called once when withReset empties the event. Handlers added during the call go onto
            // the new list.
            Action evt = EventToggledOrMoved;
            if (withReset)
            {
                EventToggledOrMoved = null;
            }
            evt?.Invoke();
        }

        void BindNeighborStructures()
        {
            PCTerrainGridTile centerTile = CenterTile;
            if (centerTile == null) return;
            
            
            IEnumerable<PCTerrainGridTile> neighbors = centerTile.GetAllNeighborTilesWithoutThis();
            foreach (PCTerrainGridTile neighborTile in neighbors)
            {
                // Null tiles and disposed structures are skipped. One tile can contribute both its
                // structure and its platform structure.
                if (neighborTile == null) continue;

                bool hasContent = neighborTile.Content != null;
                
                PCStructureInstance structureAtTile = null;
                bool hasStructure = hasContent && neighborTile.TryGetStructure(out structureAtTile) && !structureAtTile.WasDisposed();
                PCStructureInstance platformStructureAtTile = null;
                bool hasPlatform = hasContent && neighborTile.TryGetPlatformStructure(out platformStructureAtTile) && !platformStructureAtTile.WasDisposed();

                if (hasStructure)
                {
                    // Removing before adding keeps each handler subscribed once, however often
                    // this runs.
                    EventToggledOrMoved -= structureAtTile.UpdateBridgeVisual;
                    EventToggledOrMoved += structureAtTile.UpdateBridgeVisual;
                }
                if (hasPlatform)
                {
                    EventToggledOrMoved -= platformStructureAtTile.UpdateBridgeVisual;
                    EventToggledOrMoved += platformStructureAtTile.UpdateBridgeVisual;
                }
            }
        }

        void BindToCenterTile()
        {
            if (CenterTile == null) return;

            UpdateBindingToStructuresAtTile(true);
        }

        void UnbindFromCenterTile()
        {
            if (CenterTile == null) return;


            UpdateBindingToStructuresAtTile(false);
        }

        /// <summary>
        /// With active false, handlers are only removed. With true, they are removed then added, so
        /// repeated binding never doubles a subscription. This acts on whatever CenterTile holds at
        /// the time.
        /// </summary>
        void UpdateBindingToStructuresAtTile(bool active)
        {
            bool hasContent = CenterTile.Content != null;

            PCStructureInstance structureAtTile = null;
            bool hasStructure = hasContent && CenterTile.TryGetStructure(out structureAtTile) && !structureAtTile.WasDisposed();
            PCStructureInstance platformStructureAtTile = null;
            bool hasPlatform = hasContent && CenterTile.TryGetPlatformStructure(out platformStructureAtTile) && !platformStructureAtTile.WasDisposed();

            List<PCStructureInstance> foundStructures = new List<PCStructureInstance>();
            if (hasStructure) foundStructures.Add(structureAtTile);
            if (hasPlatform) foundStructures.Add(platformStructureAtTile);

            // The content event is bound even when no structure is found, so a later build on an
            // empty tile still reaches OnPositionChanged.
            CenterTile.EventContentChanged -= OnContentAtTileChanged;
            if (active) CenterTile.EventContentChanged += OnContentAtTileChanged;
            foreach (PCStructureInstance structureInstance in foundStructures)
            {
                // Each structure is watched for exactly one event. That is construction finishing
                // if its content is a construction command, deconstruction finishing if it is a
                // deconstruction command, and otherwise its own disposal.
                PCConstructionCommand constructionCommand = structureInstance.GetStructureContent() as PCConstructionCommand;
                if (constructionCommand != null)
                {
                    constructionCommand.ConstructionFinishedListeners -= OnConstructionAtTileFinished;
                    if (active) constructionCommand.ConstructionFinishedListeners += OnConstructionAtTileFinished;
                }
                else
                {
                    PCDeconstructionCommand deconstructionCommand = structureInstance.GetStructureContent() as PCDeconstructionCommand;
                    if (deconstructionCommand != null)
                    {
                        deconstructionCommand.DeconstructionFinishedListeners -= OnDeconstructionAtTileFinished;
                        if (active) deconstructionCommand.DeconstructionFinishedListeners += OnDeconstructionAtTileFinished;
                    }
                    else
                    {
                        if (structureInstance.WasDisposed() == false)
                        {
                            structureInstance.WorldObjectDisposedListeners -= OnObjectDisposed;
                            if (active) structureInstance.WorldObjectDisposedListeners += OnObjectDisposed;
                        }
                    }
                }
            }
        }
        #endregion

        void OnContentAtTileChanged(PCTerrainGridTile tile)
        {
            OnPositionChanged();
        }

        void OnConstructionAtTileFinished(PCConstructionCommand constructionCommand)
        {
            OnPositionChanged();
        }

        void OnDeconstructionAtTileFinished(PCDeconstructionCommand deconstructionCommand)
        {
            OnPositionChanged();
        }

        void OnObjectDisposed(PCWorldObject disposedObject)
        {
            OnPositionChanged();
        }

        public void OnPositionChanged()
        {
            if (MovingRightNow.Add(this) == false) return;

            // Unbinding acts on the old tile, so it must run before CenterTile is replaced.
            UnbindFromCenterTile();

            CenterTile = TerrainGridController.GetTileAtPos(transform.position);

            BindToCenterTile();

            // Re-seeding from the position means the same place always yields the same type and
            // variant.
            ChooseRandomVisualizationBasedOnPosition();

            // The order matters here. This invoke notifies and clears the neighbours of the old
            // position, rebinding then collects neighbours of the new tile, and the second invoke
            // notifies them while keeping them bound.
            InvokeToggledOrMoved(true);

            MarkToUpdate();
            
            BindNeighborStructures();
            
            InvokeToggledOrMoved(false);
            
            MovingRightNow.Remove(this);
        }

        
        public void UpdateVisualization()
        {
            if (UpdatingRightNow.Add(this) == false) return;

            UpdateDiagonalConnectors();

            UpdatingRightNow.Remove(this);
        }
        
        #region Diagonal Connector
        
        void UpdateDiagonalConnectors()
        {
            // Subscriptions are dropped and, when a tile exists, rebuilt from the current
            // neighbours below.
            EventToggledOrMoved = null;
            
            
            PCTerrainGridTile centerTile = CenterTile;

            // Every pooled connector starts as unused. Those claimed for a qualifying neighbour
            // are removed from this list, and the rest are deactivated at the end.
            List<GameObject> unusedInstances = new List<GameObject>();

            foreach (List<GameObject> goInstances in DiagonalConnectorInstances.Values)
            {
                foreach (GameObject goInstance in goInstances)
                {
                    unusedInstances.Add(goInstance);
                }
            }
            
            if (centerTile != null)
            {
                BindNeighborStructures();
                
                // Only these two offsets are checked, so at most two connectors are placed per
                // bridge.
                var diagonalDirections = new (int, int)[] { (-1, 1), (1, 1) };

                IEnumerable<PCTerrainGridTile> neighborsTiles = centerTile.GetNeighborTiles(diagonalDirections);
                // Seeding from the position keeps the archetype choice stable for a bridge at the
                // same place. Integer Random.Range returns 0 to Count - 1.
                PCTerrainGridManager.SetRandomSeedForStructureRotation(base.transform.position, 1);
                int diagonalConnectorIndex = UnityEngine.Random.Range(0, DiagonalConnectorArchetypes.Count);
                
                
                
                foreach (PCTerrainGridTile neighborTile in neighborsTiles)
                {
                    if (neighborTile == null) continue;
                    
                    bool hasContent = neighborTile.Content != null;
                    
                    PCStructureInstance structureAtNeighborTile = null;
                    bool hasStructure = hasContent && neighborTile.TryGetStructure(out structureAtNeighborTile) && !structureAtNeighborTile.WasDisposed();
                    PCStructureInstance platformStructureAtNeighborTile = null;
                    bool hasPlatform = hasContent && neighborTile.TryGetPlatformStructure(out platformStructureAtNeighborTile) && !platformStructureAtNeighborTile.WasDisposed();
                        
                    // Content that is neither a live structure nor a live platform counts as
                    // empty.
                    if (hasStructure == false && hasPlatform == false)
                    {
                        hasContent = false;
                    }
                    
                    bool hasCompletedStructure = false;
                    if (hasContent)
                    {
                        if (hasStructure)
                        {
                            // A structure counts as complete when it is not under construction, or
                            // its construction has finished, and it is not a resource-deposit
                            // building. Failing that, a platform that is not constructing also
                            // counts.
                            PCConstructionCommand constructionCommand = structureAtNeighborTile.GetStructureContent() as PCConstructionCommand;
                            if (constructionCommand == null || constructionCommand.IsConstructionFinished)
                            {
                                bool isResourceDepositBuilding = structureAtNeighborTile.IsResourceDepositBuilding();
                        
                                if (isResourceDepositBuilding == false)
                                {
                                    hasCompletedStructure = true;
                                }
                            }
                        }
                        if (hasPlatform && hasCompletedStructure == false)
                        {
                            bool isConstructingPlatform = platformStructureAtNeighborTile.IsConstructingCommand();
                            
                            if (isConstructingPlatform == false)
                            {
                                hasCompletedStructure = true;
                            }
                        }
                    }
                    
                    // Without a completed structure, a connector still shows as a preview, but
                    // only while a logistic road is being chosen and only toward tiles marked good
                    // in the building phase.
                    if (hasCompletedStructure == false)
                    {   
                        if (TerrainGridController.LogisticManager.HasChosenLogisticRoadToBuild == false) continue;
                        if (neighborTile.IsTileMarkedInBuildingPhase == false) continue;
                        if (neighborTile.TileMarkedInBuildingPhaseIsGood == false) continue;
                    }
                    
                    
                    // The direction is flattened so the connector only turns about the vertical
                    // axis. It sits at the midpoint of the two tile centres.
                    Vector3 dir = neighborTile.CenterPosition - centerTile.CenterPosition;
                    dir.y = 0f;
                    Vector3 dirNormalized = dir.normalized;
                    Vector3 pos = (neighborTile.CenterPosition + centerTile.CenterPosition) * 0.5f;

                    if (DiagonalConnectorInstances.TryGetValue(DiagonalConnectorArchetypes[diagonalConnectorIndex], out List<GameObject> goInstances) == false)
                    {
                        goInstances = new List<GameObject>();
                        DiagonalConnectorInstances.Add(DiagonalConnectorArchetypes[diagonalConnectorIndex], goInstances);
                    }

                    GameObject instance = null;
                    // An instance is reusable only while still in unusedInstances, which also
                    // stops both neighbours claiming the same object in one rebuild.
                    foreach (GameObject obj in goInstances)
                    {
                        bool freeInstance = unusedInstances.Remove(obj);
                        if (freeInstance)
                        {
                            instance = obj;
                            break;
                        }
                    }
                    
                    Quaternion rot = Quaternion.LookRotation(dirNormalized, Vector3.up);
                    
                    if (instance == null)
                    {
                        // New instances go under RootForDiagonalConnectorInstances when set,
                        // otherwise under this transform, and join the archetype's pool.
                        instance = Instantiate(DiagonalConnectorArchetypes[diagonalConnectorIndex], pos, rot, RootForDiagonalConnectorInstances ? RootForDiagonalConnectorInstances : this.transform);
                        goInstances.Add(instance);
                    }
                    else
                    {
                        instance.transform.position = pos;
                        instance.transform.rotation = rot;
                    }
                    
                    // Local y is zeroed, so the connector's height comes from its parent, not from
                    // the tile centres.
                    Vector3 localPosition = instance.transform.localPosition;
                    localPosition.y = 0f;
                    instance.transform.localPosition = localPosition;
                    
                    instance.TrySetActive(true);
                }
            }

            foreach (GameObject go in unusedInstances)
            {
                go.TrySetActive(false);
            }
        }
        
        #endregion

        #region Visualization

        void ChooseRandomVisualizationBasedOnPosition()
        {
            PCTerrainGridManager.SetRandomSeedForStructureRotation(base.transform.position, 1);
            ChooseRandomVisualization();
        }

        void ChooseRandomVisualization()
        {
            // The draw covers every EBridgeType name and is cast back, which relies on the members
            // being numbered 0 and 1 as declared.
            int visualizationIndex = UnityEngine.Random.Range(0, Enum.GetNames(typeof(EBridgeType)).Length);
            ChooseRandomVisualizationByType((EBridgeType)visualizationIndex);
        }

        void ChooseRandomVisualizationByType(EBridgeType choosedType)
        {
            // Every visual of every type is set. Only the one at targetIndex in the chosen type is
            // active, and other types keep targetIndex -1, so all their visuals turn off. For
            // example, Floating with three visuals and a draw of 1 shows only the second Floating
            // visual.
            foreach (var item in TypeVisualizations)
            {
                EBridgeType type = item.Key;
                List<GameObject> visuals = item.Value;

                int targetIndex = -1;
                if (type == choosedType)
                {
                    targetIndex = UnityEngine.Random.Range(0, visuals.Count);
                }

                int index = 0;
                foreach (GameObject visual in visuals)
                {
                    visual.TrySetActive(index == targetIndex);
                    index++;
                }
            }
        }
        #endregion
    }
}
