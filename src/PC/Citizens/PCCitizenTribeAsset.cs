/*
 * Holds one tribe's visual assets: male and female color materials, base worker sprites and two
 * emblem icons. Each emblem getter first asks the mods manager for a sprite keyed by the tribe's
 * data ID and falls back to the serialized sprite only when none is found.
 */
using PC.Mods;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeAsset : VMAsset<PCDataCitizenTribesTuple>
    {
        [SerializeField]
        public Material[] MaleColorMaterials { get; set; }
        [SerializeField]
        public Material[] FemaleColorMaterials { get; set; }

        [SerializeField]
        private Sprite EmblemIcon { get; set; }

        public Sprite GetEmblemIcon => PCModsManager.TryGetSprite(Data.ID, out Sprite sprite) ? sprite : EmblemIcon;

        [SerializeField]
        private Sprite SecondaryEmblemIcon { get; set; }

        /// <summary>
        /// The mod lookup key is the data ID with "Secondary_" in front, so a mod can replace the
        /// two emblems separately.
        /// </summary>
        public Sprite GetSecondaryEmblemIcon => PCModsManager.TryGetSprite("Secondary_" + Data.ID, out Sprite sprite) ? sprite : SecondaryEmblemIcon;

        public List<Sprite> BaseWorkersSprites = new List<Sprite>();

        /// <summary>
        /// Values of the sheet's Tier column, counted from 0 for the first tier.
        /// </summary>
        public static class Tier
        {
            public const int SecondTier = 1;
        }
    }
}
