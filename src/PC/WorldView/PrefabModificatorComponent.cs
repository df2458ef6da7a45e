/*
 * Picks a prefab's variant and rotation from what occupies the grid cells around it.
 * TryUpdatePrefabModificator and CalculateRotationIndexByNeighborsExistences each read a square
 * neighbor table from the terrain grid controller into a cached buffer, mark the cells whose
 * occupant counts as a neighbor, and pass the table to UpdateByNeighborsExistences. That method
 * runs the primary controllers, then the main controller, which yields the rotation index, and
 * then the other controllers on a copy of the table turned by that index. Neighboring structures
 * can subscribe to EventDisabledOrMoved, which fires when this component is disabled or moved so
 * they can refresh in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.Serialization;

namespace PC.WorldView
{
    [Serializable]
    public class PrefabModificatorComponent : MonoBehaviour
    {
        /// <summary>
        /// Run first in UpdateByNeighborsExistences, on the unrotated neighbor table; their
        /// rotation output is discarded through out _, so they never set the rotation index.
        /// </summary>
        [SerializeField]
        private List<NeighborsExistenceController> PrimaryNeighborsExistenceControllers =
            new List<NeighborsExistenceController>();

        /// <summary>
        /// Run last, after the main controller, and receive the neighbor table turned by the main
        /// controller's rotation index, so they read cells in the orientation that controller
        /// chose.
        /// </summary>
        [SerializeField]
        private List<NeighborsExistenceController> OtherNeighborsExistenceControllers =
            new List<NeighborsExistenceController>();

        [SerializeField]
        private List<NeighborsExistenceController.NeighborsExistenceData> NeighborsExistences =
            new List<NeighborsExistenceController.NeighborsExistenceData>();

        /// <summary>
        /// When set, neighbor queries use the extended table size and the platform level. Every
        /// cell of the window is examined regardless of the center and diagonal flags, and
        /// TryUpdatePrefabModificator runs the controllers even if no neighbor was found.
        /// </summary>
        [SerializeField]
        public bool IsPlatformPrefab;

        [SerializeField]
        public bool ApplyForEveryMatch;

        [SerializeField]
        public bool UpdateOnlyOnceDuringGame;

        [SerializeField]
        private bool UpdatedDuringGame;

        /// <summary>
        /// The only controller whose rotation index is kept; without it rotationIndex stays 0 and
        /// the other controllers see the table unrotated.
        /// </summary>
        [SerializeField]
        private NeighborsExistenceController MainNeighborsExistenceController;
        private PCTerrainGridController TerrainGridController => PCTerrainGridController.RuntimeOrInEditorInstance;
        /// <summary>
        /// Invoked from OnDisable and OnPositionChanged; TryUpdatePrefabModificator can subscribe
        /// neighboring logistical structures' UpdatePrefabModificators here.
        /// </summary>
        public event Action EventDisabledOrMoved;
        /// <summary>
        /// Buffer passed by ref to GetNeighborsAtPosition, so repeated queries reuse the same
        /// field.
        /// </summary>
        private RuntimeNieghborData[,] CurrentNieghborData;
        /// <summary>
        /// Last 3-by-3 variant grid built by TryUpdatePrefabModificator, reused while its first
        /// dimension stays 3.
        /// </summary>
        private NeighborVariantInfo[,] CurrentVariantsInfo;

        /// <summary>
        /// Read-only view of the cached variants with the second index flipped and null entries
        /// reported as Same; for n = 3, entry [x, 0] comes from CurrentVariantsInfo[x, 2].
        /// JsonIgnore keeps it out of JSON serialization.
        /// </summary>
        [JsonIgnore]
        private ENeighborVariantType[,] _CurrentVariantsInfo
        {
            get
            {
                var variants = CurrentVariantsInfo;
                if (variants == null)
                {
                    return null;
                }

                // Only the first dimension is read and used for both, so the grid is treated as
                // square, as TryUpdatePrefabModificator builds it.
                var n = variants.GetLength(0);
                var variantTypes = new ENeighborVariantType[n, n];
                for (var y = 0; y < n; y++)
                for (var x = 0; x < n; x++)
                {
                    var neighborVariantInfo = variants[x, n - 1 - y];
                    variantTypes[x, y] = neighborVariantInfo != null ? neighborVariantInfo.Type : ENeighborVariantType.Same;
                }

                return variantTypes;
            }
        }

        private void OnDisable()
        {
            // During a reload or quit, subscribers are not notified and stay attached.
            if (PCGameController.gameReloadingOrQuitting)
            {
                return;
            }

            EventDisabledOrMoved?.Invoke();
            // Clearing after the call drops every subscriber, so each one is notified once and is
            // not notified again unless a later update subscribes it.
            EventDisabledOrMoved = null;
        }

        public void OnPositionChanged()
        {
            // Unlike OnDisable, subscribers stay attached, so each later move notifies them again.
            EventDisabledOrMoved?.Invoke();
        }

        private void OnNeighborsExistencesChanged()
        {
        }

        /// <summary>
        /// Asks the main controller first, then the other list, then the primary list, and stops at
        /// the first yes; with no main controller and null or empty lists it returns false.
        /// </summary>
        public bool NeedToCheckNeighborsExistences()
        {
            if ((bool)MainNeighborsExistenceController &&
                MainNeighborsExistenceController.NeedToCheckNeighborsExistences())
            {
                return true;
            }

            if (OtherNeighborsExistenceControllers.IsNullOrEmpty() == false)
            {
                if (OtherNeighborsExistenceControllers.Any(ne => ne.NeedToCheckNeighborsExistences()))
                {
                    return true;
                }
            }

            if (PrimaryNeighborsExistenceControllers.IsNullOrEmpty() == false)
            {
                return PrimaryNeighborsExistenceControllers.Any(ne => ne.NeedToCheckNeighborsExistences());
            }

            return false;
        }

        /// <summary>
        /// Neighbors must be the full square table; variants is forwarded unchanged to every
        /// controller. rotationIndex stays 0 unless a main controller is assigned.
        /// </summary>
        public bool UpdateByNeighborsExistences(Vector3 position, RuntimeNieghborData[,] neighbors,
            out int rotationIndex, NeighborVariantInfo[,] variants = null)
        {
            rotationIndex = 0;
            var changed = false;
            foreach (var controller in PrimaryNeighborsExistenceControllers)
            {
                if (controller.UpdateByNeighborsExistences(position, neighbors, out _, variants))
                {
                    changed = true;
                }
            }

            if ((bool)MainNeighborsExistenceController)
            {
                changed = MainNeighborsExistenceController.UpdateByNeighborsExistences(position, neighbors,
                    out rotationIndex, variants);
            }

            // Without a rotation, or for a table that is not square, the other controllers get the
            // very same array.
            var newNeighbors = neighbors;
            if (rotationIndex != 0)
            {
                var width = neighbors.GetLength(0);
                var length = neighbors.GetLength(1);
                if (width == length)
                {
                    // Cloning gives a separate array, so reading from neighbors while writing
                    // turned cells never reads a cell already overwritten.
                    newNeighbors = (RuntimeNieghborData[,])neighbors.Clone();
                    for (var y = 0; y < length; y++)
                    for (var x = 0; x < width; x++)
                    {
                        // Worked example with width 3: for cell [0,0], index 1 takes
                        // neighbors[0,2], index 2 takes neighbors[2,2] and index 3 takes
                        // neighbors[2,0]. Any other index leaves the clone equal to the input.
                        switch (rotationIndex)
                        {
                            case 1:
                                newNeighbors[x, y] = neighbors[y, width - 1 - x];
                                break;
                            case 2:
                                newNeighbors[x, y] = neighbors[width - 1 - x, length - 1 - y];
                                break;
                            case 3:
                                newNeighbors[x, y] = neighbors[length - 1 - y, x];
                                break;
                        }
                    }
                }
            }

            foreach (var controller in OtherNeighborsExistenceControllers)
            {
                if (controller.UpdateByNeighborsExistences(position, newNeighbors, out _, variants))
                {
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Scans the neighbor table around position, marks cells holding logistical structures or
        /// cells the callback accepts as existing, records a 3-by-3 variant grid, and then lets the
        /// controllers choose variant and rotation. Returns true only when the controllers report a
        /// change, with rotationIndex set to the new index; otherwise rotationIndex is 0.
        /// </summary>
        public bool TryUpdatePrefabModificator(
            PCTerrainGridController terrainGridController,
            Vector3 position,
            out int rotationIndex,
            bool addEventDestroyedOrMovedToModificator,
            Func<int, int, RuntimeNieghborData, NeighborVariantInfo> checkIsNeighborMethod = null,
            Action beforeChangeRotationAction = null,
            Action<int> onChangeRotationAction = null,
            bool ignoreCenter = true,
            bool ignoreDiagonal = true,
            int size = 1)
        {
            rotationIndex = 0;
            if (!NeedToCheckNeighborsExistences())
            {
                return false;
            }

            var anyNeighborFound = false;
            var platformLevel = IsPlatformPrefab;
            var isOnTile = IsPlatformPrefab;
            // Platform prefabs read the extended table, other prefabs the normal one.
            var radius = isOnTile ? NeighborsExistenceController.ExtendedNeighborsTableSize : NeighborsExistenceController.NeighborsTableSize;
            terrainGridController.GetNeighborsAtPosition(position, radius, false, ref CurrentNieghborData, platformLevel,
                ignoreCenter, ignoreDiagonal, size);
            var nieghborDatas = CurrentNieghborData;
            // The variant grid is 3 by 3 whatever the radius; windowOffset decides which cells of
            // a larger table land in it.
            const int variantGridSize = 3;
            NeighborVariantInfo[,] neighborVariantInfos;
            if (!(CurrentVariantsInfo == null) && CurrentVariantsInfo.GetLength(0) == variantGridSize)
            {
                neighborVariantInfos = CurrentVariantsInfo;
            }
            else
            {
                neighborVariantInfos = new NeighborVariantInfo[variantGridSize, variantGridSize];
                CurrentVariantsInfo = neighborVariantInfos;
            }

            // On a platform the table is larger, so shifting by one centers the grid: with
            // halfWidth 2, variantX is j + 1, which keeps only j from -1 to 1.
            var windowOffset = 0;
            if (isOnTile)
            {
                windowOffset = 1;
            }

            bool hasCheckIsNeighborMethod = checkIsNeighborMethod != null;
            // Subtracting 0.999 before halving and flooring maps radius 3 to halfWidth 1 and
            // radius 5 to 2; an even radius 4 also gives 1, so only the central odd-sized window
            // is scanned.
            var halfWidth = Mathf.FloorToInt((radius - 0.999f) / 2f);
            for (var i = -halfWidth; i <= halfWidth; i++)
            {
                for (var j = -halfWidth; j <= halfWidth; j++)
                {
                    // The table is indexed [x, y], with j as the x offset and i as the y offset,
                    // both shifted by halfWidth so they start at 0.
                    var nieghborData = nieghborDatas[j + halfWidth, i + halfWidth];
                    var isCenter = j == 0 && i == 0;
                    // Platform prefabs examine every cell. Otherwise the center is skipped when
                    // ignoreCenter is set, and diagonals (both offsets nonzero, so j * i != 0) are
                    // skipped when ignoreDiagonal is set.
                    if (isOnTile || (!(ignoreCenter & isCenter) && (!ignoreDiagonal || j * i == 0)))
                    {
                        var neighborExists = false;
                        NeighborVariantInfo neighborVariantInfo = null;
                        var structureInstance = nieghborData.StructureInstance;
                        // A logistical structure counts as a same-type neighbor before the
                        // callback is consulted.
                        if (structureInstance != null && structureInstance.IsLogisticalStructure())
                        {
                            neighborVariantInfo = new NeighborVariantInfo(false, ENeighborVariantType.Unknown,
                                nieghborData.Tile);
                            neighborExists = true;
                            neighborVariantInfo.Exist = true;
                            neighborVariantInfo.Type = ENeighborVariantType.SameType;
                            // A neighbor that does not stand on a platform tile is flagged as
                            // unbuilt.
                            if (nieghborData.Tile.IsPlatformTile(false, true) == false)
                            {
                                nieghborData.IsUnbuilded = true;
                            }

                            // Removing the handler before adding it keeps repeated updates from
                            // piling up duplicate handlers. Without subscribing, the neighbor is
                            // refreshed right away instead.
                            if (addEventDestroyedOrMovedToModificator)
                            {
                                EventDisabledOrMoved -= structureInstance.UpdatePrefabModificators;
                                EventDisabledOrMoved += structureInstance.UpdatePrefabModificators;
                            }
                            else
                            {
                                structureInstance.UpdatePrefabModificators();
                            }
                        }
                        else if (hasCheckIsNeighborMethod)
                        {
                            // The callback gets the cell's offsets from the center and must return
                            // a non-null info, because its Exist flag is read at once.
                            neighborVariantInfo = checkIsNeighborMethod(j, i, nieghborData);
                            if (neighborVariantInfo.Exist)
                            {
                                neighborExists = true;
                            }
                        }
                        else
                        {
                            // Without a callback, a cell that is not a logistical structure gets
                            // an Unknown info that never counts as existing.
                            neighborVariantInfo = new NeighborVariantInfo(false, ENeighborVariantType.Unknown,
                                nieghborData.Tile);
                        }

                        var variantX = j + halfWidth - windowOffset;
                        // Cells outside the 3-by-3 window still take part in the neighbor table,
                        // but they are not recorded in the variant grid.
                        if (variantX >= 0 && variantX < variantGridSize)
                        {
                            var variantY = i + halfWidth - windowOffset;
                            if (variantY >= 0 && variantY < variantGridSize)
                            {
                                neighborVariantInfos[variantX, variantY] = neighborVariantInfo;
                            }
                        }

                        if (neighborExists)
                        {
                            nieghborData.Exist = true;
                            anyNeighborFound = true;
                        }
                    }
                }
            }

            // Runs after the scan and before any rotation change, whether or not a neighbor was
            // found.
            beforeChangeRotationAction?.Invoke();

            // A prefab that is not a platform and has no neighbor keeps its state, and the method
            // returns false.
            if (anyNeighborFound || platformLevel)
            {
                // Sets the structure-rotation seed for this position right before the controllers
                // run.
                PCTerrainGridManager.SetRandomSeedForStructureRotation(position, 1);
                int newRotationIndex;
                if (UpdateByNeighborsExistences(position, nieghborDatas, out newRotationIndex, neighborVariantInfos))
                {
                    onChangeRotationAction?.Invoke(newRotationIndex);

                    rotationIndex = newRotationIndex;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes the rotation without a callback and, if an index is returned, turns the
        /// transform to that multiple of 90 degrees about Y. Returns true whenever the neighbor
        /// table could be read, even if the rotation stays the same.
        /// </summary>
        public bool TryFixRotationByNeighborsExistences(Vector3 snappedPosition,
            bool ignoreCenter = true, bool ignoreDiagonal = true, int size = 1)
        {
            int newRotationIndex;
            if (CalculateRotationIndexByNeighborsExistences(snappedPosition, out newRotationIndex, null, ignoreCenter, ignoreDiagonal, size))
            {
                if (newRotationIndex >= 0)
                {
                    // Example: a Y angle of 270 gives 3, so a new index of 3 leaves the transform
                    // untouched.
                    var currentRotationIndex = Mathf.RoundToInt(transform.localRotation.eulerAngles.y / 90f);
                    if (currentRotationIndex != newRotationIndex)
                    {
                        transform.localRotation = Quaternion.Euler(0f, newRotationIndex * 90, 0f);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Counterpart of TryUpdatePrefabModificator that only computes an index. A neighbor counts
        /// as existing when it is a joining road path segment, or a structure block of exactly the
        /// given runtime type. newRotationIndex is -1 when nothing changed or no check ran, and the
        /// result is true only if the neighbor query succeeded.
        /// </summary>
        public bool CalculateRotationIndexByNeighborsExistences(Vector3 snappedPosition, out int newRotationIndex,
            StructureBlockComponent checkForStructureBlockRatherRoadPath, bool ignoreCenter = true,
            bool ignoreDiagonal = true, int size = 1)
        {
            newRotationIndex = -1;
            if (!NeedToCheckNeighborsExistences())
            {
                return false;
            }

            var pcterrainGridController = TerrainGridController;
            if (!pcterrainGridController)
            {
                return false;
            }

            var result = false;
            // This object is deactivated during the query and its earlier activeSelf is restored
            // at the end; the early returns above happen before it is touched.
            var activeSelf = gameObject.activeSelf;
            gameObject.TrySetActive(false);
            var platformLevel = IsPlatformPrefab;
            var isOnTile = IsPlatformPrefab;
            var radius = isOnTile ? NeighborsExistenceController.ExtendedNeighborsTableSize : NeighborsExistenceController.NeighborsTableSize;
            var halfWidth = Mathf.FloorToInt((radius - 0.999f) / 2f);
            if (pcterrainGridController.GetNeighborsAtPosition(snappedPosition, radius, true, ref CurrentNieghborData,
                    platformLevel, ignoreCenter, ignoreDiagonal, size))
            {
                var nieghborDatas = CurrentNieghborData;
                var checkIsNeighborStructureBlockComponent =
                    checkForStructureBlockRatherRoadPath != null;
                // The controllers here receive a fresh radius-by-radius grid whose entries stay
                // null.
                var variants = new NeighborVariantInfo[radius, radius];
                for (var i = -halfWidth; i <= halfWidth; i++)
                {
                    for (var j = -halfWidth; j <= halfWidth; j++)
                    {
                        var nieghborData = nieghborDatas[j + halfWidth, i + halfWidth];
                        if (!isOnTile && ignoreCenter && j == 0 && i == 0)
                        {
                            continue;
                        }

                        if (!isOnTile && ignoreDiagonal && j * i != 0)
                        {
                            continue;
                        }

                        // Cells with no GameObject, or a destroyed one, are skipped through
                        // Unity's object truth test.
                        var neighborObject = nieghborData.UnityGameObject;
                        if (!neighborObject)
                        {
                            continue;
                        }

                        var variantType = ENeighborVariantType.Unknown;
                        if (checkIsNeighborStructureBlockComponent)
                        {
                            var structureBlockComponent =
                                neighborObject.GetComponentInParent<StructureBlockComponent>();
                            // Compares exact runtime types, not assignability, so a subclass of
                            // the given block type does not match.
                            if (structureBlockComponent &&
                                structureBlockComponent.GetType() ==
                                checkForStructureBlockRatherRoadPath.GetType())
                            {
                                // A block with no road path provider always joins; a block with a
                                // provider joins only if that provider says so.
                                if (structureBlockComponent.RoadPathSegmentAsProvider == null ||
                                    structureBlockComponent.RoadPathSegmentAsProvider
                                        .ShouldJoinWithOtherSegments())
                                {
                                    variantType = ENeighborVariantType.SameType;
                                }
                            }
                        }

                        // Falls back to a road path segment in the neighbor's parents when the
                        // block check was not requested or did not match.
                        if (variantType == ENeighborVariantType.Unknown)
                        {
                            var roadPathSegmentComponent =
                                neighborObject.GetComponentInParent<RoadPathSegmentComponent>();
                            if (roadPathSegmentComponent &&
                                roadPathSegmentComponent.ShouldJoinWithOtherSegments())
                            {
                                variantType = ENeighborVariantType.SameType;
                            }
                        }

                        if (variantType != ENeighborVariantType.Unknown)
                        {
                            nieghborData.Exist = true;
                        }
                    }
                }

                PCTerrainGridManager.SetRandomSeedForStructureRotation(snappedPosition, 1);
                int rotationIndex;
                // Both branches return true. A false from the controllers only means there is no
                // new index, which is reported as -1.
                if (UpdateByNeighborsExistences(snappedPosition, nieghborDatas, out rotationIndex, variants))
                {
                    newRotationIndex = rotationIndex;
                    result = true;
                }
                else
                {
                    newRotationIndex = -1;
                    result = true;
                }
            }

            gameObject.TrySetActive(activeSelf);

            return result;
        }
    }
}
