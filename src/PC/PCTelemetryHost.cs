using DSOnline.CSharpIntegration;
using Newtonsoft.Json;
using UnityEngine;

namespace PC
{
    /// <summary>
    /// Holds one telemetry instance shared by all hosts through a static field; only the first
    /// successful Initialize creates it.
    /// </summary>
    public class PCTelemetryHost : MonoBehaviour
    {
        public bool LaunchTelemetry = false;
        public string BuildId = "";

        // Internal
        static Telemetry SingletonTelemetryInstance = null;

        /// <summary>
        /// The attribute is required for static methods passed to native code as callbacks under
        /// AOT builds.
        /// </summary>
        [AOT.MonoPInvokeCallback(typeof(LogHandler.LogDelegate))]
        static void Log(string LogChannel, string LogMessage)
        {
            Debug.LogFormat("[{0}{1}]", LogChannel, LogMessage);
        }

        [AOT.MonoPInvokeCallback(typeof(AssertHandler.AssertDelegate))]
        static void Assert(string Condition, string FunctionName, string FileName, uint Line, string AssertMessage)
        {
            Debug.LogFormat("Assertion '{0}' failed in {1}() function: {2}. Location: {3}:{4}", Condition, FunctionName, AssertMessage, FileName, Line);
        }

        [AOT.MonoPInvokeCallback(typeof(Telemetry.OnUserSpecificConfigurationAvailableDelegate))]
        static void OnUserSpecificConfigurationAvailable(string UserSpecificConfigurationJSONString)
        {
        }

        public void Initialize()
        {
            // With LaunchTelemetry false nothing is set up and every TrySet call returns false.
            if (LaunchTelemetry == false)
            {
                return;
            }

            if (SingletonTelemetryInstance == null)
            {
                Debug.Log("Init Telemetry instance!!!!");

                // Set up log handler
                LogHandler.GetInstance().SetGlobalLogCallback(Log);

                // Construct memory
                if (MemoryManager.GetInstance().ConstructMemoryPool() == true)
                {
                    // Initialize managers
                    bool is_http_manager_initialized = HTTPManager.GetInstance().Initialize(false);
                    bool is_online_platform_manager_initialized = OnlinePlatformManager.GetInstance().Initialize(false);

                    // If either manager fails, no instance is created and a later Initialize will
                    // try again.
                    if (is_http_manager_initialized && is_online_platform_manager_initialized)
                    {
                        // Create Singleton Telemetry Instance(0)
                        SingletonTelemetryInstance = TelemetryManager.GetInstance().CreateTelemetryInstance();

                        // Start
                        if (SingletonTelemetryInstance.IsValid())
                        {
                            SingletonTelemetryInstance.SetOnUserSpecificConfigurationAvailableCallback(OnUserSpecificConfigurationAvailable);
                            SingletonTelemetryInstance.Start("Floodland", BuildId);
                        }
                    }
                }
            }
        }

        public bool IsInitialized
        {
            get
            {
                // Each send requires an instance that exists, is valid and has not terminated.
                return SingletonTelemetryInstance != null && SingletonTelemetryInstance.IsValid() && SingletonTelemetryInstance.IsTerminated() == false;
            }
        }

        public bool TrySetState(string stateKey, string stateData)
        {
            if (!IsInitialized)
            {
                return false;

            }

            // Serialized state
            SingletonTelemetryInstance.SetStateSerialized(stateKey, stateData);
            return true;
        }

        public bool TrySetEvent(string eventKey, string eventData)
        {
            if (!IsInitialized)
            {
                return false;

            }

            // Submit event
            SingletonTelemetryInstance.SubmitSerialized(eventKey, eventData);
            return true;
        }

        /// <summary>
        /// The result of the string overload is dropped, so callers cannot tell if the event was
        /// sent.
        /// </summary>
        public void TrySetEvent(string eventKey, object obj)
        {
            TrySetEvent(eventKey, JsonConvert.SerializeObject(obj));
        }

        public void Release()
        {
            // Release is safe to call repeatedly; OnDisable and OnDestroy both call it and only
            // the first does work.
            if (SingletonTelemetryInstance != null)
            {
                // Shutdown game server instances
                SingletonTelemetryInstance.Release();
                TelemetryManager.GetInstance().Release();

                // Deconstruct memory
                MemoryManager.GetInstance().Release();

                // Cleared so a later Initialize can build a new instance.
                SingletonTelemetryInstance = null;

                Debug.Log("telemetry released!!!!");
            }
        }

        void OnDisable()
        {
            Debug.Log("PrintOnEnable: script was disabled!!!");
            Release();
        }

        void OnDestroy()
        {
            Release();
        }
    }
}
