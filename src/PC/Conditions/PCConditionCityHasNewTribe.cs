/*
 * True when some tribe in the citizen manager has the asset id given after the operator and its
 * citizens manager reports that it has arrived. The operator and the comparison helpers play no
 * part; the result is returned directly.
 */
using Zenject;
using PC.Citizens;

namespace PC.Conditions
{
    [UnityEngine.CreateAssetMenu(fileName = "ConditionCityHasNewTribe", menuName = "PC/Conditions/City/HasNewTribe")]
    public class PCConditionCityHasNewTribe : PCConditionCity
    {
        [Inject] private PCCitizenManager CitizenManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context) 
        {
            return CitizenManager.GetTribes().Exists(tribe => tribe.GetAssetId() == conditionDescription.ValuesAfterOperator[0] && tribe.TribeCitizensManager.DidArrive);
        }
    }
}
