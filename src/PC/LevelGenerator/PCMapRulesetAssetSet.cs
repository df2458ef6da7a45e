/*
 * Declares the asset set holding PCMapRulesetAsset entries loaded from a PCDataMapRulesetSheet.
 */
using IXRANEX;

namespace PC.LevelGenerator
{
    [UnityEngine.CreateAssetMenu(fileName = "PCMapRulesetAssetSet", menuName = "PC/Level Generator/PCMapRulesetAssetSet")]
    public class PCMapRulesetAssetSet : VMAssetSet<PCMapRulesetAsset, PCDataMapRulesetSheet, PCDataMapRulesetTuple>
    {
        
    }
}
