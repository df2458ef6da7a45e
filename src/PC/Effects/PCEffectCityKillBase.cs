/*
 * Shared kill flow for city effects: Execute reads the current citizen count, asks the subclass
 * how many to kill, kills through the citizen manager and logs the result. Subclasses only decide
 * the count from the single effect value.
 */
using System.Collections.Generic;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	public abstract class PCEffectCityKillBase : PCEffectCity
	{
		[Inject] protected Citizens.PCCitizenManager CitizenManager;

		protected override string LogId => string.Format("EventsConditionsAndEffects/Effect_{0}_Kill", Target);
		protected override int RequiredNumberOfValues => 1;

		
		protected abstract int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount);


		protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
		{
			int requestAllCitizensCount = CitizenManager.GetState().Citizens.Count;
			int requestCitizensToKill = GetNumberOfCitizensToKill(effectDescription, requestAllCitizensCount);
			// The log uses the count that KillCitizens returns rather than the requested count, so
			// the entry shows how many citizens were actually affected.
			int affectedCitizens = CitizenManager.KillCitizens(requestCitizensToKill, null, false);
			
			AddLog(affectedCitizens);
		}

		private void AddLog(int affectedCitizens)
		{
			Dictionary<string, string> colorsToInject = new(){{"AffectedCitizens", affectedCitizens.ToString()}};
			
			AddLog(PCGameEventsLogEntry.ELogType.Negative, colorsToInject);
		}
	}
}
