/*
 * Wraps one tile definition asset as a runtime object and classifies tile types with flag masks.
 * The walkable and water checks pass only when every bit of the given type lies in the mask, so
 * ShallowWater, which is in both masks, passes both.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCTileDefinitionInstance : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public PCTileDefinitionAsset Asset { get; private set; }

        public const PCDataTilesTuple.EType WalkableTypes = PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.AvailableGround;

        public const PCDataTilesTuple.EType WaterTypes =
            PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.DeepWater;

        public void Initialize( PCTileDefinitionAsset asset)
        {
            Asset = asset;
            // The name falls back to an empty string when the asset name is null.
            name = Asset.name ?? "";
        }

        public static bool IsWalkable(PCDataTilesTuple.EType valueToCheck)
        {
            return (WalkableTypes & valueToCheck) == valueToCheck;
        }

        public static bool IsWater(PCDataTilesTuple.EType valueToCheck)
        {
            return (WaterTypes & valueToCheck) == valueToCheck;
        }
    }
}
