/*
 * Checks the total amount of resources stolen across all clusters within a recent time window
 * against a threshold. The first value before the operator is a span in milliseconds, and the
 * value after it is the amount to compare. Both parse as integers or the condition is false. The
 * span becomes a tick window ending at the current tick. Each cluster's crime record of (tick,
 * amount) pairs is then summed over entries inside that window.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "ConditionCityStolenResourcesCountSince", menuName = "PC/Conditions/City/StolenResourcesCountSince", order = 0)]
    public class PCConditionCityStolenResourcesCountSince : PCConditionCity
    {
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCClusterManager ClusterManager;
        
        protected override int RequiredNumberOfValuesBeforeOperator => 1;
        protected override int RequiredNumberOfValuesAfterOperator => 1;
        
        protected override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (!TryParseToInt(conditionDescription.ValuesBeforeOperator[0], out int millisecondsInThePast) || 
                !TryParseToInt(conditionDescription.ValuesAfterOperator[0], out int valueToCompare)) 
            {
                return false;
            }

            // Convert milliseconds to ticks
            float ticksInThePast = millisecondsInThePast / Defaults.BaseTickFrequency;
            
            // Calculate the earliest possible tick
            float earliestPossibleTick = TimeManager.CurrentTick - ticksInThePast;

            // Running total over every cluster. It stays 0 when no cluster has entries in the
            // window, and then the comparison runs against 0.
            int valueInThePast = 0;
            
            foreach (var cluster in ClusterManager.GetState().Clusters)
            {
                // Keeps entries at or after the earliest tick. For example, current tick 1000 and
                // a 50-tick window give an earliest tick of 950, so entries at 950 and later count
                // and entries at 949 do not.
                List<(int, int)> upToDateTicks = cluster.ClusterCitizenManager.ClusterCrimeManager.StolenResources_TickVsAmount.FindAll(tuple => tuple.Item1 >= earliestPossibleTick);
                valueInThePast += upToDateTicks.Sum(tuple => tuple.Item2);
            }
            
            return CompareValues(valueInThePast, valueToCompare, conditionDescription, context);
        }
        
        protected virtual bool IsDeathCauseCorrect(string deathCauseId)
        {
            return true;
        }
    }
}
