/*
 * Switches which child visualizations are shown according to a percent value from 0 to 100, and
 * scales particle emission with the same value. SetPercent is the single entry point: it picks one
 * segment from the serialized Segments list, activates only that segment's objects, then rescales
 * each configured particle system. The class runs in edit mode too, so OnEnable and the inspector
 * button reapply the stored percent while editing. In play mode, Start waits until the game
 * manager reports the game ready, then adds an LOD group to the object.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using ModsToolkit;
using Sirenix.Utilities;


namespace PC.WorldView
{
    [ExecuteInEditMode]
    public abstract class PCWorldViewPercentVisualController : MonoBehaviour
    {
        private IGameManager GameManager => PCGameController.Instance.GetGameManager();


        [Range(0, 100)]
        [ShowInInspector, PropertyOrder(0)]
        protected float _Percent = 100;
        public float Percent => _Percent;


        private double Prog => Percent;
        //---------------------------------------------------------------------------



        [Serializable]
        public class ParticleSystemParamsRangePerPercentData 
        {
            public ParticleSystem TargetParticleSystem = null;

            /// <summary>
            /// Negative means the value has not been captured yet. The first update stores the
            /// system's real multiplier here, and later updates scale from that stored value
            /// instead of compounding.
            /// </summary>
            public float EmissionRateOverTimeMultiplierOriginal = -1;

            /// <summary>
            /// x is the factor at 0 percent and y the factor at 100 percent; a zero vector turns
            /// scaling off for this entry.
            /// </summary>
            public Vector2 EmissionRateOverTimeMultiplierRange = Vector2.zero;

        } // class ParticleSystemParamsRangePerPercentData


        //---------------------------------------------------------------------------  


        public void SetPercent(float percent)
        {
            _Percent = percent;
            PCWorldViewPercentVisualSegment activationSegment = null; 
            var AllVisualization = new HashSet<GameObject>();
            var activeVisualizations = new HashSet<GameObject>();
            bool nullFound = false;
            bool nullFoundAct = false;

            // Segments are checked in list order, and the first whose Percent is at or above the
            // target wins, so the list must be ascending. For example, segments 25, 50, 75 and 100
            // with a percent of 60 pick the 75 segment. Above every segment, none is picked and
            // all objects are hidden.
            foreach (var segment in Segments)
            {
                AllVisualization.AddRange(segment.GetVisualizations(out nullFound));
                if (segment.Percent >= _Percent && activationSegment == null)
                {
                    activationSegment = segment;
                }
            }

            if (activationSegment != null)
            {
                activeVisualizations.AddRange(activationSegment.GetVisualizations(out nullFoundAct));
            }


            if (nullFound | nullFoundAct)
            {
                Debug.LogError("PCWorldViewResourceVisualSegment.GetVisualizations() - Visualizations have some nulls! " + this.name);
            }


            // An object shared between segments appears once in the set, and it stays active if
            // the chosen segment lists it.
            foreach (var go in AllVisualization)
            {
                go.TrySetActive(activeVisualizations.Contains(go));
            }




            UpdateParticleSystemParamsRangePerPercent();
        }

        private void UpdateParticleSystemParamsRangePerPercent()
        {
            if (ParticleSystemParamsRangePerPercents == null)
            {
                return;
            }

            foreach (var psData in ParticleSystemParamsRangePerPercents) 
            {
                if (psData == null)
                {
                    continue;
                }

                var ps = psData.TargetParticleSystem;
                if (!ps) 
                {
                    continue;
                }

                var range = psData.EmissionRateOverTimeMultiplierRange;
                if (range.IsNotZero()) 
                {
                    var emissionModule = ps.emission;
                    if (psData.EmissionRateOverTimeMultiplierOriginal < 0)
                    {
                        psData.EmissionRateOverTimeMultiplierOriginal = emissionModule.rateOverTimeMultiplier;
                    }

                    // Mathf.Lerp clamps its factor to 0..1. For example, an original of 10, a
                    // range of (0.2, 1) and a percent of 50 give 10 * 0.6 = 6.
                    emissionModule.rateOverTimeMultiplier = psData.EmissionRateOverTimeMultiplierOriginal * Mathf.Lerp(range.x, range.y, _Percent * 0.01f);
                }
            }
               
        }



        //---------------------------------------------------------------------------  



        protected virtual void Awake()
        {
        }


        void OnEnable()
        {
            SetPercent(_Percent);
        }

        private void Start()
        {
            if (!Application.isPlaying)
            {
                return;
            }


            // Subscribes if the game is not ready yet; otherwise handles readiness at once.
            if (!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
            }
            else 
            {
                OnGameReadyToPlay();
            }
        }


        private void OnDestroy()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Skips unsubscribing while the game reloads or quits.
            if (PCGameController.gameReloadingOrQuitting)
            {
                return;
            }

            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            }
        }


        private void OnGameReadyToPlay()
        {
            // Hands this listener to the game manager for removal, whether it ran from the event
            // or directly from Start.
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);

            LODGroupRuntimeController.AddLODGroupIfNotExist(this.gameObject);
        }

        
        [SerializeField]
        List<PCWorldViewPercentVisualSegment> Segments = new List<PCWorldViewPercentVisualSegment>();


        [SerializeField]
        List<ParticleSystemParamsRangePerPercentData> ParticleSystemParamsRangePerPercents = new List<ParticleSystemParamsRangePerPercentData>();


        #region Editor

        [Button(ButtonSizes.Small)]
        void Inspector_OnPercentValueChanged()
        { 
            SetPercent(_Percent);
        }


        [Button(ButtonSizes.Small, Name = "Redistribute Percents")]
        void RedistributePercents()
        {
            // Spreads segment thresholds evenly up to 100; for example, four segments get 25, 50,
            // 75 and 100.
            float minPercentPerSegment = (float)100 / (float)Segments.Count;
            for (int q = 0; q < Segments.Count; q++) 
            {
                Segments[q].Percent = (q + 1) * minPercentPerSegment;
            }
        }

        #endregion
    }
}
