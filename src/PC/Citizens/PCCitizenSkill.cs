/*
 * A skill as an asset instance, with all behaviour inherited from the generic VMAssetInstance
 * base.
 */
using PC.Extensions;
using PC.Mods;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenSkill : VMAssetInstance<PCCitizenSkillAsset, PCDataCitizenSkillsTuple, PCCitizenSkill>
    {
    }
}
