/*
 * Spawns a ring of water planes around the playable terrain, gives them a per-controller copy of
 * the default water material, and drives shader values on water materials every LateUpdate. Start
 * clones the material and waits for the game-ready event. OnGameReadyToPlay then subscribes to
 * day-phase changes, registers as a time client, builds the planes and applies the current phase.
 * A phase change fixes a start and target settings pair, each tick from the time manager moves the
 * start and target percentages forward, and each frame interpolates between them to fade the
 * shallow-visibility value. A planar reflection probe is re-rendered every few frames or when the
 * camera moved.
 */
using System;
using System.Collections.Generic;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Zenject;

namespace PC.WorldView
{
    public class PCWaterController : MonoBehaviour, ITimeClient
    {
        /// <summary>
        /// Shared by every controller. Start adds each clone here, and FadeToTargetSettings writes
        /// only to materials in this list. Awake empties it, so it holds only materials added after
        /// the most recent Awake.
        /// </summary>
        [NonSerialized]
        public static List<Material> AllRuntimeWaterMaterials = new List<Material>();

        [SerializeField]
        [Inject]
        public PCWaterManager WaterManager;
        [SerializeField]
        [Inject]
        public IGameManager GameManager;
        [SerializeField]
        [Inject]
        public PCTimeManager TimeManager;
        [Inject]
        PCDayPhaseSettingsManager DayPhaseSettingsManager;
        
        [RangeAttribute(0, 100)]
        public int WaterSectionsAroundWorld = 6;
        
        public MeshRenderer MeshRenderer;
        public PlanarReflectionProbe MyPlanarReflectionProbe;
        /// <summary>
        /// Zero or below leaves UpdateReflections doing nothing. A positive N requests a probe
        /// render once every N+1 frames.
        /// </summary>
        [field: SerializeField]
        public int FrameDelayToRefreshReflections { get; private set; } = -1;
        /// <summary>
        /// Added to the frame count before the modulo in UpdateReflections, which shifts the frames
        /// that land on the refresh step.
        /// </summary>
        public const int FRAME_DELAY_TO_REFRESH_REFLECTION_OFFSET = 1;
        
        public Transform ShallowWaterGridPlane;

        /// <summary>
        /// Clone of WaterManager.DefaultWaterMaterial made in Start. Every spawned plane shares it,
        /// and it receives the time value each frame.
        /// </summary>
        [NonSerialized]
        Material _RuntimeWaterMaterial;

        /// <summary>
        /// Start and end settings of the fade. FadeToTargetSettings does nothing while either one
        /// is null.
        /// </summary>
        DayPhaseWaterSettingsData CurrentSettings;
        DayPhaseWaterSettingsData TargetSettings;
        /// <summary>
        /// Phase progress at the previous tick and at the latest tick. UpdateFadeToTargetSettings
        /// interpolates between them so the fade moves smoothly between ticks.
        /// </summary>
        float CurrentPercentage = 0f;
        float TargetPercentage = 0f;

        private void Awake()
        {
            AllRuntimeWaterMaterials.Clear();

            if (Application.isPlaying == false) return;
        }

        void Start()
        {
            if (Application.isPlaying == false) return;

            // The component's own renderer is hidden, so only the spawned planes show water.
            MeshRenderer.enabled = false;
            _RuntimeWaterMaterial = Instantiate(WaterManager.DefaultWaterMaterial);
            // The shoreline keyword is turned off on the clone only, and the default material
            // keeps its setting.
            _RuntimeWaterMaterial.DisableKeyword(ShaderPropertyIDs.HAS_SHORELINE_MAP_ON_KEYWORD);
            AllRuntimeWaterMaterials.Add(_RuntimeWaterMaterial);
            // Clears any earlier subscription before OnGameReadyToPlay adds the handler again.
            DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;

            // If the game is already ready, setup runs at once. Otherwise it waits for the event,
            // and OnGameReadyToPlay removes that listener later.
            if (GameManager.IsGameReadyToPlay() == false)
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else
            {
                OnGameReadyToPlay();
            }
        }

        void OnDestroy()
        {
            if (Application.isPlaying == false) return;
            // While the game reloads or quits, unsubscribing from the game and time managers is
            // skipped. The phase handler is removed in both cases.
            if (PCGameController.gameReloadingOrQuitting == false)
            {
                if (GameManager != null)
                {
                    GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                }
                  
                if (TimeManager != null)
                {
                    TimeManager.UnregisterClient(this);
                }
            }

            if (DayPhaseSettingsManager)
            {
                DayPhaseSettingsManager.EventNonSerializedPhaseChanged -= OnPhaseChanged;
            }
        }

        void OnApplicationQuit()
        {
            // Start and target are both set to the Day settings at factor 1, so the runtime
            // materials end with exactly the Day shallow-visibility value.
            ResetDayPhase(EDayPhase.Day);
        }

        void OnGameReadyToPlay()
        {
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);

            DayPhaseSettingsManager.EventNonSerializedPhaseChanged += OnPhaseChanged;

