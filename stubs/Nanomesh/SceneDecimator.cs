// Stand-in for Nanomesh's SceneDecimator (Nanomesh): decimates nothing, so each mesh stays as given.
using System.Collections.Generic;

namespace Nanomesh
{
    public class SceneDecimator
    {
        public void Initialize(IEnumerable<ConnectedMesh> meshes)
        {
        }

        public void DecimateToRatio(float ratio)
        {
        }
    }
}
