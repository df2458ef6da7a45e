/*
 * Content unit asset that turns its data's raw condition strings into condition descriptions, each
 * tagged with its index in the array, and exposes them read-only.
 */
using System.Collections.Generic;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.ContentUnit
{
    [CreateAssetMenu(fileName = "PCContentUnit", menuName = "PC/ContentUnit/PCContentUnitAsset")]
    public class PCContentUnitAsset: VMAsset<PCDataContentUnitTuple>
    {
        [SerializeField] 
        private List<PCConditionDescription> ConditionDescriptions;
        
        /// <summary>
        /// Returns the same list typed as read-only, not a copy.
        /// </summary>
        public IReadOnlyCollection<PCConditionDescription> ConditionDescriptionsReadOnly => ConditionDescriptions;
        
        public void ParseConditions()
        {
            // Until this runs, the list holds whatever was serialized; each call replaces it
            // wholesale.
            ConditionDescriptions = parseConditions(Data.Conditions);
        }

        
        private List<PCConditionDescription> parseConditions(string[] conditions)
        {
            List<PCConditionDescription> tmp = new List<PCConditionDescription>();
            
            for (int i = 0; i < conditions.Length; i++)
            {
                tmp.Add(new PCConditionDescription(conditions[i], i));
            }

            return tmp;
        }
    }
    
}