            TimeManager.RegisterClient(this, 1);
            
            PCTerrainGridController terrainGridController = PCTerrainGridController.Instance;
            int unitsPerTile = terrainGridController.UnitsPerTile;
            int terrainSize = terrainGridController.TerrainSize;
            int minTileX = terrainGridController.GetMinTileIndexX;
            int minTileZ = terrainGridController.GetMinTileIndexY;
            int maxTileX = terrainGridController.GetMaxTileIndexX;
            int maxTileZ = terrainGridController.GetMaxTileIndexY;

            // Integer division turns tile bounds into plane indices, then 1 is added. Example:
            // unitsPerTile 2, terrainSize 1000 and tiles 0 to 999 give 0*2/1000+1 = 1 and
            // 1998/1000+1 = 2, so planes 1 to 2.
            int minPlaneX = minTileX * unitsPerTile / terrainSize + 1;
            int maxPlaneX = maxTileX * unitsPerTile / terrainSize + 1;
            int minPlaneZ = minTileZ * unitsPerTile / terrainSize + 1;
            int maxPlaneZ = maxTileZ * unitsPerTile / terrainSize + 1;
            
            // Walks a square extending WaterSectionsAroundWorld indices past each side. With the
            // example above and 6 sections, x and z run from -5 to 8.
            for (int z = minPlaneZ - WaterSectionsAroundWorld; z <= maxPlaneZ + WaterSectionsAroundWorld; z++)
            {
                for (int x = minPlaneX - WaterSectionsAroundWorld; x <= maxPlaneX + WaterSectionsAroundWorld; x++)
                {
                    // Planes inside the terrain range are skipped, so only the surrounding ring is
                    // spawned. In the example that is 14×14 minus 2×2, which is 192 planes.
                    if (x < minPlaneX
                        || x > maxPlaneX
                        || z < minPlaneZ
                        || z > maxPlaneZ)
                    {
                        // The plane is created under this transform and hidden from the hierarchy.
                        // It is then detached with worldPositionStays false, so its local values
                        // become world values before the position is overwritten.
                        GameObject waterGo = UnityEngine.Object.Instantiate(WaterManager.WaterUnderTerrainPrefab, transform);
                        waterGo.hideFlags |= HideFlags.HideInHierarchy;
                        waterGo.transform.SetParent(null, false);
                        // Plane x is centred at (x - 0.5) * terrainSize. With terrainSize 1000,
                        // plane 1 sits at 500 and plane -5 at -5500.
                        waterGo.transform.position = new Vector3((x - 0.5f) * terrainSize, WaterManager.ShallowWaterLevel, (z - 0.5f) * terrainSize);
                        // Scale follows terrain size relative to 1000: 2000 doubles the prefab's
                        // scale and 500 halves it.
                        waterGo.transform.localScale *= terrainSize / 1000f;
                        
                        foreach (MeshRenderer mr in waterGo.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            // With sharedMaterial, every renderer of every plane uses the one
                            // clone, so its per-frame updates reach all of them.
                            mr.sharedMaterial = _RuntimeWaterMaterial;
                        }
                    }
                }
            }
            

                // Applies the current phase right away instead of waiting for the next change.
                OnPhaseChanged(DayPhaseSettingsManager.GetCurrentPhase());
            
        }

        void OnEnable()
        {
        }



        void OnDisable()
        {
        }

        void LateUpdate()
        {
            InGameRuntimeUpdate();
        }

        void InGameRuntimeUpdate()
        {
            if (PCGameController.isDuringGameAndIsNotReloadingOrQuitting == false) return;

            if (GameManager.IsGameReadyToPlay() == false) return;
            if (GameManager.IsGameDisposing()) return;

            if (Application.isPlaying == false) return;

            // The manager's own water materials also get the time value. Null entries are skipped.
            foreach (var m in WaterManager.WaterMaterials)
            {
                if (m)
                {
                    m.SetFloat(ShaderPropertyIDs.TimeValue, Time.time);
                }
            }

            _RuntimeWaterMaterial.SetFloat(ShaderPropertyIDs.TimeValue, Time.time);

            UpdateFadeToTargetSettings();
            
            // Camera movement forces a reflection render regardless of the frame interval.
            UpdateReflections(RTS_Camera.Instance.WasSomeMovements);
        }

        public void OnTick(int tickFrequency)
        {
            // The old target becomes the new start, so each tick interpolates from where the last
            // one aimed.
            CurrentPercentage = TargetPercentage;
            TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
        }

        void OnPhaseChanged(EDayPhase currentPhase)
        {
            // The target phase is what GetPhaseAfterTarget returns for the new phase.
            // FixCurrentSettings then takes the phase before that target as the start. If the
            // target has no settings entry, nothing changes.
            EDayPhase phase = PCDayPhaseSettingsManager.GetPhaseAfterTarget(currentPhase);
            
            if (WaterManager.SettingsPerDayPhase.TryGetValue(phase, out var targetSettings))
            {
                FixCurrentSettings(phase);
                ApplySettings(targetSettings);

                // The fade restarts from 0 toward the current phase progress and is applied in the
                // same call.
                CurrentPercentage = 0f;
                TargetPercentage = DayPhaseSettingsManager.CurrentPhasePercentage();
                UpdateFadeToTargetSettings();
            }
        }

