/*
 * Collection of law tree layout assets loaded from the layout sheet, which the law manager
 * refreshes by worksheet name.
 */
using UnityEngine;

namespace PC.Laws
{
    [CreateAssetMenu(fileName = "PCLawTreeLayoutAssetSet", menuName = "PC/Laws/PCLawTreeLayoutAssetSet")]
    public class PCLawTreeLayoutAssetSet : IXRANEX.VMAssetSet<PCLawTreeLayoutAsset, PCDataLawTreeLayoutSheet, PCDataLawTreeLayoutTuple>
    {

    }
}
