/*
 * Computes a cluster's crime level and applies its effects, which are theft from produced
 * resources and the periodic injury of a random citizen. RefreshCrime derives crime per citizen
 * from tribe unrest and police efficiency, maps it to a bracket, and from the bracket and trait
 * modifiers derives a theft percentage and the number of ticks between injuries. The manager
 * registers with the time manager so that OnTick counts toward the next injury. StealResources is
 * called with batches of production and carries leftover amounts between calls. Trait rate events
 * recompute the rates, and a crime value above 50 sends or stacks a critical crime-crisis log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Notifications;
using PC.Quests;
using PC.Traits;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    
	public class PCClusterCrimeManager : VMSerializableScriptableObject, ITimeClient
	{
		[Inject] private PCDefaults Defaults;
		[Inject] private ITimeManager TimeManager;
		[Inject] private INotificationManager NotificationManager;
		[Inject] private PCCitizenNeedsDataManager CitizenNeedsDataManager;
		[Inject] private PCClusterManager ClusterManager;
		[Inject] private PCResourceSet.Factory ResourceSetFactory;
		[Inject] private PCQuestManager QuestManager;
		[Inject] private PCTraitsManager TraitsManager;

		/// <summary>
		/// One entry is appended for each theft, holding the tick and the amount stolen.
		/// </summary>
		public List<(int tick, int amount)> StolenResources_TickVsAmount = new List<(int, int)>();
		public int LogInfo_InjuredCitizens;
		public PCResourceSet LogInfo_StolenResources;

		[field: SerializeField] public PCClusterCitizenManager ClusterCitizenManager { get; private set; }

		[field: SerializeField] public int CurrentCrimeValue { get; private set; }
		[field: SerializeField] public int CurrentCrimeBracketIndex { get; private set; }
		[field: SerializeField] public int CrimeTheftFrequency { get; private set; }
		/// <summary>
		/// A value of -1 disables injuries; any other value is the tick count that OnTick waits
		/// before injuring a citizen.
		/// </summary>
		[field: SerializeField] public int MurderInterval { get; private set; }
		[field: SerializeField] public int TimeFromLastMurder { get; private set; }
		/// <summary>
		/// Production that has not yet been stolen from, carried over between StealResources calls.
		/// </summary>
		[field: SerializeField] public int ProducedResourcesSinceLastTheft { get; private set; }
		[field: SerializeField] public int OverallPoliceEfficiency { get; private set; }
		[field: SerializeField] public int TotalUnrestValue { get; private set; }
		[field: SerializeField] public float MurdersFrequency { get; private set; }
		[field: SerializeField] [field: HideInInspector] public bool IsSimulation { get; private set; }

		[field: SerializeField] public event Action<int> EventCrimeValueChanged;
		[field: SerializeField] public event Action<int> EventOverallPoliceEfficiencyChanged;
		[field: SerializeField] public event Action<int> EventResourceStolenInCluster;
		[field: SerializeField] public event Action EventCitizenInjuredInCluster;

		/// <summary>
		/// Theft and injuries apply only while the population is above the configured threshold.
		/// </summary>
		public bool CrimeHasConsequences => this.ClusterCitizenManager.GetCitizenCount(true) > this.Defaults.Data.CrimeExcludedPopulationThreshold;

		public void Initialize(PCClusterCitizenManager clusterCitizenManager)
		{
			this.ClusterCitizenManager = clusterCitizenManager;
			// Created here so that StealResources has a set to add into, which means Initialize
			// must run before any theft.
			this.LogInfo_StolenResources = this.ResourceSetFactory.Create(this);

			this.RefreshCrime(true);
			this.ClusterCitizenManager.Cluster.ClusterTraitsManager.EventTraitModifyTheftsRate += this.OnTheftRateChanged;
			this.ClusterCitizenManager.Cluster.ClusterTraitsManager.EventTraitModifyMurdersRate += this.OnMurderRateChanged;
			// Removing the handler before adding it prevents a double subscription, and it also
			// re-arms the crisis log after SendCrimeCrisisLog unsubscribes itself.
			this.EventCrimeValueChanged -= this.SendCrimeCrisisLog;
			this.EventCrimeValueChanged += this.SendCrimeCrisisLog;

			// Without a time manager, OnTick is never registered and no injuries occur.
			this.TimeManager?.RegisterClient(this, 1);
		}

		public void OnTick(int tickFrequency)
		{
			// While injuries are disabled, the counter is held at 0 so that counting restarts once
			// an interval is set.
			if (this.MurderInterval == -1)
			{
				if(this.TimeFromLastMurder!=0)
					this.TimeFromLastMurder = 0;
				return;
			}

			// With an interval of 3, ticks one to three raise the counter to 3, and the fourth
			// tick injures a citizen and resets it, so injuries happen every fourth tick.
			if (this.TimeFromLastMurder >= this.MurderInterval)
				this.InjureCitizen();
			else
				this.TimeFromLastMurder++;
		}

		private void InjureCitizen()
		{
			this.TimeFromLastMurder = 0;
			PCCitizen citizen = this.ClusterCitizenManager.Citizens.GetRandomElement();
			
			// Removing the status before adding it restarts the injury for a full cycle, even if
			// the citizen was already injured.
			citizen.RemoveStatus("Injured");
			citizen.AddStatus("Injured", this.Defaults.BaseTicksPerCycle, true);
			this.LogInfo_InjuredCitizens++;

			this.EventCitizenInjuredInCluster?.Invoke();
		}

		public void RefreshCrime(bool onInitialization = false, bool isSimulationRefresh = false)
		{
			this.IsSimulation = isSimulationRefresh;
			
			int lastCrimeValue = this.CurrentCrimeValue;

			this.TotalUnrestValue = 0;
			HashSet<PCCitizen> pool = this.ClusterCitizenManager.Citizens;
			// A simulation refresh evaluates the hypothetical pool from a citizen transfer instead
			// of the live citizens.
			if(this.IsSimulation)
				pool = this.ClusterCitizenManager.CalculateTransferSimulationPool();

			// When a simulated transfer adds citizens, police efficiency keeps its current value
			// instead of being summed from the pool.
			bool isSimulationAdding = this.IsSimulation && pool.Count > this.ClusterCitizenManager.Citizens.Count;
			foreach (IGrouping<PCCitizenTribe,PCCitizen> tribe in pool?.GroupBy(c => c.Tribe))
			{
				// Unrest is weighted by tribe size: tribes with unrest 50 and 3 members and unrest
				// 40 and 2 members give a total of 230.
				this.TotalUnrestValue += tribe.Key.TribeUnrest.UnrestValue * tribe.ToList().Count;
			}

			int lastPVal = this.OverallPoliceEfficiency;
			// An empty pool gives 0 police efficiency.
			this.OverallPoliceEfficiency = pool.Count > 0 ? isSimulationAdding ? this.OverallPoliceEfficiency : pool.Where(c => c.IsPoliceman()).Sum(c => c.PolicemanEfficiency) : 0;
			if(lastPVal != this.OverallPoliceEfficiency)
				this.EventOverallPoliceEfficiencyChanged?.Invoke(this.OverallPoliceEfficiency);
			
			// Crime is the average of unrest minus police efficiency per citizen, clamped to
			// 0..100; integer division truncates first, so unrest 250 minus police 0 over 4
			// citizens gives 62.
			this.CurrentCrimeValue = pool.Count > 0 ? Mathf.Clamp(((this.TotalUnrestValue - this.OverallPoliceEfficiency) / pool.Count), 0, 100) : 0;
			
			// During initialization, the bracket, the theft rate and the event are forced even if
			// the value did not change.
			bool crimeValueChanged = lastCrimeValue != this.CurrentCrimeValue || onInitialization;

			if(crimeValueChanged)
				 this.CountCrimeBasedValues(onInitialization);

			// Below the threshold, injuries are disabled; otherwise the murder rates are
			// recomputed on every refresh, whether or not the crime value changed.
			if (!this.CrimeHasConsequences)
				this.MurderInterval = -1;
			else
				this.CountMurderRates(pool.Count);

			// The event fires last, so listeners see the updated bracket, theft rate and injury
			// interval.
			if(crimeValueChanged)
				this.EventCrimeValueChanged?.Invoke(this.CurrentCrimeValue);
		}

		/// <summary>
		/// Gathers the activated theft-rate and murder-rate traits and maps child traits to their
		/// parent id. The id set removes duplicates, and for each id the first matching instance in
		/// the trait state is returned.
		/// </summary>
		public List<PCTraitInstance> GetCrimeTraits()
		{
			List<PCTraitInstance> crimeTraits = new List<PCTraitInstance>();

			List<PCTraitInstance> theftTraits = this.TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.ModifyTheftsRate);
			theftTraits.AddRange(this.TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.ModifyMurdersRate));

			HashSet<string> traitIDs = new HashSet<string>();
			foreach (PCTraitInstance theftTrait in theftTraits)
			{
				traitIDs.Add(theftTrait.Parent ? theftTrait.Trait.ParentTraitID : theftTrait.Trait.GetId());
			}

			foreach (string traitID in traitIDs)
			{
				foreach (PCTraitInstance trait in this.TraitsManager.GetState().TraitsInstances)
				{
					if (trait.ID == traitID)
					{
						crimeTraits.Add(trait);
						break;
					}
				}
			}
			
			return crimeTraits;
		}

		private void CountMurderRates(int poolCount)
		{
			// The bracket's rate is multiplied by the trait modifier, clamped to 0..1, rounded to
			// two places and then multiplied by the pool size. For example, a rate of 0.05 with 20
			// citizens gives 1.0, and with 240 base ticks per cycle the interval is 240.
			this.MurdersFrequency = (float)Math.Round(Mathf.Clamp01(this.Defaults.CrimeMurders[this.CurrentCrimeBracketIndex] * this.ClusterCitizenManager.Cluster.ClusterTraitsManager.GetFloatModifier(EClusterModifiers.MurdersRate)), 2) * poolCount;
			// Pools smaller than 3, or a frequency of zero, give -1, which disables injuries.
			this.MurderInterval = Mathf.FloorToInt(poolCount < 3 || this.MurdersFrequency == 0 ? -1 : this.Defaults.Data.BaseTicksPerCycle / this.MurdersFrequency);
		}
		
		private void CountCrimeBasedValues(bool force = false)
		{
			int lastIndex = this.CurrentCrimeBracketIndex;
			
			// Both sides of the comparison are rounded to two decimals as decimal values, so a
			// crime value of 62 compares as exactly 0.62.
			decimal cVal = Math.Round((decimal)(this.CurrentCrimeValue / 100f), 2);
			int index = 0;
			// The first bracket whose bound is at least the value wins: with bounds 0.25, 0.5,
			// 0.75 and 1, a value of 0.62 gives index 2. If no bound matches, the previous index
			// is kept.
			foreach (float bracket in this.Defaults.CrimeBrackets)
			{
				if (cVal <= Math.Round((decimal)bracket, 2))
				{
					this.CurrentCrimeBracketIndex = index;
					break;
				}
				index++;
			}

			// Theft frequency depends only on the bracket, so it is recomputed only when the
			// bracket changes or when the call is forced.
			if (lastIndex != this.CurrentCrimeBracketIndex || force)
				this.CountTheftFrequency();
		}

		private void CountTheftFrequency()
		{
			// The result is a whole percentage that is truncated, so a modified rate of 0.125
			// gives 12.
			this.CrimeTheftFrequency = (int)(Mathf.Clamp01(this.Defaults.CrimeThefts[this.CurrentCrimeBracketIndex] * this.ClusterCitizenManager.Cluster.ClusterTraitsManager.GetFloatModifier(EClusterModifiers.TheftsRate)) * 100);
		}

		public void StealResources(PCResourceSet producedMaterials)
		{
			// We return if any of the resources has Immunity to Theft.
			if (producedMaterials.ValueByResource.Any(pair => pair.Key.Asset.Data.IsImmuneToTheft))
				return;
			
			// Below the threshold nothing is stolen, and the carried amount is reset.
			if (!this.CrimeHasConsequences)
			{
				if (this.ProducedResourcesSinceLastTheft != 0)
					this.ProducedResourcesSinceLastTheft = 0;
				return;
			}

			int totalProducedResources = producedMaterials.TotalAmount + this.ProducedResourcesSinceLastTheft;
			// Production and carry are summed and taken as an integer percentage: 30 produced plus
			// 5 carried at 12 gives 35 * 12 / 100 = 4.
			int amountToSteal = this.CrimeTheftFrequency == 0 ? 0 : Mathf.FloorToInt(totalProducedResources * this.CrimeTheftFrequency / 100);

			if (amountToSteal > 0)
			{
				// The carry becomes the total modulo the percentage value, so the example above
				// gives 35 % 12 = 11.
				int remainderLeft = totalProducedResources % this.CrimeTheftFrequency;
				this.ProducedResourcesSinceLastTheft = remainderLeft;

				PCResourceSet stolenResources = this.ResourceSetFactory.Create(this);
				// The stolen amount is moved out of the produced set into a temporary set.
				producedMaterials.RemoveAmount(amountToSteal, stolenResources);

				this.ClusterManager.GetState().AllStolenResourcesInLast24H.AddFromAnother(stolenResources);
				// The resource dictionary is copied for the incident record because the temporary
				// set is destroyed at the end of this block.
				this.ClusterManager.GetState().AddCrimeIncident(0, new Dictionary<PCResource, int>(stolenResources.ValueByResource));

				this.LogInfo_StolenResources.AddFromAnother(stolenResources);
				
				this.QuestManager.GetState().QuestsProgresses.IncreaseStolenResources(amountToSteal);
				
				this.StolenResources_TickVsAmount.Add((this.TimeManager.CurrentTick, amountToSteal));
				this.EventResourceStolenInCluster?.Invoke(amountToSteal);
				
				// The temporary set is destroyed only after every consumer above has copied its
				// contents.
				DestroyImmediate(stolenResources);
			}
			else
			{
				// When nothing was stolen but theft is active, the whole batch is carried into the
				// next call; when the theft rate is 0, the carry is reset instead.
				if (this.CrimeTheftFrequency != 0)
					this.ProducedResourcesSinceLastTheft += producedMaterials.TotalAmount;
				else
				{
					if(this.ProducedResourcesSinceLastTheft != 0)
						this.ProducedResourcesSinceLastTheft = 0;
				}
			}
		}
		
		private void OnMurderRateChanged()
		{
			// Uses the live citizen count, not a simulation pool.
			this.CountMurderRates(this.ClusterCitizenManager.Citizens.Count);
		}

		private void OnTheftRateChanged()
		{
			this.CountTheftFrequency();
		}

		private void SendCrimeCrisisLog(int currentCrimeValue)
		{
			// Values of 50 or below, or any value while crime has no consequences, send nothing
			// and keep the handler subscribed.
			if(currentCrimeValue <= 50 || !this.CrimeHasConsequences)
				return;

			// Unsubscribing means one log per crossing above 50, until Initialize subscribes the
			// handler again.
			this.EventCrimeValueChanged -= this.SendCrimeCrisisLog;

			PCNotificationLog crimeCrisisLog = this.NotificationManager.TryGetStackedLogByNotificationType(ENotificationType.CrimeCrisis);
			// If a crisis log is already stacked, this cluster is added to it with the district
			// count increased by one, and no new log is sent.
			if (crimeCrisisLog)
			{
				int count = crimeCrisisLog.StackedEntitiesCount + 1;
				
				crimeCrisisLog.Stack(out PCNotificationStackableEntity crimeCrisisStackableEntity, LocalizationStaticKeys.LOGS_Log_CrimeCrisis, new Dictionary<string, string>() { { "DistrictsWithHighCrimesCount", count.ToString() } })
					.SetSource(this.ClusterCitizenManager.Cluster, crimeCrisisStackableEntity);
				return;
			}
			
			// Otherwise a new critical log is created with a count of 1, stacked with this cluster
			// as its source, and then sent.
			crimeCrisisLog = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_CrimeCrisis, this.CitizenNeedsDataManager.StatusCategoriesAssetSet.CrimeCategory.GetIcon, ENotificationType.CrimeCrisis, new Dictionary<string, string>() { { "DistrictsWithHighCrimesCount", $"{1}" } })
				.AsCritical()
				.Stack(out PCNotificationStackableEntity newStackableEntity)
				.SetSource(this.ClusterCitizenManager.Cluster, newStackableEntity);

			this.NotificationManager.SendLog(crimeCrisisLog);
		}

		public string DEBUG_CrimeInfo()
		{
			string crimeInfo = $"Cluster: {this.ClusterCitizenManager.Cluster.GetClusterName()}" + Environment.NewLine;
			crimeInfo += $"Injury Interval: {this.MurderInterval}" + Environment.NewLine;
			crimeInfo += $"Injury Frequency: {this.MurdersFrequency}" + Environment.NewLine;
			crimeInfo += $"Crime Theft Frequency: {this.CrimeTheftFrequency}" + Environment.NewLine;
			crimeInfo += $"Current Crime Value: {this.CurrentCrimeValue}" + Environment.NewLine;
			crimeInfo += $"Overall Police Efficiency: {this.OverallPoliceEfficiency}" + Environment.NewLine;
			crimeInfo += $"Total Unrest Value: {this.TotalUnrestValue}" + Environment.NewLine;
			crimeInfo += $"Current Crime Bracket Index: {this.CurrentCrimeBracketIndex}" + Environment.NewLine;
			crimeInfo += $"Time From Last Injury: {this.TimeFromLastMurder}" + Environment.NewLine;
			crimeInfo += $"Produced Resources Since Last Theft: {this.ProducedResourcesSinceLastTheft}" + Environment.NewLine;

			return crimeInfo;
		}

		public override void OnDestroy()
		{
			// The same guard as on the other managers applies: unsubscribing happens only when the
			// game controller allows it, and base.OnDestroy always runs.
			if (PCGameController.CanExecuteOnDestroyMethod(this))
			{
				this.TimeManager?.UnregisterClient(this);
				this.ClusterCitizenManager.Cluster.ClusterTraitsManager.EventTraitModifyTheftsRate -= this.OnTheftRateChanged;
				this.ClusterCitizenManager.Cluster.ClusterTraitsManager.EventTraitModifyMurdersRate -= this.OnMurderRateChanged;
			}
			
			base.OnDestroy();
		}
	}
}
