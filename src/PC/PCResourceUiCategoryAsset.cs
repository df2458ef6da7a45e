/*
 * Resource UI category asset that adds a sprite to its resource categories data row, and is
 * creatable from the editor menu.
 */
using IXRANEX;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCResourceUiCategoryAsset", menuName = "PC/ResourceUiCategoryAsset")]
    public class PCResourceUiCategoryAsset : VMAsset<ResourceCategoriesData>
    {
        [SerializeField]
        public Sprite Sprite;
    }
}
