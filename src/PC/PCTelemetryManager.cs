using DSOnline.CSharpIntegration;
using Newtonsoft.Json;
using Steamworks;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    [CreateAssetMenu(fileName = "PCTelemetryManager", menuName = "PC/Telemetry/TelemetryManager")]
    public class PCTelemetryManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Parsed with bool.TryParse; a value that fails to parse keeps the serialized
        /// LaunchTelemetry.
        /// </summary>
        private const string LAUNCH_TELEMETRY = "true";
        private const string TELEMETRY_BUILD_ID = "PCiv_9.0.5CL_10.0_V_1.2_22330Telemetry";

        public bool LaunchTelemetry = false;
        public string BuildId = "defaultID";
        public PCTelemetryHost TelemetryHost;
        public PCTimeManager TimeManager;

        public decimal Telemetry_Daytime { get { return TimeManager.Telemetry_GetDaytime(); } }
        public int CurrentTick { get { return TimeManager.CurrentTick; } }

        /// <summary>
        /// Unity's overloaded bool test treats a destroyed host as absent.
        /// </summary>
        public bool HostIsInitialized => TelemetryHost && TelemetryHost.IsInitialized;
        
        public bool  TrySetState(string stateKey, string stateData)
        {
            return TelemetryHost && TelemetryHost.TrySetState(stateKey, stateData);
        }

        public bool TrySetEvent(string stateKey, string stateData)
        {
            return TelemetryHost && TelemetryHost.TrySetEvent(stateKey, stateData);
        }

        public void TrySetEvent(string eventKey, object obj)
        {
            if (TelemetryHost)
            {
                TelemetryHost.TrySetEvent(eventKey, obj);
            }
        }

        private PCTelemetryHost CreateTelemetryHandler()
        {
            GameObject gameobject = new GameObject("Telemetry");
            // The host survives scene loads so the single telemetry session keeps running.
            DontDestroyOnLoad(gameobject);

            return gameobject.AddComponent<PCTelemetryHost>();
        }


        /// <summary>
        /// Runs on injection; an already assigned host is kept as is.
        /// </summary>
        [Inject]
        private void Initialize()
        {
            if (TelemetryHost != null)
            {

                return;
            }

            UnityEngine.Object[] telemetryHosts = UnityEngine.Object.FindObjectsOfType(typeof(PCTelemetryHost));

            // Only a newly created host receives settings and is initialized; an existing host
            // found in the scene is reused with its own settings.
            if (telemetryHosts.IsNullOrEmpty())
            {
                TelemetryHost = CreateTelemetryHandler();

                if (!string.IsNullOrEmpty(LAUNCH_TELEMETRY))
                {
                    if (bool.TryParse(LAUNCH_TELEMETRY, out bool parsedLaunch))
                    {
                        LaunchTelemetry = parsedLaunch;
                    }
                }

                if (!string.IsNullOrEmpty(TELEMETRY_BUILD_ID))
                {
                    BuildId = TELEMETRY_BUILD_ID;
                }

                TelemetryHost.LaunchTelemetry = LaunchTelemetry;
                // Falls back to "defaultID" so the session never starts with an empty build id.
                TelemetryHost.BuildId = BuildId.IsNullOrEmpty() ? "defaultID" : BuildId;
                TelemetryHost.Initialize();

                return;
            }


            TelemetryHost = (PCTelemetryHost)telemetryHosts.First();
        }
    }
}
