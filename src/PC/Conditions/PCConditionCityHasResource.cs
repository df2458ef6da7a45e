/*
 * Tests a named resource's stored amount against an integer required amount. It also supplies the
 * pieces used for display and logging: current value, icon, log name and resource cost. The
 * resource id comes before the operator and the amount after it. Fulfilment tops up the stock
 * through the resource manager's debug add. The check takes its operator from GetProperOperator,
 * which subclasses can override.
 */
using System.Collections.Generic;
using Zenject;
using UnityEngine;
using I2.Loc;
using PC.Extensions;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasResource", menuName = "PC/Conditions/City/HasResource")]
    public class PCConditionCityHasResource : PCConditionCity
    {
        [Inject] private PCResourceManager ResourceManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        public override ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.Allowed;

        protected override bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, PCCondition.EOperator eoperator)
        {
            if(TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceRequiredAmount) 
                && ResourceManager.TryGetResource(conditionDescription.ValuesBeforeOperator[0], out PCResource resource))
            {
                // The shortfall is measured under the caller's operator and added as is. True is
                // returned without rechecking, so success means only that the amount parsed and
                // the resource exists.
                int missingAmount = PCCondition.MissingQuantity(ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]), resourceRequiredAmount, eoperator);
                ResourceManager.AddResourcesForDebugPurpose(resource.GetId(), missingAmount);
                return true;
            }
            
            return false;
        }

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            if(TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int resourceRequiredAmount))
            {
                int resourceAmount = ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]);
                // Unlike the sibling conditions, which pass EOperator.Undefined, this check takes
                // its operator from GetProperOperator. The default there is just the description's
                // operator.
                return CompareValues(resourceAmount, resourceRequiredAmount, conditionDescription, context, GetProperOperator(conditionDescription));
            }
            
            return false;
        }

        public override int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
        {
            return ResourceManager.GetResourceAmount(conditionDescription.ValuesBeforeOperator[0]);
        }

        public override Sprite GetConditionIcon(PCConditionDescription conditionDescription)
        {
            return ResourceManager.GetResourceAssetById(conditionDescription.ValuesBeforeOperator[0]).GetIcon;
        }
        
        public override void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
        {
            PCResource resource = ResourceManager.GetResource(conditionDescription.ValuesBeforeOperator[0]);
            // A missing resource logs an error and adds no "Resource" entry.
            if(resource == null)
            {
                Debug.LogError($"{nameof(PCConditionCityHasResource)}.{nameof(UpdateLogParameters)}: Could not find required resource: {conditionDescription.ValuesBeforeOperator[0]}");
                return;
            }
            parameters.Add("Resource", resource.GetName);
        }

        public override (string, int) GetResourceCost(PCConditionDescription conditionDescription, IConditionContext context)
        {
            // Unlike the check, this uses int.Parse, so a malformed amount throws instead of
            // returning false.
            return (conditionDescription.ValuesBeforeOperator[0], int.Parse(conditionDescription.ValuesAfterOperator[0]));
        }
        
        protected virtual PCCondition.EOperator GetProperOperator(PCConditionDescription conditionDescription) //if player has too much single resource -> it is better to count it as >= for short periods 
        {
            return conditionDescription.Operator;
        }
    }
}
