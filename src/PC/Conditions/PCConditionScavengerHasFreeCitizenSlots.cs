/*
 * Decides whether a logistic request executor can take on more travelers. It follows the
 * executor's base to the building that provides its workforce. If that building can reach global
 * storage, the check passes at once. Otherwise the building's active function must be a stock
 * provider whose stock module can gather more travelers.
 */
using PC.Logistics;
using UnityEngine;

namespace PC.Conditions {
	[CreateAssetMenu(fileName = "ConditionScavengerHasFreeCitizenSlots", menuName = "PC/Conditions/Scavenger/HasFreeCitizenSlots")]
	public class PCConditionScavengerHasFreeCitizenSlots : PCConditionScavenger {

		protected override int RequiredNumberOfValuesBeforeOperator { get { return 0; } }
		protected override int RequiredNumberOfValuesAfterOperator { get { return 0; } }

		protected override bool CheckCondition( PCConditionDescription conditionDescription, IConditionContext context, PCLogisticRequestExecutor executor ) {

			if ( executor == null || executor.ExecutorBase == null )
				return false;

			PCBuildingInstance executorBuilding = executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;

			if ( executorBuilding == null )
                return false;

			if ( executorBuilding.HasAccessToGlobalStorage )
                return true;

			if ( executorBuilding.ActiveFunction is not IPCBuildingFunctionModuleStockProvider stockProvider )
				return false;

			// Only the yes/no answer is used; the free slot count is thrown away.
			return stockProvider.StockModule.CanGatherMoreTravelers( out int freeSlots );
		}

	}
}
