/*
 * Supplies the kill base with a victim count, which the base's percentage helper computes from the
 * first effect value and the current citizen count.
 */
using UnityEngine;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCityKill", menuName = "PC/Effects/City/Kill")]
	public class PCEffectCityKill : PCEffectCityKillBase
	{
		protected override int GetNumberOfCitizensToKill(PCEffectDescription effectDescription, int citizensCount)
		{
			return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[0], citizensCount);
		}
	}
}
