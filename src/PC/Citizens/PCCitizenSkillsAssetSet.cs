/*
 * An asset set pairing skill assets with the skills data sheet and its rows, with all behaviour
 * inherited from VMAssetSet.
 */
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenSkillsAssetSet", menuName = "PC/Assets/PCCitizenSkillsAssetSet")]
    public class PCCitizenSkillsAssetSet : VMAssetSet<PCCitizenSkillAsset, PCDataCitizenSkillsSheet, PCDataCitizenSkillsTuple>
    {
    }
}
