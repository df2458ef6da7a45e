/*
 * The top-level variant holder of a map square, with entry points to deactivate, activate or
 * seed-pick its variant tree. It also offers scene-wide helpers that reach every container,
 * inactive ones included. It writes a CSV of block names and checks that the container sits at the
 * local origin.
 */
using PC.WorldView;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PC.LevelGenerator
{
    public class PCMapSquareObjectsContainer : PCMapSquareObjectsVariantsHolder
    {
        public PCMapSquareController ParentMapSquareController;
        [SerializeField] public Vector2Int Size = Vector2Int.one;

        public void DeactivateAllVariants()
        {
            DeactivateAllVariantsAndChildren();
        }

        public void ActivateAllVariants()
        {
            ActivateAllVariantsAndChildren();
        }

        /// <summary>
        /// The shared activation offset is reset first, so the same seed picks the same variants on
        /// every call.
        /// </summary>
        public void ActivateVariantsBySeed(int seed)
        {
            ResetActivationSeedOffset();
            ActivateVariantBySeed(seed);
        }

        public void ActivateAllVariantsOnScene()
        {
            // The true argument includes inactive objects, so containers in hidden map squares are
            // activated too.
            var objects = FindObjectsOfType<PCMapSquareObjectsContainer>(true);
            foreach (var holder in objects)
            {
                holder.ActivateAllVariants();
            }
        }

        public static void RefreshAllVariantsOnScene()
        {
            var objects = FindObjectsOfType<PCMapSquareObjectsContainer>(true);
            foreach (var holder in objects)
            {
                // Reapplies each container's VariantValue down the whole tree.
                holder.OnVariantValueChangedInInspector();
            }
        }

        public override void OnVariantValueChangedInInspector()
        {
            SetVariantAndChildrenValue(VariantValue);
        }

        public override void FindMapSquareObjectsVariants()
        {
            base.FindMapSquareObjectsVariants();
        }

        public void CreateObjectList()
        {
            var objectNames = new List<string>();
            // GetComponentsInChildren without includeInactive returns only active blocks, so the
            // list shows the currently active variants.
            var resourcesBlocks = GetComponentsInChildren<ResourcesBlockComponent>();
            var buildingBlocks = GetComponentsInChildren<BuildingBlockComponent>();
            objectNames.AddRange(resourcesBlocks.Select(r => r.name));
            objectNames.AddRange(buildingBlocks.Select(r => r.name));
            var output = string.Join(",", objectNames);
            // Writes a single comma-separated line to persistentDataPath, named after this object,
            // and overwrites any earlier file.
            string path = Application.persistentDataPath + "/" + name + "_ObjectList.csv";
            File.WriteAllText(path, output, Encoding.UTF8);
        }

        public void CheckPosition()
        {
            // Only localPosition is compared, with a near-equality test.
            if (transform.localPosition.IsAlmostEqual(Vector3.zero)) return;

            Debug.LogError(transform.parent?.name + "." + name + " - This object should be at position (0,0,0) without rotation and rescale. Please reset it.");
        }
    }
}
