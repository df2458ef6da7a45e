/*
 * Keeps a serialized list of usage slots, exposed read-only, and raises an event after each
 * register or unregister call. OnDestroy empties and drops the list and clears both events.
 */
using System.Collections.Generic;
using IXRANEX;

namespace PC {
	public class PCUsageSlotsManager : VMSerializableScriptableObject {
		public event System.Action<PCStructureContentUsageSlots> 
			EventNonSerializedUsageSlotsRegistered, EventNonSerializedUsageSlotsUnregistered;

		public IReadOnlyList<PCStructureContentUsageSlots> RegisteredUsageSlots => _RegisteredUsageSlots;

		[UnityEngine.SerializeField] private List<PCStructureContentUsageSlots> _RegisteredUsageSlots = new();

		public override void OnDestroy() {
			base.OnDestroy();

			_RegisteredUsageSlots?.Clear();
			// With the list set to null, later register and unregister calls would fail on it, so
			// they must not come after destruction.
			_RegisteredUsageSlots = null;

			EventNonSerializedUsageSlotsRegistered = null;
			EventNonSerializedUsageSlotsUnregistered = null;
		}

		public void RegisterUsageSlots(PCStructureContentUsageSlots usageSlots) {
			// No duplicate check. Unregister raises its event even when Remove finds nothing.
			_RegisteredUsageSlots.Add(usageSlots);
			EventNonSerializedUsageSlotsRegistered?.Invoke(usageSlots);
		}

		public void UnregisterUsageSlots(PCStructureContentUsageSlots usageSlots) {
			_RegisteredUsageSlots.Remove(usageSlots);
			EventNonSerializedUsageSlotsUnregistered?.Invoke(usageSlots);
		}
	}
}
