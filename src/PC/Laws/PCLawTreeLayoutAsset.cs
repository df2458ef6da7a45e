/*
 * Asset holding one law tree layout data row, created from the editor menu.
 */
using UnityEngine;

namespace PC.Laws
{
    [CreateAssetMenu(fileName = "PCLawTreeLayout", menuName = "PC/Laws/PCLawTreeLayoutAsset")]
    public class PCLawTreeLayoutAsset : IXRANEX.VMAsset<PCDataLawTreeLayoutTuple>
    {

    }
}
