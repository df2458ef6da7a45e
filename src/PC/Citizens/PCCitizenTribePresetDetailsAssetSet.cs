/*
 * Asset set of preset-details assets, typed to their data sheet and tuple; it adds nothing to its
 * generic base.
 */
using UnityEngine;
using IXRANEX;


namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenTribePresetDetailsAssetSet", menuName = "PC/Citizens/Tribes/PCCitizenTribePresetDetailsAssetSet")]
    public class PCCitizenTribePresetDetailsAssetSet : VMAssetSet<PCCitizenTribePresetDetailsAsset, PCDataCitizenTribePresetDetailsSheet, PCDataCitizenTribePresetDetailsTuple>
    {
    }
}
