/*
 * Editor-filled priority visuals: a dictionary holding a name, icon, color and number for each
 * integer key, plus two standalone priority sprites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "PriorityVisualDefinition", menuName = "PC/VisualDefinitions/PriorityVisualDefinition")]
    public class PCUIPriorityVisualDefinition : SerializedScriptableObject
    {
        [HeaderAttribute("Obsolete ?")]
        [DictionaryDrawerSettings(KeyLabel = "Priority Number", ValueLabel = "Priority Definition")]
        public Dictionary<int, PriorityDefinition> PriorityDefinitions = new Dictionary<int, PriorityDefinition>();
        
        /// <summary>
        /// These three getters index the dictionary directly, so a key absent from the asset throws
        /// KeyNotFoundException.
        /// </summary>
        public PriorityDefinition GetDefinition(int index) => PriorityDefinitions[index];
        public string GetDefinitionName(int index) => PriorityDefinitions[index].GetName();
        public Sprite GetIcon(int index) => PriorityDefinitions[index].GetIcon();
        
        [Serializable]
        public class PriorityDefinition
        {
            [SerializeField] private string Name;
            [SerializeField] private Sprite Icon;
            [SerializeField] private Color Color;
            /// <summary>
            /// Stored apart from the dictionary key, and nothing here keeps the two equal.
            /// </summary>
            [SerializeField] private int PriorityNumber;

            public string GetName() => Name;
            public Sprite GetIcon() => Icon;
            public Color GetColor() => Color;
            public int GetPriorityNumber() => PriorityNumber;
        }
        /// <summary>
        /// Standalone sprites that are read directly, independent of PriorityDefinitions.
        /// </summary>
        [SerializeField] public Sprite VeryHighPriority;
        [SerializeField] public Sprite DefaultPriority;

        
    }
}
