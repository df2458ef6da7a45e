// Stand-in for Nanomesh's SceneDecimator (Nanomesh): lowers the vertex count of a set of meshes by clustering nearby vertices on a grid.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nanomesh
{
    public class SceneDecimator
    {
        private const int SearchSteps = 24;

        private readonly List<ConnectedMesh> Meshes = new List<ConnectedMesh>();
        private readonly Dictionary<ConnectedMesh, int> OriginalCounts = new Dictionary<ConnectedMesh, int>();

        public void Initialize(IEnumerable<ConnectedMesh> meshes)
        {
            Meshes.Clear();
            OriginalCounts.Clear();
            foreach (ConnectedMesh mesh in meshes)
            {
                Meshes.Add(mesh);
                OriginalCounts[mesh] = mesh.Vertices.Count(v => !v.Removed);
            }
        }

        /// <summary>
        /// Brings every mesh down to at most ratio times the vertices it had at Initialize. Each
        /// call works on the result of the previous one, so the ratios must go down.
        /// </summary>
        public void DecimateToRatio(float ratio)
        {
            ratio = Mathf.Clamp01(ratio);
            foreach (ConnectedMesh mesh in Meshes)
            {
                int target = Mathf.Max(1, Mathf.RoundToInt(OriginalCounts[mesh] * ratio));
                Decimate(mesh, target);
            }
        }

        private static void Decimate(ConnectedMesh mesh, int target)
        {
            List<ConnectedMesh.Vertex> live = mesh.Vertices.Where(v => !v.Removed).ToList();
            if (live.Count <= target)
            {
                return;
            }

            Vector3 min = live[0].Position;
            Vector3 max = live[0].Position;
            foreach (ConnectedMesh.Vertex vertex in live)
            {
                min = new Vector3(Mathf.Min(min.x, vertex.Position.x), Mathf.Min(min.y, vertex.Position.y), Mathf.Min(min.z, vertex.Position.z));
                max = new Vector3(Mathf.Max(max.x, vertex.Position.x), Mathf.Max(max.y, vertex.Position.y), Mathf.Max(max.z, vertex.Position.z));
            }

            // Finds the smallest grid cell that leaves no more clusters than the target.
            float low = 0f;
            float high = Mathf.Max((max - min).magnitude, 1e-6f) * 2f;
            for (int step = 0; step < SearchSteps; step++)
            {
                float middle = (low + high) * 0.5f;
                if (middle > 0f && CountCells(live, min, middle) <= target)
                {
                    high = middle;
                }
                else
                {
                    low = middle;
                }
            }

            Dictionary<(int, int, int), List<ConnectedMesh.Vertex>> cells = Cluster(live, min, high);
            foreach (List<ConnectedMesh.Vertex> cell in cells.Values)
            {
                ConnectedMesh.Vertex kept = cell[0];
                Vector3 positionSum = Vector3.zero;
                Vector3 normalSum = Vector3.zero;
                foreach (ConnectedMesh.Vertex vertex in cell)
                {
                    positionSum += vertex.Position;
                    normalSum += vertex.NormalSum;
                    if (vertex != kept)
                    {
                        vertex.Removed = true;
                    }
                }
                kept.Position = positionSum / cell.Count;
                kept.NormalSum = normalSum;
            }
        }

        private static int CountCells(List<ConnectedMesh.Vertex> vertices, Vector3 origin, float cellSize)
        {
            HashSet<(int, int, int)> cells = new HashSet<(int, int, int)>();
            foreach (ConnectedMesh.Vertex vertex in vertices)
            {
                cells.Add(CellOf(vertex.Position, origin, cellSize));
            }
            return cells.Count;
        }

        private static Dictionary<(int, int, int), List<ConnectedMesh.Vertex>> Cluster(List<ConnectedMesh.Vertex> vertices, Vector3 origin, float cellSize)
        {
            Dictionary<(int, int, int), List<ConnectedMesh.Vertex>> cells = new Dictionary<(int, int, int), List<ConnectedMesh.Vertex>>();
            foreach (ConnectedMesh.Vertex vertex in vertices)
            {
                (int, int, int) cell = CellOf(vertex.Position, origin, cellSize);
                if (!cells.TryGetValue(cell, out List<ConnectedMesh.Vertex> list))
                {
                    list = new List<ConnectedMesh.Vertex>();
                    cells.Add(cell, list);
                }
                list.Add(vertex);
            }
            return cells;
        }

        private static (int, int, int) CellOf(Vector3 position, Vector3 origin, float cellSize)
        {
            Vector3 local = (position - origin) / cellSize;
            return (Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), Mathf.FloorToInt(local.z));
        }
    }
}
