/*
 * Tracks the tribe-wide statuses of one tribe as lists of instances keyed by status ID, so one
 * status can stack several times. Adding looks up the status data, creates an instance whose
 * timeout calls back into removal, recalculates unrest for matching effects and raises
 * EventStatusChanged. Removing takes the instance out of its list, optionally cancels its timer,
 * runs the effect handling again and raises the same event. Initialize must set Tribe before
 * statuses are added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PC.Citizens.Needs
{
    public class PCCitizenTribeStatusManager : IXRANEX.VMSerializableScriptableObject
    {
        /// <summary>
        /// These masks choose which effect kinds trigger handling on add and on remove. Among their
        /// flags, only InconstantUnrest has a handler in the switch below.
        /// </summary>
        private const PCCitizenStatusManager.StatusEffect EffectsTriggeredOnActivation = PCCitizenStatusManager.StatusEffect.Death | PCCitizenStatusManager.StatusEffect.Disease | PCCitizenStatusManager.StatusEffect.InconstantUnrest;
        private const PCCitizenStatusManager.StatusEffect EffectsTriggeredOnDeactivation = PCCitizenStatusManager.StatusEffect.Death | PCCitizenStatusManager.StatusEffect.Disease | PCCitizenStatusManager.StatusEffect.InconstantUnrest;

        [Zenject.Inject] private PCCitizenNeedsDataManager NeedsDataManager;

        [field: SerializeField] public event System.Action<PCCitizenTribe, PCCitizenTribeStatusInstance> EventStatusChanged;

        /// <summary>
        /// Lists stay in the dictionary after their last instance is removed, so an entry may be
        /// empty. The query methods below check counts for this reason.
        /// </summary>
        public IReadOnlyDictionary<string, List<PCCitizenTribeStatusInstance>> ProvideActiveTribeStatuses => _ActiveTribeStatuses;
        [SerializeField]
        private Dictionary<string, List<PCCitizenTribeStatusInstance>> _ActiveTribeStatuses = new Dictionary<string, List<PCCitizenTribeStatusInstance>>();
        [SerializeField]
        private PCCitizenTribe Tribe;

        private IReadOnlyDictionary<string, PCCitizenStatusInstance> StatusesDataByID => NeedsDataManager.GetState().StatusesDataByID;

        public void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;
        }

        public void AddTribeStatus(string statusId, int duration = -1, object activatorObj = null, PC.GameEvents.PCGameEventInstance sourceEvent = null)
        {
            AddTribeStatus(1, statusId, duration, activatorObj, sourceEvent);
        }

        public void AddTribeStatus(int amount, string statusId, int duration = -1, object activatorObj = null, PC.GameEvents.PCGameEventInstance sourceEvent = null)
        {
            // A zero or negative amount adds nothing and logs nothing.
            if (amount <= 0)
                return;

            if (StatusesDataByID.TryGetValue(statusId, out var status))
            {
                // Each pass creates its own instance with its own timeout. Example: an amount of 3
                // with duration 5 adds three entries, each expiring separately.
                for (int i = amount; i > 0 ; i--)
                {
                    AddTribeStatus(status, duration, activatorObj, sourceEvent);
                }
            }
            else
                Debug.LogError("There is no status with ID: " + statusId);
        }

        private void AddTribeStatus(PCCitizenStatusInstance status, int duration = -1, object activatorObj = null, PC.GameEvents.PCGameEventInstance sourceEvent = null)
        {
            // Statuses that are not tribe-wide are skipped quietly, unlike unknown IDs, which log
            // an error.
            if (!status.IsTribeWide)
                return;

            if (!_ActiveTribeStatuses.ContainsKey(status.GetId()))
                _ActiveTribeStatuses.Add(status.GetId(), new List<PCCitizenTribeStatusInstance>());

            // The removal callback is stored on the instance only when the duration is positive,
            // so statuses without a duration stay until they are removed explicitly.
            PCCitizenTribeStatusInstance tribeStatusToAdd = GenericFactory.Create<PCCitizenTribeStatusInstance>(this).Initialize(status, duration, OnStatusTimeoutReached, activatorObj, sourceEvent);
            _ActiveTribeStatuses[status.GetId()].Add(tribeStatusToAdd);

            InvokeStatusEffects(status);

            EventStatusChanged?.Invoke(Tribe, tribeStatusToAdd);
        }

        /// <summary>
        /// Reached from the instance's Dispose after its timer fired, so the timeout is not
        /// unregistered here.
        /// </summary>
        private void OnStatusTimeoutReached(PCCitizenTribeStatusInstance tribeStatus)
        {
            RemoveTribeStatus(tribeStatus);
        }

        public void RemoveTribeStatus(string statusId, object activatorObj = null)
        {
            if (!_ActiveTribeStatuses.TryGetValue(statusId, out var activeTribeStatuses))
                return;

            // Without an activator the first entry is taken. With one, the first entry whose
            // activator Equals it is taken. No match yields null, which the removal overload
            // ignores.
            PCCitizenTribeStatusInstance tribeStatus = activatorObj == null
                ? activeTribeStatuses.FirstOrDefault()
                : activeTribeStatuses.FirstOrDefault(s => activatorObj.Equals(s.ActivatorObj));
            // A manual removal cancels the timer so it cannot fire later for this instance.
            RemoveTribeStatus(tribeStatus, true);
        }

        public void RemoveAllStatuses()
        {
            if (_ActiveTribeStatuses.IsNullOrEmpty())
                return;

            // Each list is copied into one reused buffer because RemoveTribeStatus removes from
            // the list being walked.
            List<PCCitizenTribeStatusInstance> availableStatuses = new List<PCCitizenTribeStatusInstance>();
            foreach (KeyValuePair<string, List<PCCitizenTribeStatusInstance>> activeStatus in _ActiveTribeStatuses)
            {
                availableStatuses.Clear();
                availableStatuses.AddRange(activeStatus.Value);
                if (!availableStatuses.IsNullOrEmpty())
                {
                    availableStatuses.ForEach((statusInstance) =>
                    {
                        RemoveTribeStatus(statusInstance);
                    });
                }
            }
        }

        public void RemoveTribeStatus(PCCitizenTribeStatusInstance tribeStatus, bool unregisterTimeout = false)
        {
            // Returns quietly for a missing instance or for a status ID that has no list.
            if (!tribeStatus || !_ActiveTribeStatuses.TryGetValue(tribeStatus.StatusInstance.GetId(), out var citizenStatuses))
                return;

            // Guards against removing the same instance twice, so its effects and event are not
            // repeated.
            if (!citizenStatuses.Contains(tribeStatus))
                return;

            citizenStatuses.Remove(tribeStatus);

            if (unregisterTimeout && tribeStatus.StatusTimeout != null)
            {
                tribeStatus.UnregisterTimeout();
            }

            InvokeDeactivateStatusEffects(tribeStatus.StatusInstance, EffectsTriggeredOnDeactivation);

            EventStatusChanged?.Invoke(Tribe, tribeStatus);
        }

        private void InvokeDeactivateStatusEffects(PCCitizenStatusInstance status, PCCitizenStatusManager.StatusEffect effectsToInvoke)
        {
            InvokeStatusEffectsActivationChange(status, EffectsTriggeredOnDeactivation);
        }

        private void InvokeStatusEffects(PCCitizenStatusInstance status)
        {
            InvokeStatusEffectsActivationChange(status, EffectsTriggeredOnActivation);
        }

        private void InvokeStatusEffectsActivationChange(PCCitizenStatusInstance status, PCCitizenStatusManager.StatusEffect effectsToInvoke)
        {
            // An empty mask matches nothing, so the loop is skipped.
            if (effectsToInvoke == 0)
                return;

            foreach (PCDataCitizenStatusesTuple.EffectsTuple effectTuple in status.Data.Effects)
            {
                // The effect name from the data is converted to a flag. It is handled only if all
                // of its bits are in the mask.
                PCCitizenStatusManager.StatusEffect statusEffect = EnumHelpers<PCCitizenStatusManager.StatusEffect>.Convert(effectTuple.Item1);
                //Verify if we can invoke (if EffectsToInvoke contains the statusEffect)
                if ((effectsToInvoke & statusEffect) != statusEffect)
                    continue;

                switch (statusEffect)
                {
                    case PCCitizenStatusManager.StatusEffect.Unrest:
                        Tribe.TribeUnrest.RequestUnrestRecalculation();
                        break;
                    case PCCitizenStatusManager.StatusEffect.InconstantUnrest:
                        Tribe.TribeUnrest.RequestUnrestRecalculation();
                        break;
                }
            }
        }

        public List<string> GetActiveTribeStatuses()
        {
            // Returns only IDs whose lists still hold at least one instance.
            return _ActiveTribeStatuses
                .Where(kvp => kvp.Value.Count > 0)
                .Select(kvp => kvp.Key)
                .ToList();
        }

        public int GetNumberOfActiveTribeStatuses(PCCitizenStatusInstance status)
        {
            if (!_ActiveTribeStatuses.TryGetValue(status.GetId(), out var statusesList))
                return 0;

            // The count is the number of stacked instances of this status.
            return statusesList.Count;
        }

        public bool HasActiveStatus(string statusId)
        {
            return _ActiveTribeStatuses.TryGetValue(statusId, out var statusesList) && statusesList.Count > 0;
        }
    }
}
