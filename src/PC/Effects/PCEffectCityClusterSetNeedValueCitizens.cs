/*
 * Cluster need effect whose third value is read as an absolute number of citizens; it is passed
 * with the cluster size to GetNumberOfCitizensWithNumberByDescription, and the base class does the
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
    [CreateAssetMenu(fileName = "EffectCityClusterSetNeedValueCitizens", menuName = "PC/Effects/City/ClusterSetNeedValueCitizens")]
    public class PCEffectCityClusterSetNeedValueCitizens : PCEffectCityClusterSetNeedValueBase
    {
        protected override int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[2], citizensCount);
        }
    }
}
