// Stand-in for DS Online's TelemetryManager (DSOnline.CSharpIntegration): creates the telemetry sessions, which record nothing.
namespace DSOnline.CSharpIntegration
{
    public class TelemetryManager
    {
        private static readonly TelemetryManager Instance = new TelemetryManager();

        public static TelemetryManager GetInstance()
        {
            return Instance;
        }

        public Telemetry CreateTelemetryInstance()
        {
            return new Telemetry();
        }

        public void Release()
        {
        }
    }
}
