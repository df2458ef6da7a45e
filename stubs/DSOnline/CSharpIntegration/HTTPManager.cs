// Stand-in for DS Online's HTTPManager (DSOnline.CSharpIntegration): no connection is opened, so it reports not connected.
namespace DSOnline.CSharpIntegration
{
    public class HTTPManager
    {
        private static readonly HTTPManager Instance = new HTTPManager();

        public static HTTPManager GetInstance()
        {
            return Instance;
        }

        public bool Initialize(bool verbose)
        {
            return false;
        }
    }
}
