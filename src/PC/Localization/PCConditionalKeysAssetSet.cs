/*
 * Declares the asset set that loads PCConditionalKeysAsset entries from a
 * PCDataConditionalKeysSheet.
 */
using IXRANEX;

namespace PC.Localization
{
    [UnityEngine.CreateAssetMenu(fileName = "PCConditionalKeysAssetSet", menuName = "PC/Localization/PCConditionalKeysAssetSet")]
    public class PCConditionalKeysAssetSet : VMAssetSet<PCConditionalKeysAsset, PCDataConditionalKeysSheet, PCDataConditionalKeysTuple>
    {
        
    }
}
