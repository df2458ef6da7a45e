/*
 * One-shot pooled timer: Initialize sets the activation tick to the current tick plus at least
 * one, stores the action and registers with PCTimeManager through Setup. When OnTick runs, Execute
 * invokes the action once, unregisters and, if AutoDispose is set, disposes, which returns the
 * instance to the pool. Unregister checks that the caller passes the same delegate method that was
 * stored, and OnReturnToPool clears references so Initialize can reuse the instance.
 */
#region

using System;
using System.Linq;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

#endregion

namespace PC {
	/// <summary>
	/// activationTime - Time status in which event need to took place (should be higher number than timeManager.CurrentTick).
	/// action - What should event do when last tick will occur.
	/// </summary>
	public class PCTimeTickBasedEvent : VMSerializableScriptableObject, ITimeClient, IDisposable, IVMPoolable {
		[field: SerializeField] public bool Unregistered { get; private set; }

		[SerializeField] protected int _ActivationTime; // this is the time when event will be executed

		/// <summary>
		/// Length in ticks after clamping, so at least 1 once initialized; Percent divides by it.
		/// </summary>
		[field: SerializeField] public int FullTime { get; private set; }

		[field: SerializeField] public bool WasDisposed { get; private set; }

		[field: SerializeField] public object[] Parameters { get; private set; }
		[SerializeField] protected Action<PCTimeTickBasedEvent> Action;
		/// <summary>
		/// "Type.Method" of the stored action, kept to name it in logs after the delegate is gone.
		/// </summary>
		[SerializeField] private string ActionInfo;
		public bool AutoDispose = true;

		/// <summary>
		/// Null when the managed singleton is not a PCTimeManager.
		/// </summary>
		protected PCTimeManager TimeManager => PCManagerWithState<PCTimeState>.Instance as PCTimeManager;
		protected PCUpdateController UpdateController => TimeManager.UpdateController;
		public int ActivationTime => _ActivationTime;
		private bool ShouldHaveAction => !ActionInfo.IsNullOrEmpty();


		/// <summary>
		/// With activation 150 at tick 120 this is 30; it stays 0 once the tick passes activation.
		/// </summary>
		public int TimeLeft => Mathf.Max(0, _ActivationTime - TimeManager.CurrentTick);
		/// <summary>
		/// With FullTime 60 and 30 ticks left this gives 0.5.
		/// </summary>
		public float Percent => 1f - (float)TimeLeft / FullTime;

		public PCTimeTickBasedEvent Initialize(int ticks, Action<PCTimeTickBasedEvent> action) {
			return Initialize(ticks, action, null);
		}

		/// <summary>
		/// Flags are reset first so a pooled instance can be reused; a ticks value of 0 or less
		/// becomes 1.
		/// </summary>
		public PCTimeTickBasedEvent Initialize(int ticks, Action<PCTimeTickBasedEvent> action, params object[] parameters) {
			WasDisposed = false;
			Unregistered = false;

			ticks = Mathf.Max(1, ticks);

			this.SetParent(TimeManager.GetStateSO());
			Parameters = parameters;

			// A leftover action means the previous use was never cleared; it is logged and then
			// overwritten.
			if(Action != null) {
				Debug.LogError("Action not cleared: " + Action.Method.ReflectedType.FullName + "." + Action.Method.Name);
			}
			Action = action;
			if(Action != null) {
				ActionInfo = Action.Method.ReflectedType.FullName + "." + Action.Method.Name;
			}

			FullTime = ticks;
			// Starting 10 ticks at tick 120 sets activation to 130.
			_ActivationTime = ticks + TimeManager.CurrentTick;
			Setup();

			return this;
		}

		/// <summary>
		/// Subclasses override this to register with a different time value.
		/// </summary>
		protected virtual void Setup() {
			// subscribe for time events
			TimeManager.RegisterClient(this, _ActivationTime);
		}

		public virtual void OnTick(int tickFrequency) {
			Execute();
		}

		/// <summary>
		/// The flag check keeps a later tick from running the action a second time.
		/// </summary>
		protected void Execute() {
			if(Unregistered || WasDisposed) return;

			// Captured first because the action may unregister this event itself; Action is then
			// null below and this string names it in the log.
			string actionInfoBeforeExecuting = ActionInfo;
			if(CheckActionIsOK(true)) {
				Action(this);
			}

			Unregister(Action, false, actionInfoBeforeExecuting);

			if(AutoDispose) {
				Dispose();
			}
		}

