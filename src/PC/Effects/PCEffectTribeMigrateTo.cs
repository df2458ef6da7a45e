/*
 * Moves a fraction of a tribe's citizens to another tribe found by id in the condition context,
 * then logs the destination and the count. The third value is the fraction as a float and the
 * second is the destination tribe id; a parse or lookup failure stops the effect before anything
 * moves.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeMigrateTo", menuName = "PC/Effects/Tribe/MigrateTo")]
    public class PCEffectTribeMigrateTo : PCEffectTribe
    {
        protected override int RequiredNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!TryParseToFloat(effectDescription.Values[2], out var citizensCountPercentage))
            {
                Debug.LogError($"Could not parse value to float: {effectDescription.Values[2]}");
                return;
            }

            if (!TryParseToInt(effectDescription.Values[1], out var tribeId))
            {
                return;
            }

            var destinationTribe = context.GetTribe(tribeId);
            if (destinationTribe == null)
            {
                Debug.LogError($"Could not get tribe with id: {tribeId}");
                return;
            }

            // A null or empty citizen list skips both the migration and the log.
            if (tribe.Citizens.IsNullOrEmpty() == false)
            {
                var citizens = tribe.Citizens.ToList();
                // The product is truncated and then clamped to the citizen count: 10 citizens at
                // 0.35 gives 3, at 1.5 gives 10, and a negative fraction gives 0.
                var migrateCount = Mathf.Clamp((int)(citizens.Count * citizensCountPercentage), 0, citizens.Count);
                
                tribe.TribeCitizensManager.Migrate(destinationTribe, migrateCount);
                AddLog(destinationTribe, migrateCount);
            }
        }

        /// <summary>
        /// The log names the destination tribe, not the source tribe.
        /// </summary>
        private void AddLog(PCCitizenTribe secondTribe, int citizenCount)
        {
            var logParams = new Dictionary<string, string>()
            {
                ["Tribe"] = secondTribe.GetName(),
                ["Value"] = citizenCount.ToString(),
            };
            
            AddLog(PCGameEventsLogEntry.ELogType.Neutral, logParams);
        }
    }
}
