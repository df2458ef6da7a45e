/*
 * Editor-filled sprites for citizen slot states and sick citizens, with no logic; each field stays
 * null until it is assigned in the asset.
 */
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "CitizenIconsVisualDefinition ", menuName = "PC/VisualDefinitions/CitizenIconsVisualDefinition")]
    public class PCUICitizenIconsVisualDefinition : SerializedScriptableObject
    {
        public Sprite NormalSlotIcon;
        public Sprite LockSlotIcon;
        public Sprite SickCitizenIcon;
        public Sprite UnlockSlotIcon;
        public Sprite LockedSlotIcon;
        public Sprite EmptySlotIcon;
    }
}
