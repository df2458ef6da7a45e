/*
 * Translates an id by choosing among those of its term variants whose names embed a condition,
 * written as id_CONDITION_ followed by parts joined with double underscores. Each condition string
 * is parsed into a single PCConditionDescription and checked against the given context. One
 * passing term is picked at random; the plain id is translated when none pass or none exist.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using PC.Conditions;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using Zenject;
using CreateAssetMenuAttribute = UnityEngine.CreateAssetMenuAttribute;
using Debug = UnityEngine.Debug;

namespace PC.Localization
{
    [CreateAssetMenu(fileName = "PCConditionalLocalizationManager", menuName = "PC/Localization/ConditionalLocalizationManager")]
    [JsonIgnoreSerialization]
    public class PCConditionalLocalizationManager : ScriptableObject
    {
        [Inject] private PCConditionManager ConditionManager;
        /// <summary>
        /// The outer separator splits a term name into base and condition halves; the inner one
        /// splits the condition into its parts.
        /// </summary>
        private static readonly string[] ConditionExternalSeparators = new string[] { "_CONDITION_"};
        private static readonly string[] ConditionInternalSeparators = new string[] { "__"};
        

        /// <summary>
        /// Terms with no separator, or with more than one, split into a count other than two and
        /// are skipped. Parameters reach only the final translation and play no part in the
        /// condition checks.
        /// </summary>
        public string GetConditionalTranslation(string id, IConditionContext context, Dictionary<string, string> parameters = null)
        {
            List<string> termsWithConditions = LocalizationManager.GetAllVariantsOfTerm(id);
            List<string> termsWithMatchingCondition = new List<string>();

            foreach (var term in termsWithConditions)
            {
                var splitConditions = term.Split(ConditionExternalSeparators, System.StringSplitOptions.None);
                if (splitConditions.Length == 2)
                {
                    var condition = splitConditions[1];
                    if (CheckTermCondition(condition, context))
                    {
                        termsWithMatchingCondition.Add(term);
                    }
                }
            }

            if (termsWithMatchingCondition.Count > 0)
            {
                id = termsWithMatchingCondition.GetRandomElement();
            }

            id = id.GetTranslationFromId(parameters);
            return id;
        }

        /// <summary>
        /// A condition string that fails to parse counts as not matching, so its term is never
        /// chosen.
        /// </summary>
        private bool CheckTermCondition(string condition, IConditionContext context)
        {
            var conditionDescription = GetConditionDescription(condition);
            if (conditionDescription == null)
            {
                return false;
            }
            return ConditionManager.CheckConditions(new[] { conditionDescription }, "C1", context);
        }

        /// <summary>
        /// Reads the parts left to right: an optional target, an optional integer, the condition
        /// type, and any values up to the first part naming an EOperator. All remaining parts
        /// become the values after it. For "T__2__Cond__a__b__Op__c", where T parses as a target
        /// and Op names an operator, this gives target T, parameter 2, type Cond, before [a, b],
        /// operator Op, after [c].
        /// </summary>
        private PCConditionDescription GetConditionDescription(string conditionString)
        {
            var splitConditions = conditionString.Split(ConditionInternalSeparators, System.StringSplitOptions.None).ToList();
            try
            {
                PCCondition.ETarget conditionDescriptionTarget;
                int conditionDescriptionParameter;
                string conditionDescriptionCondition;
                PCCondition.EOperator conditionDescriptionOperator;
                List<string> valuesBeforeOperations = new List<string>();
                List<string> valuesAfterOperations = new List<string>();

                if (PCCondition.TryParseTarget(splitConditions[0], out conditionDescriptionTarget))
                {
                    splitConditions.RemoveAt(0);
                }

                // int.TryParse sets the parameter to 0 when this part is not a number, and the
                // part then stays in place as the condition type.
                if (int.TryParse(splitConditions[0], out conditionDescriptionParameter))
                {
                    splitConditions.RemoveAt(0);
                }

                conditionDescriptionCondition = splitConditions[0];
                splitConditions.RemoveAt(0);

                while (true)
                {
                    // Checking the names first stops a numeric value such as "3" from being taken
                    // as an operator, which Enum.TryParse alone would accept. If no part names an
                    // operator, indexing the emptied list throws, and the catch below returns
                    // null.
                    if (System.Enum.GetNames(typeof(PCCondition.EOperator)).Contains(splitConditions[0], System.StringComparer.OrdinalIgnoreCase)
                        && System.Enum.TryParse(splitConditions[0], true, out conditionDescriptionOperator))
                    {
                        splitConditions.RemoveAt(0);
                        break;
                    }
                    else
                    {
                        valuesBeforeOperations.Add(splitConditions[0]);
                        splitConditions.RemoveAt(0);
                    }
                }

                foreach (var  splitCondition in splitConditions)
                {
                    valuesAfterOperations.Add(splitCondition);
                }

                return new PCConditionDescription(
                    0,
                    target: conditionDescriptionTarget,
                    targetId: conditionDescriptionParameter,
                    conditionType: conditionDescriptionCondition,
                    newOperator: conditionDescriptionOperator,
                    valuesBeforeOperator: valuesBeforeOperations.ToArray(),
                    valuesAfterOperator: valuesAfterOperations.ToArray(),
                    conditionManager: ConditionManager);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Error in parsing condition string: \"{conditionString}\" in localization key. {ex}");
                return null;
            }
        }
    }
}
