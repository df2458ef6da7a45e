/*
 * Runtime instance of a law tree layout asset; it adds no members of its own.
 */
namespace PC.Laws
{
    public class PCLawTreeLayout : IXRANEX.VMAssetInstance<PCLawTreeLayoutAsset, PCDataLawTreeLayoutTuple, PCLawTreeLayout>
    {
    }
}
