/*
 * Declares the runtime instance type for content unit assets, with no members of its own.
 */
using UnityEngine.Serialization;
using IXRANEX;

namespace PC.ContentUnit
{
    public class PCContentUnit : VMAssetInstance<PCContentUnitAsset, PCDataContentUnitTuple, PCContentUnit>
    {
    }
}
