/*
 * Scriptable asset holding one activity-fulfillment data row plus an icon that mods can override.
 */
using UnityEngine;

using IXRANEX;

using Zenject;
using PC.Mods;

namespace PC.Citizens.Needs
{
    [CreateAssetMenu(fileName = "PCCitizenActivitiesFulfillment", menuName = "PC/CitizenActivitiesFulfillmentAsset")]
    public class PCCitizenActivitiesFulfillmentAsset : VMAsset<PCDataActivitiesFulfillmentsTuple>
    {
        #region Data

        [SerializeField]
        private Sprite Icon { get; set; }

        /// <summary>
        /// A mod sprite registered under the data ID wins; otherwise the serialized Icon is
        /// returned.
        /// </summary>
        public Sprite GetIcon => PCModsManager.TryGetSprite(this.Data.ID, out var modIcon) ? modIcon : this.Icon;

        #endregion
    }
}
