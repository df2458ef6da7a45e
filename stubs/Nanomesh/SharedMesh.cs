// Stand-in for Nanomesh's SharedMesh (Nanomesh): a mesh as flat arrays of vertex positions and normals, the form it is exchanged in.
using UnityEngine;

namespace Nanomesh
{
    public class SharedMesh
    {
        public Vector3[] Positions = new Vector3[0];
        public Vector3[] Normals = new Vector3[0];

        public ConnectedMesh ToConnectedMesh()
        {
            return new ConnectedMesh { Source = this };
        }
    }
}
