/*
 * Switches groups of objects on or off depending on what surrounds a grid cell. Each
 * ObjectsByNeighborsData entry stores a 3 by 3 table of neighbor cells it reacts to, a
 * variant-type mask, an optional 3 by 3 table of neighbor types that veto the entry, and the
 * objects to show. ToggleSetByNeighborVariants hides every object, then shows the objects of each
 * entry that GetObjectsToActivateByNeighborVariants selects from a 3 by 3 grid of
 * NeighborVariantInfo around the center tile. ToggleSetByIndex shows one entry chosen by its
 * position instead. Tables are kept as flat serialized arrays and exposed as 2D arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;

namespace PC.WorldView
{
    [Serializable, JsonIgnoreSerialization]
    public class VisualObjectsToggler : MonoBehaviour
    {
        [Serializable]
        public class ObjectsByNeighborsData
        {
            /// <summary>
            /// Flat 9-cell form of the neighbor table, stored row-major so Buffer.BlockCopy can
            /// move it to and from a [3,3] array.
            /// </summary>
            [SerializeField, HideInInspector] private bool[] NeighborsData = new bool[VisualObjectsToggler.NeighborsCellsCount];
            [SerializeField, HideInInspector] private bool IgnoreIfNeighborVariantEnabledData;
            [SerializeField, HideInInspector] private int[] IgnoreIfNeighborVariantData = new int[VisualObjectsToggler.NeighborsCellsCount];
            [SerializeField, HideInInspector] private List<GameObject> ObjectsData = new List<GameObject>();
            
            /// <summary>
            /// Static and shared by all entries, so each read of Neighbors overwrites it. A
            /// returned array is only valid until any entry's Neighbors is read again.
            /// </summary>
            private static bool[,] NeighborsCache;
            public bool[,] Neighbors
            {
                get
                {
                    if (NeighborsCache == null || NeighborsCache.Length != NeighborsData.Length)
                    {
                        NeighborsCache = new bool[VisualObjectsToggler.NeighborsTableSize, VisualObjectsToggler.NeighborsTableSize];
                    }
                    
                    // BlockCopy counts bytes, and each bool takes one byte, so copying 9 bytes
                    // moves all 9 cells.
                    Buffer.BlockCopy(NeighborsData, 0, NeighborsCache, 0, VisualObjectsToggler.NeighborsCellsCount);
                    return NeighborsCache;
                }
                set
                {
                    Buffer.BlockCopy(value, 0, NeighborsData, 0, VisualObjectsToggler.NeighborsCellsCount);
                }
            }
            public bool IgnoreIfNeighborVariantEnabled { get => IgnoreIfNeighborVariantEnabledData; set => IgnoreIfNeighborVariantEnabledData = value; }
            public bool IgnoreIfCanBeConnected = false;
            public int[,] IgnoreIfNeighborVariant
            {
                get
                {
                    // Returns a fresh array on each read, unlike Neighbors; for ints the byte
                    // count is 9 * 4 = 36.
                    var data = new int[VisualObjectsToggler.NeighborsTableSize, VisualObjectsToggler.NeighborsTableSize];
                    Buffer.BlockCopy(IgnoreIfNeighborVariantData, 0, data, 0, VisualObjectsToggler.NeighborsCellsCount * sizeof(int));
                    return data;
                }
                set
                {
                    Buffer.BlockCopy(value, 0, IgnoreIfNeighborVariantData, 0, VisualObjectsToggler.NeighborsCellsCount * sizeof(int));
                }
            }
            private ENeighborVariantType[,] _IgnoreIfNeighborVariant
            {
                get
                {
                    var data = new ENeighborVariantType[VisualObjectsToggler.NeighborsTableSize, VisualObjectsToggler.NeighborsTableSize];
                    for (int i = 0; i < VisualObjectsToggler.NeighborsTableSize; i++)
                    {
                        for (int j = 0; j < VisualObjectsToggler.NeighborsTableSize; j++)
                        {
                            // Uses the same row-major layout as the BlockCopy paths: data[j, i]
                            // reads flat index j * 3 + i.
                            data[j, i] = (ENeighborVariantType) IgnoreIfNeighborVariantData[i + j * VisualObjectsToggler.NeighborsTableSize];
                        }
                    }
                    return data;
                }
                set
                {
                    for (int i = 0; i < VisualObjectsToggler.NeighborsTableSize; i++)
                    {
                        for (int j = 0; j < VisualObjectsToggler.NeighborsTableSize; j++)
                        {
                            IgnoreIfNeighborVariantData[i + j * VisualObjectsToggler.NeighborsTableSize] = (int)value[j, i];
                        }
                    }
                }
            }
            
            public List<GameObject> ObjectsToToggle
            {
                get => ObjectsData;
                set => ObjectsData = value;
            }
            
            /// <summary>
            /// Set during GetObjectsToActivateByNeighborVariants to show whether this entry matched
            /// the last query.
            /// </summary>
            [NonSerialized] public bool RuntimeActive;
            public ENeighborVariantType VariantType = ENeighborVariantType.Unknown;
        }
        
        public List<ObjectsByNeighborsData> ObjectsByNeighborsSet = new List<ObjectsByNeighborsData>();
        
        /// <summary>
        /// Refers to the constant declared below, which C# allows in any order, giving 3 * 3 = 9.
        /// </summary>
        public const int NeighborsCellsCount = NeighborsTableSize * NeighborsTableSize;
        public const int NeighborsTableSize = 3;

        public void ToggleSetByIndex(int index)
        {
            // Everything is hidden first, so an index outside the list leaves all objects off.
            TurnOffAll();
            
            if (index >= 0 && index < ObjectsByNeighborsSet.Count)
            {
                ObjectsByNeighborsSet[index].ObjectsToToggle.ForEach(obj =>
                {
                    obj?.TrySetActive(true);
                });
            }
        }

        public void TurnOffAll()
        {
            ObjectsByNeighborsSet.ForEach(set =>
            {
                set.ObjectsToToggle.ForEach(obj =>
                {
                    obj?.TrySetActive(false);
                });
            });
        }
        
        public void ToggleSetByNeighborVariants(NeighborVariantInfo[,] neighborVariants, bool ignoreCenter = true)
        {
            TurnOffAll();

            var objectsToActivate = GetObjectsToActivateByNeighborVariants(neighborVariants, ignoreCenter);
            foreach (var objToActivate in objectsToActivate)
            {
                objToActivate.TrySetActive(true);
            }
        }

        /// <summary>
        /// Shared scratch set that drops duplicates when several entries list the same object;
        /// ToArray copies the result out before returning.
        /// </summary>
        private static HashSet<GameObject> ObjectsToActivate_TEMP = new HashSet<GameObject>();
        
        public GameObject[] GetObjectsToActivateByNeighborVariants(NeighborVariantInfo[,] neighborVariants, bool ignoreCenter = true)
        {
            ObjectsToActivate_TEMP.Clear();
            
            foreach (var objsByNeighbors in ObjectsByNeighborsSet)
            {
                var variantType = objsByNeighbors.VariantType;
                objsByNeighbors.RuntimeActive = false;
                
                var neighbors = objsByNeighbors.Neighbors;
                var neighborsWidth = neighbors.GetLength(0);
                var neighborsHeight =  neighbors.GetLength(1);

                // Neighbors is always [3,3], so an input grid that isn't 3 by 3 matches no entry.
                if (neighborVariants.GetLength(0) != neighborsWidth || neighborVariants.GetLength(1) != neighborsHeight)
                {
                    continue;
                }
                
                // Index [1,1] is the center of the 3 by 3 grid that the size check guarantees.
                var centerTile = neighborVariants[1, 1].Tile;
                
                // Veto pass: the entry is dropped if every cell with a nonzero ignore mask holds a
                // neighbor whose type bits all fall inside that mask. A single mismatching cell
                // ends the scan and keeps the entry.
                if (objsByNeighbors.IgnoreIfNeighborVariantEnabled)
                {
                    int totalNumIgnoreTiles = 0;
                    int totalSameCountInThisObjsByNeighbors = 0;
                    var ignoreIfNeighborVariant = objsByNeighbors.IgnoreIfNeighborVariant;

                    for (int y = 0; y < neighborsHeight; y++)
                    {
                        for (int x = 0; x < neighborsWidth; x++)
                        {
                            int neighborCurrentX = x;
                            int neighborCurrentY = y;
                            NeighborVariantInfo neighborVariant = neighborVariants[neighborCurrentX, neighborCurrentY];
                            
                            // Tables are read with y flipped: input row y maps to table row 2 - y,
                            // so input [0,0] checks table [0,2].
                            ENeighborVariantType ignoredNeighborVariant = (ENeighborVariantType)ignoreIfNeighborVariant[neighborCurrentX, neighborsHeight - 1 - neighborCurrentY];
                            
                            // The local function edits the captured ignoredNeighborVariant of the
                            // current cell.
                            bool UnignoreIfIsOrWillBeLadder(PCTerrainGridTile tileToCheckForLadder)
                            {
                                if (PCTerrainGridTile.IsOrWillBeLadderBetweenTiles(tileToCheckForLadder, neighborVariant.Tile))
                                {
                                    ignoredNeighborVariant &= ~ENeighborVariantType.SameType;
                                    ignoredNeighborVariant |= ENeighborVariantType.Unknown;
                                    return true;
                                }
                                return false;
                            }
                            
                            // With IgnoreIfCanBeConnected, a SameType veto becomes Unknown when a
                            // ladder is or will be between the tiles. Orthogonal cells and the
                            // center are checked against the center tile. Corners are checked
                            // against the tiles GetNeighborTile gives for offsets (x - 1, 0), then
                            // (0, y - 1).
                            if (objsByNeighbors.IgnoreIfCanBeConnected && (ignoredNeighborVariant & ENeighborVariantType.SameType) == ENeighborVariantType.SameType)
                            {
                                if (neighborCurrentX == 1 || neighborCurrentY == 1)
                                {
                                    UnignoreIfIsOrWillBeLadder(centerTile);
                                }
                                else
                                {
                                    if (!UnignoreIfIsOrWillBeLadder(centerTile.GetNeighborTile(neighborCurrentX - 1, 0)))
                                    {
                                        UnignoreIfIsOrWillBeLadder(centerTile.GetNeighborTile(0, neighborCurrentY - 1));
                                    }
                                }
                            }

                            if (ignoredNeighborVariant != 0)
                            {
                                totalNumIgnoreTiles++;

                                // A neighbor matches when all its type bits lie within the mask,
                                // so a neighbor of type 0 always matches.
                                if ((ignoredNeighborVariant & neighborVariant.Type) == neighborVariant.Type)
                                {
                                    totalSameCountInThisObjsByNeighbors++;
                                }
                                else
                                {
                                    // Setting y to the height ends the outer loop as well; the
                                    // match count then stays below the ignore count, so the entry
                                    // is not vetoed.
                                    y = neighborsHeight;
                                    break;
                                }
                            }
                        }
                    }

                    // For example, if three cells carry masks and all three match, 3 >= 3 skips
                    // the entry. An entry with no masks at all is never vetoed.
                    if (totalNumIgnoreTiles > 0 && totalSameCountInThisObjsByNeighbors >= totalNumIgnoreTiles)
                    {
                        continue;
                    }
                }

                var centerX = neighborsWidth / 2;
                var centerY = neighborsHeight / 2;

                bool canActivateGO = false;
                for (int y = 0; y < neighborsHeight; y++)
                {
                    for (int x = 0; x < neighborsWidth; x++)
                    {
                        // With ignoreCenter set, only the 8 surrounding cells can switch an entry
                        // on.
                        if (ignoreCenter && x == centerX && y == centerY) continue;

                        NeighborVariantInfo neighborVariant = neighborVariants[x, y];
                        
                        // A cell counts when its type bits all lie within the entry's VariantType,
                        // it exists or has a nonzero type, and its table cell is set. With
                        // IgnoreIfCanBeConnected, there must also be no ladder, now or planned,
                        // between it and the center tile. One such cell is enough to switch the
                        // entry on.
                        if ((variantType & neighborVariant.Type) != neighborVariant.Type) continue;
                        if (!neighborVariant.Exist && neighborVariant.Type == 0) continue;
                        if (!neighbors[x, neighborsHeight - 1 - y]) continue;

                        if (objsByNeighbors.IgnoreIfCanBeConnected && PCTerrainGridTile.IsOrWillBeLadderBetweenTiles(centerTile, neighborVariant.Tile))
                        {
                            continue;
                        }

                        canActivateGO = true;
                        objsByNeighbors.RuntimeActive = true;
                    }
                }

                if (canActivateGO)
                {
                    foreach (var obj in objsByNeighbors.ObjectsToToggle)
                    {
                        // Destroyed or empty slots fail this Unity object check and are left out.
                        if (obj)
                        {
                            ObjectsToActivate_TEMP.Add(obj);
                        }
                    }
                }
            }

            return ObjectsToActivate_TEMP.ToArray();
        }
    }
}