        /// <summary>
        /// Pins the fade to a given factor. The target phase's settings are the end and the phase
        /// before it is the start.
        /// </summary>
        public void SetFadeToTargetPhaseByFactor(EDayPhase targetPhaseType, float factor)
        {
            if (WaterManager.SettingsPerDayPhase.TryGetValue(targetPhaseType, out var targetSettings))
            {
                FixCurrentSettings(targetPhaseType);
                ApplySettings(targetSettings);
                FadeToTargetSettings(factor);
            }
        }

        void ResetDayPhase(EDayPhase phase)
        {
            if (WaterManager.SettingsPerDayPhase.TryGetValue(phase, out var targetSettings))
            {
                CurrentPercentage = 0f;
                CurrentSettings = TargetSettings = targetSettings;
                FadeToTargetSettings(1f);
            }
            
        }

        /// <summary>
        /// If the preceding phase has no entry, CurrentSettings keeps its previous value.
        /// </summary>
        void FixCurrentSettings(EDayPhase targetPhase)
        {
            EDayPhase currentPhase = PCDayPhaseSettingsManager.GetPhaseBeforeTarget(targetPhase);
            if (WaterManager.SettingsPerDayPhase.TryGetValue(currentPhase, out var targetSettings))
            {
                CurrentSettings = targetSettings;
            }
        }

        void ApplySettings(DayPhaseWaterSettingsData targetSettings)
        {
            // With no start settings yet, a fresh instance with zero gain is used, so the first
            // fade rises from 0.
            if (CurrentSettings == null)
            {
                CurrentSettings = new DayPhaseWaterSettingsData();
                CurrentSettings.ShallowVisibilityGainUp = 0;
            }
            
            TargetSettings = targetSettings;
        }

        void UpdateFadeToTargetSettings()
        {
            // The tick delta is the lerp factor, and Mathf.Lerp clamps it to 0..1. Percentages 0.2
            // and 0.4 with a delta of 0.5 pass 0.3 on.
            FadeToTargetSettings(Mathf.Lerp(CurrentPercentage, TargetPercentage, TimeManager.GetCurrentTickDelta()));
        }

        void FadeToTargetSettings(float factor)
        {
            if (CurrentSettings == null || TargetSettings == null) return;
            
            DayPhaseWaterSettingsLabels commonParams = CurrentSettings.Parameters;
            // The curve comes from the start settings and reshapes factor only when their
            // parameters set TransitionToNext.
            float percentage = commonParams.TransitionToNext ? CurrentSettings.TransitionToNextCurve.Evaluate(factor) : factor;

            void ApplyToMaterials(IList<Material> materials)
            {
                // With ShallowVisibility off in the start parameters, the gain is forced to 0.
                // Otherwise, for example, gains 0 and 2 at percentage 0.25 give 0.5.
                float targetSVGUp = commonParams.ShallowVisibility ? Mathf.Lerp(CurrentSettings.ShallowVisibilityGainUp, TargetSettings.ShallowVisibilityGainUp, percentage) : 0f;
                
                foreach (Material m in materials)
                {
                    if (m)
                    {
                        m.SetFloat(ShaderPropertyIDs.ShallowVisibilityGainUp, targetSVGUp);
                    }
                }
            }
            
            ApplyToMaterials(AllRuntimeWaterMaterials);
        }
        
        void OnFrameDelayToRefreshReflectionsChanged()
        {
            // Zero or negative delay renders the probe every frame. A positive delay switches it
            // to on-demand, so UpdateReflections decides when it renders. The mode is assigned
            // only when it differs.
            ProbeSettings.RealtimeMode mode = ProbeSettings.RealtimeMode.EveryFrame;
            if (FrameDelayToRefreshReflections > 0)
            {
                mode = ProbeSettings.RealtimeMode.OnDemand;
            }

            if (MyPlanarReflectionProbe.realtimeMode != mode)
            {
                SetUpdateMode(mode);
            }
        }

        void SetUpdateMode(ProbeSettings.RealtimeMode updateMode)
        {
            MyPlanarReflectionProbe.realtimeMode = updateMode;
        }

        void UpdateReflections(bool force = false)
        {
            if (FrameDelayToRefreshReflections > 0)
            {

                // With a delay of 3, (frameCount + 1) % 4 is 0 on frames 3, 7, 11 and so on. Other
                // frames return unless forced.
                if (force == false && (Time.frameCount + FRAME_DELAY_TO_REFRESH_REFLECTION_OFFSET) % (FrameDelayToRefreshReflections + 1) != 0)
                {
                    return;
                }
                else
                {
                    if (MyPlanarReflectionProbe.enabled)
                    {
                        MyPlanarReflectionProbe.RequestRenderNextUpdate();
                    }
                }
            }
        }
    }
}
