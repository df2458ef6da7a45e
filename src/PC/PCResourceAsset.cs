/*
 * Stores the design-time data of one resource type and derives its display pieces from it: the
 * icon, the localized name and the rich-text sprite tag used in UI text.
 */
using IXRANEX;
using PC.Extensions;
using PC.Mods;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCResourceAsset", menuName = "PC/ResourceAsset")]
    public class PCResourceAsset : VMAsset<PCDataGameResourcesTuple>
    {
        /// <summary>
        /// A sprite that the mods manager supplies for this resource's ID takes precedence over the
        /// serialized icon.
        /// </summary>
        public Sprite GetIcon => PCModsManager.TryGetSprite(Data.ID, out Sprite sprite) ? sprite : Icon;

        [SerializeField] private Sprite Icon { get; set; }

        [SerializeField] public PCIntChangedEvent ResourceValueChanged { get; private set; }

        [SerializeField] public bool ShowInResourceSummaryView = true;
        
        [SerializeField] public Color PrimitiveColor { get; private set; }
        [SerializeField] public GameObject DepositPrefab { get; private set; }

        public string Name()
        {
            return Data.NameKey.GetTranslationFromId();
        }
        
        /// <summary>
        /// Two specific atlas names get a tint=1 attribute in the sprite tag; every other name gets
        /// a plain tag.
        /// </summary>
        public string TextIcon => Data.AtlasName == "IconResearchpoints" || Data.AtlasName == "IconResearchpoints2" ? $"<sprite name=\"{Data.AtlasName}\" tint=1>" : $"<sprite name=\"{Data.AtlasName}\">";

        public string TextIconWithName => $"{TextIcon} {Name()}";
        
        public string NameKey => Data.NameKey;
    }
}
