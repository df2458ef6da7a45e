// Stand-in for Nanomesh's ConnectedMesh (Nanomesh): a mesh the decimator works on; vertices that are merged add up their normals.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Nanomesh
{
    public class ConnectedMesh
    {
        internal readonly List<Vertex> Vertices = new List<Vertex>();

        /// <summary>Joins the vertices that lie at exactly the same position.</summary>
        public void MergePositions()
        {
            Dictionary<Vector3, Vertex> byPosition = new Dictionary<Vector3, Vertex>();
            List<Vertex> merged = new List<Vertex>();
            foreach (Vertex vertex in Vertices)
            {
                if (byPosition.TryGetValue(vertex.Position, out Vertex kept))
                {
                    kept.NormalSum += vertex.NormalSum;
                    continue;
                }
                byPosition.Add(vertex.Position, vertex);
                merged.Add(vertex);
            }
            Vertices.Clear();
            Vertices.AddRange(merged);
        }

        /// <summary>Turns the normals added up by merging back into unit normals.</summary>
        public void MergeAttributes()
        {
            foreach (Vertex vertex in Vertices)
            {
                vertex.NormalSum = vertex.NormalSum.normalized;
            }
        }

        /// <summary>Drops the vertices that decimation removed.</summary>
        public void Compact()
        {
            Vertices.RemoveAll(v => v.Removed);
        }

        public SharedMesh ToSharedMesh()
        {
            List<Vertex> live = Vertices.Where(v => !v.Removed).ToList();
            return new SharedMesh
            {
                Positions = live.Select(v => v.Position).ToArray(),
                Normals = live.Select(v => v.NormalSum.normalized).ToArray()
            };
        }

        internal class Vertex
        {
            public Vector3 Position;
            public Vector3 NormalSum;
            public bool Removed;

            public Vertex(Vector3 position, Vector3 normal)
            {
                Position = position;
                NormalSum = normal;
            }
        }
    }
}
