/*
 * Holds per-prefab placement settings, which InitializeFromModData can overwrite from mod data
 * except for the proposed tile definition. In play mode, Start adds an LOD group once the game
 * manager reports the game ready, either immediately or through a subscription that OnDestroy
 * removes. Objects under a StructureBlockComponent or under a rigidbody tagged "target" skip this.
 * A preferred structure can be lazily initialized on first hover, and FixPrefabMaterials retargets
 * child materials to a default shader and turns on alpha-test and dither settings.
 */
using System.Collections.Generic;
using System.Linq;
using ModsToolkit;
using Sirenix.Utilities;
using UnityEngine;
using UnityEngine.Rendering;

namespace PC.WorldView
{
    public class PCVisibleObjectPrefabProperties : MonoBehaviour
    {
        [SerializeField] private bool _IsPrimitive;
        [SerializeField] private bool _IsTexturedPrefab = true;
        [SerializeField] private Vector2Int _PreferredGridSize = Vector2Int.one;
        [SerializeField] private PCTileDefinitionAsset _ProposedTileDefinitionAsset;

        private IGameManager GameManager
        {
            get => PCGameController.Instance.GetGameManager();
        }
        
        public bool IsPrimitive
        {
            get => _IsPrimitive;
        }

        public bool IsTexturedPrefab
        {
            get => _IsTexturedPrefab;
        }

        public Vector2Int PreferredGridSize
        {
            get => _PreferredGridSize;
        }

        public PCTileDefinitionAsset ProposedTileDefinitionAsset
        {
            get => _ProposedTileDefinitionAsset;
        }

        private PCStructureInstance _PreferredStructure;
        
        public PCStructureInstance PreferredStructure
        {
            get => _PreferredStructure;
        }
        public void InitializeFromModData(ModBuildingData modBuildingData)
        {
            _IsPrimitive = modBuildingData.IsPrimitive;
            _IsTexturedPrefab = modBuildingData.IsTexturedPrefab;
            _PreferredGridSize = modBuildingData.PreferredGridSize;
        }
        public void SetPreferredStructure(PCStructureInstance structureInstance)
        {
            _PreferredStructure = structureInstance;
        }

        /// <summary>
        /// Initializes the structure at most once. After that the reference is dropped, so later
        /// hovers do nothing. A structure that needs no initialization stays referenced.
        /// </summary>
        public void OnHover()
        {
            if (_PreferredStructure && _PreferredStructure.RequiredLazyInitialization)
            {
                _PreferredStructure.LazyInitialization();
                _PreferredStructure = null;
            }
        }


        private bool ShowBounds;
        /// <summary>
        /// The parent checks come before the play-mode check, so excluded objects never subscribe
        /// to the ready event.
        /// </summary>
        public void Start()
        {
            if (GetComponentInParent<StructureBlockComponent>())            {
                return;
            }

            Rigidbody rigidbody = GetComponentInParent<Rigidbody>();
            if (rigidbody && rigidbody.tag.Equals("target"))
            {
                return;
            }
            if (!Application.isPlaying)
            {
                return;
            }
            if(!GameManager.IsGameReadyToPlay())
            {
                GameManager.EventGameReadyToPlay+=OnGameReadyToPlay;
                return;
            }
            OnGameReadyToPlay();
            
        }
        /// <summary>
        /// Unsubscribes so a destroyed object is not called back. This is skipped while the game
        /// reloads or quits.
        /// </summary>
        private void OnDestroy()
        {
            if (!Application.isPlaying)
            {
                return;
            }
            if (PCGameController.gameReloadingOrQuitting)
            {
                return;
            }
            if (GameManager != null)
            {
                GameManager.EventGameReadyToPlay -= OnGameReadyToPlay;
            }
        }

        /// <summary>
        /// Removes itself from the ready event first, then adds an LOD group only if one is
        /// missing, so repeated calls do not stack groups.
        /// </summary>
        private void OnGameReadyToPlay()
        {
            GameManager.RemoveOnGameReadyToPlayListenerIfWasInvoked(OnGameReadyToPlay);
            LODGroupRuntimeController.AddLODGroupIfNotExist(gameObject);
        }

        /// <summary>
        /// Edits shared materials collected into a HashSet, so each material is changed once and
        /// the change reaches every renderer using it. Only renderers on layers below 15 count.
        /// </summary>
        public void FixPrefabMaterials(Shader defaultShader, Shader shaderToOverrideWithDefault)
        {
            if (!Application.isPlaying)
            {
                return;
            }
            IEnumerable<MeshRenderer> meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            meshRenderers = meshRenderers.Where(mr=>mr.gameObject.layer < 15);
            HashSet<Material> materials = new HashSet<Material>();
            foreach (var meshRenderer in meshRenderers)
            {
                
                materials.AddRange(meshRenderer.sharedMaterials);
            }
            foreach(var material in materials)
            {
                // Materials already on the default shader are skipped entirely, including the
                // keyword and float settings below.
                if (material.shader == defaultShader)
                {
                    continue;
                }
                // Matching by name also catches a different instance of the shader. Whether or not
                // the shader was swapped, the alpha-test and dither settings below are applied.
                if (material.shader == shaderToOverrideWithDefault || material.shader.name.Equals(shaderToOverrideWithDefault.name))
                {
                    material.shader = defaultShader;
                }
                material.EnableKeyword(ShaderPropertyIDs.ALPHATEST_ON_KEYWORD);
                material.DisableKeyword(ShaderPropertyIDs.ALPHATEST_OFF_KEYWORD);
                material.SetFloat(ShaderPropertyIDs.AlphaCutoffEnable, 1f);
                material.SetFloat(ShaderPropertyIDs.UseShadowThreshold, 1f);
                material.SetFloat(ShaderPropertyIDs.AlphaToMask, 1f);
                material.SetFloat(ShaderPropertyIDs.AlphaToMaskInspectorValue, 1f);
                material.SetFloat(ShaderPropertyIDs.DitherFadingEnabled, 1f);
                material.SetFloat(ShaderPropertyIDs.DitherFadeCloseToCameraEnabled, 1f);
            }
        }
    }
}
