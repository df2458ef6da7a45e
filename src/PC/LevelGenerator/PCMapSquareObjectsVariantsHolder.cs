/*
 * Builds and drives a tree of object variants in which each holder turns on one child variant
 * chosen by a 0..1 VariantValue, plus any always-active ones. Only active children are then
 * recursed into. The value can be set directly, cascaded down the tree or drawn from a seed. The
 * tree is built by FindMapSquareObjectsVariants from direct parent links and must exist before any
 * activation call.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Linq;
using Sirenix.Utilities;

namespace PC.LevelGenerator
{
    public class PCMapSquareObjectsVariantsHolder : MonoBehaviour
    {
        public List<PCMapSquareObjectsVariant> MapSquareObjectsVariants = new();
        public Transform CustomRootForSearchVariants;
        [Range(0, 1)] public float VariantValue;
        /// <summary>
        /// Static, so it is shared by every holder and grows across one whole seeded pass of the
        /// tree.
        /// </summary>
        static int ActivationSeedOffset;

        Transform GetRootRootForSearchVariants()
        {
            if (CustomRootForSearchVariants) return CustomRootForSearchVariants;
            return transform;
        }


        public virtual void FindMapSquareObjectsVariants()
        {
            MapSquareObjectsVariants = FindMapSquareObjectsVariants(GetRootRootForSearchVariants());
            SetDirty();
        }

        public void SetDirty()
        {
        }

        public static void ResetActivationSeedOffset()
        {
            ActivationSeedOffset = 0;
        }

        /// <summary>
        /// Recurses into every variant, inactive ones included, but leaves always-active ones on.
        /// </summary>
        protected void DeactivateAllVariantsAndChildren()
        {
            foreach (var variant in MapSquareObjectsVariants)
            {
                if (!variant) continue;

                if (!variant.ThisShouldBeAlwaysActive)
                    variant.gameObject.TrySetActive(false);

                variant.DeactivateAllVariantsAndChildren();
            }
        }

        protected void ActivateAllVariantsAndChildren()
        {
            foreach (var variant in MapSquareObjectsVariants)
            {
                if (!variant) continue;

                variant.gameObject.TrySetActive(true);
                variant.ActivateAllVariantsAndChildren();
            }
        }

        /// <summary>
        /// Each call adds one to the shared offset before recursing, so a child's seed depends on
        /// how many holders were visited before it. A pass only repeats when it starts from a reset
        /// offset.
        /// </summary>
        protected void ActivateVariantBySeed(int seed)
        {
            ActivationSeedOffset++;
            // Reseeds Unity's global random state, so this pick does not depend on earlier Random
            // calls.
            Random.InitState(seed);
            var randomValue = Random.value;
            SetVariantValue(randomValue);

            foreach (var variant in GetActiveVariants())
            {
                if (!variant) continue;

                variant.ActivateVariantBySeed(seed + ActivationSeedOffset);
            }
        }

        List<PCMapSquareObjectsVariant> GetActiveVariants()
        {
            // Uses activeSelf, so a variant counts as active even when an ancestor is hidden.
            return MapSquareObjectsVariants.Where(v => v && v.gameObject.activeSelf).ToList();
        }

        public void SetVariantValue(float value)
        {
            VariantValue = Mathf.Clamp01(value);

            ActivateVariantByVariantValue();
        }

        public void SetVariantAndChildrenValue(float value)
        {
            VariantValue = Mathf.Clamp01(value);

            ActivateVariantByVariantValue();
            var activeVariants = GetActiveVariants();

            // Spreads the value across this level before handing it down. With 4 variants and one
            // active child, the limit is 4, and a value of 0.3 selects index round(0.3 * 3) = 1
            // here and passes (0.3 * 4) % 1 = 0.2 to the child. A value of 1 is passed down as it
            // is.
            var valueLimitByParent = MapSquareObjectsVariants.Count - Mathf.Max(0, activeVariants.Count - 1);
            if (value < 1) value = ((value * valueLimitByParent) % 1);

            foreach (var variant in activeVariants)
            {
                if (!variant) continue;

                variant.SetVariantAndChildrenValue(value);
            }
        }

        public virtual void OnVariantValueChangedInInspector()
        {
            ActivateVariantByVariantValue();
        }

        void ActivateVariantByVariantValue()
        {
            // Maps 0..1 linearly onto the indexes. With 3 variants, 0.3 rounds 0.6 to index 1. An
            // empty list changes nothing.
            var activeVariantIndex = Mathf.RoundToInt(VariantValue * (MapSquareObjectsVariants.Count - 1));
            ActivateVariantByIndex(activeVariantIndex);
        }

        void ActivateVariantByIndex(int index)
        {
            // Every variant is set, so exactly one non-always-active variant at the index ends up
            // on and the rest are off.
            for (var i = MapSquareObjectsVariants.Count - 1; i >= 0; i--)
            {
                var variant = MapSquareObjectsVariants[i];
                variant.gameObject.TrySetActive(variant.ThisShouldBeAlwaysActive || i == index);
            }
        }

        /// <summary>
        /// Collects all variants under the target, inactive ones included. Only those whose direct
        /// parent is the target are returned. Each variant receives its direct child variants as
        /// its own list. A variant placed under a plain object in between gets linked to no holder.
        /// </summary>
        public static List<PCMapSquareObjectsVariant> FindMapSquareObjectsVariants(Transform targetTransform)
        {
            var variants = targetTransform.GetComponentsInChildren<PCMapSquareObjectsVariant>(true);
            var variantsWithoutParents = variants.ToHashSet();
            var variantsWithParents = new List<PCMapSquareObjectsVariant>();

            foreach (var variant in variants)
            {
                if (variant.transform.parent == targetTransform)
                    variantsWithParents.Add(variant);

                var parentedVariants = new List<PCMapSquareObjectsVariant>();
                foreach (var variantX in variantsWithoutParents)
                {
                    if (variantX.transform.parent != variant.transform) continue;

                    parentedVariants.Add(variantX);
                }

                // Removing the claimed variants from the pool keeps each variant in at most one
                // list.
                variantsWithoutParents.RemoveWhere(parentedVariants.Contains);
                variant.MapSquareObjectsVariants = parentedVariants;
                variant.SetDirty();
            }

            return variantsWithParents;
        }
    }
}
