// Stand-in for DS Online's MemoryManager (DSOnline.CSharpIntegration): nothing to allocate, so the pool is always ready.
namespace DSOnline.CSharpIntegration
{
    public class MemoryManager
    {
        private static readonly MemoryManager Instance = new MemoryManager();

        public static MemoryManager GetInstance()
        {
            return Instance;
        }

        public bool ConstructMemoryPool()
        {
            return true;
        }

        public void Release()
        {
        }
    }
}
