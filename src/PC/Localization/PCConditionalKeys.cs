/*
 * Declares an empty instance type over PCConditionalKeysAsset and its data tuple.
 */
using IXRANEX;

namespace PC.Localization
{
    public class PCConditionalKeys : VMAssetInstance<PCConditionalKeysAsset, PCDataConditionalKeysTuple, PCConditionalKeys>
    {
    }
}
