/*
 * Owns the grid of A* nodes and starts path searches over it. Initialize builds one node per
 * terrain tile along with the A* solver. It must run before any search or neighbour lookup,
 * because nodes reach the grid through the static Instance. FindAPath builds a pooled request,
 * registers it in CurrentlyCalculatingPathDatas and runs the search at once. GetNodes maps a
 * request's coordinates to nodes, and the private helpers start threaded searches between fixed or
 * serialized tiles.
 */
using System;
using System.Collections.Generic;
using PC.Logistics;
using UnityEngine;
using IXRANEX;
using VM.Pathfinding;
using VMGenericFactory = IXRANEX.VMSerializableScriptableObject.VMGenericFactory;
using Zenject;

namespace PC.TerrainGrid
{
    public class PCPathFinding : PathFinding<PCAStarNode, PCAStar, PCPathFindingData>, IDisposable
    {
        /// <summary>
        /// Set by both Awake and Initialize, and read by every PCAStarNode to reach the grid.
        /// </summary>
        private static PCPathFinding _Instance;
        public static PCPathFinding Instance => _Instance;

        private PCTerrainGridController GridController;
        
        [Inject] private PCLogisticManager LogisticManager;
        [Inject] private IGameManager GameManager;

        [SerializeField] private bool IsDebugLogs;
        
        [SerializeField] private PCTerrainGridTile StartTile;

        [SerializeField] private PCTerrainGridTile EndTile;

        private Action OnSetStartTileAction;
        private Action OnSetEndTileAction;

        [Inject] protected VMGenericFactory GenericFactory;

        private void Log(string message)
        {
            if (IsDebugLogs)
            {
                Debug.Log(message);
            }
        }

        private void Awake()
        {
            _Instance = this;
        }

        /// <summary>
        /// Node [x][y] wraps the tile at (x + min X index, y + min Y index). For example, with a
        /// min X index of -10, column 0 holds tiles at X -10. Lookups by FixedIndex elsewhere rely
        /// on that index matching this array position.
        /// </summary>
        public void Initialize(PCTerrainGridController gridController)
        {
            _Instance = this;
            GridController = gridController;
            int xTiles = GridController.GetGlobalTilesCountX;
            int yTiles = GridController.GetGlobalTilesCountY;
            AStar = new PCAStar(AStarThreads, LogisticManager, GameManager);

            AStarTiles = new PCAStarNode[xTiles][];
            for (int x = 0; x < xTiles; x++)
            {
                AStarTiles[x] = new PCAStarNode[yTiles];
            }

            // Each node is created with the solver's thread count, so the solver has to exist
            // before the nodes.
            int threadsToUse = AStar.ThreadsToUse;
            int minTileIndexX = GridController.GetMinTileIndexX;
            int minTileIndexY = GridController.GetMinTileIndexY;
            for (int x = 0; x < xTiles; x++)
            {
                for (int y = 0; y < yTiles; y++)
                {
                   AStarTiles[x][y] = new PCAStarNode(threadsToUse, GridController.GetTile(x + minTileIndexX, y + minTileIndexY));
                }
            }
        }

        /// <summary>
        /// Only the references are cleared; Instance and the node grid stay as they are.
        /// </summary>
        public void Dispose()
        {
            GridController = null;
            StartTile = EndTile = null;
        }

        /// <summary>
        /// Turns the request's Start and End grid coordinates into tiles, then into nodes by fixed
        /// index.
        /// </summary>
        protected override void GetNodes(PCPathFindingData pathFindingData, out PCAStarNode start, out PCAStarNode goal)
        {
            var startTile = GridController.GetTile(pathFindingData.Start.x, pathFindingData.Start.y);
            var endTile = GridController.GetTile(pathFindingData.End.x, pathFindingData.End.y);
            
            start = AStarTiles[startTile.FixedIndex_X][startTile.FixedIndex_Y]; 
            goal = AStarTiles[endTile.FixedIndex_X][endTile.FixedIndex_Y]; 

        }

        /// <summary>
        /// Runs the search synchronously and returns the node list. The request gets zero
        /// coordinates and no callback because the nodes are passed in directly. Road and pipe
        /// checks also record the road being built and any structures on the two end tiles, which
        /// IsAvailableForRoad uses to let the path enter them.
        /// </summary>
        public List<PCAStarNode> FindAPath(PCTerrainGridTile startTile, PCTerrainGridTile endTile, PCDataTilesTuple.EType allowedTerrain, EPathCheckType checkType, out PCPathFindingData pathData, PCLogisticRoad buildingRoad = null)
        {
            int startX = startTile.FixedIndex_X;
            int startY = startTile.FixedIndex_Y;
            int endX = endTile.FixedIndex_X;
            int endY = endTile.FixedIndex_Y;
            
            PCAStarNode start = AStarTiles[startX][startY];
            PCAStarNode end = AStarTiles[endX][endY];
            
            pathData = GenericFactory.Create<PCPathFindingData>(LogisticManager.GetState()).Initialize(Vector2Int.zero, Vector2Int.zero, null, allowedTerrain, null, checkType);
            if (checkType == EPathCheckType.RoadBuildability || checkType == EPathCheckType.PipeBuildability)
            {
                pathData.BuildingRoad = buildingRoad;
                startTile.TryGetStructure(out pathData.StartStructureInstance);
                endTile.TryGetStructure(out pathData.EndStructureInstance);
            }
            var currentlyCalculatingPathDatas = CurrentlyCalculatingPathDatas;
            currentlyCalculatingPathDatas.Add(pathData);
            return AStar.FindAPath(start, end, pathData);
        }

        private void CalculatePathBetweenStartAndEndTile(out PCPathFindingData pathData) {
            CalculatePathBetweenStartAndTile(StartTile.FixedIndex_X, StartTile.FixedIndex_Y, EndTile.FixedIndex_X, EndTile.FixedIndex_Y, out pathData);
        }
        
        private void StaticSpeedTest()
        {
            CalculatePathBetweenStartAndTile(120, 74, 391, 9, out PCPathFindingData pathData);
            DestroyImmediate(pathData);
        }
        
        /// <summary>
        /// Limited to ordinary ground with no modifiers, and hands the search to
        /// FindAPathWithThread instead of running it here.
        /// </summary>
        private void CalculatePathBetweenStartAndTile(int startX, int startY, int endX, int endY, out PCPathFindingData pathData) {
            PCAStarNode start = AStarTiles[startX][startY];
            PCAStarNode end = AStarTiles[endX][endY];

            pathData = GenericFactory.Create<PCPathFindingData>(LogisticManager.GetState()).Initialize(Vector2Int.zero, Vector2Int.zero, null, PCDataTilesTuple.EType.AvailableGround, null);
            var currentlyCalculatingPathDatas = CurrentlyCalculatingPathDatas;
            currentlyCalculatingPathDatas.Add(pathData);
            AStar.FindAPathWithThread(start, end, pathData);
        }
 
    }
}
