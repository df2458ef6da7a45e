/*
 * Applies the user's draw-distance settings to foliage: each instance can drive a VisualEffect's
 * LOD properties and rescale a LODGroup. In play mode, instances register in a static list on
 * Awake and leave it on OnDestroy, so the static change handlers can push new bias values to all
 * of them. The visual effect stays off from Awake until the game is ready, when the stored
 * preferences are applied for the first time.
 */
using System.Collections.Generic;
using PC.TerrainGrid;
using UnityEngine;
using UnityEngine.VFX;
using IXRANEX;

namespace PC.WorldView
{
    public class PCFoliageObject : MonoBehaviour
    {
        /// <summary>
        /// Only filled in play mode, and cleared on subsystem registration so entries from a
        /// previous play session are not kept.
        /// </summary>
        private static List<PCFoliageObject> FoliageObjects = new List<PCFoliageObject>();
        
        public LODGroup TargetLODGroup;
        public bool InverseGlobalLODBias;
        public VisualEffect TargetVisualEffect;
        
        public float MinLODGroupSize = -1;
        public float MaxLODGroupSize = -1;
        
        /// <summary>
        /// -1 marks that the LODGroup's authored size has not been captured yet. Every later
        /// rescale starts from the captured value, so repeated updates don't compound.
        /// </summary>
        private float OriginalLODGroupSize = -1;
        
        private bool WasStart;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart()
        {
            FoliageObjects.Clear();
        }
        
        private PCTerrainGridController TerrainGridController => PCTerrainGridController.RuntimeOrInEditorInstance;
        private IGameManager GameManager
        {
            get
            {
                if (!TerrainGridController)
                {
                    return null;
                }
                
                return TerrainGridController.GameManager;
            }
        }

        private bool ExistLODGroup => TargetLODGroup;

        private void Awake()
        {
            if (Application.isPlaying)
            {
                FoliageObjects.Add(this);
                
                if (TargetVisualEffect)
                {
                    TargetVisualEffect.enabled = false;
                }
            }
        }
        
        private void Start()
        {
            if (!WasStart && Application.isPlaying)
            {
                // Without a terrain grid there is no game manager, so the settings are applied at
                // once instead of waiting for the ready event.
                if (GameManager != null && !GameManager.IsGameReadyToPlay())
                {
                    GameManager.EventGameReadyToPlay += OnGameReadyToPlay;
                }
                else
                {
                    OnGameReadyToPlay();
                }

                WasStart = true;
            }
        }
        
        private void OnDestroy()
        {
            if (Application.isPlaying)
            {
                FoliageObjects.Remove(this);

                if (GameManager != null)
                {
                    GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
                }
            }
        }

        private void OnGameReadyToPlay()
        {
            if (GameManager != null)
            {
                GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            }
            
            UpdateFoliageLODBias(VMUserPrefsManager.GetValue(PCUserPrefsKeys.VideoGroupObjectsDrawDistance), VMUserPrefsManager.GetValue(PCUserPrefsKeys.VideoGroupFoliageDrawDistance));
        }

        public static void OnGlobalLODBiasChanged(float globalLODBias, float foliageLODBias)
        {
            foreach (var foliageObject in FoliageObjects)
            {
                foliageObject.UpdateFoliageLODBias(globalLODBias, foliageLODBias);
            }
        }

        public static void OnFoliageLODBiasChanged(float globalLODBias, float foliageLODBias)
        {
            foreach (var foliageObject in FoliageObjects)
            {
                foliageObject.UpdateFoliageLODBias(globalLODBias, foliageLODBias);
            }
        }

        private void UpdateFoliageLODBias(float globalLODBias, float foliageLODBias)
        {
            if (TargetVisualEffect)
            {
                // A foliage bias of zero or less turns the effect off, and its properties are only
                // set while it is on.
                TargetVisualEffect.enabled = foliageLODBias > 0;
                
                if (TargetVisualEffect.enabled)
                {
                    TargetVisualEffect.SetFloat("GlobalLODBias", globalLODBias);
                    TargetVisualEffect.SetFloat("FoliageLODBias", foliageLODBias);
                }
            }
            
            if (TargetLODGroup && InverseGlobalLODBias)
            {
                if (OriginalLODGroupSize < 0)
                {
                    OriginalLODGroupSize = TargetLODGroup.size;
                }

                // Biases of zero or less leave the current size unchanged, which also avoids
                // dividing by zero.
                if (globalLODBias > 0 && foliageLODBias > 0)
                {
                    // For example, authored size 10 with global 2 and foliage 1.5 gives 10 / 2 *
                    // 1.5 = 7.5; with MinLODGroupSize set to 8 it becomes 8. A min or max of zero
                    // or less disables that limit.
                    var newSize = OriginalLODGroupSize / globalLODBias * foliageLODBias;
                    
                    if (MinLODGroupSize > 0 && newSize < MinLODGroupSize)
                    {
                        newSize = MinLODGroupSize;
                    }
                    if (MaxLODGroupSize > 0 && newSize > MaxLODGroupSize)
                    {
                        newSize = MaxLODGroupSize;
                    }
                    
                    TargetLODGroup.size = newSize;
                }
            }
        }
    }
}
