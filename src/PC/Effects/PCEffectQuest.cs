/*
 * Base for effects aimed at quests: it narrows the generic condition context to a quest context
 * and passes the derived effect the quest that context returns.
 */
using PC.Conditions;
using PC.Quests;

namespace PC.Effects
{
    public abstract class PCEffectQuest : PCEffect
    {
        public override PCCondition.ETarget Target => PCCondition.ETarget.Quest;

        /// <summary>
        /// Sealed so every quest effect goes through this cast; a context that is not a quest
        /// context makes the effect do nothing, with no log entry.
        /// </summary>
        protected sealed override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            IConditionQuestContext questContext = context as IConditionQuestContext;

            if (questContext != null)
            {
                Execute(effectDescription, questContext, questContext.GetQuest());
            }
        }

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionQuestContext questContext, PCQuest quest);
    }
}
