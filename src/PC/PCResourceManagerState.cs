/*
 * Holds the shared resource state: a per-day ration set, a lookup of resources by id, historical
 * balance data and five events that resource code raises through the public Invoke methods.
 * Initialize must run after Zenject has injected Defaults and ResourceSetFactory. It creates
 * DayRation, creates HistoricalData with this object as parent and then fills DayRation from the
 * defaults' expedition ration list. AvarageBalance only forwards to HistoricalData, so it needs
 * Initialize to have run first. OnDestroy drops the subscribers of all five events along with the
 * held data references.
 */
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCResourceManagerState : VMSerializableScriptableObject
    {
        [field: SerializeField] public event Action<PCResource> ResourceValueChanged;
        [field: SerializeField] public event Action<PCResource> ResourceValueIncreased;
        [field: SerializeField] public event Action<PCResource> ResourceValueDecreased;
        [field: SerializeField] public event Action EventResourcesLimitsChanged;
        [field: SerializeField] public event Action<PCResource> EventResourceLimitUnreached;

        [Inject] PCDefaults Defaults;
        [Inject] PCResourceSet.Factory ResourceSetFactory;

        [field: SerializeField] public PCResourceSet DayRation { get; private set; }
        public Dictionary<string, PCResource> ResourceById = new();
        [SerializeField] PCResourceHistoricalData HistoricalData;

        public void Initialize(PCResourceManager resourceManager)
        {
            // DayRation has to exist before SplitResourcesListBetweenSets below writes into it.
            DayRation = ResourceSetFactory.Create(this);

            HistoricalData = GenericFactory.Create<PCResourceHistoricalData>(this).Initialize(resourceManager);

            // With no materials set, only entries with a positive amount reach DayRation; negative
            // and zero entries are dropped, so "X*-2" adds nothing.
            PCResourceSet.SplitResourcesListBetweenSets(
                Defaults.Data.ExpeditionRationList,
                null,
                DayRation);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Nulling the events releases every subscriber, so listeners are no longer held or
            // called after destruction.
            ResourceValueChanged = null;
            ResourceValueIncreased = null;
            ResourceValueDecreased = null;
            EventResourcesLimitsChanged = null;
            EventResourceLimitUnreached = null;
            DayRation = null;
            ResourceById?.Clear();
            ResourceById = null;
            HistoricalData = null;
        }

        public int AvarageBalance(string resourceId, int cyclesCount)
        {
            return HistoricalData.AvarageBalance(resourceId, cyclesCount);
        }

        /// <summary>
        /// C# lets only the declaring class raise an event, so these wrappers let other code fire
        /// them; each does nothing when no handler is attached.
        /// </summary>
        public void InvokeResourceValueIncreased(PCResource resource)
        {
            ResourceValueIncreased?.Invoke(resource);
        }

        public void InvokeResourceValueDecreased(PCResource resource)
        {
            ResourceValueDecreased?.Invoke(resource);
        }

        public void InvokeResourceValueChanged(PCResource resource)
        {
            ResourceValueChanged?.Invoke(resource);
        }

        public void InvokeResourcesLimitsChanged()
        {
            EventResourcesLimitsChanged?.Invoke();
        }

        public void InvokeResourceLimitUnreached(PCResource resource)
        {
            EventResourceLimitUnreached?.Invoke(resource);
        }
    }

}
