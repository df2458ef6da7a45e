/*
 * Base for scavenger conditions. The target is fixed to Scavenger, and each check is given the
 * current module event initializer from the derelict modules state as its executor.
 */
using PC.Buildings;
using PC.Logistics;
using UnityEngine;
using Zenject;

namespace PC.Conditions
{
	public abstract class PCConditionScavenger : PCCondition
	{
		[Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;

		public sealed override ETarget Target => ETarget.Scavenger;

		protected abstract bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context,
			PCLogisticRequestExecutor executor);

		protected override bool CheckCondition(PCConditionDescription conditionDescription,
			IConditionContext context)
		{
			return CheckCondition(conditionDescription, context,
				DerelictModulesDataManager.GetState().CurrentModuleEventInitializer);
		}
	}
}
