/*
 * Shared base that sets one need to a fixed value on a random subset of a tribe's citizens. Values
 * are the need id, the integer need value and a count spec that the subclass turns into a number
 * of citizens. The base shuffles a copy of the citizen list, sets the need on the first that many
 * and writes a Neutral log.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectTribeSetNeedValueBase : PCEffectTribe
    {
        /// <summary>
        /// Injected; it is used only to turn a need id into a display name for the log.
        /// </summary>
        [Inject]
        private PCCitizenNeedsDataManager NeedsDataManager;

        protected abstract int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount);

        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!TryParseToInt(effectDescription.Values[1], out var needValue))
            {
                return;
            }

            var needId = effectDescription.Values[0];
            
            if (tribe.Citizens.IsNullOrEmpty() == false)
            {
                var citizens = tribe.Citizens.ToList();
                var countOfCitizensToSet = GetNumberOfCitizensToSet(effectDescription, citizens.Count);

                citizens.Shuffle();

                // The callback indexes the shuffled list by i, so the count from the subclass must
                // not exceed the list size.
                countOfCitizensToSet.Times((i) =>
                {
                    citizens[i].SetNeed(needId, needValue);
                });
                AddLog(tribe, needId);
            }
        }

        private void AddLog(PCCitizenTribe tribe, string needId)
        {
            var needName = NeedsDataManager.GetNeedName(needId);
            // A null or empty name falls back to the raw need id.
            if (needName.IsNullOrEmpty())
            {
                needName = needId;
            }

            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Need"] = needName,
            };
            AddLog(PCGameEventsLogEntry.ELogType.Neutral, logParams);
        }
    }
}
