/*
 * Perk data asset whose icon prefers a sprite that the mods manager has registered under the
 * perk's ID, falling back to the serialized Icon.
 */
using IXRANEX;
using UnityEngine;
using PC.Mods;

namespace PC.TechTree
{
    [CreateAssetMenu(fileName = "PCTechTreePerk", menuName = "PC/TechTree/PerkAsset")]
    public class PCTechTreePerkAsset : VMAsset<PCDataTechTreePerksTuple>
    {
        [SerializeField] private Sprite Icon { get; set; }
        public Sprite GetIcon
        {
            get
            {
                if (PCModsManager.TryGetSprite(Data.ID, out var moddedSprite))
                    return moddedSprite;
                return Icon;
            }
        }
    }
}
