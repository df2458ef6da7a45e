/*
 * Exiles the larger of two requested counts from the city, one taken from a fraction of all
 * citizens and one given directly, then logs the number exiled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCityExileCitizens", menuName = "PC/Effects/City/ExileCitizens")]
	public class PCEffectCityExileCitizens : PCEffectCity
	{
		[Inject] private Citizens.PCCitizenManager CitizenManager;

		
		protected override int RequiredNumberOfValues => 2;

		
		protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
		{
			if (!TryParseToFloat(effectDescription.Values[0], out float percentage))
			{
				Debug.LogError("PCEffectCityExileCitizens: incorrect float paramater format");
			}
			// The first value is a fraction, not a percent: 0.5 with 25 citizens gives 12.5, which
			// Convert.ToInt32 rounds to the even integer 12.
			int countByPercentage = Convert.ToInt32(percentage * CitizenManager.GetAllCitizens().Count());

			if (!TryParseToInt(effectDescription.Values[1], out int countByParam))
			{
				Debug.LogError("PCEffectCityExileCitizens: incorrect int paramater format");
			}

			// Whichever rule asks for more wins, so 12 from the fraction and 20 from the parameter
			// exile 20 citizens.
			int numberOfCitizens = Math.Max(countByPercentage, countByParam);
			CitizenManager.GetState().ExileCitizens(numberOfCitizens);
			
			AddLog(numberOfCitizens);
		}


		private void AddLog(int valueToAdd)
		{
			Dictionary<string, string> colorsToInject = new(){{"Value", valueToAdd.ToString()}};
			
			AddLog(GetEffectValueProfit(valueToAdd), colorsToInject);
		}
	}
}
