// Stand-in for the Unity engine's Terrain, TerrainData, TerrainLayer, TreePrototype and TerrainCollider (UnityEngine).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A terrain tile: it keeps its data and drawing settings and draws nothing.
    /// </summary>
    public class Terrain : Behaviour
    {
        [SerializeField] private TerrainData Data;

        [SerializeField] private Material MaterialTemplate;

        [SerializeField] private float HeightmapPixelError = 5f;

        [SerializeField] private float BasemapDistance = 1000f;

        [SerializeField] private bool DrawTreesAndFoliage = true;

        [SerializeField] private int GroupingID;

        [SerializeField] private bool AllowAutoConnect = true;

        [SerializeField] private ShadowCastingMode ShadowCasting = ShadowCastingMode.On;

        [SerializeField] private ReflectionProbeUsage ProbeUsage = ReflectionProbeUsage.BlendProbes;

        public TerrainData terrainData
        {
            get { return Data; }
            set { Data = value; }
        }

        public Material materialTemplate
        {
            get { return MaterialTemplate; }
            set { MaterialTemplate = value; }
        }

        public float heightmapPixelError
        {
            get { return HeightmapPixelError; }
            set { HeightmapPixelError = value; }
        }

        public float basemapDistance
        {
            get { return BasemapDistance; }
            set { BasemapDistance = value; }
        }

        public bool drawTreesAndFoliage
        {
            get { return DrawTreesAndFoliage; }
            set { DrawTreesAndFoliage = value; }
        }

        public int groupingID
        {
            get { return GroupingID; }
            set { GroupingID = value; }
        }

        public bool allowAutoConnect
        {
            get { return AllowAutoConnect; }
            set { AllowAutoConnect = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return ShadowCasting; }
            set { ShadowCasting = value; }
        }

        public ReflectionProbeUsage reflectionProbeUsage
        {
            get { return ProbeUsage; }
            set { ProbeUsage = value; }
        }

        /// <summary>
        /// The terrain's world position (its corner of lowest x and z).
        /// </summary>
        public Vector3 GetPosition()
        {
            return transform.position;
        }
    }

    /// <summary>
    /// The collider that follows a terrain's heights; nothing collides in the stand-in.
    /// </summary>
    public class TerrainCollider : Collider
    {
    }

    /// <summary>
    /// A texture layer painted onto a terrain.
    /// </summary>
    public class TerrainLayer : Object
    {
    }

    public class TreePrototype
    {
    }

    /// <summary>
    /// A terrain's heightmap and splat maps in memory. Heights are 0..1 fractions of size.y,
    /// indexed [y, x]; a heightmap has one more sample per side than the alphamaps have texels.
    /// </summary>
    public class TerrainData : Object
    {
        [SerializeField] private int HeightmapResolution = 33;

        [SerializeField] private int AlphamapResolution = 32;

        [SerializeField] private Vector3 Size = new Vector3(1000f, 600f, 1000f);

        [SerializeField] private float[,] Heights = new float[33, 33];

        [SerializeField] private TerrainLayer[] Layers = new TerrainLayer[0];

        [SerializeField] private float[,,] Alphamaps = new float[32, 32, 0];

        [SerializeField] private TreePrototype[] TreePrototypes = new TreePrototype[0];

        [SerializeField] private int TreeInstanceCount;

        private RenderTexture HeightmapTexture;

        /// <summary>
        /// Setting the resolution clears the heights; the world size is kept.
        /// </summary>
        public int heightmapResolution
        {
            get { return HeightmapResolution; }
            set
            {
                HeightmapResolution = Math.Max(1, value);
                Heights = new float[HeightmapResolution, HeightmapResolution];
                HeightmapTexture = null;
            }
        }

        public int alphamapResolution
        {
            get { return AlphamapResolution; }
            set
            {
                AlphamapResolution = Math.Max(1, value);
                Alphamaps = new float[AlphamapResolution, AlphamapResolution, Layers.Length];
            }
        }

        public int alphamapWidth
        {
            get { return AlphamapResolution; }
        }

        public int alphamapHeight
        {
            get { return AlphamapResolution; }
        }

        public int alphamapLayers
        {
            get { return Layers.Length; }
        }

        public Vector3 size
        {
            get { return Size; }
            set { Size = value; }
        }

        /// <summary>
        /// Setting the layers resizes the alphamaps; a new layer starts at weight 0.
        /// </summary>
        public TerrainLayer[] terrainLayers
        {
            get { return (TerrainLayer[])Layers.Clone(); }
            set
            {
                TerrainLayer[] layers = value ?? new TerrainLayer[0];
                float[,,] maps = new float[AlphamapResolution, AlphamapResolution, layers.Length];
                int kept = Math.Min(layers.Length, Layers.Length);
                for (int y = 0; y < AlphamapResolution; y++)
                {
                    for (int x = 0; x < AlphamapResolution; x++)
                    {
                        for (int l = 0; l < kept; l++)
                        {
                            maps[y, x, l] = Alphamaps[y, x, l];
                        }
                    }
                }
                Layers = (TerrainLayer[])layers.Clone();
                Alphamaps = maps;
            }
        }

        public TreePrototype[] treePrototypes
        {
            get { return (TreePrototype[])TreePrototypes.Clone(); }
        }

        public int treeInstanceCount
        {
            get { return TreeInstanceCount; }
        }

        /// <summary>
        /// A render texture of the heightmap's size whose red channel holds the heights.
        /// </summary>
        public RenderTexture heightmapTexture
        {
            get
            {
                if (HeightmapTexture == null)
                {
                    HeightmapTexture = new RenderTexture(HeightmapResolution, HeightmapResolution, 0, RenderTextureFormat.ARGBFloat);
                    HeightmapTexture.name = name + "_Heightmap";
                }
                for (int y = 0; y < HeightmapResolution; y++)
                {
                    for (int x = 0; x < HeightmapResolution; x++)
                    {
                        HeightmapTexture.Pixels[y * HeightmapResolution + x] = new Color(Heights[y, x], 0f, 0f, 1f);
                    }
                }
                return HeightmapTexture;
            }
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            CheckArea(xBase, yBase, width, height, HeightmapResolution);
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result[y, x] = Heights[yBase + y, xBase + x];
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a block of heights, clamped to 0..1.
        /// </summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            int height = heights.GetLength(0);
            int width = heights.GetLength(1);
            CheckArea(xBase, yBase, width, height, HeightmapResolution);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
                }
            }
        }

        public void SyncHeightmap()
        {
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            CheckArea(x, y, width, height, AlphamapResolution);
            int layers = Layers.Length;
            float[,,] result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    for (int l = 0; l < layers; l++)
                    {
                        result[j, i, l] = Alphamaps[y + j, x + i, l];
                    }
                }
            }
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            int height = map.GetLength(0);
            int width = map.GetLength(1);
            if (map.GetLength(2) != Layers.Length)
            {
                throw new ArgumentException("TerrainData.SetAlphamaps: the map's layer count differs from the terrain's.");
            }
            CheckArea(x, y, width, height, AlphamapResolution);
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    for (int l = 0; l < Layers.Length; l++)
                    {
                        Alphamaps[y + j, x + i, l] = map[j, i, l];
                    }
                }
            }
        }

        /// <summary>
        /// The world height (0..size.y) at a point given in 0..1 fractions of the terrain,
        /// interpolated between the four nearest samples.
        /// </summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            return SampleHeight01(x, y) * Size.y;
        }

        /// <summary>
        /// The unit surface normal at a point given in 0..1 fractions, from the slopes of the
        /// interpolated heights.
        /// </summary>
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            int cells = Math.Max(1, HeightmapResolution - 1);
            float step = 1f / cells;
            float dx = (SampleHeight01(x + step, y) - SampleHeight01(x - step, y)) * Size.y / (2f * step * Size.x);
            float dz = (SampleHeight01(x, y + step) - SampleHeight01(x, y - step)) * Size.y / (2f * step * Size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        private float SampleHeight01(float x, float y)
        {
            int cells = HeightmapResolution - 1;
            if (cells <= 0)
            {
                return Heights[0, 0];
            }
            float fx = Mathf.Clamp01(x) * cells;
            float fy = Mathf.Clamp01(y) * cells;
            int x0 = Math.Min((int)fx, cells - 1);
            int y0 = Math.Min((int)fy, cells - 1);
            float tx = fx - x0;
            float ty = fy - y0;
            float bottom = Heights[y0, x0] + (Heights[y0, x0 + 1] - Heights[y0, x0]) * tx;
            float top = Heights[y0 + 1, x0] + (Heights[y0 + 1, x0 + 1] - Heights[y0 + 1, x0]) * tx;
            return bottom + (top - bottom) * ty;
        }

        private static void CheckArea(int x, int y, int width, int height, int resolution)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > resolution || y + height > resolution)
            {
                throw new ArgumentException($"TerrainData: the area ({x}, {y}, {width}, {height}) is outside the {resolution}x{resolution} map.");
            }
        }
    }
}
