/*
 * Compares the integer after the operator with the number of buildings that receive distributed
 * energy, summed over all electricity grids. A value that cannot be parsed logs an error and
 * returns false.
 */
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
    /// <summary>
    /// Summary of produced energy
    /// </summary>
    [CreateAssetMenu(fileName = "ConditionCityElectricProduction",
        menuName = "PC/Conditions/City/ElectricProduction")]
    public class PCConditionCityElectricProduction : PCConditionCity
    {
        [Inject] private IGameManager GameManager;

        protected override int RequiredNumberOfValuesBeforeOperator => 0;
        protected override int RequiredNumberOfValuesAfterOperator => 1;

        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (TryParseToInt(conditionDescription.ValuesAfterOperator[0], out var value))
            {
                // Adds up the per-grid counts; for example, grids with 3 and 5 powered buildings
                // give 8, and no grids gives 0.
                int currentValue = GameManager.ElectricityGridsManager.ElectricityGrids.Sum(g => g.CountOfBuildingsWithDistributedEnergy);
                return CompareValues(currentValue, value, conditionDescription, context, PCCondition.EOperator.Undefined);
            }
            else
            {
                Debug.LogError("Electricity users count should be int");
            }

            return false;
        }
    }
}
