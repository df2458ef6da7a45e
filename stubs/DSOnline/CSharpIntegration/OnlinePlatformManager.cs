// Stand-in for DS Online's OnlinePlatformManager (DSOnline.CSharpIntegration): no online platform is contacted, so it reports not connected.
namespace DSOnline.CSharpIntegration
{
    public class OnlinePlatformManager
    {
        private static readonly OnlinePlatformManager Instance = new OnlinePlatformManager();

        public static OnlinePlatformManager GetInstance()
        {
            return Instance;
        }

        public bool Initialize(bool verbose)
        {
            return false;
        }
    }
}
