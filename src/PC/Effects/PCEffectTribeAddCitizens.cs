/*
 * Changes a tribe's citizen count by the first value. A non-negative amount creates citizens and
 * places them in the cluster chosen as best to house them; a negative amount logs an error and
 * lowers the count instead. An unparsable value returns before any change or log entry.
 */
using PC.Citizens;
using PC.Conditions;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectTribeAddCitizens", menuName = "PC/Effects/Tribe/AddCitizens")]
    public class PCEffectTribeAddCitizens : PCEffectTribe
    {
        [Inject] private PCClusterManager ClusterManager;

        protected override int RequiredNumberOfValues => 1;

        protected override void Execute(PCEffectDescription effectDescription, IConditionTribeContext context, PCCitizenTribe tribe)
        {
            if (!TryParseToInt(effectDescription.Values[0], out int valueToAdd))
            {
                return;
            }

            if (valueToAdd > -1)
            {
                var addedCitizens = tribe.TribeCitizensManager.AddCitizens(valueToAdd);
                var bestCluster = this.ClusterManager.GetBestClusterToAccommodate();
                // With no suitable cluster, the new citizens are created but are not added to any
                // cluster.
                if (bestCluster != null)
                {
                    bestCluster.ClusterCitizenManager.AddCitizens(addedCitizens, "Event");
                }
            }
            else
            {
                Debug.LogError($"Value zero or negative has no sense at Add_Citizens effect. int: {valueToAdd}. Use 'Kill' effect instead of 'Add' in such a case.");
                // A negative change is applied as a target count: a tribe of 10 given -3 is set to
                // 7.
                tribe.TribeCitizensManager.SetCitizenCountTo(tribe.Citizens.Count + valueToAdd, out int _);
            }

            this.AddLog(tribe, valueToAdd);
        }

        private void AddLog(PCCitizenTribe tribe, int addedCitizens)
        {
            Dictionary<string, string> values = new Dictionary<string, string>()
            {
                ["Tribe"] = tribe.GetName(),
                ["Value"] = addedCitizens.ToString()
            };

            AddLog(GetEffectValueProfit(addedCitizens, true), values);
        }
    }
}
