/*
 * Tracks a clamped integer influence total and grows it once per schedule cycle from each active
 * tribe's citizen count and leisure fulfillment. Initialize must run after injection: it adds the
 * default starting amount and subscribes to the schedule's cycle event, removing the handler first
 * so repeated calls do not subscribe twice. Each cycle sums per-tribe growth, rounds it, sends
 * per-tribe telemetry and passes a positive total to SetInfluence. SetInfluence clamps the value
 * and reports to telemetry and listeners only when the stored value actually changed.
 */
using System;
using System.Linq;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenInfluenceManager : VMSerializableScriptableObject
    {
        public event Action EventNonSerializedInfluenceChanged;
        public int Influence => _Influence;
        [SerializeField] private int _Influence;
        /// <summary>
        /// Starts at -1 and afterwards holds the value from before the most recent SetInfluence
        /// call.
        /// </summary>
        [SerializeField] private int PreviousInfluence = -1;
        [Inject] private PCCitizenScheduleManager ScheduleManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCTelemetryManager TelemetryManager;

        public void Initialize()
        {
            // Adds to whatever value is already stored rather than replacing it, then clamps.
            AddInfluence(Defaults.Data.InfluenceDefaultValue);

            ScheduleManager.EventCycle -= OnNewCycle;
            ScheduleManager.EventCycle += OnNewCycle;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Drops all subscribers so the destroyed object no longer references them.
            EventNonSerializedInfluenceChanged = null;
        }
        
        private void OnNewCycle(int milestone)
        {
            int totalInfluenceGrowth = GetInfluenceGrowth();

            foreach (PCCitizenTribe tribe in CitizenManager.GetActiveTribes())
            {
                // Each tribe's growth is recomputed here for logging only; it does not affect the
                // total applied below.
                CallPartialInfluenceGrowthFromTribeEventInTelemetry(tribe);
            }

            // A zero or negative total is not applied, so this path never lowers influence.
            if (totalInfluenceGrowth > 0) AddInfluence(totalInfluenceGrowth);
        }

        public void AddInfluence(int influenceGrowth)
        {
            SetInfluence(Influence + influenceGrowth);
        }

        private void SetInfluence(int newValue)
        {
            PreviousInfluence = _Influence;
            // With a maximum of 100, a current 95 and +10 growth, the stored value becomes 100 and
            // the reported change is +5.
            _Influence = Mathf.Clamp(newValue, 0, Defaults.Data.MaxInfluenceValue);

            // A clamped no-op, such as adding to a value already at the maximum, raises no
            // telemetry and no event.
            if (PreviousInfluence == _Influence)
            {
                return;
            }

            CallInfluenceChangedEventInTelemetry(Influence - PreviousInfluence);
            
            EventNonSerializedInfluenceChanged?.Invoke();
        }

        public int GetInfluenceGrowth()
        {
            if (CitizenManager.GetTotalCitizenCount() <= 0) return 0;

            float influenceGrowth = 0f;
            foreach (PCCitizenTribe tribe in CitizenManager.GetActiveTribes())
            {
                influenceGrowth += GetPartialInfluenceGrowthFromTribe(tribe);
            }
            // Rounding happens after summing, so two tribes at 0.4 each give 1, where rounding
            // each tribe would give 0.
            return Mathf.RoundToInt(influenceGrowth);
        }

        public float GetPartialInfluenceGrowthFromTribe(PCCitizenTribe tribe)
        {
            // Maps leisure fulfillment onto 0..1: with a threshold of 0.8, fulfillment of 0.4
            // gives 0.5, and anything at or above 0.8 gives 1.
            float multiplier = Mathf.Clamp(tribe.CurrentLeisureFulfillmentPercentage, 0,  Defaults.MaxInfluenceGrowthLeisureThreshold) / Defaults.MaxInfluenceGrowthLeisureThreshold;
            float tribeInfluenceGainModifier = tribe.TribeTraitsManager.GetFloatModifier(
                ECitizenTribeModifiers.TribeInfluenceGain, 1);
            float influenceGrowthRatePerCitizen = Defaults.InfluenceGrowthRatePerCitizen;
            
            //Calculate growth from Leisure. Cap to 100% resource needs and include how leisure shortage affects influence growth, according to defaults.
            float influenceGrowth = tribe.Citizens.Count 
                                    * influenceGrowthRatePerCitizen
                                    * tribeInfluenceGainModifier
                                    * multiplier;

            return influenceGrowth;
        }

        public float GetPartialLeisureNeedFromTribe(PCCitizenTribe tribe, bool calculateMaxValue = false)
        {
            // For an empty tribe the maximum is 1 and the actual sum is 0, so the fulfillment
            // ratio is 0 instead of a division by zero.
            if (CitizenManager.GetTotalCitizenCount() <= 0 || tribe.Citizens.Count <= 0) return calculateMaxValue ? 1 : 0;

            // Two citizens with leisure needs of 50 and 100 give 150 against a maximum of 200, so
            // fulfillment is 0.75.
            return tribe.Citizens.Sum(citizen => calculateMaxValue ? 100 : citizen.NeedManager.GetLeisureNeed().Value);
        }

        public float GetLeisureFulfillmentPercentage(PCCitizenTribe tribe)
        {
            // Each citizen counts as 100 at most. If a tribe has no citizens, the divisor is 1.
            return GetPartialLeisureNeedFromTribe(tribe) / GetPartialLeisureNeedFromTribe(tribe, true);
        }

        #region Telemetry

        public void CallInfluenceChangedEventInTelemetry(int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized) return;

            object data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                changevalue = changeValue,
                totalinfluence = Influence
            };

            TelemetryManager.TrySetEvent("influence_changed", data);
        }

        public void CallPartialInfluenceGrowthFromTribeEventInTelemetry(PCCitizenTribe tribe)
        {
            if (!TelemetryManager.HostIsInitialized) return;

            // Uses the tribe's stored fulfillment value rather than recomputing it through
            // GetLeisureFulfillmentPercentage.
            float leisureStatusPercent = tribe.CurrentLeisureFulfillmentPercentage;
            float partialGrowth = GetPartialInfluenceGrowthFromTribe(tribe);

            object data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                influenceGrowthValue = partialGrowth,
                tribeId = tribe.GetAssetId(),
                tribeName = tribe.GetName(),
                tribeSize = tribe.Citizens.Count,
                tribeSatisfaction = leisureStatusPercent
            };

            TelemetryManager.TrySetEvent("partial_influence_growth_per_tribe", data);
        }
        
        #endregion
    }
}
