/*
 * Tests a resource's stock against a required amount: a float ratio after the operator multiplied
 * by the saved or current resource balance count the quest manager supplies for that resource and
 * context. The resource id comes before the operator. Check, required value, autofill and resource
 * cost all compute that product the same way, truncating it with an int cast. Autofill tops up the
 * shortfall through the resource manager's debug add.
 */
using System.Collections.Generic;
using Zenject;
using UnityEngine;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasResourceByAverageBalance", menuName = "PC/Conditions/City/HasResourceByAverageBalance")]
    public class PCConditionCityHasResourceByAverageBalance : PCConditionCity
    {
        [Inject] private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if(TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation)
                && ResourceManager.TryGetResource(conditionDescription.ValuesBeforeOperator[0], out PCResource resource))
            {
                int savedBalanceCount = QuestManager.SavedOrCurrentResourceBalanceCount(context, resource.GetId());
                // The cast truncates toward zero. For example, a ratio of 1.5 with a balance count
                // of 5 gives 7.5, so 7 is required.
                int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * savedBalanceCount));
                int missingAmount = PCCondition.MissingQuantity(ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]), resourceRequiredAmount, eoperator);
                ResourceManager.AddResourcesForDebugPurpose(resource.GetId(), missingAmount);
                // True is returned once parsing and lookup succeed, whether or not the added
                // amount meets the requirement.
                return true;
            }
            
            return false;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            if(TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation)
                && ResourceManager.TryGetResource(conditionDescription.ValuesBeforeOperator[0], out PCResource resource))
            {
                // The check requires the resource to exist, so an unknown id fails here even
                // though GetConditionRequiredValue below still computes a number.
                int savedBalanceCount = QuestManager.SavedOrCurrentResourceBalanceCount(context, resource.GetId());
                int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * savedBalanceCount));
                int resourceAmount = ResourceManager.GetResourceAmount(resource.GetId());
                // The comparison receives EOperator.Undefined, so GetProperOperator plays no part
                // in it.
                return CompareValues(resourceAmount, resourceRequiredAmount, conditionDescription, context, PCCondition.EOperator.Undefined);
            }
            
            return false;
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // The current value is the raw stock, not scaled by the ratio.
            return ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]);
        }

        public override int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // An unparsable ratio reports a required value of 0 instead of failing.
            if(!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                return 0;
            }
            
            // Here the balance count is looked up by the raw id before the operator, not by the
            // resource's GetId, and without an existence check.
            return ((int) (requiredResourcePerPopulation * QuestManager.SavedOrCurrentResourceBalanceCount(context,conditionDescription.ValuesBeforeOperator[0])));
        }

        public override Sprite GetConditionIcon(PCConditionDescription conditionDescription)
        {
            return ResourceManager.GetResourceAssetById(conditionDescription.ValuesBeforeOperator[0]).GetIcon;
        }
        
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            // A missing resource only logs an error and leaves parameters without a "Resource"
            // key.
            if(resource == null)
            {
                Debug.LogError($"{nameof(PCConditionCityHasResourceByPopulation)}.{nameof(UpdateLogParameters)}: Could not find required resource: {conditionDescription.ValuesBeforeOperator[0]}");
                return;
            }
            parameters.Add("Resource", resource.GetName);
        }

        public override (string, int) GetResourceCost(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // An unparsable ratio gives a cost of 0 for the named resource.
            if(!TryParseToFloat(conditionDescription.ValuesAfterOperator[0], out float requiredResourcePerPopulation))
            {
                return (conditionDescription.ValuesBeforeOperator[0], 0);
            }
            
            int savedBalanceCount = QuestManager.SavedOrCurrentResourceBalanceCount(context, conditionDescription.ValuesBeforeOperator[0]);
            int resourceRequiredAmount = ((int)(requiredResourcePerPopulation * savedBalanceCount));
            
            return (conditionDescription.ValuesBeforeOperator[0], resourceRequiredAmount);
        }
        
        protected virtual PCCondition.EOperator GetProperOperator(PCConditionDescription conditionDescription) //if player has too much single resource -> it is better to count it as >= for short periods 
        {
            return conditionDescription.Operator;
        }
    }
}
