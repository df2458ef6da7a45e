/*
 * Adds a status to the citizens of one tribe in one cluster. The optional sixth value is a
 * fraction of those citizens; for example, "0.5" of 10 citizens gives 5. Without it, every
 * matching citizen is affected.
 */
using PC.Citizens;
using UnityEngine;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityClusterTribeAddStatus", menuName = "PC/Effects/City/ClusterTribeAddStatus")]
    public class PCEffectCityClusterTribeAddStatus : PCEffectCityClusterTribeBase
    {
        protected override int RequiredNumberOfValues => 5;
        /// <summary>
        /// Values 1 to 5 are required, the sixth is the fraction, and a seventh value makes the
        /// status temporary with that duration in ticks.
        /// </summary>
        protected override int MaxAllowedNumberOfValues => 7;

        protected override void Execute(PCEffectDescription effectDescription, PCCluster cluster, PCCitizenTribe tribe)
        {
            AddStatus(effectDescription, GetCitizensFrom(cluster, tribe));
        }

        protected override int GetNumberOfCitizensToAddStatus(PCEffectDescription effectDescription, int citizensCount)
        {
            // With exactly five values there is no fraction, so all matching citizens get the
            // status.
            if (effectDescription.Values.Count <= 5)
            {
                return citizensCount;
            }
            return GetNumberOfCitizensWithPercentageByDescription(effectDescription.Values[5], citizensCount);
        }
    }
}
