// Stand-in for the Unity engine's Mesh (UnityEngine).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Mesh data in memory: vertex positions, normals, tangents, colours and bind poses. It is
    /// always readable; its bounds follow the vertices.
    /// </summary>
    public class Mesh : Object
    {
        [SerializeField] private Vector3[] Vertices = new Vector3[0];

        [SerializeField] private Vector3[] Normals = new Vector3[0];

        [SerializeField] private Vector4[] Tangents = new Vector4[0];

        [SerializeField] private Color[] Colors = new Color[0];

        [SerializeField] private Matrix4x4[] Bindposes = new Matrix4x4[0];

        [SerializeField] private Bounds LocalBounds;

        public bool isReadable
        {
            // Always true here; in Unity a mesh whose read/write import setting is off reports
            // false.
            get { return true; }
        }

        public int vertexCount
        {
            get { return Vertices.Length; }
        }

        /// <summary>
        /// A copy of the positions; setting them recalculates the bounds.
        /// </summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])Vertices.Clone(); }
            set { SetVertices(value); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])Normals.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])Tangents.Clone(); }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])Bindposes.Clone(); }
            set { Bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public Bounds bounds
        {
            get { return LocalBounds; }
        }

        public void SetVertices(Vector3[] inVertices)
        {
            Vertices = inVertices == null ? new Vector3[0] : (Vector3[])inVertices.Clone();
            RecalculateBounds();
        }

        public void SetNormals(Vector3[] inNormals)
        {
            // No length check here; Unity rejects normals whose count differs from the vertex
            // count.
            Normals = inNormals == null ? new Vector3[0] : (Vector3[])inNormals.Clone();
        }

        public void SetTangents(Vector4[] inTangents)
        {
            Tangents = inTangents == null ? new Vector4[0] : (Vector4[])inTangents.Clone();
        }

        /// <summary>
        /// Sets the colours from inColors[start .. start + length).
        /// </summary>
        public void SetColors(Color[] inColors, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > inColors.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Mesh.SetColors: the range is outside the array.");
            }
            Colors = new Color[length];
            Array.Copy(inColors, start, Colors, 0, length);
        }

        public void MarkModified()
        {
        }

        public void RecalculateBounds()
        {
            if (Vertices.Length == 0)
            {
                LocalBounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds result = new Bounds(Vertices[0], Vector3.zero);
            for (int i = 1; i < Vertices.Length; i++)
            {
                result.Encapsulate(new Bounds(Vertices[i], Vector3.zero));
            }
            LocalBounds = result;
        }
    }
}
