/*
 * Holds one quest data row as an asset and turns the row's condition and effect strings into
 * description objects. PCQuest reads the resulting lists and FailureEffectsReadOnly and
 * SuccessEffectsReadOnly, so ParseConditions and ParseEffects have to run before those are used.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Conditions;
using PC.Effects;
using PC.Extensions;
using PC.GameEvents;
using UnityEngine;
using IXRANEX;

namespace PC.Quests
{
    [CreateAssetMenu(fileName = "PCQuestAsset", menuName = "PC/Quests/QuestAsset")]
    public class PCQuestAsset : VMAsset<PCDataQuestsTuple>
    {
        [SerializeField]
        public List<PCConditionDescription> StartingConditionDescriptions;
        [SerializeField]
        public List<PCConditionDescription> SuccessConditionDescriptions;
        [SerializeField]
        public List<PCConditionDescription> FailtureConditionDescriptions;

        [SerializeField]
        private List<PCEffectDescription> FailureEffects;
        [SerializeField]
        private List<PCEffectDescription> SuccessEffects;

        public IReadOnlyCollection<PCEffectDescription> SuccessEffectsReadOnly => SuccessEffects;
        public IReadOnlyCollection<PCEffectDescription> FailureEffectsReadOnly => FailureEffects;

        public void ParseConditions()
        {
            ParseConditions(Data.StartingConditions, ref StartingConditionDescriptions);
            ParseConditions(Data.SuccessConditions, ref SuccessConditionDescriptions);
            ParseConditions(Data.FailureConditions, ref FailtureConditionDescriptions);
        }

        /// <summary>
        /// A non-empty string array replaces the list with new descriptions that each carry their
        /// array index, which matches the positional key arrays. An empty array clears an existing
        /// list and leaves a null list null.
        /// </summary>
        private void ParseConditions(string[] conditionStrings, ref List<PCConditionDescription> conditions)
        {
            if (conditionStrings.Length > 0)
            {
                conditions = conditionStrings.Select((condition, i) => new PCConditionDescription(condition, i)).ToList();
                return;
            }

            if (conditions.IsNullOrEmpty() == false)
            {
                conditions.Clear();
            }
        }

        public void ParseEffects()
        {
            ParseEffects(Data.FailureEffects, out FailureEffects);
            ParseEffects(Data.SuccessEffects, out SuccessEffects);
        }

        /// <summary>
        /// Always builds a new list and skips blank or whitespace-only strings. The "where" prefix
        /// is tested on the raw string, and the text after FixDataString goes into the description.
        /// </summary>
        private void ParseEffects(string[] effectStrings, out List<PCEffectDescription> effects)
        {
            effects = new List<PCEffectDescription>();
            foreach (var descriptionString in effectStrings.Where(a => !a.Trim().IsNullOrEmpty()))
            {
                var preformatedString = PCGameEventsManager.FixDataString(descriptionString, this);
                PCEffectDescription e = descriptionString.StartsWith("where")
                    ? new PCEffectConditionalDescription(preformatedString)
                    : new PCEffectDescription(preformatedString);

                effects.Add(e);
            }
        }
    }
}
