/*
 * Tracks the fog-of-war state of one terrain grid tile by counting the objects that currently see
 * it. Adding an observer moves the tile to Visible, and removing the last one drops it to
 * Revealed; nothing here sets a tile back to Hidden. On the first change away from Hidden, the
 * tile is recorded with the grid manager's state, its LOD groups are notified and its parent
 * section is asked to mark the terrain revealed. Every actual change then notifies the fog-of-war
 * controller and EventVisibilityChanged. The static helpers apply one observer across many tiles,
 * using each tile's LockRegisterVisibilityObserver flag to move an observer from an old tile set
 * to a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.TerrainGrid
{
    [Serializable]
    [JsonIgnoreSerialization]
    public class PCTerrainGridTileVisibilityController
    {
        #region Variables + get/set

        /// <summary>
        /// Starts at Hidden, the enum's first member and default value, and changes only through
        /// ChangeVisibility.
        /// </summary>
        [field: SerializeField] 
        public Visibility CurrentVisibility { get; private set; }

        public int BiggestRangeRevealedFromThisTile = 0;

        /// <summary>
        /// Created on the first add and set to null by Dispose. Adding compares entries by
        /// GetHashCode, while removing uses List.Remove equality.
        /// </summary>
        [SerializeField]
        [HideInInspector] 
        private List<VMScriptableObject> _VisibilityObservers; // If number of observers is above zero, tile is in Visible state.

        /// <summary>
        /// Read only on the first change away from Hidden; null or empty means there is nothing to
        /// notify.
        /// </summary>
        public HashSet<LODGroupRuntimeController> LODGroupsToReveal;

        public bool HasAnyVisibilityObserver => ObserversCount > 0;

        /// <summary>
        /// A null list counts as zero observers, so this is valid before the first registration and
        /// after Dispose.
        /// </summary>
        public int ObserversCount => _VisibilityObservers?.Count ?? 0;
        
        private PCTerrainGridTile ParentTile;

        public event Action<PCTerrainGridTile, Visibility> EventVisibilityChanged;
        #endregion
        
        public PCTerrainGridTileVisibilityController(PCTerrainGridTile parentTile)
        {
            ParentTile = parentTile;
        }

        /// <summary>
        /// Drops the parent tile, every event subscriber and the observer list; ObserversCount
        /// reads zero afterwards.
        /// </summary>
        public void Dispose()
        {
            ParentTile = null;
            EventVisibilityChanged = null;
            _VisibilityObservers = null;
        }

        public void RegisterVisibilityObserver(VMScriptableObject observer)
        {
            // || binds looser than &&. An observer that tests false is not stored but still
            // reveals the tile: Visible if other observers exist, otherwise Revealed. A stored
            // observer always leaves the count above zero, so it sets Visible, while a duplicate
            // changes nothing.
            if (!observer || TryAddToVisibilityObservers(observer) && ObserversCount > 0)
                ChangeVisibility(HasAnyVisibilityObserver ? Visibility.Visible : Visibility.Revealed);
        }

        private bool TryAddToVisibilityObservers(VMScriptableObject observer)
        {
            // Before we add new observer, we should check if there is no duplication by accident (variable observer is mostly SelectableObject)
            if (ObserversCount > 0)
            {
                // Duplicates are found by matching hash code rather than by reference, and list
                // entries that test false are skipped.
                int observerCode = observer.GetHashCode();
                int count = ObserversCount;

                for (int i = 0; i < count; i++)
                {
                    var observerCompare = _VisibilityObservers[i];
                    if (!observerCompare) continue;
                    
                    if (observerCompare.GetHashCode() == observerCode)
                        return false;
                }
            }

            if (_VisibilityObservers == null)
                _VisibilityObservers = new List<VMScriptableObject> {observer};
            else
                _VisibilityObservers.Add(observer);

            return true;
        }

        /// <summary>
        /// Passes false so that a restored tile is not registered again with the manager state. LOD
        /// groups and the terrain section are still revealed if the tile was Hidden.
        /// </summary>
        public void SetVisibilityAfterDeserialize(Visibility value)
        {
            ChangeVisibility(value, false);
        }

        public void UnregisterVisibilityObserver(VMScriptableObject observer)
        {
            // Only removing the last observer changes state, and only to Revealed, so a tile that
            // has been seen does not return to Hidden here.
            if (_VisibilityObservers != null && _VisibilityObservers.Remove(observer))
            {
                if (!HasAnyVisibilityObserver)
                    ChangeVisibility(Visibility.Revealed);
            }
        }

        /// <summary>
        /// forceVisible adds no observer, so the resulting Visible state is not tied to the
        /// observer count, and a later unregister of an unknown observer leaves it as is.
        /// </summary>
        public void QuickReveal(bool forceVisible = false)
        {
            if (forceVisible || HasAnyVisibilityObserver)
                ChangeVisibility(Visibility.Visible);
            else
                ChangeVisibility(Visibility.Revealed);
        }

        private void ChangeVisibility(Visibility value, bool saveRegister = true)
        {
            var curVis = CurrentVisibility;
            // Same-value calls return early, so no registration, reveal or event fires twice.
            if (curVis == value)
                return;
            
            // The reveal work runs before CurrentVisibility is updated, so LOD groups and the
            // section are called while the tile still reads Hidden.
            if (curVis == Visibility.Hidden)
            {
                if(saveRegister)
                    PCTerrainGridTile.TerrainGridManager.GetState().RegisterRevealedTile(ParentTile);
                
                RevealLODGroups();
                TryRevealTerrainSection();
            }
            
            CurrentVisibility = value;
            TryInvokeEventVisibilityChanged();
        }

        private void TryInvokeEventVisibilityChanged()
        {
            // The fog-of-war controller is told first, or skipped when it has no instance; event
            // subscribers follow.
            PCTerrainGridFogOfWarController.Instance?.OnTileVisibilityChanged(ParentTile, CurrentVisibility);
            EventVisibilityChanged?.Invoke(ParentTile, CurrentVisibility);
        }

        // When tile change state to revealed from hidden, we need to change also visibility of lod groups inside current tile
        private void RevealLODGroups()
        {
            if (LODGroupsToReveal == null || LODGroupsToReveal.Count == 0)
                return;
            
            // Iterates a copy so OnTileRevealed can change LODGroupsToReveal without breaking the
            // loop; entries that test false are skipped.
            foreach (var lodController in LODGroupsToReveal.ToArray())
            {
                if(lodController)
                    lodController.OnTileRevealed(ParentTile);
            }
        }

        private void TryRevealTerrainSection()
        {
            ParentTile.ParentSection.TrySetTerrainAsRevealedByTile(ParentTile);
        }

        public static IReadOnlyList<PCTerrainGridTile> RegisterVisibilityObserver(int range, Vector2Int centerGridCoordsPos, VMScriptableObject observer = null, IReadOnlyList<PCTerrainGridTile> revealedTilesToUnregister = null)
        {
            // Reuses one shared coords object from the manager instead of allocating, so each call
            // overwrites it.
            var gridCoords = PCTerrainGridController.Instance.TerrainGridManager.WorldObjectGridCoords_Temp;
            gridCoords.Setup(centerGridCoordsPos);
            return RegisterVisibilityObserver(range, gridCoords, observer, revealedTilesToUnregister);
        }
        
        public static IReadOnlyList<PCTerrainGridTile> RegisterVisibilityObserver(int range, PCWorldObjectGridCoords gridCoords, VMScriptableObject observer = null, IReadOnlyList<PCTerrainGridTile> revealedTilesToUnregister = null)
        {
            var tilesToReveal = PCTerrainGridController.Instance.GetTilesInRangeCollection(range, gridCoords);
            RegisterVisibilityObserver(tilesToReveal, observer, revealedTilesToUnregister);
            return tilesToReveal;
        }

        public static void RegisterVisibilityObserver(IReadOnlyList<PCTerrainGridTile> tilesToReveal, VMScriptableObject observer, IReadOnlyList<PCTerrainGridTile> revealedTilesToUnregister = null)
        {
            // With a previous tile set, only the difference is applied. For example, with old
            // {A,B} and new {B,C}, B and C are locked first. A is unlocked, so it is unregistered.
            // B is locked, so it is only unlocked and keeps the observer without dropping to
            // Revealed. C is still locked, so it is unlocked and registered. The lock pass must
            // run before the unregister pass, and every flag ends cleared.
            if (revealedTilesToUnregister != null && revealedTilesToUnregister.Count > 0)
            {
                LockTiles();
                UnregisterUnlockedTiles();
                RegisterLockedTilesAndUnlockTiles();
            }
            else
                RegisterTiles();

            void LockTiles()
            {
                int count = tilesToReveal.Count;
                for (int i = 0; i < count; i++)
                    tilesToReveal[i].LockRegisterVisibilityObserver = true;
            }

            void UnregisterUnlockedTiles()
            {
                var count = revealedTilesToUnregister.Count;
                for (int i = 0; i < count; i++)
                {
                    PCTerrainGridTile tile = revealedTilesToUnregister[i];
                    if (!tile.LockRegisterVisibilityObserver)
                        tile.VisibilityController.UnregisterVisibilityObserver(observer);
                    else
                        tile.LockRegisterVisibilityObserver = false;
                }
            }

            void RegisterLockedTilesAndUnlockTiles()
            {
                var count = tilesToReveal.Count;
                for (int i = 0; i < count; i++)
                {
                    PCTerrainGridTile tile = tilesToReveal[i];
                    if (tile.LockRegisterVisibilityObserver)
                    {
                        tile.LockRegisterVisibilityObserver = false;
                        tile.VisibilityController.RegisterVisibilityObserver(observer);
                    }
                }
            }
            
            void RegisterTiles()
            {
                var count = tilesToReveal.Count;
                for (int i = 0; i < count; i++)
                    tilesToReveal[i].VisibilityController.RegisterVisibilityObserver(observer);
            }
        }
        
        public static void UnregisterVisibilityObserver(int range, PCWorldObjectGridCoords gridCoords, VMScriptableObject observer)
        {
            // Recomputes the tiles around gridCoords, so it matches the registered set only when
            // range and coords equal those used at registration.
            UnregisterVisibilityObserver(PCTerrainGridController.Instance.GetNewListOfTilesInRange(range, gridCoords), observer);
        }

        public static void UnregisterVisibilityObserver(IReadOnlyList<PCTerrainGridTile> revealedTiles, VMScriptableObject observer)
        {
            var count = revealedTiles.Count;
            for (int i = 0; i < count; i++)
                revealedTiles[i].VisibilityController.UnregisterVisibilityObserver(observer);
        }
        
        /// <summary>
        /// A HashSet or other non-list collection binds here; a List binds to the IReadOnlyList
        /// overload, which C# prefers as the more specific type.
        /// </summary>
        public static void UnregisterVisibilityObserver(IReadOnlyCollection<PCTerrainGridTile> revealedTiles, VMScriptableObject observer)
        {
            foreach (var tile in revealedTiles)
                tile.VisibilityController.UnregisterVisibilityObserver(observer);
        }

        public enum Visibility
        {
            Hidden, // Not visible at all, not checked, player never seen it before
            Revealed, // Hide unnecessary unit, return terrain and show shadow on top of it (or just simplify terrain and use skybox as directional light)
            Visible // Show terrain as usual and show every interactable unit / hybrid fog-of-war (show units like owned + everything around therm
        }
    }
}
