/*
 * Tracks one production cycle that advances on time-manager ticks. Each tick adds the provider's
 * points, or subtracts them when reverted, until the client's cycle total is reached or the points
 * fall to zero. Progress goes to listeners and the client, and a cycle finishes only if the client
 * and every veto listener allow it; the state then resets and the client is told. Resume and break
 * events fire only when ticks switch between changing and not changing the points. Initialize must
 * run before ticking, and Dispose unregisters the cycle and destroys the asset.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCProductionCycle : VMSerializableScriptableObject, ITimeClient, IDisposableInstance
	{
		public event System.Action<PCProductionCycle> EventNonSerializedProductionResumed;
		public event System.Action<PCProductionCycle> EventNonSerializedProductionBreaked;
		public event System.Action<PCProductionCycle> EventNonSerializedProductionFinishedCycle;
		[field: SerializeField] public event System.Action<PCProductionCycle> EventProductionReverted;
		[field: SerializeField]
		public bool Done { get; private set; }

		public bool IsReverted;

		public bool IsVisibleStructure() { return false; }

		public IProductionPointsProvider GetProductionPointsProvider => ProductionPointsProvider;

		//ANTEIL: Lokal (lebt solange Progression existiert)
		[SerializeField] 
		IProductionPointsProvider ProductionPointsProvider;
	
		//ANTEIL: Lokal (lebt solange Progression existiert)
		[SerializeField] 
		IProductionClient ProductionClient;

		//ANTEIL: Serializiert
		[SerializeField] 
		float CurrentProductionPoints;

		[SerializeField] 
		bool WasSomethingProducedInLastTick;
		//ANTEIL: Serializiert
		[SerializeField] 
		bool Running;
		//ANTEIL: Serializiert
		[SerializeField] 
		private bool Paused;

		[Inject] private PCTimeManager TimeManager;
		[Inject] private PCDefaults Defaults;

		public IProductionClient GetProductionClient => ProductionClient;

		public int ProductionCyclePoints
		{
			get
			{
				if (ProductionClient == null) {
					return 0;
				}
				return ProductionClient.GetProductionCyclePoints();
			}
		}

		public void Initialize(IProductionPointsProvider provider, IProductionClient productionClient)
		{
			this.ProductionPointsProvider = provider;
			this.ProductionClient = productionClient;
			TimeManager.RegisterClient(this, Defaults.BaseTicksPerProductionTick);
		}

		public void OnTick(int tickFrequency)
		{
			// Ticks while stopped or paused still go through TryBreak, so a break event fires once
			// after production stops.
			if (Running && !Paused)
			{
				float oldProductionPoints = CurrentProductionPoints;

				if (IsReverted)
				{
					// Points are taken only while positive, so one tick can drop them below zero,
					// e.g. 3 minus 5 gives -2, before the pause in UpdateProductionCycleProgress.
					if (CurrentProductionPoints > 0)
					{
						CurrentProductionPoints -= ProductionPointsProvider.GetCalculatedProductionPoints();
					}
				}
				else if (CurrentProductionPoints <= 0 || CurrentProductionPoints < ProductionCyclePoints)
				{
					// With a total of 20 and 5 points per tick, the fourth tick reaches 20 and
					// later ticks leave it unchanged until the cycle finishes.
					CurrentProductionPoints += ProductionPointsProvider.GetCalculatedProductionPoints();
				}

				// An unchanged total, for example a provider yielding 0 or a full total waiting on
				// a veto, counts as a break.
				if(oldProductionPoints != CurrentProductionPoints)
				{
					TryResume();
				}
				else
				{
					TryBreak();
				}

				UpdateProductionCycleProgress();
			}
			else
			{
				TryBreak();
			}
		}

		private void TryBreak()
		{
			if(WasSomethingProducedInLastTick)
			{
				WasSomethingProducedInLastTick = false;
				EventNonSerializedProductionBreaked?.Invoke(this);
			}
		}

		private void TryResume()
		{
			if(!WasSomethingProducedInLastTick)
			{
				WasSomethingProducedInLastTick = true;
				EventNonSerializedProductionResumed?.Invoke(this);
			}
		}

		private void UpdateProductionCycleProgress()
		{
			int productionCyclePoints = ProductionCyclePoints;
			float progress = CalculateProgress(productionCyclePoints, CurrentProductionPoints);
			EventNonSerializedProductionCycleValueUpdated?.Invoke(progress);

			// With a positive total only a running cycle reports progress and may finish; a zero
			// total reports and tries to finish on every call.
			if (productionCyclePoints > 0)
			{
				if (Running)
				{
					ProductionClient.OnProductionCycleUpdated(progress);
					if (IsReverted)
					{
						if(CurrentProductionPoints <= 0)
						{
							PauseProductionCycle();
							EventProductionReverted?.Invoke(this);
						}
					}
					else
					{
						// A vetoed finish keeps the points at the total, so following ticks change
						// nothing and a break event fires.
						if (CurrentProductionPoints >= productionCyclePoints && CheckCanFinishProductionCycle())
						{
							FinishProductionCycle();
						}
					}
				}
			}

			else
			{
				ProductionClient.OnProductionCycleUpdated(progress);
				if (CheckCanFinishProductionCycle())
				{
					FinishProductionCycle();
				}
			}
		}

		public void StartProductionCycle(float initialProgress = 0)
		{
			if (!Running)
			{
				// initialProgress is a fraction of the total: 0.5 with a total of 20 starts at 10
				// points.
				CurrentProductionPoints = initialProgress * ProductionCyclePoints;
				Running = true;
				EventNonSerializedCycleRunned?.Invoke(this);
				Done = false;
				// A zero-point cycle is ticked at once so it can finish without waiting for the
				// time manager.
				if (ProductionCyclePoints == 0)
				{
					OnTick(0);
				}
			}
			else
			{
				// A second start on a running cycle only clears Paused and leaves IsManuallyPaused
				// as it is.
				Paused = false;
			}
		}
	
		public void StopProductionCycle()
		{
			StopProductionCycle(true);
		}
		public void StopProductionCycle(bool resetProductionPoints)
		{
			if (Running)
			{
				if(resetProductionPoints)
				{
					CurrentProductionPoints = 0;
				}
			
				Running = false;
				Paused = false;
				TryBreak();
			}
		}

		[field: SerializeField]
		public bool IsManuallyPaused { get; private set; }
	
		public event Action<PCProductionCycle> EventNonSerializedCycleRunned;

		public void UnpauseProductionCycle()
		{
			// A manual pause blocks this automatic unpause until ManuallyUnpauseProductionCycle
			// clears it.
			if (Paused && !IsManuallyPaused)
			{
				Paused = false;
			}
		}

		public void ManuallyUnpauseProductionCycle()
		{
			IsManuallyPaused = false;
			UnpauseProductionCycle();
		}

		public void PauseProductionCycle()
		{
			if (!Paused)
			{
				Paused = true;
				TryBreak();
			}
		}

		public void ManuallyPauseProductionCycle()
		{
			IsManuallyPaused = true;
			PauseProductionCycle();
		}

		[field: SerializeField] 
		public event Action<PCProductionCycle> ProductionCycleDisposedListeners;
		public event Action<float> EventNonSerializedProductionCycleValueUpdated;
		
		[SerializeField] bool ProgressHidden;
		[field: SerializeField] 
		public event Action<Action> EventCheckCanFinishProductionCycle;
		[SerializeField] bool _CanFinishProductionCycle;

		public bool IsProgressHidden()
		{
			return ProgressHidden;
		}

		public void SetProgressHidden(bool value)
		{
			if (ProgressHidden != value)
			{
				ProgressHidden = value;
			}
		}

		public void ForceFinishProductionCycle()
		{
			CurrentProductionPoints = ProductionCyclePoints;
			ProductionClient.OnProductionCycleUpdated(1);
			FinishProductionCycle();
		}

		private void FinishProductionCycle()
		{
			// State is reset before the client and listeners are notified, so their handlers can
			// start a new cycle.
			CurrentProductionPoints = 0;
			Running = false;
			Paused = false;
			Done = true;
			
			bool producedSomethingBeforeFinishingCycle = WasSomethingProducedInLastTick;
			ProductionClient.OnProductionCycleFinished();
			EventNonSerializedProductionFinishedCycle?.Invoke(this);

			// The break event fires only if production was flowing and the handlers neither
			// disposed nor restarted the cycle.
			if (producedSomethingBeforeFinishingCycle 
			    && !WasDisposed() 
			    && !Running && !Paused)
			{
				TryBreak();
			}
		}

		private bool CheckCanFinishProductionCycle()
		{
			// The client decides first; veto listeners are called only when it allows, and each
			// gets a callback that blocks finishing when invoked.
			_CanFinishProductionCycle = true;
			if(ProductionClient != null && !ProductionClient.CanFinishProductionCycle())
			{
				_CanFinishProductionCycle = false;
			}
			if(_CanFinishProductionCycle && EventCheckCanFinishProductionCycle != null)
			{
				EventCheckCanFinishProductionCycle?.Invoke(() =>
				{
					_CanFinishProductionCycle = false;
				});
			}
			return _CanFinishProductionCycle;
		}

		public bool IsRunning()
		{
			return Running;
		}

		public bool IsPaused()
		{
			return Paused;
		}

		public bool LastTickWasProductive()
		{
			return Running && !Paused && WasSomethingProducedInLastTick;
		}

		public float GetCurrentProductionPoints()
		{
			return CurrentProductionPoints;
		}

		public bool SetCurrentProductionPoints(float value)
		{
			if(Running)
			{
				CurrentProductionPoints = value;
				return true;
			}
			return false;
		}

		/// <summary>
		/// returns the progress of the current production cycle
		/// </summary>
		public float GetProgress()
		{
			return CalculateProgress(ProductionCyclePoints, CurrentProductionPoints);
		}

		private float CalculateProgress(int productionCyclePoints, float currentProductionPoints)
		{
			if (productionCyclePoints <= 0)
			{
				// With a total of 0 or less, progress is 1 only for a running cycle whose points
				// equal the total, otherwise 0. For a total of 10, 4 points give 0.4 and 12 points
				// clamp to 1.
				if (!Running || productionCyclePoints != currentProductionPoints)
				{
					return 0;
				}
			}
			
			if (currentProductionPoints >= productionCyclePoints) {
				return 1;
			}

			return currentProductionPoints / productionCyclePoints;
		}

		/// <summary>
		/// returns the count of machinery cycles, which can be executed within this milestone
		/// </summary>
		public int GetMaxProductionCycles()
		{
			int calculatedProductionPoints = ProductionPointsProvider.GetCalculatedProductionPoints();
			if(calculatedProductionPoints <= 0) {
				return 0;
			}

			// With BaseTicksPerMilestone 100, a total of 20 and 5 points from the provider, this
			// is round(100 / (20 / 5)) = 25.
			return Mathf.RoundToInt(Defaults.BaseTicksPerMilestone / ((float)ProductionCyclePoints / calculatedProductionPoints));
		}

		/// <summary>
		/// returns the count of remaining machinery cycles, which can be executed within the current milestone
		/// </summary>
		public int GetProductionCyclesLeft()
		{
			float progressInMilestone = TimeManager.GetCurrentMilestoneProgress();
			// Scales by the unused share of the milestone, e.g. 25 at 0.4 progress gives 15; at
			// 0.05 progress or less, a cycle past half counts once more.
			int result = Mathf.RoundToInt(GetMaxProductionCycles() * (1-progressInMilestone));
			if(progressInMilestone <= 0.05f && GetProgress() > 0.5f)
			{
				result++;
			}
			return result;
		}

		//VMDebugs A PCProductionCycle was disposed without calling instance.Dispose() first. 

		public override void OnDestroy()
		{
			// Skipped after quit or for internal destroys; otherwise a cycle destroyed without
			// Dispose is logged and disposed here.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				if (!WasDisposed())
				{
					VMDebug.InstanceDestroyedWithoutDispose(GetType());
					Dispose();
				}
			}

			base.OnDestroy();
		}

		[SerializeField] bool _WasDisposed;

		public void Dispose()
		{
			OnDisposed();
		}
		
		public void OnDisposed()
		{
			if (WasDisposed()) {
				VMDebug.ErrorInstanceMultipleDispose(GetType());
				return;
			}

			// The flag is set first, so the OnDestroy that DestroyImmediate triggers below does
			// not dispose again.
			_WasDisposed = true;
			TimeManager.UnregisterClient(this);
			TryBreak();
			ProductionCycleDisposedListeners?.Invoke(this);
			DestroyImmediate(this);
		}

		public virtual void AddOnDisposedListener(Action<IDisposableInstance> listener)
		{
			ProductionCycleDisposedListeners += listener;
		}

		public bool WasDisposed()
		{
			return _WasDisposed;
		}
	}
}
