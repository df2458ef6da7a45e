/*
 * Finds a lowest-cost route across a square grid of nodes tied to terrain tiles, where entering a
 * tile costs its road's logistic value or else a flat per-tile value. FindPath keeps its search
 * state (IsVisited, CostSoFar, Before) on the nodes themselves and keeps a frontier list sorted by
 * accumulated cost. CalculatePath walks the Before links back from the goal and resets only the
 * nodes on the returned route. Other nodes the search touched keep their state until Node.Reset
 * clears them.
 */
using PC.Extensions;
using PC.Logistics;
using System.Collections.Generic;
using System.Linq;
using System;
using IXRANEX;

namespace PC.TerrainGrid
{
    [JsonIgnoreSerialization]
    public class Dijkstra
    {
        public static Action<Node> OnNodeVisited;

        /// <summary>
        /// Nodes should start unvisited with CostSoFar 0, because the start's cost is used as it is
        /// and visited nodes are never entered again. OnNodeVisited is invoked without a null
        /// check, so a handler must be assigned before a search runs.
        /// </summary>
        public static List<Node> FindPath(Node start, Node goal)
        {
            var frontier = new List<Node> { start };

            while (frontier.Any())
            {
                var first = frontier.First();
                frontier.Remove(first);

                first.IsVisited = true;
                OnNodeVisited.Invoke(first);

                if (first == goal)
                {
                    return CalculatePath(goal);
                }

                foreach (var neighbor in first.Neighbors)
                {
                    // Example: the current node has CostSoFar 3 and the neighbor's tile costs 2,
                    // so newCost is 5. A frontier neighbor holding 7 is lowered to 5 and now
                    // points back to this node.
                    var newCost = first.CostSoFar + neighbor.Cost;

                    // Costs are set on first discovery and again when a cheaper route reaches a
                    // frontier node; the sort below then moves it forward.
                    var inFrontier = frontier.Contains(neighbor);
                    if (!neighbor.IsVisited && (!inFrontier || newCost < neighbor.CostSoFar))
                    {
                        neighbor.CostSoFar = newCost;
                        neighbor.Before = first;
                        if (!inFrontier)
                        {
                            frontier.Add(neighbor);
                        }
                    }
                }

                // Sorting ascending by CostSoFar puts the cheapest open node first for the next
                // pass. List.Sort is unstable, so nodes with equal cost may change places.
                frontier.Sort((a, b) => a.CostSoFar > b.CostSoFar ? 1 : a.CostSoFar < b.CostSoFar ? -1 : 0);
            }

            // Reached only when the frontier empties without meeting the goal, so the goal is left
            // unvisited and CalculatePath returns an empty list.
            return CalculatePath(goal);
        }

        static List<Node> CalculatePath(Node goal)
        {
            var list = new List<Node>();

            var next = goal;
            // The walk stops at the start, whose Before the search never sets, or at any node not
            // visited. The list is built from the goal backwards and then reversed, so it runs
            // from start to goal.
            while (next != null && next.IsVisited)
            {
                list.Add(next);
                next = next.Before;
            }

            list.Reverse();
            list.ForEach(a =>
            {
                a.Before = null;
                a.CostSoFar = 0;
                a.IsVisited = false;
            });

            return list;
        }

        [JsonIgnoreSerialization]
        public class Node
        {
            public bool IsVisited;
            public Node Before;
            public PCTerrainGridTile tile;
            public float CostSoFar;

            /// <summary>
            /// Side length of the square grid, used as the upper bound for neighbor indices, and
            /// the flat cost of a tile without a road.
            /// </summary>
            int count;
            int logisticsPointPerTile;

            Node[][] nodes;

            public Node(PCTerrainGridTile tile, Node[][] nodes, int count, int logisticsPointPerTile)
            {
                this.tile = tile;
                this.nodes = nodes;
                this.count = count;
                this.logisticsPointPerTile = logisticsPointPerTile;
            }

            /// <summary>
            /// Cost of stepping onto this node: the road's LogisticValue when the tile's structure
            /// content is a logistic road, otherwise logisticsPointPerTile.
            /// </summary>
            public float Cost
            {
                get
                {
                    var road = tile.Content.GetStructure().GetStructureContent() as PCLogisticRoadInstance;
                    return road == null ? logisticsPointPerTile : road.LogisticRoad.Asset.Data.LogisticValue;
                }
            }

            /// <summary>
            /// Builds a new list on every read with up to eight neighbors, diagonals included at
            /// the same entry cost. Example with count 4: tile (0,0) gets (0,1), (1,0) and (1,1),
            /// while tile (1,1) gets all eight.
            /// </summary>
            public List<Node> Neighbors
            {
                get
                {
                    var neighbors = new List<Node>();

                    void AddNeighbor(int x, int y)
                    {
                        neighbors.Add(nodes[x][y]);
                    }

                    var previousX = tile.FixedIndex_X - 1;
                    var nextX = tile.FixedIndex_X + 1;
                    var previousY = tile.FixedIndex_Y - 1;
                    var nextY = tile.FixedIndex_Y + 1;

                    // The comparison with 0 includes index 0, so tiles in the first row
                    // and column are added as neighbours.
                    if (previousX >= 0)
                    {
                        AddNeighbor(previousX, tile.FixedIndex_Y);
                        if (previousY >= 0)
                        {
                            AddNeighbor(previousX, previousY);
                        }
                        if (nextY < count)
                        {
                            AddNeighbor(previousX, nextY);
                        }
                    }

                    if (previousY >= 0)
                    {
                        AddNeighbor(tile.FixedIndex_X, previousY);
                    }

                    if (nextY < count)
                    {
                        AddNeighbor(tile.FixedIndex_X, nextY);
                    }

                    if (nextX < count)
                    {
                        AddNeighbor(nextX, tile.FixedIndex_Y);

                        if (previousY >= 0)
                        {
                            AddNeighbor(nextX, previousY);
                        }
                        if (nextY < count)
                        {
                            AddNeighbor(nextX, nextY);
                        }
                    }

                    return neighbors;
                }
            }

            public float CalculateCostTo(Node neighbor)
            {
                return neighbor.Cost;
            }

            public static void Reset(Node node)
            {
                node.Before = null;
                node.CostSoFar = 0;
                node.IsVisited = false;
            }

            public override string ToString()
            {
                return $"[{tile.FixedIndex_X}, {tile.FixedIndex_Y} {IsVisited} {Cost} -> {CostSoFar}";
            }
        }
    }
}
