/*
 * Base for conditions on quests. The target is fixed to Quest, and both the check and the current
 * value reach subclasses only after the context is cast to a quest context, together with the
 * quest that context returns.
 */
using System.Linq;
using UnityEngine;
using PC.Citizens;
using PC.Comments;
using PC.Logistics;
using PC.Quests;
using IXRANEX;
using Zenject;

namespace PC.Conditions
{
	public abstract class PCConditionQuestingTarget : PCCondition
	{
		public sealed override ETarget Target => ETarget.Quest;

		/// <summary>
		/// Subclass hooks. The quest argument is whatever GetQuest returns and need not be the
		/// context object itself.
		/// </summary>
		protected abstract bool CheckCondition(PCConditionDescription conditionDescription,
			IConditionQuestContext questContext, PCQuest quest);

		protected abstract int GetConditionCurrentValue(PCConditionDescription conditionDescription,
			IConditionQuestContext questContext, PCQuest quest);

		protected sealed override bool CheckCondition(PCConditionDescription conditionDescription,
			IConditionContext context)
		{
			// A context that is not a quest context fails the check, and GetConditionCurrentValue
			// returns 0 for it.
			if (TryCastToQuestContext(context, out var questContext))
			{
				return CheckCondition(conditionDescription, questContext, questContext.GetQuest());
			}

			return false;
		}

		public sealed override int GetConditionCurrentValue(PCConditionDescription conditionDescription,
			IConditionContext context)
		{
			if (!TryCastToQuestContext(context, out var questContext))
			{
				return 0;
			}

			return GetConditionCurrentValue(conditionDescription, questContext, questContext.GetQuest());
		}

		/// <summary>
		/// Logs an error naming the context whenever the cast fails, so every mismatched call is
		/// reported.
		/// </summary>
		private bool TryCastToQuestContext(IConditionContext context, out IConditionQuestContext questContext)
		{
			questContext = context as IConditionQuestContext;
			if (questContext == null)
			{
				Debug.LogError(
					$"{nameof(PCConditionQuestingTarget)}.{nameof(TryCastToQuestContext)}: {nameof(questContext)} is null - cast from {context}");
				return false;
			}

			return true;
		}
	}
}
