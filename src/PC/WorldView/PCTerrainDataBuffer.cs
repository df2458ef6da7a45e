/*
 * Stores terrain height and splat data in an asset, as one list of default entries and one of
 * runtime entries. Each RuntimeTerrainData pairs a TerrainData with live multidimensional
 * HeightMap and SplatMaps arrays and with flat float lists. SerializeAsDefault copies the arrays
 * into the lists, and DeserializeAsDefault rebuilds the arrays from them using the TerrainData's
 * current resolutions. Cleanup disposes every entry and leaves both lists empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PC.WorldView
{
    [CreateAssetMenu(fileName = "New Terrain Data Buffer", menuName = "Terrain/New Terrain Data Buffer")]
    public class PCTerrainDataBuffer : ScriptableObject
    {
        [System.Serializable]
        public class RuntimeTerrainData
        {
            public TerrainData TargetTerrainData;
            public float[,] HeightMap;
            public float[,,] SplatMaps;

            public bool DirtyHeightMap;
            public bool DirtySplatMaps;

            public RectInt HeightMapAreaToApply;
            public RectInt SplatMapsAreaToApply;

            public List<float> DefaultHeightMapArray;
            public List<float> DefaultSplatMapsArray;

            public bool IsDataDirtyInEditor = false;
            public bool IsHeightmapDirtyInEditor = false;
            public bool IsAlphamapDirtyInEditor = false;

            /// <summary>
            /// Indexes as x + y · resolution, while the stored layout is x · resolution + y, so
            /// this returns the value stored from HeightMap[y, x]: with resolution 513, x 2 and y 1
            /// read entry 515, which came from HeightMap[1, 2].
            /// </summary>
            public float GetDefaultHeight(int x, int y)
            {
                int uvSize = TargetTerrainData.heightmapResolution;

                int index = (x + y * uvSize);

                return DefaultHeightMapArray[index];
            }

            /// <summary>
            /// Both lists are cleared first, so a missing TargetTerrainData or a null array leaves
            /// the matching list null.
            /// </summary>
            public void SerializeAsDefault()
            {
                DefaultHeightMapArray = null;
                DefaultSplatMapsArray = null;

                if (TargetTerrainData)
                {
                    int w_HeightMap = TargetTerrainData.heightmapResolution;
                    int w_Splatmaps = TargetTerrainData.alphamapResolution;
                    int splatCount = TargetTerrainData.alphamapLayers;

                    float[] dataArray = null;

                    int globalSize = 0;
                    if (HeightMap != null)
                    {
                        // globalSize only sets the list capacity; the list length comes from the
                        // array's actual length.
                        globalSize = w_HeightMap * w_HeightMap;
                        DefaultHeightMapArray = new List<float>(globalSize);

                        dataArray = new float[HeightMap.Length];
                        // BlockCopy flattens in row-major order, so HeightMap[x, y] lands at x ·
                        // width + y. The count is in bytes, hence the sizeof(float) factor.
                        System.Buffer.BlockCopy(HeightMap, 0, dataArray, 0, HeightMap.Length * sizeof(float));
                        DefaultHeightMapArray.AddRange(dataArray);
                    }

                    if (SplatMaps != null)
                    {
                        globalSize = w_Splatmaps * w_Splatmaps * splatCount;
                        DefaultSplatMapsArray = new List<float>(globalSize);


                        dataArray = new float[SplatMaps.Length];
                        // Splat data flattens the same way, with the layer index varying fastest.
                        System.Buffer.BlockCopy(SplatMaps, 0, dataArray, 0, SplatMaps.Length * sizeof(float));
                        DefaultSplatMapsArray.AddRange(dataArray);
                    }
                }
            }

            public void DeserializeAsDefault()
            {
                if (!TargetTerrainData)
                {
                    HeightMap = null;
                    SplatMaps = null;

                    return;
                }

                int w_HeightMap = TargetTerrainData.heightmapResolution;
                int w_Splatmaps = TargetTerrainData.alphamapResolution;
                int splatCount = TargetTerrainData.alphamapLayers;

                // An empty stored list, or one whose size no longer matches the terrain, clears the
                // live array instead of keeping stale data.
                if (DefaultHeightMapArray.IsNullOrEmpty() || DefaultHeightMapArray.Count != w_HeightMap * w_HeightMap)
                {
                    HeightMap = null;
                }
                else
                {
                    // A live array of the wrong shape is replaced, with a warning; one of the
                    // right shape is overwritten in place.
                    if (HeightMap == null || HeightMap.GetLength(0) != w_HeightMap || HeightMap.GetLength(1) != w_HeightMap)
                    {
                        Debug.LogWarning("DeserializeAsDefault - HeightMap - Remap");
                        HeightMap = new float[w_HeightMap, w_HeightMap];
                    }

                    for (int x = 0; x < w_HeightMap; x++)
                    {
                        for (int y = 0; y < w_HeightMap; y++)
                        {
                            // Reads the same x · width + y layout that SerializeAsDefault wrote.
                            HeightMap[x, y] = DefaultHeightMapArray[x * w_HeightMap + y];
                        }
                    }
                }

                if (DefaultSplatMapsArray.IsNullOrEmpty() || DefaultSplatMapsArray.Count != w_Splatmaps * w_Splatmaps * splatCount)
                {
                    SplatMaps = null;
                }
                else
                {
                    if (SplatMaps == null || SplatMaps.GetLength(0) != w_Splatmaps || SplatMaps.GetLength(1) != w_Splatmaps || SplatMaps.GetLength(2) != splatCount)
                    {
                        Debug.LogWarning("DeserializeAsDefault - SplatMaps - Remap");
                        SplatMaps = new float[w_Splatmaps, w_Splatmaps, splatCount];
                    }

                    for (int x = 0; x < w_Splatmaps; x++)
                    {
                        for (int y = 0; y < w_Splatmaps; y++)
                        {
                            for (int i = 0; i < splatCount; i++)
                            {
                                // Example: width 512 and 4 layers give element [1, 2, 3] from
                                // entry 1 · 2048 + 2 · 4 + 3 = 2059.
                                SplatMaps[x, y, i] = DefaultSplatMapsArray[x * w_Splatmaps * splatCount + y * splatCount + i];
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Only drops references; nulling the field does not destroy the TerrainData asset.
            /// </summary>
            public void Dispose()
            {
                TargetTerrainData = null;
                HeightMap = null;
                SplatMaps = null;

                DefaultHeightMapArray = null;
                DefaultSplatMapsArray = null;
            }
        }

        [UnityEngine.HideInInspector]
        public List<RuntimeTerrainData> TerrainDefaultDataList = new List<RuntimeTerrainData>();
        [UnityEngine.HideInInspector]
        public List<RuntimeTerrainData> TerrainRuntimeDataList = new List<RuntimeTerrainData>();

        /// <summary>
        /// True when either list holds at least one entry.
        /// </summary>
        public bool ExistSomeData
        {
            get
            {
                return TerrainDefaultDataList.IsNullOrEmpty() == false || TerrainRuntimeDataList.IsNullOrEmpty() == false;
            }
        }

        /// <summary>
        /// Disposes each entry before replacing both lists with fresh empty ones, so entries still
        /// held elsewhere no longer reference their data.
        /// </summary>
        public void Cleanup()
        {
            bool saveExistingData = ExistSomeData;

            foreach (var td in TerrainDefaultDataList)
            {
                td.Dispose();
            }
            TerrainDefaultDataList.Clear();
            TerrainDefaultDataList = new List<RuntimeTerrainData>();

            foreach (var td in TerrainRuntimeDataList)
            {
                td.Dispose();
            }
            TerrainRuntimeDataList.Clear();
            TerrainRuntimeDataList = new List<RuntimeTerrainData>();
        }
    }
}
