/*
 * Unity asset collection of leader assets, typed by asset, data sheet and row tuple.
 */
using UnityEngine;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenLeadersAssetSet", menuName = "PC/Assets/PCCitizenLeadersAssetSet")]
    public class PCCitizenLeadersAssetSet : IXRANEX.VMAssetSet<PCCitizenLeaderAsset, PCDataCitizenLeadersSheet, PCDataCitizenLeadersTuple>
    {
    }
}
