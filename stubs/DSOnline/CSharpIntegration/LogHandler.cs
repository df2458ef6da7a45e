// Stand-in for DS Online's LogHandler (DSOnline.CSharpIntegration): keeps the log callback; the stand-in client has nothing to log.
namespace DSOnline.CSharpIntegration
{
    public class LogHandler
    {
        public delegate void LogDelegate(string LogChannel, string LogMessage);

        private static readonly LogHandler Instance = new LogHandler();

        private LogDelegate GlobalLogCallback;

        public static LogHandler GetInstance()
        {
            return Instance;
        }

        public void SetGlobalLogCallback(LogDelegate callback)
        {
            GlobalLogCallback = callback;
        }
    }
}
