// Stand-in for Nanolod's UnityConverter (Nanolod): moves vertex positions and normals between the engine's Mesh and Nanomesh's SharedMesh.
using Nanomesh;
using UnityEngine;

namespace Nanolod
{
    public static class UnityConverter
    {
        public static SharedMesh ToSharedMesh(Mesh mesh)
        {
            return new SharedMesh
            {
                Positions = mesh.vertices,
                Normals = mesh.normals
            };
        }

        public static Mesh ToUnityMesh(this SharedMesh sharedMesh)
        {
            Mesh mesh = new Mesh();
            mesh.SetVertices(sharedMesh.Positions);
            mesh.SetNormals(sharedMesh.Normals);
            return mesh;
        }
    }
}
