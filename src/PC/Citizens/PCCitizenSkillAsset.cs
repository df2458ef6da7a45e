/*
 * Defines a skill asset, creatable from the Unity asset menu, that exposes an icon and a localized
 * name and description from its data row.
 */
using PC.Extensions;
using PC.Mods;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    [CreateAssetMenu(fileName = "PCCitizenSkill", menuName = "PC/CitizenSkill")]
    public class PCCitizenSkillAsset : VMAsset<PCDataCitizenSkillsTuple>
    {
        [field: SerializeField] private Sprite Icon { get; set; }

        public Sprite GetIcon
        {
            get
            {
                // A sprite supplied by a mod under the same ID takes precedence over the
                // serialized icon.
                if (PCModsManager.TryGetSprite(Data.ID, out Sprite modIcon))
                    return modIcon;
                else
                    return Icon;
            }
        }

        public string GetLocalizedName() => Data.NameKey.GetTranslationFromId();

        public string GetLocalizedDescription() => Data.DescriptionKey.GetTranslationFromId();
    }
}
