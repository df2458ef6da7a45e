/*
 * Sets a tribe's citizen count to an exact number from an event and moves any newly created
 * citizens into the first cluster. The values are the tribe id and the target count.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCitySetCitizensOfTribe", menuName = "PC/Effects/City/SetCitizensOfTribe")]
	public class PCEffectCitySetCitizensOfTribe : PCEffectCity
    {
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCClusterManager ClusterManager;

		protected override int RequiredNumberOfValues => 2;

		protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
		{
            string targetTribeId = effectDescription.Values[0];
            string requiredCitizensCount = effectDescription.Values[1];

            PCCitizenTribe tribe = CitizenManager.GetTribes().Find(tribe => tribe.GetId() == targetTribeId);
            if (tribe == null)
            {
                Debug.LogError($"Could not find tribe with Id: {targetTribeId}");
                return;
            }

            // An unparsable count returns, and this method logs no error for it.
            if (!TryParseToInt(requiredCitizensCount, out int value))
            {
                return;
            }

            IEnumerable<PCCitizen> newCitizens = tribe.TribeCitizensManager.SetCitizenCountTo(value, out _, false, false);
            // Only the citizens returned as new are added, tagged with the source name Event; if
            // there are no clusters, the null-conditional skips the add.
            if (newCitizens.Any())
            {
                ClusterManager.GetState().Clusters.FirstOrDefault()?.ClusterCitizenManager.AddCitizens(newCitizens,
                    sourceName: "Event");
            }
        }
	}
}
