/*
 * Base for conditions on tribes. The context is cast to a tribe context before subclasses see it.
 * When the cast fails, the check is false, the log parameters are left unchanged, and finding
 * fulfilling targets is left to the base class. For conditional effects, subclasses supply a
 * predicate, and the active tribes that pass it are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Effects;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Conditions
{
	public abstract class PCConditionTribe : PCCondition
	{
		[Inject] protected PCCitizenManager CitizenManager;

		public override ETarget Target => ETarget.Tribe;

		protected abstract bool CheckStandardCondition(PCConditionDescription conditionDescription,
			IConditionTribeContext tribeContext);

		protected abstract Func<PCCitizenTribe, bool> GetConditionalEffectCheck(
			PCEffectConditionalDescription effectConditionalDescription,
			IConditionTribeContext tribeContext);

		public override void UpdateLogParameters(PCConditionDescription conditionDescription,
			IConditionContext context, Dictionary<string, string> parameters)
		{
			if (TryCastToTribeContext(context, out var tribeContext))
			{
				// The Unity truth test skips tribes that are null or destroyed. Add throws if a
				// "Tribe" entry is already present.
				if (tribeContext.GetTribe(conditionDescription.TargetId))
				{
					parameters.Add("Tribe", tribeContext.GetTribe(conditionDescription.TargetId).GetName());
				}
			}
		}

		public sealed override List<VMSerializableScriptableObject> GetFulfillingTargets(
			PCEffectConditionalDescription effectConditionalDescription, IConditionContext context)
		{
			if (TryCastToTribeContext(context, out var tribeContext))
			{
				var check = GetConditionalEffectCheck(effectConditionalDescription, tribeContext);
				// If the description has the wrong number of values, no tribe passes and the list
				// is empty.
				return CitizenManager.GetActiveTribes().Where(
					tribe => IsCorrectNumberOfValues(effectConditionalDescription) && check(tribe)
				).Cast<VMSerializableScriptableObject>().ToList();
			}

			return base.GetFulfillingTargets(effectConditionalDescription, context);
		}

		protected sealed override bool CheckCondition(PCConditionDescription conditionDescription,
			IConditionContext context)
		{
			if (TryCastToTribeContext(context, out var tribeContext))
			{
				return CheckStandardCondition(conditionDescription, tribeContext);
			}

			return false;
		}
	}
}
