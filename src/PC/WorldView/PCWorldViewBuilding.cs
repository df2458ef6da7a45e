/*
 * Drives a building's visible construction state: segments of modules appear one after another as
 * a progress percent rises, scaffolding shows while it is under construction, and object sets
 * switch per production mode. Progress enters through SetProgress or SetRevertedProgress, is
 * scaled into Percent, mapped to the last segment whose threshold it reaches, and applied by
 * SetSegment, which toggles only the segments between the old and new index. Init resets
 * everything to the first segment and marks the building under construction, so it should run
 * before progress updates. RefreshInspector renumbers DevelopmentIndex, which the segment lookups
 * and the first segment's zero threshold rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModsToolkit;
using PC.Buildings;
using UnityEngine;
using UnityEngine.Events;
using IXRANEX;

namespace PC.WorldView
{
	[Serializable]
	[ExecuteInEditMode]
	public class PCWorldViewBuilding : MonoBehaviour
	{
		[Serializable]
		private class ModeSelectionEntry
		{
			[HideInInspector]
			public string			Id;
			[HideInInspector]
			public PCWorldViewBuilding	WorldViewBuilding;

			/// <summary>
			/// Appends a new, empty mode with this entry's Id to the owning building's mode list;
			/// WorldViewBuilding must be set first, as ListModes does.
			/// </summary>
			public void Add()
			{
				BuildingMode buildingMode = new BuildingMode();
				buildingMode.modeID = Id;
				WorldViewBuilding.modes.Add(buildingMode);
			}
		}

		[Serializable]
		private class BuildingSegment
		{
			[SerializeField]
			private string developmentName;
			[HideInInspector]
			public int DevelopmentIndex;
			[HideInInspector]
			public bool IsActive;
			[SerializeField]
			[Range(0f, 100f)]
			private float percent;
			public GameObject[] Modules = new GameObject[0];
			public GameObject[] ExclusiveModules = new GameObject[0];
			public GameObject[] Scaffoldings = new GameObject[0];

			private double Prog => Percent;

			public float RawPercent => percent;

			/// <summary>
			/// The first segment always reads 0 whatever was entered, so any non-negative Percent
			/// reaches at least segment 1 in the lookups; IsFirst depends on DevelopmentIndex
			/// having been numbered by RefreshInspector.
			/// </summary>
			[HideInInspector]
			public float Percent
			{
				get
				{
					if (!IsFirst)
					{
						return percent;
					}

					return 0f;
				}
				set
				{
					percent = value;
				}
			}

			public bool ModulesHaveSomeNulls => Modules.Any((GameObject m) => !m);

			public bool ExclusiveModulesHaveSomeNulls => ExclusiveModules.Any((GameObject m) => !m);

			public bool ScaffoldingsHaveSomeNulls => Scaffoldings.Any((GameObject m) => !m);

			public bool HaveSomeNulls => ModulesHaveSomeNulls || ExclusiveModulesHaveSomeNulls || ScaffoldingsHaveSomeNulls;

			public bool IsFirst => DevelopmentIndex == 1;

			/// <summary>
			/// Inspector label: a " &gt;&gt; " prefix marks segments up to the desired one, and a
			/// suffix flags null entries in any of the three arrays.
			/// </summary>
			public string DevName
			{
				get
				{
					if (!string.IsNullOrEmpty(developmentName))
					{
						return (IsActive ? " >> " : "") + developmentName + (HaveSomeNulls ? " [Have some nulls!]" : "");
					}

					return (IsActive ? " >> " : "") + "Segment " + DevelopmentIndex + (HaveSomeNulls ? " [Have some nulls!]" : "");
				}
			}

			/// <summary>
			/// Null entries are logged against debugSrc and skipped, so one missing object does not
			/// stop the rest from toggling.
			/// </summary>
			public void EnableExclusiveModules(bool enable, GameObject debugSrc)
			{
				GameObject[] exclusiveModules = ExclusiveModules;
				foreach (GameObject gameObject in exclusiveModules)
				{
					if (gameObject == null)
					{
						Debug.LogError("There is null exclusive module in " + debugSrc.name, debugSrc);
						continue;
					}

					gameObject.TrySetActive(enable);
				}
			}
		}

		[Serializable]
		private class BuildingMode
		{
			public string modeID;
			[HideInInspector]
			public bool IsActive;
			public GameObject[] ObjectSets = new GameObject[0];
			public GameObject[] ExclusiveObjectSets = new GameObject[0];

			public bool ObjectSetsHaveSomeNulls => ObjectSets.Any((GameObject o) => !o);

			public bool ExclusiveObjectSetsHaveSomeNulls => ExclusiveObjectSets.Any((GameObject o) => !o);

			public bool HaveSomeNulls => ObjectSetsHaveSomeNulls || ExclusiveObjectSetsHaveSomeNulls;

			/// <summary>
			/// Inspector label built like the segment label, with "Mode Unknown" standing in for an
			/// empty id.
			/// </summary>
			public string DevName => (IsActive ? " >> " : "") + (string.IsNullOrEmpty(modeID) ? "Mode Unknown" : modeID) + (HaveSomeNulls ? " [Have some nulls!]" : "");

			public void EnableObjectSets(bool enable, GameObject debugSrc)
			{
				GameObject[] objectSets = ObjectSets;
				foreach (GameObject gameObject in objectSets)
				{
					if (gameObject == null)
					{
						Debug.LogError("There is null object sets in " + debugSrc.name, debugSrc);
						continue;
					}

					gameObject.TrySetActive(enable);
				}
			}

			public void EnableExclusiveObjectSets(bool enable, GameObject debugSrc)
			{
				GameObject[] exclusiveObjectSets = ExclusiveObjectSets;
				foreach (GameObject gameObject in exclusiveObjectSets)
				{
					if (gameObject == null)
					{
						Debug.LogError("There is null exclusive object sets in " + debugSrc.name, debugSrc);
						continue;
					}

					gameObject.TrySetActive(enable);
				}
			}
		}

		/// <summary>
		/// One-based index of the segment the inspector marks as active, while currentActiveSegment
		/// is zero-based; SetSegment keeps them one apart.
		/// </summary>
		private int desiredActiveSegment = 1;
		/// <summary>
		/// Multiplier on progress when computing Percent: with 0.5, full progress gives Percent 50,
		/// so only segments at or below 50 can be reached.
		/// </summary>
		public float PercentLimit = 1f;
		public Vector2 PercentLimitRandomRange = Vector2.one;
		[SerializeField]
		private List<BuildingSegment> segments = new List<BuildingSegment>
		{
			new BuildingSegment()
		};
		[SerializeField]
		private List<BuildingMode> modes = new List<BuildingMode>();
		/// <summary>
		/// Current progress in the range 0 to 100 times PercentLimit, changed only through
		/// SetPercentValue so EventPercentChanged fires.
		/// </summary>
		private float Percent;
		[SerializeField]
		[Range(0f, 1f)]
		private float UpgradeAnimationStartingPercent = 0.5f;

		[SerializeField]
		private bool disableAutomaticRefresh;
		private VMScriptableObject AssetObject;
		private int currentActiveSegment;
		private string currentActiveMode;
		private bool isUnderConstruction;
		private bool lastUpdateWasByRevert;
		private VMEditorTimer timer;
		[SerializeField]
		private PCBuildingAsset BuildingAsset;

		public UnityEvent OnFinalizedConstructionEvent;

		public bool SegmentsHaveSomeNulls => segments.Any((BuildingSegment s) => s.HaveSomeNulls);

		public bool ModesHaveSomeNulls => modes.Any((BuildingMode s) => s.HaveSomeNulls);

		public event Action EventInitializationFinished;
		public event Action<float> EventPercentChanged;
		public event Action<bool> EventUnderConstructionStateChanged;

		public int SegmentsCount => segments.Count;

		public int ModesCount => modes.Count;

		public bool IsUnderConstruction => isUnderConstruction;

		[field: SerializeField]
		public GameObject SpecialFX { get; private set; }

		[field: SerializeField]
		public Transform SpecialFXPivot { get; private set; }

		/// <summary>
		/// Segments from mod data are appended after any existing ones and numbered from 1, so
		/// numbers repeat until RefreshInspector renumbers them; their thresholds stay at 0 and the
		/// arrays are shared with the mod data.
		/// </summary>
		public void InitializeFromModData(ModBuildingData modBuildingData)
		{
			PercentLimit = modBuildingData.PercentLimit;
			PercentLimitRandomRange = modBuildingData.PercentLimitRandomRange;
			for (int i = 0; i < modBuildingData.Segments.Length; i++)
			{
				ModBuildingSegmentData modBuildingSegmentData = modBuildingData.Segments[i];
				BuildingSegment buildingSegment = new BuildingSegment
				{
					DevelopmentIndex = i + 1,
					Modules = modBuildingSegmentData.Modules,
					Scaffoldings = modBuildingSegmentData.Scaffoldings,
					ExclusiveModules = modBuildingSegmentData.ExclusiveModules
				};
				segments.Add(buildingSegment);
			}

			OnFinalizedConstructionEvent = modBuildingData.OnFinalizedConstructionEvent;
		}

		public void SetSegment(int segmentIndex)
		{
			GameObject gameObject = base.gameObject;
			int consSegments = SegmentsCount;
			// With 4 segments an index of 7 becomes 3 and -2 becomes 0.
			segmentIndex = Mathf.Clamp(segmentIndex, 0, consSegments - 1);
			bool movingForward = segmentIndex > currentActiveSegment;
			// Only segments between the old and new index change. Moving forward from 1 to 3 turns
			// on modules of segments 1..3; moving back from 3 to 1 turns off 2..3, because firstChangedSegment is
			// bumped past the one that stays visible.
			int firstChangedSegment = Math.Min(currentActiveSegment, segmentIndex);
			int lastChangedSegment = Math.Max(currentActiveSegment, segmentIndex);
			if (!movingForward)
			{
				// When the index is unchanged, first becomes index plus one and exceeds last, so
				// the loop below changes nothing.
				firstChangedSegment++;
			}
			string segmentModulesNullIndexes = "";
			string segmentScaffoldingsNullIndexes = "";
			// Exclusive modules belong to exactly one segment: every other segment's set is turned
			// off before the target's set is turned on.
			for (int i = 0; i < consSegments; i++)
			{
				if (i != segmentIndex)
				{
					segments[i].EnableExclusiveModules(enable: false, gameObject);
				}
			}
			segments[segmentIndex].EnableExclusiveModules(enable: true, gameObject);
			for (int j = firstChangedSegment; j <= lastChangedSegment; j++)
			{
				BuildingSegment buildingSegment = segments[j];
				bool foundNull = false;
				GameObject[] modules = buildingSegment.Modules;
				foreach (GameObject module in modules)
				{
					// The Unity null check skips both true nulls and destroyed objects, like the
					// checks used elsewhere.
					if (module != null)
					{
						module.gameObject.TrySetActive(movingForward);
					}
					else
					{
						foundNull = true;
					}
				}

				if (foundNull)
				{
					// Null positions are collected as one-based, comma-separated numbers, e.g.
					// "2,4,", and reported once after the loop.
					segmentModulesNullIndexes = segmentModulesNullIndexes + (j + 1) + ",";
				}

				foundNull = false;
				GameObject[] scaffoldings = buildingSegment.Scaffoldings;
				foreach (GameObject scaffolding in scaffoldings)
				{
					// Only true null references count as missing here; scaffolding stays visible
					// only while moving forward during construction.
					if (!ReferenceEquals(scaffolding, null))
					{
						scaffolding.gameObject.TrySetActive(movingForward && isUnderConstruction);
					}
					else
					{
						foundNull = true;
					}
				}

				if (foundNull)
				{
					segmentScaffoldingsNullIndexes = segmentScaffoldingsNullIndexes + (j + 1) + ",";
				}
			}

			if (segmentModulesNullIndexes.Length > 0)
			{
				DebugNoneInSegmens(segmentModulesNullIndexes, "Modules");
			}

			if (segmentScaffoldingsNullIndexes.Length > 0)
			{
				DebugNoneInSegmens(segmentScaffoldingsNullIndexes, "Scaffoldings");
			}

			currentActiveSegment = segmentIndex;
			// Keeps the inspector's one-based index in step, e.g. index 2 gives
			// desiredActiveSegment 3.
			desiredActiveSegment = currentActiveSegment + 1;
		}

		public void SetRevertedProgress(float progress)
		{
			SetRevertedProgress(progress, isThisUpgradeProgress: false);
		}

		/// <summary>
		/// Inverts progress, so 0.25 becomes 0.75; the flag makes SetProgress add scaffolding
		/// whatever the current state, and SetProgress clears it again.
		/// </summary>
		public void SetRevertedProgress(float progress, bool isThisUpgradeProgress)
		{
			lastUpdateWasByRevert = true;
			SetProgress(1f - progress, isThisUpgradeProgress);
		}

		public void SetRandomPercentLimit()
		{
			// An exact (1,1) range means no randomization; otherwise the limit is drawn with a
			// seed from the current millisecond and the visible segment is updated.
			if (!(PercentLimitRandomRange == Vector2.one))
			{
				UnityEngine.Random.InitState(DateTime.Now.Millisecond);
				PercentLimit = UnityEngine.Random.Range(PercentLimitRandomRange.x, PercentLimitRandomRange.y);
				OnPercentChanged();
			}
		}

		public void SetProgress(float progress, bool isThisUpgradeProgress = false)
		{
			if (isThisUpgradeProgress)
			{
				// Maps upgrade progress onto the upper part of the range: with a starting percent
				// of 0.5, 0 becomes 0.5 and 0.4 becomes 0.7.
				progress = progress * (1f - UpgradeAnimationStartingPercent) + UpgradeAnimationStartingPercent;
			}

			// Scaffolding is shown on reverts or when unfinished progress arrives outside
			// construction, and removed once construction reaches above 0.99.
			if (lastUpdateWasByRevert || (!isUnderConstruction && progress < 1f))
			{
				AddScaffoldings();
			}
			else if (isUnderConstruction && progress > 0.99f)
			{
				RemoveScaffoldings();
			}

			SetPercentValue(progress * 100f * PercentLimit);
			int segmentIndex = 0;
			// With thresholds 0, 33.3 and 66.7 and Percent 70, the third segment is chosen and
			// index 2 is applied; if none qualifies, index 0 is used after the error.
			BuildingSegment buildingSegment = segments.LastOrDefault((BuildingSegment segment) => segment != null && segment.Percent <= Percent);
			if (buildingSegment == null)
			{
				Debug.LogError("Could not find any segment with percent lower or equal to " + Percent + " when setting progress for " + base.name + ".");
			}
			else
			{
				segmentIndex = buildingSegment.DevelopmentIndex - 1;
			}

			SetSegment(segmentIndex);
			RefreshInspector();
			// The finalized event fires on every call with full progress, not only on the first.
			if (progress >= 1f)
			{
				OnFinalizedConstructionEvent?.Invoke();
			}

			lastUpdateWasByRevert = false;
		}

		/// <summary>
		/// Modes whose id equals modeID are skipped while all others have their sets disabled; the
		/// last match is then enabled, and a null modeID enables nothing.
		/// </summary>
		public void SetMode(string modeID = "")
		{
			int matchedModeIndex = 0;
			bool modeFound = false;
			for (int i = 0; i < ModesCount; i++)
			{
				BuildingMode buildingMode = modes[i];
				if (modeID != null && modeID.Equals(buildingMode.modeID))
				{
					matchedModeIndex = i;
					modeFound = true;
					continue;
				}

				buildingMode.EnableObjectSets(enable: false, base.gameObject);
				buildingMode.EnableExclusiveObjectSets(enable: false, base.gameObject);
			}

			if (modeFound)
			{
				BuildingMode matchedMode = modes[matchedModeIndex];
				matchedMode.EnableObjectSets(enable: true, base.gameObject);
				matchedMode.EnableExclusiveObjectSets(enable: true, base.gameObject);
				GameObject[] objectSets = matchedMode.ObjectSets;
				foreach (GameObject gameObject in objectSets)
				{
					if (gameObject != null)
					{
						gameObject.TrySetActive(true);
					}
				}
			}

			currentActiveMode = modeID;
		}

		public void SetAssetObject(VMScriptableObject assetObject)
		{
			AssetObject = assetObject;
		}

		/// <summary>
		/// Resets visuals to the first segment: its modules, scaffolding and exclusive modules on,
		/// all later ones off, with null slots collected for one error per kind.
		/// </summary>
		public void Init()
		{
			string consModulesNullIndexes = "";
			string consScaffoldingsNullIndexes = "";
			bool hasNullModule = false;
			bool hasNullScaffolding = false;
			GameObject[] modules = segments[0].Modules;
			foreach (GameObject module in modules)
			{
				if ((bool)module)
				{
					module.gameObject.SetActive(value: true);
				}
				else
				{
					hasNullModule = true;
				}
			}

			if (hasNullModule)
			{
				consModulesNullIndexes += "1,";
			}

			GameObject[] scaffoldings = segments[0].Scaffoldings;
			foreach (GameObject scaffolding in scaffoldings)
			{
				if ((bool)scaffolding)
				{
					scaffolding.gameObject.SetActive(value: true);
				}
				else
				{
					hasNullScaffolding = true;
				}
			}

			// hasNullScaffolding is not reset per segment, so once one segment has a null scaffolding every
			// later segment is listed too; segment 1 scaffolding nulls set it as well without
			// adding 1.
			for (int j = 1; j < segments.Count; j++)
			{
				hasNullModule = false;
				GameObject[] segmentModules = segments[j].Modules;
				foreach (GameObject module in segmentModules)
				{
					if ((bool)module)
					{
						module.gameObject.SetActive(value: false);
					}
					else
					{
						hasNullModule = true;
					}
				}

				segments[j].EnableExclusiveModules(enable: false, base.gameObject);
				if (hasNullModule)
				{
					consModulesNullIndexes = consModulesNullIndexes + (j + 1) + ",";
				}

				GameObject[] segmentScaffoldings = segments[j].Scaffoldings;
				foreach (GameObject scaffolding in segmentScaffoldings)
				{
					if ((bool)scaffolding)
					{
						scaffolding.gameObject.SetActive(value: false);
					}
					else
					{
						hasNullScaffolding = true;
					}
				}

				if (hasNullScaffolding)
				{
					consScaffoldingsNullIndexes = consScaffoldingsNullIndexes + (j + 1) + ",";
				}
			}

			segments[0].EnableExclusiveModules(enable: true, base.gameObject);
			if (consModulesNullIndexes.Length > 0)
			{
				DebugNoneInSegmens(consModulesNullIndexes, "Modules");
			}

			if (consScaffoldingsNullIndexes.Length > 0)
			{
				DebugNoneInSegmens(consScaffoldingsNullIndexes, "Scaffoldings");
			}

			currentActiveSegment = 0;
			desiredActiveSegment = 1;
			SetPercentValue(0f);
			// Set directly, so EventUnderConstructionStateChanged is not raised here.
			isUnderConstruction = true;
			// The default empty id disables all mode sets unless a mode's id is itself empty.
			SetMode();
			RefreshInspector();
			this.EventInitializationFinished?.Invoke();
		}

		/// <summary>
		/// Logs the collected one-based segment numbers with the trailing comma removed, e.g.
		/// "2,4," becomes "2,4".
		/// </summary>
		private void DebugNoneInSegmens(string isSomeNull, string whereString)
		{
			Debug.LogError(string.Concat(this, " - Asset Prefab - Segments[", isSomeNull.TrimEnd(','), "].", whereString, " haven't some Object"));
		}

		public void ShowBuilded()
		{
			SetProgress(1f, isThisUpgradeProgress: false);
			RemoveScaffoldings();
		}

		/// <summary>
		/// SetProgress(0) may add scaffolding and raise the construction event with true, after
		/// which RemoveScaffoldings hides it and raises false, leaving the building not under
		/// construction.
		/// </summary>
		public void ShowUnbuilded()
		{
			SetProgress(0f, isThisUpgradeProgress: false);
			RemoveScaffoldings();
		}

		public void RemoveScaffoldings()
		{
			foreach (BuildingSegment segment in segments)
			{
				GameObject[] scaffoldings = segment.Scaffoldings;
				foreach (GameObject gameObject in scaffoldings)
				{
					if ((bool)gameObject)
					{
						gameObject.gameObject.SetActive(value: false);
					}
				}
			}

			// The state event fires only on an actual change, so repeated calls stay silent.
			if (isUnderConstruction)
			{
				isUnderConstruction = false;
				this.EventUnderConstructionStateChanged?.Invoke(isUnderConstruction);
			}
		}

		public void AddScaffoldings()
		{
			foreach (BuildingSegment segment in segments)
			{
				GameObject[] scaffoldings = segment.Scaffoldings;
				foreach (GameObject gameObject in scaffoldings)
				{
					if ((bool)gameObject)
					{
						gameObject.gameObject.SetActive(value: true);
					}
				}
			}

			if (!isUnderConstruction)
			{
				isUnderConstruction = true;
				this.EventUnderConstructionStateChanged?.Invoke(isUnderConstruction);
			}
		}

		public void NotifyElectricityOn()
		{
		}

		public void NotifyElectricityOff()
		{
		}

		/// <summary>
		/// Sorts by the entered percent, ignoring the first segment's zero override, then renumbers
		/// so the lowest becomes segment 1.
		/// </summary>
		public void Reorder()
		{
			segments = segments.OrderBy((BuildingSegment a) => a.RawPercent).ToList();
			RefreshInspector();
		}

		public void RedistributePercents()
		{
			int segmentCount = SegmentsCount;
			// Even split: 4 segments get 0, 25, 50 and 75; with no segments the loop does not run.
			float percentStep = 100f / (float)segmentCount;
			for (int i = 0; i < segmentCount; i++)
			{
				segments[i].Percent = (float)i * percentStep;
			}

			RefreshInspector();
		}

		private void OnBuildingAssetChanged()
		{
			SetAssetObject(BuildingAsset);
		}

		private List<ModeSelectionEntry> ListModes()
		{
			if (!BuildingAsset)
			{
				return null;
			}

			List<ModeSelectionEntry> list = new List<ModeSelectionEntry>();
			string[] productionModes = BuildingAsset.Data.ProductionModes;
			foreach (string productionModeId in productionModes)
			{
				ModeSelectionEntry modeSelectionEntry = new ModeSelectionEntry();
				modeSelectionEntry.Id = productionModeId;
				modeSelectionEntry.WorldViewBuilding = this;
				list.Add(modeSelectionEntry);
			}

			return list;
		}

		private void AddMode(PCBuildingModeAsset modeAsset)
		{
			BuildingMode buildingMode = new BuildingMode();
			buildingMode.modeID = modeAsset.Data.ID;
			modes.Add(buildingMode);
		}

		public void ConstructionTest(float duration = 2f)
		{
			Test(duration, delegate(float time)
			{
				SetProgress(time);
			});
		}

		public void DeconstructionTest(float duration = 2f)
		{
			Test(duration, SetRevertedProgress);
		}

		/// <summary>
		/// Stops any running timer so only one test drives progress, and calls Init so each test
		/// starts from the first segment; every tick value is passed to progressAction.
		/// </summary>
		private void Test(float duration, Action<float> progressAction)
		{
			timer?.Stop();
			timer = new VMEditorTimer();
			timer.Ticked += progressAction;
			Init();
			timer.Start(duration);
		}

		public void Stop()
		{
			timer?.Stop();
		}

		private void OnValidate()
		{
			if (!disableAutomaticRefresh)
			{
				RefreshInspector();
				// Init overwrites desiredActiveSegment and Percent, so both are saved and restored
				// afterwards; the shown segment stays the first one.
				int savedDesiredActiveSegment = desiredActiveSegment;
				float percent = Percent;
				Init();
				desiredActiveSegment = savedDesiredActiveSegment;
				SetPercentValue(percent);
			}
		}

		private void OnPercentChanged()
		{
			// Unlike SetProgress, this lookup uses a strict comparison against Percent scaled
			// again by PercentLimit, and leaves the segment unchanged when none qualifies.
			BuildingSegment buildingSegment = segments.LastOrDefault((BuildingSegment a) => a.Percent < Percent * PercentLimit);
			if (buildingSegment != null)
			{
				SetSegment(buildingSegment.DevelopmentIndex - 1);
				RefreshInspector();
			}
		}

		private void OnDesiredSegmentChanged()
		{
			SetSegment(desiredActiveSegment - 1);
			SetPercentValue(segments[currentActiveSegment].Percent);
			RefreshInspector();
		}

		private void SetPercentValue(float percent)
		{
			// Exact comparison: the event fires only when the value really changes.
			if (!(Percent == percent))
			{
				Percent = percent;
				this.EventPercentChanged?.Invoke(Percent);
			}
		}

		public float GetCurrentPercent()
		{
			return Percent;
		}

		private void RefreshInspector()
		{
			for (int i = 0; i < segments.Count; i++)
			{
				segments[i].DevelopmentIndex = i + 1;
				// Segments at zero-based positions below desiredActiveSegment are marked active,
				// e.g. desired 2 marks the first two.
				segments[i].IsActive = desiredActiveSegment > i;
			}
		}
	}
}
