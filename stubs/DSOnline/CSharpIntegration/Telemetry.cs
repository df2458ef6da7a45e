// Stand-in for DS Online's telemetry client (DSOnline.CSharpIntegration): a session that starts and stops but records and sends nothing.
namespace DSOnline.CSharpIntegration
{
    public class Telemetry
    {
        public delegate void OnUserSpecificConfigurationAvailableDelegate(string UserSpecificConfigurationJSONString);

        private OnUserSpecificConfigurationAvailableDelegate UserSpecificConfigurationAvailable;
        private bool Terminated;

        internal Telemetry()
        {
        }

        public bool IsValid()
        {
            return !Terminated;
        }

        public bool IsTerminated()
        {
            return Terminated;
        }

        public void SetOnUserSpecificConfigurationAvailableCallback(OnUserSpecificConfigurationAvailableDelegate callback)
        {
            UserSpecificConfigurationAvailable = callback;
        }

        public void Start(string gameName, string buildId)
        {
        }

        public void SetStateSerialized(string stateKey, string stateData)
        {
        }

        public void SubmitSerialized(string eventKey, string eventData)
        {
        }

        public void Release()
        {
            Terminated = true;
            UserSpecificConfigurationAvailable = null;
        }
    }
}