		/// <summary>
		/// Logs only when asked and an action had been given, so events created without one stay
		/// quiet.
		/// </summary>
		private bool CheckActionIsOK(bool forceShowLog = false) {
			string GetInvokeStack() {
				return "";
			}
			
			if(Action == null) {
				if(forceShowLog && ShouldHaveAction) {
					Debug.LogError($"{this} Action is null! Should be: {ActionInfo}. {GetInvokeStack()}");
				}
			
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// The public form disposes after unregistering unless told not to.
		/// </summary>
		public void Unregister(Action<PCTimeTickBasedEvent> action, bool disposeAfter = true) {
			Unregister(action, disposeAfter, null);
		}
		/// <summary>
		/// A different method logs and returns without unregistering; the same method on a
		/// different target logs but still unregisters.
		/// </summary>
		private void Unregister(Action<PCTimeTickBasedEvent> action, bool disposeAfter, string additionalDebugInfo) {
			if(Action == null) {
				Debug.LogError("Actions is null. Last was: " + additionalDebugInfo + " | " + name + " | " + GetInstanceID());
			} else {
				if(Action.Method != action.Method) {
					Debug.LogError(
						"Actions not match (" +
						ActionInfo + " | " +
						action.Method.ReflectedType.FullName + "." + action.Method.Name + ") " +
						(Action.Method != action.Method) + " | " +
						(Action.Target != action.Target) + " | " +
						GetInstanceID());
					return;
				}

				if(Action.Target != action.Target) {
					Debug.LogError("Actions targets not match (" +
					               ActionInfo + " | " +
					               action.Method.ReflectedType.FullName + "." + action.Method.Name + ") " +
					               (Action.Target == null) + " | " +
					               (action.Target == null) + " | " +
					               (Action.Target == null) + " | " +
					               (action.Target == null) + " | " +
					               GetInstanceID()
					              );
				}
			}

			// For a deferred dispose, disposal waits for the state to report this client
			// unregistered instead of happening here.
			if(!Unregistered && TimeManager) {
				if(disposeAfter && TimeManager && TimeManager.GetState()) {
					TimeManager.GetState().EventClientUnregistered += OnUnregisteredDoDispose;
				}
			}

			Unregistered = true;
			Action = null;
			// Called even when already unregistered.
			TimeManager.UnregisterClient(this);
		}

		/// <summary>
		/// The event is shared by all clients, so only this instance's own unregistration disposes
		/// it.
		/// </summary>
		private void OnUnregisteredDoDispose(ITimeClient client) {
			if(client is PCTimeTickBasedEvent timeEvent && timeEvent == this) {
				Dispose();
			}
		}

		/// <summary>
		/// Repeat calls do nothing; it unregisters with its own stored action so the match check
		/// passes, and without a deferred dispose, before returning to the pool.
		/// </summary>
		public void Dispose() {
			if(WasDisposed) return;
			if(!Unregistered) {
				Unregister(Action, false);
			}

			WasDisposed = true;
			PoolingManager.ReturnToPool(this);
		}

		public override void OnDestroy() {
			ClearReferences();
			base.OnDestroy();
		}

		/// <summary>
		/// The unsubscribe does nothing if no subscription was made; the warnings flag instances
		/// pooled without going through Unregister or Dispose.
		/// </summary>
		public void OnReturnToPool() {
			if(TimeManager) {
				TimeManager.GetState().EventClientUnregistered -= OnUnregisteredDoDispose;
			}

			if(PCGameController.CanExecuteOnDestroyMethod(this)) {
				if(!Unregistered) {
					Debug.LogError(this + " Returned to pool without Unregister!");
				}

				if(!WasDisposed) {
					Debug.LogWarning(this + " Returned to pool without Dispose!");
				}
			}

			ClearReferences();
		}

		/// <summary>
		/// Flags are left alone here because Initialize resets them; AutoDispose goes back to true
		/// for the next user.
		/// </summary>
		private void ClearReferences() {
			Parameters = null;
			Action = null;
			AutoDispose = true;
			ActionInfo = null;
		}
	}
}
