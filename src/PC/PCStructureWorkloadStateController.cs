/*
 * Keeps a building's WorkloadMedium or WorkloadHigh structure state in line with its logistic
 * receiver's workload factor. SetState is the single entry point: it drops all subscriptions,
 * re-subscribes to pause, unpause, schedule-phase and primary-workforce changes, picks the state,
 * and schedules one timed re-check. Workforce changes count only during the work phase. OnDestroy
 * removes the subscriptions and both states, and any later SetState only logs an error.
 */
using DG.Tweening;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Logistics;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;


namespace PC
{
	public class PCStructureWorkloadStateController : VMSerializableScriptableObject
	{
		//SERIALIZED-------------------------------
		[SerializeField] private PCLogisticRequestReceiver Receiver;
		[SerializeField] private PCBuildingInstance BuildingInstance;

		//INJECTABLE--------------------------------
		[Inject] private PCDefaults Defaults;
		[Inject] private PCCitizenScheduleManager ScheduleManager;


		[SerializeField] [OdinSerialize] private PCTimeTickBasedEvent RefreshStateEvent;


		//NON-SERIALIZABLE-------------------------
		[JsonIgnore] private bool WasDestroyed;

		/// <summary>
		/// Takes the building from the receiver's workforce provider; a provider that is not a
		/// PCBuildingInstance leaves it null, and SetState then returns without subscribing or
		/// scheduling a refresh.
		/// </summary>
		public PCStructureWorkloadStateController Initialize(PCLogisticRequestReceiver receiver)
		{
			Receiver = receiver;
			BuildingInstance = Receiver.RelatedWorkforce.GetWorkforceProvider() as PCBuildingInstance;
			SetState();
			return this;
		}

		//Callbacks are set and also removed when init
		private void UnregisterAllCallbacks()
		{
			if (!BuildingInstance.SafeIsUnityNull())
			{
				BuildingInstance.EventPaused -= SetState;
				BuildingInstance.EventUnpaused -= SetState;

				var workforce = BuildingInstance.GetPrimaryWorkforce();
				if (!workforce.SafeIsUnityNull())
				{
					workforce.EventWorkforceValueChanged -= OnWorkforceValueChanged;
				}
			}

			ScheduleManager.EventPhase -= OnPhaseChanged;

			// Unregistered and set to null so a later call does not unregister it a second time.
			if (RefreshStateEvent != null)
			{
				RefreshStateEvent.Unregister(OnWorkloadFactorCheckInterval, true);
				RefreshStateEvent = null;
			}
		}

		private void OnWorkforceValueChanged(PCCitizenWorkforce workforce)
		{
			// Workforce changes outside the work phase are ignored; the phase change itself calls
			// SetState.
			if (ScheduleManager.Phase != "Phase_Work")
			{
				return;
			}

			SetState();
		}

		private void OnPhaseChanged(string newPhase)
		{
			SetState();
		}

		private void SetState()
		{
			if (WasDestroyed)
			{
				Debug.LogError(this + "SetState(). WasDestroyed already!");
				return;
			}

			// Removing every subscription before adding them back keeps one set of handlers and
			// one pending timer, however often SetState runs.
			UnregisterAllCallbacks();
			if (BuildingInstance.SafeIsUnityNull())
			{
				return;
			}
			BuildingInstance.EventPaused += SetState;
			BuildingInstance.EventUnpaused += SetState;
			ScheduleManager.EventPhase += OnPhaseChanged;
			var workforce = BuildingInstance.GetPrimaryWorkforce();
			if (!workforce.SafeIsUnityNull())
			{
				workforce.EventWorkforceValueChanged += OnWorkforceValueChanged;
			}

			// Both states are cleared outside the work phase, when the primary workforce exists
			// but has zero members, or when the active function is paused.
			if (ScheduleManager.Phase != "Phase_Work" ||
			    (!workforce.SafeIsUnityNull() && workforce.GetTotalWorkforceCount() == 0)
			    || (!BuildingInstance.ActiveFunction.SafeIsUnityNull() && BuildingInstance.ActiveFunction.IsPaused()))
			{
				ClearStates();
			}
			else
			{
				int tresholdToTryToLookForWorkload = Defaults.Data.WorkloadFactorTresholdHigh;
				float factor = Receiver.GetWorkloadFactor(tresholdToTryToLookForWorkload);
				
				// Only one workload state is kept. At or above the high threshold, High replaces
				// Medium; between medium and high, Medium replaces High; below medium, ClearStates
				// removes both.
				if (factor >= Defaults.Data.WorkloadFactorTresholdHigh)
				{
					BuildingInstance.GetStructureInstance().StatesManager
						.RemoveState(PCStructureStateData.StructureState.WorkloadMedium);
					BuildingInstance.GetStructureInstance().StatesManager
						.AddState(PCStructureStateData.StructureState.WorkloadHigh);
				}
				else if (factor >= Defaults.Data.WorkloadFactorTresholdMedium)
				{
					BuildingInstance.GetStructureInstance().StatesManager
						.AddState(PCStructureStateData.StructureState.WorkloadMedium);
					BuildingInstance.GetStructureInstance().StatesManager
						.RemoveState(PCStructureStateData.StructureState.WorkloadHigh);
				}
				else
				{
					ClearStates();
				}
			}

			//Register new call check
			RefreshStateEvent = PoolingManager.Create<PCTimeTickBasedEvent>()
				.Initialize(Defaults.Data.WorkloadFactorCheckInterval, OnWorkloadFactorCheckInterval);
		}

		private void OnWorkloadFactorCheckInterval(PCTimeTickBasedEvent timeTickBasedEvent)
		{
			// Set to null first so that the UnregisterAllCallbacks call inside SetState does not
			// unregister the event that has just fired.
			RefreshStateEvent = null;
			SetState();
		}

		private void ClearStates()
		{
			if (BuildingInstance.SafeIsUnityNull())
			{
				return;
			}

			var BuildingStructure = BuildingInstance.GetStructureInstance();
			if (BuildingStructure.SafeIsUnityNull())
			{
				return;
			}

			BuildingStructure.StatesManager.RemoveState(PCStructureStateData.StructureState.WorkloadMedium);
			BuildingStructure.StatesManager.RemoveState(PCStructureStateData.StructureState.WorkloadHigh);
		}

		public override void OnDestroy()
		{
			// WasDestroyed is set even when cleanup is skipped, so any later SetState only logs an
			// error.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				UnregisterAllCallbacks();
				ClearStates();
			}
			WasDestroyed = true;
			base.OnDestroy();
		}
	}
}
