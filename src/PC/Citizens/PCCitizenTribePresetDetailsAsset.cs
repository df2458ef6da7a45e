using PC.Mods;
using UnityEngine;
using IXRANEX;


namespace PC.Citizens
{
    /// <summary>
    /// Designer asset holding a preset's colours, materials and emblems.
    /// </summary>
    [CreateAssetMenu(fileName = "PCCitizenTribePresetDetails", menuName = "PC/Citizens/Tribes/PCCitizenTribePresetDetailsAsset")]
    public class PCCitizenTribePresetDetailsAsset : VMAsset<PCDataCitizenTribePresetDetailsTuple>
    {
        /// <summary>
        /// Column is labeled MaleColorMaterials
        /// </summary>
        [SerializeField]
        public Material[] MaleColorMaterials { get; set; }

        /// <summary>
        /// Column is labeled FemaleColorMaterials
        /// </summary>
        [SerializeField]
        public Material[] FemaleColorMaterials { get; set; }

        /// <summary>
        /// Column is labeled MainColor
        /// </summary>
        [SerializeField]
        public Color MainColor { get; set; }

        /// <summary>
        /// Column is labeled SecondaryColor
        /// </summary>
        [SerializeField]
        public Color SecondaryColor { get; set; }

        /// <summary>
        /// Column is labeled EmblemIcon
        /// </summary>
        [SerializeField]
        private Sprite EmblemIcon { get; set; }

        /// <summary>
        /// Column is labeled EmblemIcon
        /// </summary>
        public Sprite GetEmblemIcon
        {
            get
            {
                // A mod sprite registered under the preset id takes priority over the serialized
                // emblem.
                if (PCModsManager.TryGetSprite(Data.ID, out var iconFromMod))
                {
                    return iconFromMod;
                }

                return EmblemIcon;
            }
        }

        [SerializeField]
        private Sprite SecondaryEmblemIcon { get; set; }

        /// <summary>
        /// Column is labeled SecondaryEmblemIcon
        /// </summary>
        public Sprite GetSecondaryEmblemIcon
        {
            get
            {
                // Mod lookup uses the id with a "Secondary_" prefix so it does not collide with
                // the main emblem.
                if (PCModsManager.TryGetSprite("Secondary_" + Data.ID, out var iconFromMod))
                {
                    return iconFromMod;
                }

                return SecondaryEmblemIcon;
            }
        }
    }
}
