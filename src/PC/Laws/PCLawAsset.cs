/*
 * Holds one law's data row and icon; a sprite supplied by a mod under the law's ID replaces the
 * serialized icon.
 */
using PC.Mods;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;

namespace PC.Laws
{
    [CreateAssetMenu(fileName = "PCLaw", menuName = "PC/Laws/LawAsset")]
    public class PCLawAsset : IXRANEX.VMAsset<PCDataLawsTuple>
    {
        [SerializeField] private Sprite Icon { get; set; }

        public Sprite GetIcon => PCModsManager.TryGetSprite(Data.ID, out Sprite modIcon) ? modIcon : Icon;
    }
}
