/*
 * Runtime instance type bound to the point of interest asset and its tuple.
 */
using IXRANEX;

namespace PC.Buildings
{
    public class PCPointOfInterestDataInstance :
        VMAssetInstance<PCPointOfInterestAsset, PCDataPointOfInterestTuple, PCPointOfInterestDataInstance>
    {
    }
}
