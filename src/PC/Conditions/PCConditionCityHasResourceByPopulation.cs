/*
 * Tests a resource's stock against a required amount: a float per-population ratio after the
 * operator multiplied by the city population count the quest manager returns for the context. The
 * resource id comes before the operator. Check, autofill and resource cost truncate that product
 * with an int cast, while the displayed required value rounds it with Convert.ToInt32, so the two
 * can differ by one. Logging uses an id built from Target and ConditionType, and the computed cost
 * is included under "Value".
 */
using System.Collections.Generic;
using Zenject;
using UnityEngine;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasResourceByPopulation", menuName = "PC/Conditions/City/HasResourceByPopulation")]
    public class PCConditionCityHasResourceByPopulation : PCConditionCity
    {
        [Inject] private PCResourceManager ResourceManager;

        /// <summary>
        /// The log id ignores the description, so every use of this condition shares one key built
        /// from Target and ConditionType.
        /// </summary>
        protected override string GetLogId(PCConditionDescription conditionDescription) => string.Format("EventsConditionsAndEffects/Condition_{0}_{1}", Target, ConditionType);

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if(PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation)
                && ResourceManager.TryGetResource(conditionDescription.ValuesBeforeOperator[0], out PCResource resource))
            {
                 int populationCount = QuestManager.SavedOrCurrentCityPopulationCount(context);
                 // For example, a ratio of 0.5 with a population of 7 gives 3.5, truncated to 3.
                 int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * populationCount));
                 int missingAmount = PCCondition.MissingQuantity(ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]), resourceRequiredAmount, eoperator);
                 ResourceManager.AddResourcesForDebugPurpose(resource.GetId(), missingAmount);
                // Returns true after the top-up, whether or not the stock now satisfies the
                // operator.
                return true;
            }
            
            return false;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            // Unlike autofill, the check does not look the resource up first; the amount is read
            // directly by id.
            if(PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                int populationCount = QuestManager.SavedOrCurrentCityPopulationCount(context);
                int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * populationCount));
                int resourceAmount = ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]);
                return CompareValues(resourceAmount, resourceRequiredAmount, conditionDescription, context, PCCondition.EOperator.Undefined);
            }
            
            return false;
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The current value is the raw stock, not scaled by population.
            return ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]);
        }

        public override int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if(!PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                return 0;
            }
            
            // Convert.ToInt32 rounds to the nearest integer, with ties going to even. So 0.5 × 7 =
            // 3.5 becomes 4 here, while GetResourceCost yields 3.
            return System.Convert.ToInt32(requiredResourcePerPopulation * QuestManager.SavedOrCurrentCityPopulationCount(context));
        }

        public override Sprite GetConditionIcon(PCConditionDescription conditionDescription)
        {
            return ResourceManager.GetResourceAssetById(conditionDescription.ValuesBeforeOperator[0]).GetIcon;
        }
        
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            // A missing resource is logged, but unlike the sibling conditions the method
            // continues, so "Value" is still added.
            if(resource == null)
            {
                Debug.LogError($"{nameof(PCConditionCityHasResourceByPopulation)}.{nameof(UpdateLogParameters)}: Could not find required resource: {conditionDescription.ValuesBeforeOperator[0]}");
            }
            else
            {
                parameters.Add("Resource", resource.GetName);
            }
            // The value comes from GetResourceCost, so it is the truncated amount, or 0 when the
            // ratio does not parse. Add throws if "Value" already exists.
            parameters.Add("Value", GetResourceCost(conditionDescription, context).Item2.ToString());
        }

        public override (string, int) GetResourceCost(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // An unparsable ratio yields a zero cost rather than an error.
            if(!PCCondition.TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                return (conditionDescription.ValuesBeforeOperator[0], 0);
            }
            
            int populationCount = QuestManager.SavedOrCurrentCityPopulationCount(context);
            int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * populationCount));
            
            return (conditionDescription.ValuesBeforeOperator[0], resourceRequiredAmount);
        }

        protected virtual PCCondition.EOperator GetProperOperator(PCConditionDescription conditionDescription) //if player has too much single resource -> it is better to count it as >= for short periods 
        {
            return conditionDescription.Operator;
        }
    }
}
