/*
 * Shared logic for giving a status to a tribe. The values are the status ID, a count that each
 * subclass reads in its own way, and an optional duration in ticks.
 */
using System.Linq;
using System.Collections.Generic;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using UnityEngine;
using PC.GameEvents;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectTribeAddStatusBase : PCEffectTribe
    {
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        protected abstract int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount);

        protected override int RequiredNumberOfValues => 1;

        protected override int MaxAllowedNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            List<PCCitizen> citizens;

            // durationInTicks stays -1 when there is no third value; a third value that is not an
            // integer aborts the effect before anything changes.
            bool hasDurationInTicks = effectDescription.Values.Count > 2;
            int durationInTicks = -1;
            if (hasDurationInTicks && !TryParseToInt(effectDescription.Values[2], out durationInTicks))
            {
                Debug.LogError("Could not parse value to int: " + effectDescription.Values[2]);
                return;
            }

            string statusId = effectDescription.Values[0];
            // A tribe with no citizens gets nothing and no log entry.
            if (!tribe.Citizens.IsNullOrEmpty())
            {
                int citizensToAddCount = 0;

                // A tribe-wide status is added once to the tribe, so the subclass count is ignored
                // and the log reports every citizen.
                if (NeedsDataManager.GetStatusInstanceByID(statusId).IsTribeWide)
                {
                    citizensToAddCount = tribe.Citizens.Count;
                    tribe.TribeStatusManager.AddTribeStatus(statusId, durationInTicks,sourceEvent: context as PCGameEventInstance);
                }
                else
                {
                    citizens = tribe.Citizens.ToList();
                    citizensToAddCount = GetNumberOfCitizensToAddStatus(effectDescription, citizens.Count);
                    // Shuffling a copy picks a random subset: the first citizensToAddCount entries
                    // of the shuffled list get the status, so the count must not exceed the list
                    // length.
                    citizens.Shuffle();

                    // Without a third value, the overload without a duration is called rather than
                    // passing -1.
                    if (hasDurationInTicks)
                    {
                        citizensToAddCount.Times(i => citizens[i].AddStatus(statusId, durationInTicks));
                    }
                    else
                    {
                        citizensToAddCount.Times(i => citizens[i].AddStatus(statusId));
                    }
                }

                AddStatusLog(NeedsDataManager, tribe, citizensToAddCount, statusId);
            }
        }
    }
}
