/*
 * Adds a status to the citizens of one tribe in one cluster. The optional sixth value is an
 * absolute count clamped to the range 1..matching citizens; for example, "3" of 10 gives 3, and
 * "20" gives 10. Without it, every matching citizen is affected.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityClusterTribeAddStatusCitizens", menuName = "PC/Effects/City/ClusterTribeAddStatusCitizens")]
    public class PCEffectCityClusterTribeAddStatusCitizens : PCEffectCityClusterTribeBase
    {
        protected override int RequiredNumberOfValues => 5;
        protected override int MaxAllowedNumberOfValues => 7;

        protected override void Execute(PCEffectDescription effectDescription, PCCluster cluster, PCCitizenTribe tribe)
        {
            AddStatus(effectDescription, GetCitizensFrom(cluster, tribe));
        }

        protected override int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount)
        {
            // With exactly five values there is no count, so all matching citizens get the status.
            if (effectDescription.Values.Count <= 5)
            {
                return citizensCount;
            }
            return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[5], citizensCount);
        }
    }
}
