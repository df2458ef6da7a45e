/*
 * Runs an immigration cycle for a building. The cycle goes from a searching timer to a march
 * request, then a marching timer, then an entry request, and then back to searching. Both timers
 * run on a production submodule that this class creates and for which it also acts as user and
 * points provider. Each stage hooks the next step to the submodule's finished-cycle event, and
 * that step unhooks it. The two request stages wait for the Accept or Decline methods, and the
 * stage is kept in the base module's integer status. Groups come from predefined waves in order,
 * then from weighted random picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Notifications;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using Zenject;

namespace PC
{
	public class PCBuildingFunctionModuleImmigrationHandler : PCBuildingFunctionModuleAbstract,
			IPCBuildingFunctionModuleProductionUser, IPCBuildingFunctionModuleProductionProvider, IProductionPointsProvider
    {
		/// <summary>
		/// Stages of the cycle in order. The values are cast to and from the base module's integer
		/// status, so reordering them changes what a stored status means.
		/// </summary>
		public enum ImmigrantsStatus
		{
			Searching,
			MarchRequestPending,
			Marching,
			EntryRequestPending,
		}
		
		public ImmigrantsStatus CurrentStatus
		{
			get => (ImmigrantsStatus) CurrentModuleStatus;
			private set => CurrentModuleStatus = (int) value;
		}
		
		// subscribers
		[field: SerializeField] public event Action<PCBuildingFunctionModuleImmigrationHandler> EventStatusChanged;
		[field: SerializeField] public event Action<PCBuildingFunctionModuleImmigrationHandler> EventSearchingStarted;
		[field: SerializeField] public event Action<PCBuildingFunctionModuleImmigrationHandler> EventMarchRequested;
		[field: SerializeField] public event Action<PCBuildingFunctionModuleImmigrationHandler> EventMarchingStarted;
		[field: SerializeField] public event Action<PCBuildingFunctionModuleImmigrationHandler> EventEntryRequested;
		
		// injects
		[Inject] private PCDefaults Defaults;
		[Inject] private PCCitizenManager CitizensManager;
		[Inject] private PCResourceSet.Factory ResourceSetFactory;
		[Inject] protected PCResourceManager ResourceManager;

		// references
		[field: SerializeField] public PCBuildingFunctionModuleImmigrationHandlerIncomingImmigrantsData IncomingGroup { get; private set; }
		[field: SerializeField] public PCCitizenWorkforce Workforce { get; private set; }

		// serialized
		[SerializeField] private int NextDefinedWaveID;
		[SerializeField] private PCBuildingFunctionModuleProductionSubmodule Production;
		

		public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule()
		{
			return Production;
		}

		/// <summary>
		/// Creates the production submodule and passes this module to it in the user and provider
		/// roles, alongside the workforce.
		/// </summary>
		public void Initialize(PCBuildingFunctionAbstract rootFunction, PCCitizenWorkforce workforce)
		{
            base.Initialize(rootFunction);
            
            Workforce = workforce;
            Production = GenericFactory.Create<PCBuildingFunctionModuleProductionSubmodule>(this);
            Production.Initialize(RootFunction, this, Workforce, this);
		}

		/// <summary>
		/// The int overload of Random.Range excludes the upper bound, so a detection range of 10 to
		/// 20 gives a timer of 10 to 19 points.
		/// </summary>
		private int GetSearchingTimer()
		{
			return UnityEngine.Random.Range(Defaults.SignalDetection.x, Defaults.SignalDetection.y);
		}

		private int GetMarchingTimer()
		{
			return UnityEngine.Random.Range(Defaults.SurvivorMarchTimer.x, Defaults.SurvivorMarchTimer.y);
		}

		/// <summary>
		/// Cycle length divided by ticks per milestone: 300 points with 100 ticks per milestone
		/// gives 3.0.
		/// </summary>
		public float ConvertTimeToMonths()
		{
			return Production.GetProductionCyclePoints() / (float)Defaults.BaseTicksPerMilestone;
		}

		/// <summary>
		/// Replaces the production reference with the linked submodule and enters the searching
		/// stage, which starts the whole loop.
		/// </summary>
		public virtual void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
		{
			Production = productionModule;
			StartSearching();
		}

		/// <summary>
		/// Progress is hidden only while searching, so the march countdown is shown but the search
		/// duration is not.
		/// </summary>
		private void ChangeCurrentStatus(ImmigrantsStatus newStatue)
		{
			CurrentStatus = newStatue;
			Production.ProductionCycle.SetProgressHidden(CurrentStatus == ImmigrantsStatus.Searching);
		}
		
		/// <summary>
		/// Destroys the previous group first, so group data exists only from a march request until
		/// the next search. Searching needs workforce, and RequestMarch is hooked to the end of the
		/// cycle.
		/// </summary>
		private void StartSearching()
		{
			RemoveIncomingGroupData();

			ChangeCurrentStatus(ImmigrantsStatus.Searching);

			Production.IsWorkforceRequired = true;
			Production.SetProductionCyclePoints(GetSearchingTimer());
			Production.EventFinishedProductionCycle += RequestMarch;
			Production.TryToStartProductionCycle();
			
			EventSearchingStarted?.Invoke(this);
		}

		private void RemoveIncomingGroupData()
		{
			if (IncomingGroup.SafeIsUnityNull())
			{
				return;
			}
			
			IXRANEX.VMScriptableObject.DestroyImmediate(IncomingGroup);
			IncomingGroup = null;
		}

		/// <summary>
		/// Parameterless overload used as the finished-cycle handler; it asks for a predefined or
		/// random group.
		/// </summary>
		private void RequestMarch()
		{
			RequestMarch(null);
		}
		
		/// <summary>
		/// Acts only while searching. The marching timer is set before SetNewGroup because a
		/// predefined wave overwrites it with its own tick count. Marching needs no workforce, and
		/// the cycle stays stopped until AcceptMarchRequest.
		/// </summary>
		private void RequestMarch(PCDataDefaultsTuple.EImmigrantsGroup? groupType = null, PCCitizenTribe forceTribe = null)
		{
			if (CurrentStatus != ImmigrantsStatus.Searching)
			{
				return;
			}

			Production.EventFinishedProductionCycle -= RequestMarch;
			Production.ProductionCycle.StopProductionCycle();

			
			Production.IsWorkforceRequired = false;
			Production.SetProductionCyclePoints(GetMarchingTimer());
            SetNewGroup(groupType, forceTribe);

			ChangeCurrentStatus(ImmigrantsStatus.MarchRequestPending);
			
			EventMarchRequested?.Invoke(this);
		}
		
		/// <summary>
		/// Reached through AcceptMarchRequest. It restarts the cycle with the marching points
		/// already set and hooks RequestEntry to its end.
		/// </summary>
		private void StartMarch()
		{
			if (CurrentStatus != ImmigrantsStatus.MarchRequestPending)
			{
				return;
			}
			
			ChangeCurrentStatus(ImmigrantsStatus.Marching);

			Production.EventFinishedProductionCycle += RequestEntry;
			Production.TryToStartProductionCycle();

			EventMarchingStarted?.Invoke(this);
		}
		
		/// <summary>
		/// Stops the cycle when the march ends and waits for AcceptEntryRequest or
		/// DeclineEntryRequest.
		/// </summary>
		private void RequestEntry()
		{
			if (CurrentStatus != ImmigrantsStatus.Marching)
			{
				return;
			}

			Production.EventFinishedProductionCycle -= RequestEntry;
			Production.ProductionCycle.StopProductionCycle();
			
			ChangeCurrentStatus(ImmigrantsStatus.EntryRequestPending);
			
			EventEntryRequested?.Invoke(this);
		}

		public void AcceptMarchRequest()
		{
			if (CurrentStatus != ImmigrantsStatus.MarchRequestPending)
			{
				return;
			}

			StartMarch();
		}
		
		public void DeclineMarchRequest()
		{
			if (CurrentStatus != ImmigrantsStatus.MarchRequestPending)
			{
				return;
			}
			
			StartSearching();
		}
		
		/// <summary>
		/// The group's citizens and resources are added before the new search destroys the group
		/// data; swapping these two calls would lose the group.
		/// </summary>
		public void AcceptEntryRequest()
		{
			if (CurrentStatus != ImmigrantsStatus.EntryRequestPending)
			{
				return;
			}

			HandleIncomingGroup();
			StartSearching();
		}

		public void DeclineEntryRequest()
		{
			if (CurrentStatus != ImmigrantsStatus.EntryRequestPending)
			{
				return;
			}
			
			StartSearching();
		}

		/// <summary>
		/// The cycle may run only in the two timed stages, so it stays halted while a request is
		/// pending.
		/// </summary>
		public bool CanStartProduction()
		{
			return CurrentStatus == ImmigrantsStatus.Searching || CurrentStatus == ImmigrantsStatus.Marching;
		}

		public bool CanFinishProduction()
		{
			return true;
		}

		public int GetCalculatedProductionPoints()
		{
			return 1;
		}

		public void CalculateProductionPoints()
		{
		}

		/// <summary>
		/// With no group type, a predefined wave is tried first, and a random group is made only
		/// once the waves are used up. An explicit type always makes a random group.
		/// </summary>
		private void SetNewGroup( PCDataDefaultsTuple.EImmigrantsGroup? groupType, PCCitizenTribe forceTribe = null )
		{
			if (groupType == null)
			{
				if (!SetNewDefinedIncomingGroup())
				{
					SetNewRandomIncomingGroup(GetRandomIncomingGroup(), forceTribe);
				}	
			}
			else
			{
				SetNewRandomIncomingGroup(groupType.Value, forceTribe);
			}
		}

		/// <summary>
		/// While fewer tribes than the community maximum have citizens, every tribe, including
		/// empty ones, may be chosen. Otherwise only populated tribes count.
		/// </summary>
		private List<PCCitizenTribe> GetAvailableTribesToUseForNewGroup()
		{
			var availableTribes = CitizensManager.GetTribes()
			                                     .Where(citizenTribe => citizenTribe.Citizens.Count > 0)
			                                     .ToList();

			if (availableTribes.Count < Defaults.Data.MaxTribesInCommunity)
			{
				return CitizensManager.GetTribes();
			}

			return availableTribes;
		}

		/// <summary>
		/// Size is drawn from this type's range: 3 to 6 gives 3, 4 or 5 citizens. The tribe is a
		/// random populated one. Resources come from one random entry flagged random whose group
		/// equals the enum name; if none matches, a null list is passed to the split.
		/// </summary>
		private void SetNewRandomIncomingGroup(PCDataDefaultsTuple.EImmigrantsGroup groupType, PCCitizenTribe forceTribe = null)
		{
			var countRange = Defaults.ImmigrantsGroupsSizes[(int)groupType];

			var count = UnityEngine.Random.Range(countRange.x, countRange.y);
			var tribe = CitizensManager.GetTribes()
			                           .Where(citizenTribe => citizenTribe.Citizens.Count > 0)
			                           .GetRandomElement();
			
			PCResourceSet resources = ResourceSetFactory.Create( this );
			var incomingGroupSizeID = groupType.ToString();
			
			var relatedResources = Defaults.ImmigrantsResources.DataArray
			                               .Where(d => d.Group == incomingGroupSizeID && d.IsRandom);

			string[] resourcesToUse = null;
			if (relatedResources != null && relatedResources.Count() > 0)
			{
				resourcesToUse = relatedResources.ElementAt(UnityEngine.Random.Range(0, relatedResources.Count()))
				                                 .Resources;
			}

			PCResourceSet.SplitResourcesListBetweenSets(resourcesToUse, null, resources);

			IncomingGroup = GenericFactory.Create<PCBuildingFunctionModuleImmigrationHandlerIncomingImmigrantsData>(this);
			IncomingGroup.Initialize(tribe, groupType, count, resources);
		}
		
		/// <summary>
		/// Builds a group from the wave at NextDefinedWaveID: its tribe if available, its size,
		/// count and resource entry, with its tick count as the march length. It then advances the
		/// index, and returns false when no waves remain.
		/// </summary>
		private bool SetNewDefinedIncomingGroup()
		{
			PCDataImmigrationSheet immigrantWaves = Defaults.ImmigrantsWaves;
			
			if (NextDefinedWaveID >= immigrantWaves.DataArray.Length)
			{
				return false;
			}

			PCDataImmigrationTuple waveData = immigrantWaves.DataArray[NextDefinedWaveID];
			List<PCCitizenTribe> availableTribes = GetAvailableTribesToUseForNewGroup();
			
			// A missing match fails the negation test and falls back to a random available tribe.
			var tribe = availableTribes.FirstOrDefault(t => t.GetAssetId() == waveData.TribeID);
			if (!tribe)
			{
				tribe = availableTribes.GetRandomElement();
			}
			
			var groupSize = EnumHelpers<PCDataDefaultsTuple.EImmigrantsGroup>.Convert(waveData.ImmigrantsGroup);
			PCResourceSet resources = ResourceSetFactory.Create( this );
			PCResourceSet.SplitResourcesListBetweenSets( Defaults.ImmigrantsResources.DataArray.FirstOrDefault(r => r.ID == waveData.ResourceID).Resources, null, resources);

			IncomingGroup = GenericFactory.Create<PCBuildingFunctionModuleImmigrationHandlerIncomingImmigrantsData>( this );
			IncomingGroup.Initialize(tribe, groupSize, waveData.Count, resources);

			Production.SetProductionCyclePoints(waveData.Tick);
			NextDefinedWaveID++;
			
			return true;
		}
		
		/// <summary>
		/// Picks a size by weight from the probability set whose comfort range holds the comfort
		/// value, which is 0 here. A draw in [0, sum) is compared with the running total: with
		/// Small 2 and Medium 2, draws 0 to 2 give Small and 3 gives Medium. Falls back to Small
		/// when no set matches.
		/// </summary>
		private PCDataDefaultsTuple.EImmigrantsGroup GetRandomIncomingGroup()
		{
			int comfort = 0;
			var probabilities = Defaults.ImmigrantsGroupsProbability
			                            .FirstOrDefault(p => comfort >= p.ComfortRange.x && comfort <= p.ComfortRange.y);

			var groupType = PCDataDefaultsTuple.EImmigrantsGroup.Small;

			if (probabilities == null)
			{
				Debug.LogError($"There is no defined group for current comfort value ({comfort})");
			}
			else
			{
				var summedProbabilities = probabilities.Probabilities.Sum(p => p.Value);
				
				var random = UnityEngine.Random.Range(0, summedProbabilities);
				var currentProbability = 0;
				foreach (var probability in probabilities.Probabilities)
				{
					currentProbability += probability.Value;
					if (currentProbability >= random)
					{
						groupType = probability.Key;
						break;
					}
				}
			}

			return groupType;
		}

		/// <summary>
		/// First throws if the group's tribe is no longer in the manager's list. New citizens join
		/// the tribe, then this building's cluster, and the group's resources go to the resource
		/// manager.
		/// </summary>
		private void HandleIncomingGroup()
		{
			var tribe = CitizensManager.GetTribes()
			                           .First(tribe => tribe == IncomingGroup.Tribe);
			
			var citizens = tribe.TribeCitizensManager.AddCitizens(IncomingGroup.CitizensCount);
			RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(citizens, "Obsolete");
			
			ResourceManager.AddResources(IncomingGroup.Resources);
		}

		#region CONSOLE

		/// <summary>
		/// Ends the search at once; it has no effect outside the searching stage.
		/// </summary>
		public void CONSOLE_SkipSearchTime()
		{
			RequestMarch();
		}

		public void CONSOLE_SkipMarchTime()
		{
			RequestEntry();
		}

		/// <summary>
		/// Sets which wave the next march request uses and restarts the search.
		/// </summary>
		public void CONSOLE_RequestDefinedWave(int waveID)
		{
			NextDefinedWaveID = waveID;
			StartSearching();
		}

		/// <summary>
		/// Forces the searching status so the guard in RequestMarch lets a group of the given type
		/// through from any stage.
		/// </summary>
		private void CONSOLE_RequestMarch(PCDataDefaultsTuple.EImmigrantsGroup groupType, PCCitizenTribe forceTribe = null)
		{
			ChangeCurrentStatus( ImmigrantsStatus.Searching );
			RequestMarch( groupType, forceTribe );
		}

		public void CONSOLE_RequestAnyMarch()
		{
			CONSOLE_RequestMarch( GetRandomIncomingGroup() );
		}

		/// <summary>
		/// Accepts a pending march and ends it at once, skipping the marching timer.
		/// </summary>
		private void CONSOLE_RequestEntry()
		{
			AcceptMarchRequest();
			RequestEntry();
		}

		public void CONSOLE_RequestAnyEntry()
		{
			CONSOLE_RequestAnyMarch();
			CONSOLE_RequestEntry();
		}

		#endregion
	}
}
