/*
 * Editor-creatable scriptable asset holding one citizen activity data row, with no members beyond
 * the base.
 */
using UnityEngine;

using IXRANEX;

using Zenject;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = "PCCitizenActivity", menuName = "PC/CitizenActivityAsset")]
    public class PCCitizenActivityAsset : VMAsset<PCDataCitizenActivitiesTuple>
    {
        #region Data
        #endregion
    }
}
