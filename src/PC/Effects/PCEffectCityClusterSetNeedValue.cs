/*
 * Cluster need effect whose third value is read as a percentage of the cluster's citizens and
 * turned into a count by GetNumberOfCitizensWithPercentageByDescription; the base class does the
 * rest.
 */
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityClusterSetNeedValue", menuName = "PC/Effects/City/ClusterSetNeedValue")]
    public class PCEffectCityClusterSetNeedValue : PCEffectCityClusterSetNeedValueBase
    {
        protected override int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[2], citizensCount);
        }
    }
}
