/*
 * Base MonoBehaviour for grid pathfinding that owns the node grid and the A* solver and tracks
 * path requests in progress. Subclasses supply GetNodes to turn a request into start and goal
 * nodes. PreparePath registers the request, marks it calculating and hands it to a threaded
 * search. Each frame, Update drops requests that report ready and lets the solver dequeue
 * searches, and OnDestroy clears the queue and disposes the nodes.
 */
using System.Collections.Generic;
using IXRANEX;
using Sirenix.OdinInspector;
using UnityEngine;
using VM.Pathfinding;

namespace PC
{
    public abstract class PathFinding<AStarNode, Astar, PathFindingData> : SerializedMonoBehaviour
        where AStarNode : VMAStarNode<AStarNode, PathFindingData>
        where Astar : VMAStar<AStarNode, PathFindingData>
        where PathFindingData : PCAbstractPathFindingData<AStarNode, PathFindingData>
    {
        [SerializeField] protected int AStarThreads = 4;
        protected AStarNode[][] AStarTiles; //The tiles used for pathfinding

        protected Astar AStar;


        protected List<PathFindingData> CurrentlyCalculatingPathDatas = new List<PathFindingData>();

        protected abstract void GetNodes(PathFindingData pathFindingData, out AStarNode start, out AStarNode goal);

        public AStarNode[][] GetAStarTilesArray()
        {
            return AStarTiles;
        }
        
        private void Update()
        {
            if (!PCGameController.isDuringGameAndIsNotReloadingOrQuitting) return;

            //First dequeue pathfindingdata that this object is related to
            for (int i = CurrentlyCalculatingPathDatas.Count - 1; i >= 0; i--)
            {
                // Iterating backwards keeps indices valid as RemoveAt shifts later entries; a
                // request stays listed until TryToSendReady returns true.
                if (CurrentlyCalculatingPathDatas[i].TryToSendReady()) CurrentlyCalculatingPathDatas.RemoveAt(i);
            }

            AStar.DequeueSearches();
        }
        
        public void PreparePath(PathFindingData pathFindingData)
        {
            GetNodes(pathFindingData, out var startNode, out var goalNode);

            // The request is listed before the search starts, so Update sees it however soon the
            // search finishes.
            CurrentlyCalculatingPathDatas.Add(pathFindingData);

            pathFindingData.SetState(EPathState.CALCULATING);
            AStar.FindAPathWithThread(startNode, goalNode, pathFindingData);
        }

        private void ClearCalculatedPath()
        {
            CurrentlyCalculatingPathDatas.Clear();
        }

        private void OnDestroy()
        {
            AStar.ClearSearchesQueue();

            // The column count is taken from the first row and used for every row; each node is
            // disposed and cleared before the grid is dropped.
            if (AStarTiles != null)
            {
                int rows = AStarTiles.Length;
                int collumns = AStarTiles[0].Length;

                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < collumns; j++)
                    {
                        AStarTiles[i][j].Dispose();
                        AStarTiles[i][j] = default;
                    }
                }

                AStarTiles = null;
            }
        }
    }
}
