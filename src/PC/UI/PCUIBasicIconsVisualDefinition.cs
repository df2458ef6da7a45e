/*
 * Editor-filled set of shared UI sprites, a road deconstruction color, and phase icons looked up
 * by phase name.
 */
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "BasicIconsVisualDefinition", menuName = "PC/VisualDefinitions/BasicIconsVisualDefinition")]
    public class PCUIBasicIconsVisualDefinition : SerializedScriptableObject
    {
        public Sprite UpArrow;
        public Sprite DownArrow;
        public Sprite PlayIcon;
        public Sprite PauseIcon;
        public Sprite RoadDeconstructionIcon;
        public Color RoadDeconstructionColor;
        private Sprite NullIcon;
        /// <summary>
        /// icon == true uses Unity's object-to-bool conversion, so a null or destroyed sprite falls
        /// back to NullIcon.
        /// </summary>
        public Sprite GetIcon(Sprite icon) => icon == true ? icon : NullIcon;
        
        [DictionaryDrawerSettings(KeyLabel = "Phase Name", ValueLabel = "Phase Icon")]
        public Dictionary<string,Sprite> PhaseIconByPhaseNameDictionary = new Dictionary<string, Sprite>();
    }
}
