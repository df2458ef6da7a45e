/*
 * Takes no values on either side of the operator. Each check logs a warning and returns true, so
 * anything gated on this condition passes.
 */
namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasLowEfficiency", menuName = "PC/Conditions/City/HasLowEfficiency")]
    public class PCConditionCityHasLowEfficiency : PCConditionCity
    {
        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 0;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            UnityEngine.Debug.LogWarning("TODO - implementation of LowEfficiency condition");
            return true;
        }
    }
}
