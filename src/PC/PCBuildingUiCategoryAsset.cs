/*
 * Building UI category asset that holds a sprite and a selection sound cue, and exposes its data
 * row's ID, UI index and a logistics flag.
 */
using Junkhive.Audio;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [CreateAssetMenu(fileName = "PCBuildingUiCategoryAsset", menuName = "PC/BuildingUiCategoryAsset")]
    public class PCBuildingUiCategoryAsset : VMAsset<PCDataBuildingCategoriesTuple>
    {
        [SerializeField]
        public Sprite Sprite;
        [SerializeField]
        public JHSoundCue BuildingSelectionSoundCue;

        public string Id => Data.ID;
        /// <summary>
        /// This is true only when the row ID is exactly "Logistics", and the comparison is
        /// case-sensitive.
        /// </summary>
        public bool IsLogistic => Data.ID == "Logistics";
        public int UiIndex => Data.UICategoryIndex;
    }
}
