/*
 * Tech tree category asset holding an icon, background and foreground sprite and a color; the
 * backing fields are serialized for editing, while other code can only read them.
 */
using UnityEngine;
using IXRANEX;

namespace PC.TechTree
{
    [CreateAssetMenu(fileName = "PCTechTreeCategory",menuName = "PC/TechTree/CategoryAsset")]
   
    public class PCTechTreeCategoryAsset : VMAsset<PCDataTechTreeCategoriesTuple>
    {
        [field: SerializeField]
        public Sprite Icon { get; private set; }
        
        [field: SerializeField]
        public Sprite Background { get; private set; }
        
        [field: SerializeField]
        public Sprite Foreground { get; private set; }
        
        
        [field: SerializeField]
        public Color CategoryColor { get; private set; }
    }
}
