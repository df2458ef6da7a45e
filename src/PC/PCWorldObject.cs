/*
 * Tracks one object's placement on the terrain grid: its center tile, covered tiles, grid
 * coordinate box, overlapped terrain sections, rotation, size, and the local transform a pooled
 * visual receives. Initialization creates pooled grid coordinates, copies the tile list, fills the
 * coordinate box from the first and last tiles, then looks up the sections that box overlaps, with
 * virtual hooks before and after. The tile and section lists are not serialized, so
 * ResetupPosition rebuilds the tiles from the stored box, moves structures outside the grid limits
 * back inside, and writes them into tile contents. Disposal sets a flag, notifies listeners and
 * destroys the object, and OnDestroy disposes any instance destroyed without it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using PC.TerrainGrid;
using PC.WorldView;
using UnityEngine;
using IXRANEX;
using Debug = UnityEngine.Debug;

namespace PC
{
    public class PCWorldObject : VMSerializableScriptableObject, IVisibleArchetype, IDisposableInstance, IDisposable
    {
        /// <summary>
        /// Supplies grid limits, tile lookups, section lookups, placement checks and the
        /// units-per-tile factor used throughout placement.
        /// </summary>
        [Zenject.Inject]
        public PCTerrainGridController TerrainGridController;
        
        [Zenject.Inject]
        public PCWorldObjectController WorldObjectController;
        
        //----------------------
        //Disposable
        //----------------------
        
        [field: SerializeField, JsonProperty("WODL")]
        public event Action<PCWorldObject> WorldObjectDisposedListeners;
        
        /// <summary>
        /// Set only by OnDisposed and read through WasDisposed, so a second Dispose or OnDisposed
        /// call is reported instead of notifying listeners again.
        /// </summary>
        public bool _WasDisposed;
        
        
        //End of disposable -----------

        /// <summary>
        /// The terrain tile which at the middle of an object.
        /// Used for find your way in TerrainGrid.
        /// </summary>
        [field: SerializeField, JsonProperty("CT")]
        public PCTerrainGridTile CenterTile { get; private set; }
        
        /// <summary>
        /// Relies on OccupiedTiles being ordered with the lowest x and y first, as
        /// RecalculateOccupiedTiles builds it; null while no tile list exists.
        /// </summary>
        public PCTerrainGridTile BottomLeftTile => OccupiedTiles?[0];
        
        /// <summary>
        /// The last element is the highest x and y under the same ordering; a 2x3 box from (5,7) to
        /// (6,9) gives six tiles with index 5 at (6,9).
        /// </summary>
        public PCTerrainGridTile TopRightTile => OccupiedTiles?[OccupiedTiles.Count - 1];

        
        
        /// <summary>
        /// Serialized, unlike OccupiedTiles, so it is the source from which the tile list is
        /// rebuilt after loading.
        /// </summary>
        [field: SerializeField, JsonProperty("GC")] public PCWorldObjectGridCoords GridCoords { get; private set; }

        /// <summary>
        /// All tiles occupied by an object.
        /// </summary>
        [JsonIgnore] public List<PCTerrainGridTile> OccupiedTiles { get; private set; }
        
        /// <summary>
        /// All Terrain Sections occupied by object.
        /// Used for optimization.
        /// </summary>
        [SerializeField, JsonIgnore]
        public List<PCTerrainGridSectionController> ParentTerrainGridSections { get; private set; }
        
        /// <summary>
        /// The current position of an object in 3d coords
        /// Should not be confused with Grid 2d Coords.
        /// </summary>
        [field: SerializeField, JsonProperty("VP")] public Vector3 VisualPosition { get; private set; }
        
        /// <summary>
        /// Was something applied to visual transform
        /// Used for apply pipeline on pooled objects during rendering when distance condition is fulfilled.
        /// </summary>
        [field: SerializeField, JsonProperty("WVA")] public bool WasVisualApply { get; private set; }

        /// <summary>
        /// The 3d visual position relative to parent object world transform.
        /// Used for optimization and pooling.
        /// Local transformation assigned to visual object in scene.
        /// </summary>
        [field: SerializeField, JsonProperty("VLP")] public Vector3 VisualLocalPosition { get; private set; } = Vector3.zero;
        
        /// <summary>
        /// Visual local rotation. Same as transform.localRotation;
        /// </summary>
        [field: SerializeField, JsonProperty("VLR")] public Quaternion VisualLocalRotation { get; private set; } = Quaternion.identity;
        
        /// <summary>
        /// Visual local scale. Same as transform.localScale;
        /// </summary>
        [field: SerializeField, JsonProperty("VLS")] public Vector3 VisualLocalScale { get; private set; } = Vector3.zero;

        /// <summary>
        /// Rotation value 0, 1, 2, 3 representing 1 of 4 different visual rotations of an object
        /// In game are you change it by clicking Rotate button with object selected.
        /// </summary>
        [field: SerializeField, JsonProperty("RI")] public int RotationIndex { get; private set; }

        /// <summary>
        /// Raw size of object in tiles.
        /// length and width might be swapped depending on rotation.
        /// </summary>
        [field: SerializeField, JsonProperty("SS")] public Vector2Int SlotsSize { get; private set; }
        
        /// <summary>
        /// Bonus size value of object. Used for procedural generation not everything could support this right now.
        /// </summary>
        [field: SerializeField, JsonProperty("SB")] public int ScaleBonus { get; private set; }
        
        /// <summary>
        /// Bonus visual scale value of object. Used for procedural generation not everything could support this right now.
        /// </summary>
        [field: SerializeField, JsonProperty("VSB")] public float VisualScaleBonus { get; private set; }

        //-----------------
        //Virtual functions
        //-----------------

        public virtual bool IsVisibleStructure() => false;
        
        public virtual EVisibleObjectType GetVisibleObjectType() => EVisibleObjectType.Unknown;

        public virtual string GetVisibleAssetName() => name;

        public static void ClearStatics()
        {
            // Empties the list shared by every instance that OnDestroy has reset, without
            // replacing it.
            EmptyOccupiedTiles?.Clear();
        }

        /// <summary>
        /// Shared by all destroyed instances: OnDestroy points OccupiedTiles here so later reads
        /// find an empty list instead of null.
        /// </summary>
        private static List<PCTerrainGridTile> EmptyOccupiedTiles = new ();

        public void InitializeWorldObject(PCWorldObject worldObject)
        {
            // Copies another object's placement, rotation, size and scale bonuses; the source must
            // already have GridCoords, since its center position is read from them.
            InitializeWorldObject(worldObject.GridCoords.CenterTileGridPosition, worldObject.CenterTile, worldObject.OccupiedTiles, worldObject.VisualPosition, worldObject.RotationIndex, worldObject.SlotsSize, worldObject.ScaleBonus, worldObject.VisualScaleBonus);
        }
        
        public void InitializeWorldObject(Vector2Int centerTilePosIndex, PCTerrainGridTile centerTile, List<PCTerrainGridTile> occupiedTiles, Vector3 visualPosition, int rotationIndex, Vector2Int slotsSize, int scaleBonus, float visualScaleBonus)
        {
            // The derived-type hook runs before any placement state changes;
            // AfterWorldObjectInitialized runs once everything, including sections, is set.
            BeforeInitializeWorldObject();
            
            // A fresh pooled GridCoords is created on each initialization and must exist before
            // SetPosition, which calls Setup on it.
            GridCoords = PoolingManager.Create<PCWorldObjectGridCoords>(this);
            
            ScaleBonus = scaleBonus;
            VisualScaleBonus = visualScaleBonus;

            // Scale bonuses are stored first, but sections are computed from world slot sizes,
            // which read SlotsSize and RotationIndex set inside this call.
            SetPosition(centerTilePosIndex, centerTile, occupiedTiles, visualPosition, rotationIndex, slotsSize );
            
            AfterWorldObjectInitialized();
        }

        public virtual void RebindToWorld()
        {
            // Reruns both hooks without touching the stored position, tiles or coordinates.
            BeforeInitializeWorldObject();
            AfterWorldObjectInitialized();
        }

        protected virtual void BeforeInitializeWorldObject() { }
        protected virtual void AfterWorldObjectInitialized() { }

        private void SetPosition(PCWorldObject worldObject)
        {
            SetPosition(worldObject.GridCoords.CenterTileGridPosition, worldObject.CenterTile, worldObject.OccupiedTiles, worldObject.VisualPosition, worldObject.RotationIndex, worldObject.SlotsSize);
        }

        private void SetPosition(Vector2Int centerTilePosIndex, PCTerrainGridTile centerTile, List<PCTerrainGridTile> occupiedTiles, Vector3 visualPosition, int rotationIndex, Vector2Int slotsSize)
        {
            CenterTile = centerTile;
            VisualPosition = visualPosition;
            RotationIndex = rotationIndex;
            SlotsSize = slotsSize;
          
            
            
            // The list is reused when present, so other holders of the same list reference see the
            // new contents.
            if (OccupiedTiles == null)
            {
                OccupiedTiles = new List<PCTerrainGridTile>();
            }
            else
            {
                OccupiedTiles.Clear();
            }

            
            // Elements are copied, so later changes to the caller's list do not affect this
            // object; the list must be non-empty and ordered bottom-left first, top-right last,
            // because the next line indexes its first and last elements.
            OccupiedTiles.AddRange(occupiedTiles);
            
            // The box corners come from the tiles' global indexes, while the center comes from the
            // separate index argument rather than from centerTile.
            GridCoords.Setup(centerTilePosIndex, new Vector2Int(BottomLeftTile.GlobalIndex_X, BottomLeftTile.GlobalIndex_Y), new Vector2Int(TopRightTile.GlobalIndex_X, TopRightTile.GlobalIndex_Y) );
            
            
            UpdateParentTerrainGridSections();
        }

        public void ResetupPosition()
        {
            // Non-structures get null here, so they skip bounds correction and tile content writes
            // but still get their tiles and sections rebuilt.
            PCStructureInstance structure = this as PCStructureInstance;

            if (structure)
            {
                // Checks the stored box against the grid's min and max tile indexes; any corner
                // outside triggers a move.
                if (GridCoords.BottomLeftGridPosition.x < TerrainGridController.GetMinTileIndexX || GridCoords.BottomLeftGridPosition.y < TerrainGridController.GetMinTileIndexY || GridCoords.TopRightGridPosition.x > TerrainGridController.GetMaxTileIndexX || GridCoords.TopRightGridPosition.y > TerrainGridController.GetMaxTileIndexY)
                {
                    Debug.LogWarning(structure + " " + structure.GetAssetID() + " is out of world area: " + GridCoords, structure.WorldViewStructureHelperObject);

                    Vector3 visualPosition = structure.VisualPosition;

                    // The rotated footprint is used, so a 2x3 object at a swapping rotation is
                    // passed as 3x2.
                    Vector2Int slotsSize = new Vector2Int(GetSlotsXInWorld(), GetSlotsYInWorld());
                    
                    // Only roundedPosition is used below; it is the position the controller snaps
                    // this footprint to.
                    TerrainGridController.GetFixedCursorPositionByObjectSize(visualPosition, slotsSize, out var roundedPosition, out Vector3 fixedPosition, out Vector2 flatPosition);

                    // The move is measured in world units first, and VisualPosition is shifted by
                    // the whole offset.
                    var offset = roundedPosition - visualPosition;
                    structure.VisualPosition += offset;// Setting visual position for real. (Structure).

                    // Converts world units to tiles using x and z only; with UnitsPerTile 2 an
                    // offset of (4,0,-2) becomes (2,-1), and the height change is not carried into
                    // grid coordinates.
                    offset /= TerrainGridController.UnitsPerTile;
                    var tilesOffset = new Vector2Int(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.z));

                    // Every corner and the center shift by the same tile offset, keeping the box's
                    // size.
                    GridCoords.Setup(GridCoords.CenterTileGridPosition + tilesOffset, GridCoords.BottomLeftGridPosition + tilesOffset, GridCoords.TopRightGridPosition + tilesOffset);

                    // CenterTile is looked up again so it matches the shifted coordinates.
                    structure.CenterTile = TerrainGridController.GetTile(GridCoords.CenterTileGridPosition.x, GridCoords.CenterTileGridPosition.y);
                    
                    // The availability check result is only logged; the shifted position stays
                    // either way.
                    if (!TerrainGridController.IsAvailableAreaForNewObject(structure.GetBuildableArchetype(), roundedPosition, ShouldSwapSlotSizeBecauseOfRotation(), false, 0, RotationIndex, false, true, true, false, null))
                    {
                        Debug.LogError("Cant place at " + roundedPosition);
                    }
                    else
                    {
                        Debug.LogWarning(structure + " moved to : " + GridCoords, structure.WorldViewStructureHelperObject);
                    }
                  
                }
                
                


            }
            
            
            // OccupiedTiles is not serialized, so it is rebuilt here from the possibly shifted box
            // before tile contents are written.
            RecalculateOccupiedTiles();

            if (structure)
            {
                // Platform roads go into each tile's platform slot; other structures go into the
                // regular structure slot.
                bool isPlatform = structure.GetBuildableArchetype() is Logistics.PCLogisticRoad { } road && road.IsPlatform();
                
                foreach (PCTerrainGridTile tile in OccupiedTiles)
                {
                    
                    if (isPlatform)
                    {
                        tile.Content.SetPlatformStructure(structure);
                    }
                    else
                    {
                        tile.Content.SetStructure(structure);
                    }

                    // The deposit is fetched for each tile, and tiles get a resource entry only
                    // when the structure has one.
                    PCResourceDepositInstance deposit = structure.GetResourceDepositInstance();

                    if (deposit)
                    {
                        tile.Content.SetResource(deposit);
                    }
                    
                } 
               
            }
           
            UpdateParentTerrainGridSections();
        }
        
        /// <summary>
        /// The structure link on the prefab properties is set only when both the target transform
        /// and the structure are present; the local values are stored in every case.
        /// </summary>
        public void ApplyVisualTransformation(Vector3 localPosition, Quaternion localRotation, Vector3 localScale, Transform targetTransform, PCStructureInstance structureInstance)
        {
            if (targetTransform && structureInstance)
            {
                PCVisibleObjectPrefabProperties props = targetTransform.GetComponent<PCVisibleObjectPrefabProperties>();

                if (props)
                {
                    props.SetPreferredStructure(structureInstance);
                }
            }
            
            VisualLocalPosition = localPosition;
            VisualLocalRotation = localRotation;
            VisualLocalScale = localScale;
            
            // Once set, ResetVisualTransformation no longer clears the stored values.
            WasVisualApply = true;
        }
        
        public void ApplyVisualTransformation(Transform sourceVisualTransform)
        {
            // A missing source transform leaves the stored values and the flag unchanged.
            if (!sourceVisualTransform)
            {
                return;
            }
            
            VisualLocalPosition = sourceVisualTransform.localPosition;
            VisualLocalRotation = sourceVisualTransform.localRotation;
            VisualLocalScale = sourceVisualTransform.localScale;
            
            WasVisualApply = true;
        }

        public void ResetVisualTransformation()
        {
            // Clears only values never applied; scale resets to zero, not one, matching the field
            // defaults.
            if (WasVisualApply)
            {
                return;
            }
            
            VisualLocalPosition = Vector3.zero;
            VisualLocalRotation = Quaternion.identity;
            VisualLocalScale = Vector3.zero;
        }

        /// <summary>
        /// Rebuilds the list of sections overlapped by the rotated footprint around the center
        /// tile; the list is reused when present.
        /// </summary>
        private void UpdateParentTerrainGridSections()
        {
            if (ParentTerrainGridSections == null)
            {
                ParentTerrainGridSections = new List<PCTerrainGridSectionController>();
            }
            else
            {
                ParentTerrainGridSections.Clear();
            }
            
            // Passes the world-oriented slot counts, so the covered section area follows the
            // current rotation.
            ParentTerrainGridSections.AddRange(TerrainGridController.GetSectionsByArea(GridCoords.CenterTileGridPosition.x, GridCoords.CenterTileGridPosition.y, GetSlotsXInWorld(), GetSlotsYInWorld(), 0));
        }

        /// <summary>
        /// Only the index changes; sizes, GridCoords, tiles and sections keep their previous values
        /// until repositioned.
        /// </summary>
        public void SetRotationIndex(int rotationIndex)
        {
            RotationIndex = rotationIndex;
        }
        
        public virtual void RefreshGridArea()
        {
            Debug.LogError("Implement me! " + this);
            
            
            TerrainGridController.SetAreaForNewObject(null, VisualPosition, RotationIndex, ScaleBonus, CenterTile != null && CenterTile.Content.GetStructure() && !CenterTile.Content.GetStructure().WasDisposed());
            
            if (!OccupiedTiles.IsNullOrEmpty())
            {
                foreach (PCTerrainGridTile occupiedTile in OccupiedTiles)
                {
                    occupiedTile.OnTilesContentChanged();
                }
            }
            else if (CenterTile != null)
            {
                CenterTile.OnTilesContentChanged();
            }

        }
        
        
        
        /// <summary>
        /// Whether the index swaps width and length is decided by the controller's static rule, not
        /// here.
        /// </summary>
        public bool ShouldSwapSlotSizeBecauseOfRotation() => PCTerrainGridController.ShouldSwapSlotSizeForObjectBecauseOfRotationIndex(RotationIndex);
        
        public override void OnDestroy()
        {
            // An instance destroyed without Dispose is reported and disposed here, so its
            // listeners are still notified.
            if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed())
            {
                VMDebug.InstanceDestroyedWithoutDispose(GetType());
                Dispose();
            }
            
            
            base.OnDestroy();
            
            // Placement references are dropped only for internal destruction; OccupiedTiles then
            // points at the shared empty list, which is cleared so reads see no tiles.
            if (InternalDestroy)
            {
                ParentTerrainGridSections = null;

                OccupiedTiles = EmptyOccupiedTiles;
                EmptyOccupiedTiles.Clear();
                
                CenterTile = null;
            }
        }
        
        public virtual void Dispose()
        {
            // Guards against repeated disposal; OnDisposed checks again because it is public and
            // virtual and can be called directly.
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }
            
            OnDisposed();
        }
        
        public virtual void OnDisposed()
        {
            if (WasDisposed())
            {
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }
            
            // The flag is set before listeners run and before destruction, so any later Dispose,
            // OnDisposed or OnDestroy sees the object as disposed.
            _WasDisposed = true;
            // Listeners receive the object before it is destroyed.
            WorldObjectDisposedListeners?.Invoke(this);
            VMScriptableObject.DestroyImmediate(this);
        }

        public virtual void AddOnDisposedListener(Action<IDisposableInstance> listener)
        {
            // Listeners are combined into the same event that OnDisposed invokes.
            WorldObjectDisposedListeners += listener;
        }
        
        public virtual bool WasDisposed()
        {
            return _WasDisposed;
        }
        
        public virtual void OnTilesContentChanged()
        {
            
        }

        /// <summary>
        /// Width of object.
        /// </summary>
        /// <returns></returns>
        public virtual int GetWidth() => SlotsSize.x;

        /// <summary>
        /// Length of object.
        /// </summary>
        /// <returns></returns>
        public virtual int GetLength() => SlotsSize.y;

        /// <summary>
        /// Returns the footprint along grid x for the current rotation: with SlotsSize (2,3) a
        /// swapping rotation gives 3, otherwise 2.
        /// </summary>
        public int GetSlotsXInWorld()
        {
            if (ShouldSwapSlotSizeBecauseOfRotation())
            {
                return GetLength();
            }
            
            return GetWidth();
        }

        /// <summary>
        /// The counterpart of GetSlotsXInWorld: with SlotsSize (2,3) a swapping rotation gives 2,
        /// otherwise 3.
        /// </summary>
        public int GetSlotsYInWorld()
        {
            if (ShouldSwapSlotSizeBecauseOfRotation())
            {
                return GetWidth();
            }
            
            return GetLength();
        }
        
        /// <summary>
        /// Size of an archetype. Equals IArchetype.SlotsSize
        /// </summary>
        /// <returns></returns>
        public virtual Vector2Int GetSize()
        {
            Debug.LogError("Implement me! " + this);
            return Vector2Int.zero;
        }

        

        /// <summary>
        /// Visual prefab.
        /// </summary>
        /// <returns></returns>
        public virtual GameObject GetPrefab()
        {
            Debug.LogError("Implement me! " + this);
            return null;
        }
        
         
        /// <summary>
        /// Should we use legacy visual rendering for this prefab.
        ///
        /// Visual prefabs / archetypes defenitions are taked from a game which use targets to build scale.
        /// Inverted game which use target for a real visual size (bounding) size.
        ///
        /// Because of that, if we taking this prefabs from a game, we should use specific visual we scale behaviour. (Every object can be resized). 
        ///
        /// Usually any archetype has this false, except 3 from the game. 
        /// </summary>
        /// <returns></returns>
        public virtual bool PrefabUseLegacyWorldScale()
        {
              
            Debug.LogError("Implement me! " + this);
            return false;
        }
        
        /// <summary>
        /// Used in debug scenes when prefab is null. A primitive with specific color is displayed.
        /// </summary>
        /// <returns></returns>
        public virtual Color GetPrimitiveColor()
        {
           
            Debug.LogError("Implement me! " + this);
            return Color.white;
        }
        
        public virtual string GetAssetID()
        {
            Debug.LogError("Implement me! " + this);
            return name;
        }
           
        /// <summary>
        /// Name displayed in game. All names should be localized. Do it via PCLocalizationID.
        /// </summary>
        /// <returns></returns>
        public virtual string GetName()
        {
            Debug.LogError("Implement me! " + this);
            return name;
        }

        public virtual string GetNameKey()
        {
            Debug.LogError("Implement me! " + this);
            return "[a name key]";
        }
        public virtual string GetDescription()
        {
            Debug.LogError("Implement me! " + this);
            return "[A description]";
        }
        
        public virtual string GetDescriptionKey()
        {
            Debug.LogError("Implement me! " + this);
            return "[A description]";
        }
        
        /// <summary>
        /// Icon in gui
        /// </summary>
        /// <returns></returns>
        public virtual Sprite GetIcon()
        {
            Debug.LogError("Implement me! " + this);
            return null;
        }
        
        
        /// <summary>
        /// Filter or default setting. Is this archetype can be build on water surface.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsOnWaterSurface()
        {
            return false;
        }
        
        
        public virtual List<PCTilesDefinitionsGroupInstance> TilesGroups
        {
            get
            {
                Debug.LogError("Implement me! " + this);
                return null;
            }
        }
        
        public bool HaveTilesGroups()
        {
            Debug.LogError("Implement me! " + this);
            return false;
        }
        
        
        public bool IsSingleTilesGroups()
        {
            Debug.LogError("Implement me! " + this);
            return false;
        }
        
        public PCTilesDefinitionsGroupInstance GetFirstTilesGroup()
        {
            Debug.LogError("Implement me! " + this);
            return null;
        }
        

        public void ClearCallbacks()
        {
            // Drops every disposal listener, so a later disposal notifies no one.
            WorldObjectDisposedListeners = null;
        }

        /// <summary>
        /// Always allocates a new list rather than reusing the existing one, so references taken
        /// earlier keep the old tiles.
        /// </summary>
        private void RecalculateOccupiedTiles()
        {
            OccupiedTiles = new List<PCTerrainGridTile>();

            // Iterates x in the outer loop and y in the inner loop, both inclusive, so the list
            // starts at the bottom-left tile and ends at the top-right one, which BottomLeftTile
            // and TopRightTile depend on.
            for (int i = GridCoords.BottomLeftGridPosition.x; i <= GridCoords.TopRightGridPosition.x; i++)
            {
                for (int j = GridCoords.BottomLeftGridPosition.y; j <= GridCoords.TopRightGridPosition.y; j++)
                {
                    OccupiedTiles.Add(TerrainGridController.GetTile(i, j));
                }
            }
        }
    }
}
