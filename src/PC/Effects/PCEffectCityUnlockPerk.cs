/*
 * Unlocks the tech tree perk named by the single value and logs its unlocked content;
 * IsUnlockElectricity lets other code test whether a description targets the electricity node.
 */
using System.Collections.Generic;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using PC.TechTree;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCityUnlockPerk", menuName = "PC/Effects/City/UnlockPerk")]
	public class PCEffectCityUnlockPerk : PCEffectCity
	{
		[Inject] private PCBuildingManager BuildingManager;
		[Inject] private PCTechTreeManager TechTreeManager;

		protected override int RequiredNumberOfValues => 1;


		/// <summary>
		/// The comparison ignores case.
		/// </summary>
		public bool IsUnlockElectricity(PCEffectDescription effectDescription)
		{
			return effectDescription.Values[0].IsEqualIgnoringCase("Electricity_Node");
		}

		protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
		{
			// Only perks of type PCTechTreePerkUnlock are unlocked and logged; any other perk type
			// found under the id is ignored.
			if (TechTreeManager.GetState().PerksById[effectDescription.Values[0]] is PCTechTreePerkUnlock unlock)
			{
				unlock.Unlock();
				AddLog(unlock);
			}
		}

		private void AddLog(PCTechTreePerkUnlock perkUnlock)
		{
			Dictionary<string, string> colorsToInject = new(){{"Perk", perkUnlock.GetNameOfUnlockedContent}};
			
			AddLog(GetEffectValueProfit(1, true), colorsToInject);
		}
	}
}
