/*
 * Counts idle citizens by summing the idle count of every tribe the citizen manager returns, then
 * compares that total against the number given after the operator. No value is read before the
 * operator.
 */
using System.Linq;
using PC.Citizens;
using Zenject;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasIdlePeople", menuName = "PC/Conditions/City/HasIdlePeople")]
    public class PCConditionCityHasIdlePeople : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            if(TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int requiedNumber))
            {
                int idleCitizensCount = CitizenManager.GetTribes().Sum(tribe => tribe.CitizenCountIdle);
                
                return CompareValues(idleCitizensCount, requiedNumber, conditionDescription, context, PCCondition.EOperator.Undefined);
            }

            // An unparsable required count makes the condition fail rather than compare against a
            // default.
            return false;
        }
    }
}
