/*
 * Group asset whose data row comes from the tile groups sheet.
 */
using IXRANEX;

namespace PC
{
    public class PCTilesDefinitionsGroupAsset : VMAsset<PCDataTilesGroupsTuple>
    {
    }
}
