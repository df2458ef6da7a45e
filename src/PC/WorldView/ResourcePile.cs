/*
 * Shows a pile of a resource that shrinks as its amount drops. Both public initializers lead to
 * one private Initialize. It places the pile at its parent's origin, then picks the mesh renderers
 * either from the parent slot's toggle objects or from a prefab instantiated for the resource ID,
 * and finally scales the pile through UpdateAmount. Emission state is recorded only when the
 * requested state differs from the current one.
 */
using System.Linq;
using System.Collections.Generic;
using PC.WorldView;
using UnityEngine;
using System;

namespace PC.WorldView
{
    /// <summary>
    /// Visual representation of resource pile object.
    /// </summary>
    [System.Serializable]
    public class ResourcePile : MonoBehaviour
    {
        public PCResource Resource { get; private set; }

        public PCWorldViewDeposit ParentViewDeposit;

        [SerializeField]
        private PCDepositDefaultsAsset DepositDefaults;

        [SerializeField]
        private int initialAmount;
        public int GetInitialAmount => initialAmount;
        public int CurrentAmount;

        public MeshRenderer[] MeshRenderers;
        public GameObject[] MeshRendererObjects;

        [UnityEngine.HideInInspector]
        public List<PCChangeMeshColor> ChangeMeshColorList;

        public bool AllowToUpdateMeshRenderers = true;

        public bool CurrentEmissionActive;
        public Color CurrentEmissionColor = UnityEngine.Color.black;

        /// <summary>
        /// Preview entry point: it takes a resource name instead of a PCResource, so Resource keeps
        /// its current value.
        /// </summary>
        public void PreviewInitialize(PCWorldViewDeposit parentViewDeposit, PCDepositDefaultsAsset depositDefaults, string resourceName, int amount)
        {
            Initialize(parentViewDeposit, depositDefaults, resourceName, amount);
        }

        public void Initialize(PCWorldViewDeposit parentViewDeposit, PCDepositDefaultsAsset depositDefaults, PCResource resource, int amount)
        {
            this.Resource = resource;
            // Resource is set before the shared setup runs, and its ID selects the pile prefab.
            Initialize(parentViewDeposit, depositDefaults, resource.GetId(), amount);
        }

        private void Initialize(PCWorldViewDeposit parentViewDeposit, PCDepositDefaultsAsset depositDefaults, string resourceID, int amount)
        {
            this.ParentViewDeposit = parentViewDeposit;
            DepositDefaults = depositDefaults;
            this.CurrentAmount = amount;
            // Both amounts start equal, so the first UpdateAmount scales for a ratio of 1.
            this.initialAmount = amount;

            transform.localPosition = Vector3.zero;

            // The pile takes the deposit's world rotation when there is a deposit; otherwise it
            // takes the parent's rotation through an identity local rotation.
            if (ParentViewDeposit)
            {
                transform.rotation = ParentViewDeposit.transform.rotation;
            }
            else
            {
                transform.localRotation = Quaternion.identity;
            }

            AllowToUpdateMeshRenderers = true;

            // Requires a parent transform. A slot that lists objects to toggle supplies the
            // renderers, instead of a new prefab, and turns off per-renderer updates.
            PCResourcePileSlot depositPileSlot = transform.parent.GetComponent<PCResourcePileSlot>();

            if (depositPileSlot != null && depositPileSlot.GameObjectsToToggle.IsNullOrEmpty() == false)
            {
                AllowToUpdateMeshRenderers = false;

                MeshRenderers = depositPileSlot.GameObjectsToToggle.SelectMany(o => o.GetComponentsInChildren<MeshRenderer>(true)).ToArray();
                MeshRendererObjects = MeshRenderers.Select(mr => mr.gameObject).ToArray();

                foreach (var mr in MeshRenderers)
                {
                    mr.enabled = true;
                }
            }
            else
            {
                var prefab = DepositDefaults.GetPilePrefab(resourceID);
                if (prefab != null)
                {
                    GameObject v = null;

                    if (v == null)
                    {
                        v = GameObject.Instantiate(prefab, transform);
                    }

                    PCVisibleObjectPrefabProperties prefabProperties = prefab.GetComponent<PCVisibleObjectPrefabProperties>();
                    // Textured prefabs also opt out of renderer updates.
                    if (prefabProperties && prefabProperties.IsTexturedPrefab)
                    {
                        AllowToUpdateMeshRenderers = false;
                    }

                    MeshRenderers = v.GetComponentsInChildren<MeshRenderer>(true);
                    MeshRendererObjects = MeshRenderers.Select(mr => mr.gameObject).ToArray();

                    v.transform.localPosition = Vector3.zero;
                    v.transform.localScale = Vector3.one;
                }
            }

            UpdateAmount(amount);
        }

        public void UpdateAmount(int newAmount)
        {
            this.CurrentAmount = newAmount;

            // Scale follows the remaining fraction, divided by the parent's x scale to cancel it
            // out: 50 of 100 passes 0.5, and if that maps to 0.8 under a parent scaled 2, the
            // local scale is 0.4. An initialAmount of 0 makes the fraction infinite or NaN.
            float newScale = DepositDefaults.GetScaleForPercent(((float)newAmount) / initialAmount);
            if (transform.parent)
            {
                newScale = newScale / transform.parent.localScale.x;
            }

            transform.localScale = new Vector3(newScale, newScale, newScale);
        }

        public void ImmediateUpdateRenderersEmission(bool active, Color color, Color ignoredColor, List<PCResource> onlyResources)
        {
            // A null filter applies color to every pile; otherwise piles whose Resource is not
            // listed get ignoredColor.
            Color extracted = onlyResources == null || onlyResources.Contains(this.Resource) ? color : ignoredColor;

            // State is written only when active or the chosen colour changes.
            if (CurrentEmissionActive != active || CurrentEmissionColor != extracted)
            {
                CurrentEmissionActive = active;
                CurrentEmissionColor = extracted;
            }
        }
    }
}
