/*
 * Holds one condition: target kind, target id, condition type, operator and the value lists on
 * each side of the operator, plus the PCCondition that evaluates them. It can be built from
 * explicit fields, where the condition is looked up through a manager, or parsed from a raw text
 * line. The text is first normalized by FixDataString, which spaces out operators, collapses
 * whitespace and removes spaces next to dots. The part before the first dot gives the target and
 * an optional id, and the rest goes to PCCondition.SetupConditionalDescription. Every query method
 * forwards to the resolved condition, passing this description. When no condition was resolved,
 * each returns a neutral default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Actors;
using PC.Citizens;
using TMPro;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions
{
    [Serializable]
    [JsonIgnoreSerialization]
    public class PCConditionDescription : IConditionalDescription
    {
        public const string HasBuildingConditionTypeId = "has_building";

        [field: SerializeField]
        public string Id { get; private set; }

        [SerializeField]
        private PCCondition.ETarget _Target;

        [SerializeField]
        private int _TargetId;

        [field: SerializeField]
        public string ConditionType { get; private set; }

        public void SetConditionType(string conditionType)
        {
            ConditionType = conditionType;
        }

        public PCCondition.ETarget Target => _Target;

        public int TargetId => _TargetId;

        [field: SerializeField]
        public string[] ValuesBeforeOperator { get; private set; }

        public void SetValuesBeforeOperator(string[] valuesBeforeOperator)
        {
            ValuesBeforeOperator = valuesBeforeOperator;
        }

        [field: SerializeField]
        public PCCondition.EOperator Operator { get; private set; }

        public void SetOperator(PCCondition.EOperator newOperator)
        {
            Operator = newOperator;
        }

        [field: SerializeField]
        public string[] ValuesAfterOperator { get; private set; }

        public void SetValuesAfterOperator(string[] valuesAfterOperator)
        {
            ValuesAfterOperator = valuesAfterOperator;
        }

        [SerializeField]
        private PCCondition _Condition;

        public PCCondition Condition => _Condition;

        public PCConditionDescription(int index, PCCondition.ETarget target, int targetId, string conditionType,
            PCCondition.EOperator newOperator, string[] valuesBeforeOperator, string[] valuesAfterOperator, PCConditionManager conditionManager)
        {
            // Ids are 1-based, so index 0 gives "C1".
            Id = "C" + (index + 1).ToString();
            _Target = target;
            _TargetId = targetId;
            ConditionType = conditionType;
            Operator = newOperator;
            ValuesBeforeOperator = valuesBeforeOperator;
            ValuesAfterOperator = valuesAfterOperator;

            // Condition is resolved from the target kind and type string. If nothing matches, the
            // later query methods fall back to their defaults.
            conditionManager.TryGetCondition(_Target, ConditionType, out _Condition);
        }

        public PCConditionDescription(string rawCondition, int index)
        {
            Id = "C" + (index + 1).ToString();
            // For a line shaped like "X 2.rest.of.text", the first segment is "X 2" and the
            // remaining segments are joined back into "rest.of.text". Dots after the first one
            // survive.
            var rawParams = FixDataString(rawCondition).Split('.').ToList();

            // Split always returns at least one element, so index 0 is safe even for an empty
            // string.
            var targetParams = rawParams[0].Split(' ');
            rawParams.RemoveAt(0);
            string conditionString = string.Join(".", rawParams);

            if (!PCCondition.TryParseTarget(targetParams[0], out _Target))
            {
                Debug.LogError("Unknown Condition Target in " + $"[{rawCondition}]");
                // An early return leaves the condition unresolved, so CheckCondition on this
                // description returns false.
                return;
            }

            // The id is optional. Without a second token, _TargetId stays 0.
            if (targetParams.Length > 1
                 && !int.TryParse(targetParams[1], out _TargetId))
            {
                Debug.LogError("Wrong Int Value (" + targetParams[1] + ") Format in " + Id);
                return;
            }

            PCCondition.SetupConditionalDescription(conditionString, this);
        }

        public string FixDataString(string sourceDataString)
        {
            string fixedString = "";
            if (!string.IsNullOrEmpty(sourceDataString))
            {
                fixedString = sourceDataString;
                char prevSymbol = '\0'; //Start of string ('\0')

                // The order matters. Inserting spaces can create double spaces, which
                // RemoveWhitespaces collapses next, and RemoveSpacesAroundDot expects single
                // spaces.
                fixedString = AddSpacesAroundOperators(fixedString, prevSymbol);
                fixedString = RemoveWhitespaces(fixedString);
                fixedString = RemoveSpacesAroundDot(fixedString, prevSymbol);

                // Any change made by normalization is logged as an error with the before and after
                // text, even though parsing goes on with the fixed string.
                if (!fixedString.Equals(sourceDataString))
                {
                    Debug.LogError($"FixDataString: [{sourceDataString}]\n" +
                                   $"to:                       [{fixedString}]");
                }
            }
            return fixedString;
        }

        private string AddSpacesAroundOperators(string originalString, char previousSymbol)
        {
            // The first character is never examined.
            for (int i = 1; i < originalString.Length; i++)
            {
                // A space inserted at i is skipped over by i++, so the next iteration compares
                // against that space and never inserts a second one. For "A>=3" this gives "A >=3"
                // and then "A >= 3".
                if (originalString[i] != ' ' && previousSymbol != ' ') //Skip whitespaces
                {
                    bool isCurrentOperator = "!<>=".Contains(originalString[i]);
                    bool isPreviousOperator = "!<>=".Contains(previousSymbol);

                    if (isCurrentOperator != isPreviousOperator) //We are switched between operator and words
                    {
                        originalString = originalString.Insert(i, " ");
                        i++;
                    }
                }
                previousSymbol = originalString[i];
            }

            return originalString;
        }

        private string RemoveWhitespaces(string originalString)
        {
            // Runs of any whitespace, including tabs and newlines, become one space, and spaces at
            // both ends are trimmed.
            return System.Text.RegularExpressions.Regex.Replace(originalString, @"\s+", " ").Trim(' ');
        }

        private string RemoveSpacesAroundDot(string originalString, char previousSymbol)
        {
            // The bound is re-evaluated after each removal. For "A . B", the space before the dot
            // is removed first, then the space after it, giving "A.B".
            for (int i = 1; i < originalString.Length - 1; i++)
            {
                //Check if previous symboll is dot and remove space
                if ((previousSymbol == '.' && originalString[i] == ' ')
                //Check if next symboll is dot and remove space
                    || (originalString[i] == ' ' && originalString[i + 1] == '.'))
                {
                    originalString = originalString.Remove(i, 1);
                    // The step back makes previousSymbol pick up the character before the removed
                    // space, and the character that shifted into position i is examined on the
                    // next pass.
                    i--;
                }
                previousSymbol = originalString[i];
            }

            return originalString;
        }

        /// <summary>
        /// Missing condition means not satisfied.
        /// </summary>
        public bool CheckCondition(IConditionContext context)
            => Condition != null && Condition.TryToCheckCondition(this, context);

        /// <summary>
        /// GetProgress and GetRequiredValue both return 0 when no condition is resolved.
        /// </summary>
        public int GetProgress(IConditionContext context)
            => Condition ? Condition.GetConditionCurrentValue(this, context) : 0;

        public int GetRequiredValue(IConditionContext context)
            => Condition ? Condition.GetConditionRequiredValue(this, context) : 0;

        public Sprite GetIcon()
            => Condition ? Condition.GetConditionIcon(this) : null;

        public bool FullfillCondition(IConditionContext context)
            => Condition != null && Condition.TryFullfillCondition(this, context);
        public bool UnfullfillCondition(IConditionContext context)
            => Condition != null && Condition.TryUnfullfillCondition(this, context);

        public string GetLog(IConditionContext context)
        {
            if (Condition == null)
                return "--Condition is null--";
            else
                return Condition.GetLog(this, context);
        }

        public bool AdditionalIdExist(PCCondition.ETarget target)
            => Condition != null && Condition.AdditionalIdExist(target);

        /// <summary>
        /// With no condition, id is set to -1 and the method returns false.
        /// </summary>
        public bool TryGetAdditionalId(PCCondition.ETarget target, out int id)
        {
            if (Condition != null)
                return Condition.TryGetAdditionalId(this, target, out id);
            else
            {
                id = -1;
                return false;
            }
        }

        /// <summary>
        /// The fallback cost is (null, 0).
        /// </summary>
        public (string, int) GetResourceCost(IConditionContext context)
            => Condition != null ? Condition.GetResourceCost(this, context) : (null, 0);

        public int GetInfluenceCost(IConditionContext context)
            => Condition != null ? Condition.GetInfluenceCost(this, context) : 0;
    }
}
