/*
 * Progress timer that registers with the value 1 instead of its activation tick and raises
 * EventProgress on each OnTick, executing once no ticks are left.
 */
#region

using System;
using UnityEngine;

#endregion

namespace PC {
	public class PCTimeTickProgressEvent : PCTimeTickBasedEvent {
		[Serializable]
		public class ProgressEventArgs : EventArgs {
			[field: SerializeField] public int CurrentTick { get; set; }
			[field: SerializeField] public int LastTick { get; set; }
		}

		[field: SerializeField] public event Action<PCTimeTickProgressEvent, ProgressEventArgs> EventProgress;
		/// <summary>
		/// Ticks elapsed: with 5 total and 2 left this is 3.
		/// </summary>
		public int CurrentTick => Ticks - TimeLeft;

		[SerializeField] private int Ticks;

		public override void OnTick(int tickFrequency) {
			ProgressEventArgs e = new() { CurrentTick = CurrentTick, LastTick = Ticks };
			EventProgress?.Invoke(this, e);


			// if event has been ended...
			if(TimeLeft % _ActivationTime == 0) {
				// When TimeLeft reaches 0 the remainder is 0, so the action runs and the event
				// unregisters.
				Execute();
			}
		}

		protected override void Setup() {
			Ticks = FullTime;
			TimeManager.RegisterClient(this, 1);
		}
	}
}
