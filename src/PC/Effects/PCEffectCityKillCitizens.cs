/*
 * Supplies the kill base with a victim count from the base's number helper, fed the first effect
 * value, where the other kill effect uses the percentage helper instead.
 */
using UnityEngine;

namespace PC.Effects
{
	[CreateAssetMenuAttribute(fileName = "EffectCityKillCitizens", menuName = "PC/Effects/City/KillCitizens")]
	public class PCEffectCityKillCitizens : PCEffectCityKillBase
	{
		protected override int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount)
		{
			return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[0], citizensCount);
		}
	}
}
