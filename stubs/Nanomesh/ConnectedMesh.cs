// Stand-in for Nanomesh's ConnectedMesh (Nanomesh): holds the mesh it was made from; merging and compacting change nothing.
namespace Nanomesh
{
    public class ConnectedMesh
    {
        internal SharedMesh Source;

        public void MergePositions()
        {
        }

        public void MergeAttributes()
        {
        }

        public void Compact()
        {
        }

        public SharedMesh ToSharedMesh()
        {
            return Source;
        }
    }
}
