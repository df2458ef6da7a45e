/*
 * Runs a per-cluster epidemic. It tracks a disease spreading chance and starts an epidemic when a
 * citizen of the cluster falls sick or when another cluster passes the disease on. While the
 * epidemic runs, it infects random citizens on a repeating tick timer. The chance is rebuilt from
 * defaults, cluster traits, each citizen's status and the disease strength, and it sets the
 * interval between spread ticks. A second timer bounds the spreading window; after it lapses, or
 * once accumulated herd immunity outweighs the non-immune share, a tick with no new cases ends the
 * epidemic and cures everyone. It also builds localized tooltip text, stacks healed and infected
 * notification logs per cluster, and places timed epidemic effects on buildings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.Notifications;
using PC.Traits;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IXRANEX;
using UnityEngine;
using Zenject;
using PC.TerrainGrid;

namespace PC
{
    /// <summary>
    /// Injected fields are filled by Zenject; the JsonIgnore fields below hold runtime-only timers
    /// and lookups.
    /// </summary>
    public class PCClusterDiseaseManager : VMSerializableScriptableObject
    {
        [Inject] PCDefaults Defaults;
        [Inject] PCCitizenManager CitizenManager;
        [Inject] PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] PCResourceManager ResourceManager;
        [Inject] PCTerrainGridManager TerrainGridManager;
        [Inject] PCNotificationManager NotificationManager;
        [Inject(Id = "CoreEventEpidemicStarted")] VMEventVoid CoreEventEpidemicStarted;

        [SerializeField] PCCluster Cluster;

        /// <summary>
        /// Key into the strength table of Defaults; null means no strength is set.
        /// SetDiseaseStrength only assigns when it is null, so the first strength of an epidemic
        /// wins.
        /// </summary>
        [SerializeField] string DiseaseStrengthId;
        /// <summary>
        /// Raw spreading multiplier, kept rounded to two decimals by the property setter;
        /// FinalDiseaseSpreadingChance turns it into a percentage.
        /// </summary>
        [SerializeField] double _DiseaseSpreadingChance;

        /// <summary>
        /// Spreading-window timer. While it is non-null, each spread tick adds new infections; once
        /// OnSpreadTimout clears it, ticks add none and the epidemic may end without the herd
        /// immunity roll.
        /// </summary>
        [SerializeField] PCTimeTickBasedEvent SpreadTimeout;
        /// <summary>
        /// The repeating spread timer; its presence alone is what IsContaminated reports.
        /// </summary>
        [SerializeField, OdinSerialize] PCTimeTickBasedEvent DiseaseSpreadTimeEvent;
        /// <summary>
        /// Infections rolled during a tick outside the spread phases, carried into the next tick's
        /// count.
        /// </summary>
        [SerializeField] int SpareInfectionCount;
        /// <summary>
        /// Accumulates a random increment on each failed TryEndEpidemic call and is reset to zero
        /// only by EndEpidemic.
        /// </summary>
        [SerializeField] float HerdImmunityChance;

        [JsonIgnore] PCCitizenScheduleManager ScheduleManager => CitizenManager?.ScheduleManager;
        /// <summary>
        /// Buildings currently showing the epidemic effect, each mapped to the timer that removes
        /// it.
        /// </summary>
        [JsonIgnore] Dictionary<PCBuildingInstance, PCTimeTickBasedEvent> EpidemicEffects = new Dictionary<PCBuildingInstance, PCTimeTickBasedEvent>();
        [JsonIgnore] PCTimeTickBasedEvent EffectSpawnRequest;

        /// <summary>
        /// Raised after every assignment of DiseaseSpreadingChance, including the multiply and
        /// divide adjustments.
        /// </summary>
        [field: SerializeField] public event Action EventDiseaseSpreadingChanceChanged;

        public double DiseaseSpreadingChance
        {
            get => _DiseaseSpreadingChance;
            set
            {
                // Rounding to two decimals: 0.8333 is stored as 0.83.
                _DiseaseSpreadingChance = Math.Round(value, 2);
                EventDiseaseSpreadingChanceChanged?.Invoke();
            }
        }

        /// <summary>
        /// Percentage used for intervals and tooltips: a raw chance of 0.8 gives 40, and any raw
        /// value of 2 or more caps at 100.
        /// </summary>
        public double FinalDiseaseSpreadingChance => Mathf.Clamp(50 * (float)_DiseaseSpreadingChance, 0, 100);

        public bool IsContaminated => DiseaseSpreadTimeEvent != null;

        /// <summary>
        /// Resolves DiseaseStrengthId through the Defaults table on every read. An empty id gives
        /// null without logging; an unknown id logs an error and also gives null.
        /// </summary>
        public PCDefaults.DiseaseStrengthData Strength
        {
            get
            {
                if (DiseaseStrengthId.IsNullOrEmpty())
                    return null;

                if (!Defaults.DiseaseDataByStrengthId().TryGetValue(DiseaseStrengthId, out PCDefaults.DiseaseStrengthData data))
                {
                    Debug.LogError($"Disease strength with Id {DiseaseStrengthId} does not exist!!");
                    return null;
                }

                return data;
            }
        }

        public void Initialize(PCCluster cluster)
        {
            // Cluster must be set before RecalculateSpreadingChance, which reads its traits and
            // citizens.
            Cluster = cluster;
            Cluster.ClusterCitizenManager.EventIdleCitizenCountChanged += RecalculateSpreadingChance;
            // The sick-citizen event is global to the citizen manager, so OnSickCitizenChanged
            // rechecks this cluster's own citizens.
            CitizenManager.GetState().EventSickCitizenChanged += OnSickCitizenChanged;
            // Starting with no strength lets the first SetDiseaseStrength apply its spreading
            // modifier.
            DiseaseStrengthId = null;
            RecalculateSpreadingChance();
        }

        private void OnSickCitizenChanged()
        {
            // Passes this cluster as its own source, so the strength comes from its own id, or the
            // default if none was set; StartEpidemic ignores the call while already contaminated.
            if(Cluster.ClusterCitizenManager.Citizens.Any(c=> c.CitizenDiseaseManager.IsSick()))
                StartEpidemic(Cluster);
        }

        /// <summary>
        /// Interval in ticks between spread events. The final percentage plus the balancing
        /// modifier becomes a fraction clamped to the configured min and max, and the base interval
        /// is divided by it. With a final chance of 40, a modifier of 10 and a base interval of 100
        /// ticks, the fraction is 0.5 and the interval is 200 ticks, so a higher chance means more
        /// frequent spreading.
        /// </summary>
        int GetDiseaseSpreadInterval()
        {
            float chance = (float)(FinalDiseaseSpreadingChance + Defaults.DiseaseBalancingModifier()) / 100;
            chance = Mathf.Clamp(chance, Defaults.Data.MinDiseaseSpread, Defaults.Data.MaxDiseaseSpread);
            return Mathf.RoundToInt(Defaults.Data.DiseaseSpreadingInterval / chance);
        }

        /// <summary>
        /// Rebuilds the chance from scratch: the default, times the cluster trait modifier, times
        /// each citizen's multiplier, times the strength modifier. For example, 0.5 × 1.2 × 1.0 ×
        /// 0.9 × 1.5 = 0.81. It overwrites any earlier Increase or Decrease adjustment and runs
        /// whenever the cluster's idle citizen count changes.
        /// </summary>
        public void RecalculateSpreadingChance()
        {
            float result = Defaults.Data.DefaultDiseaseSpreadingChance;
            result *= Cluster.ClusterTraitsManager.GetFloatModifier(EClusterModifiers.DiseaseSpreadingChance);

            foreach (var citizen in Cluster.ClusterCitizenManager.Citizens)
            {
                result *= citizen.StatusManager.GetDiseaseSpreadingChanceMultiplier();
            }
            
            result *= StrengthSpreadingChanceModifier;
            DiseaseSpreadingChance = result;
        }

        float StrengthSpreadingChanceModifier => Strength?.SpreadingChanceModifier ?? 1;

        /// <summary>
        /// Timer callback for one spread tick; Parameters carry the disease source and a
        /// localization key, set where the timer is created.
        /// </summary>
        void SpreadDisease(PCTimeTickBasedEvent tickBasedEvent)
        {
            var citizens = Cluster.ClusterCitizenManager.Citizens;
            // Only within the spreading window: the ceiling of a random fraction of the population
            // plus carried-over infections. For example, 0.1 × 25 citizens + 2 spare = 4.5, giving
            // 5.
            int newInfections = SpreadTimeout != null ? (int)System.Math.Ceiling(UnityEngine.Random.Range(Defaults.Data.DiseaseSpreadInfectionsRange.x, Defaults.Data.DiseaseSpreadInfectionsRange.y) * citizens.Count + SpareInfectionCount) : 0;
            // Infections land only in configured schedule phases; otherwise the rolled count,
            // which already includes the old spare, is kept for the next tick.
            if (Defaults.Data.DiseaseSpreadPhases.Contains(ScheduleManager.Phase))
            {
                this.SpareInfectionCount = 0;
                int infectedCitizenCount = 0;
                if (newInfections > 0)
                {
                    EDiseaseSource source = (EDiseaseSource)Enum.ToObject(typeof(EDiseaseSource), tickBasedEvent.Parameters[0]);
                    string sourceLocKey = (string)tickBasedEvent.Parameters[1];

                    MakeCitizensSick(newInfections, Cluster.ClusterCitizenManager.Citizens, out infectedCitizenCount, new VMTuple<EDiseaseSource, string>(source, sourceLocKey));
                }

                // Clears the firing timer, so IsContaminated reads false here and EndEpidemic
                // finds no spread timer to unregister.
                DiseaseSpreadTimeEvent = null;

                // A tick with no new cases is the only point where an epidemic can end on its own;
                // if it ends, no new timer is created.
                if (infectedCitizenCount == 0)
                    if (TryEndEpidemic())
                        return;
            }
            else
                this.SpareInfectionCount = newInfections;


            // Schedules the next tick; later ticks name this cluster as the source with
            // DiseaseSpread instead of FromCluster.
            DiseaseSpreadTimeEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(GetDiseaseSpreadInterval(), SpreadDisease, EDiseaseSource.DiseaseSpread, Cluster.GetClusterNameKeyId());

        }

        /// <summary>
        /// Sets the strength only if none is set yet, then infects random citizens of this cluster,
        /// passing eventHeader as the source localization key.
        /// </summary>
        public void MakeCitizensSick(int infectionCount, string eventHeader, string diseaseStrengthId, EDiseaseSource source)
        {
            SetDiseaseStrength(diseaseStrengthId);
            MakeCitizensSick(infectionCount, Cluster.ClusterCitizenManager.Citizens, out int infectedCitizenCount, new VMTuple<EDiseaseSource, string>(source, eventHeader));
        }

        /// <summary>
        /// Picks up to diseaseToApplyCount distinct random citizens; duplicates in the input
        /// collapse in the set, and an empty input infects nobody. A picked citizen who cannot get
        /// sick still uses up one attempt, so asking for 3 among 10 when one pick is immune yields
        /// at most 2. A forcedDiseaseThreshold of 0 or more uses the debug setter on every pick and
        /// does not add to infectedCitizenCount.
        /// </summary>
        public static void MakeCitizensSick(int diseaseToApplyCount, IEnumerable<PCCitizen> citizensCollection, out int infectedCitizenCount, VMTuple<EDiseaseSource, string> source = null, int forcedDiseaseThreshold = -1)
        {
            infectedCitizenCount = 0;
            HashSet<PCCitizen> uninfectedCitizens = new HashSet<PCCitizen>(citizensCollection);
            for (int i = diseaseToApplyCount; i > 0 && uninfectedCitizens.Count > 0; i--)
            {
                var citizenToInfect = uninfectedCitizens.GetRandomElement();

                uninfectedCitizens.Remove(citizenToInfect);
                if (forcedDiseaseThreshold >= 0)
                    citizenToInfect.CitizenDiseaseManager.DEBUG_SetSick(forcedDiseaseThreshold);
                else if (citizenToInfect.CitizenDiseaseManager.CanGetSick)
                {
                    citizenToInfect.CitizenDiseaseManager.SetSick(source);
                    infectedCitizenCount++;
                }
            }
        }

 
        /// <summary>
        /// Transfer needs this cluster to be contaminated and the destination not.
        /// </summary>
        public bool CanTransferDiseaseToCluster(PCCluster destinationCluster)
        {
            return IsContaminated && !destinationCluster.ClusterDiseaseManager.IsContaminated;
        }

        public bool TryTransferDiseaseToCluster(PCCluster destinationCluster, int citizensCountToTransfer)
        {
            if (!CanTransferDiseaseToCluster(destinationCluster)) return false;

            var citizens = Cluster.ClusterCitizenManager.Citizens;

            int immuneCitizensCount = citizens.Count(c => c.CitizenDiseaseManager.HasDiseaseImmunity);
            // The ratio is one minus the immune share plus the share being moved: 20 citizens, 5
            // immune and 4 moving give 1 - 0.25 + 0.2 = 0.95. The transfer fails only when the
            // random draw exceeds it.
            float ratio = 1 - ((float)immuneCitizensCount / citizens.Count()) + ((float)citizensCountToTransfer / citizens.Count());


            float chance = UnityEngine.Random.Range(Defaults.Data.DiseaseSpreadBetweenClustersRange.x,
                                                   Defaults.Data.DiseaseSpreadBetweenClustersRange.y);

            if (chance > ratio) return false;

            // A custom delay of 1 makes the destination's first spread tick come after one tick;
            // the destination inherits this cluster's strength id.
            destinationCluster.ClusterDiseaseManager.StartEpidemic(Cluster, 1);

            return true;
        }


        public void IncreaseDiseaseSpreadingChance(float value)
        {
            // Multiplies the stored chance and goes through the rounding setter, so listeners are
            // notified.
            DiseaseSpreadingChance *= value;
        }

        public void DecreaseDiseaseSpreadingChance(float value)
        {
            // A zero divisor is ignored rather than dividing by zero.
            if (value == 0) return;
            DiseaseSpreadingChance /= value;
        }

        void DeactivateSpreadTimeout()
        {
            // Unregisters the callback before dropping the reference so the timer no longer calls
            // back; a null timer is skipped.
            if (SpreadTimeout == null) return;
            SpreadTimeout.Unregister(OnSpreadTimout);
            SpreadTimeout = null;
        }

        void DeactivateDiseaseSpread()
        {
            // Same pattern as the timeout: unregister first, then drop the reference, which also
            // makes IsContaminated false.
            if (DiseaseSpreadTimeEvent == null) return;
            DiseaseSpreadTimeEvent.Unregister(SpreadDisease);
            DiseaseSpreadTimeEvent = null;
        }

        public string GetDiseaseSpreadingChanceLabel() => GetDiseaseSpreadingChanceLabel(_DiseaseSpreadingChance);

        /// <summary>
        /// Returns the label of the first bracket whose bound is at least the value, so with bounds
        /// 0.5 and 1.0 a value of 0.7 gets the second label; values above every bound get the last
        /// label. The parameterless overload passes the raw chance, not the percentage.
        /// </summary>
        public string GetDiseaseSpreadingChanceLabel(double value)
        {
            for (int i = 0; i < Defaults.Data.DiseaseSpreadingChanceBrackets.Length; i++)
            {
                if (value <= Defaults.Data.DiseaseSpreadingChanceBrackets[i])
                    return Defaults.Data.DiseaseSpreadingChanceLabelsKeys[i].GetTranslationFromId();
            }
            return Defaults.Data.DiseaseSpreadingChanceLabelsKeys[Defaults.Data.DiseaseSpreadingChanceLabelsKeys.Length - 1].GetTranslationFromId();
        }

        public PCCluster ProvideRelatedCluster => Cluster;

        /// <summary>
        /// Returns empty when not contaminated. Estimates cases per cycle as spread ticks per
        /// cycle, times the average infection fraction, times the population, capped at the number
        /// of citizens who can get sick.
        /// </summary>
        public string EpidemicStateSummary()
        {
            if (!IsContaminated) return "";
            int totalSickCitizens = Cluster.ClusterCitizenManager.GetTotalSickCitizens();
            float potentialCitizensToBeSick = Defaults.Data.BaseTicksPerCycle / GetDiseaseSpreadInterval() * ((Defaults.Data.DiseaseSpreadInfectionsRange.x + Defaults.Data.DiseaseSpreadInfectionsRange.y) / 2f) * Cluster.ClusterCitizenManager.Citizens.Count;
            int uninfectableCitizensCount = Cluster.ClusterCitizenManager.Citizens.Count(citizen => !citizen.CitizenDiseaseManager.CanGetSick);
            // Rounds to a multiple of five: a cap of 23 gives 4.6, which rounds to 5, so the
            // estimate is 25.
            int estimatedCitizensCase = Mathf.RoundToInt(Mathf.Min(potentialCitizensToBeSick, Cluster.ClusterCitizenManager.Citizens.Count - uninfectableCitizensCount) / 5) * 5;

            int medicationsCurrent = ResourceManager.GetResourceAmount("Medications");
            // The healthcare that can actually be given is limited by the Medications stock.
            int healthCareCapacity = Mathf.Min(GetHealthCareCapacity(), medicationsCurrent);

            StringBuilder summary = new StringBuilder();
            summary.AppendLine(LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicLocationLabel.GetTranslationFromId() + " " + Cluster.GetClusterName());
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicCurrentCasesLabel.GetTranslationFromId()} {totalSickCitizens}");
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicEstimatedCasesLabel.GetTranslationFromId()} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_AroundLabel.GetTranslationFromId()} {estimatedCitizensCase}");
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicHealthcareCapacityLabel.GetTranslationFromId()} {healthCareCapacity}");
            summary.AppendLine(LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_InfectedTooltipCurrentChance.GetTranslationFromId(new Dictionary<string, string>
            {
                { "SpreadingChance", FinalDiseaseSpreadingChance.ToString("0") }
            }) ?? "");
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicStrengthLabel.GetTranslationFromId() + " " + Strength?.LocKey.GetTranslationFromId()}");
            // Under control when a quarter of current cases plus capacity covers the estimate: 8
            // sick, a capacity of 5 and an estimate of 10 give 2 + 5 = 7, so the epidemic is out
            // of control.
            summary.AppendLine(((totalSickCitizens * 0.25f + healthCareCapacity >= estimatedCitizensCase) ? LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicUnderControlLabel : LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicOutOfControlLabel)?.GetTranslationFromId() ?? "");

            return summary.ToString();
        }

        /// <summary>
        /// Hospital visits per cycle: ticks per cycle over the hospital activity time, times
        /// healthcare slots, e.g. 1000 / 250 × 3 = 12.
        /// </summary>
        int GetHealthCareCapacity()
        {
              int healthPointsFromBuildings = Cluster.ClusterBuildingManager.GetHealthCareSlotsCount();
            return Mathf.RoundToInt(((float)Defaults.Data.BaseTicksPerCycle / (float)NeedsDataManager.ActivityAssetSet.HospitalActivityAsset.Data.ActivityTime)
                                        * healthPointsFromBuildings);
        }

        /// <summary>
        /// Gives the first four lines of EpidemicStateSummary, but its estimate is capped by the
        /// count of citizens who cannot get sick.
        /// </summary>
        public string EpidemicPreInfo()
        {
            if (!IsContaminated) return "";
            int totalSickCitizens = Cluster.ClusterCitizenManager.GetTotalSickCitizens();
            float potentialCitizensToBeSick = Defaults.Data.BaseTicksPerCycle / GetDiseaseSpreadInterval() * ((Defaults.Data.DiseaseSpreadInfectionsRange.x + Defaults.Data.DiseaseSpreadInfectionsRange.y) / 2f) * Cluster.ClusterCitizenManager.Citizens.Count;
            int uninfectableCitizensCount = Cluster.ClusterCitizenManager.Citizens.Count(citizen => !citizen.CitizenDiseaseManager.CanGetSick);
            int estimatedCitizensCase = Mathf.RoundToInt(Mathf.Min(potentialCitizensToBeSick, uninfectableCitizensCount) / 5) * 5;

            int medicationsCurrent = ResourceManager.GetResourceAmount("Medications");
            int healthCareCapacity = Mathf.Min(GetHealthCareCapacity(), medicationsCurrent);

            StringBuilder summary = new StringBuilder();
            summary.AppendLine(LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicLocationLabel.GetTranslationFromId() + " " + Cluster.GetClusterName());
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicCurrentCasesLabel.GetTranslationFromId()} {totalSickCitizens}");
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicEstimatedCasesLabel.GetTranslationFromId()} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_AroundLabel.GetTranslationFromId()} {estimatedCitizensCase}");
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicHealthcareCapacityLabel.GetTranslationFromId()} {healthCareCapacity}");

            return summary.ToString();
        }

        /// <summary>
        /// Just the spreading-chance line, or an empty string when not contaminated.
        /// </summary>
        public string EpidemicSpreadingChanceLabel()
        {
            if (!IsContaminated) return "";
            return LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_InfectedTooltipCurrentChance.GetTranslationFromId(new Dictionary<string, string>
            {
                { "SpreadingChance", FinalDiseaseSpreadingChance.ToString("0") }
            });
        }

        /// <summary>
        /// Strength and control-state lines only, estimated with the same cap as EpidemicPreInfo.
        /// </summary>
        public string EpidemicTypeInfo()
        {
            if (!IsContaminated) return "";
            int totalSickCitizens = Cluster.ClusterCitizenManager.GetTotalSickCitizens();
            float potentialCitizensToBeSick = Defaults.Data.BaseTicksPerCycle / GetDiseaseSpreadInterval() * ((Defaults.Data.DiseaseSpreadInfectionsRange.x + Defaults.Data.DiseaseSpreadInfectionsRange.y) / 2f) * Cluster.ClusterCitizenManager.Citizens.Count;
            int uninfectableCitizensCount = Cluster.ClusterCitizenManager.Citizens.Count(citizen => !citizen.CitizenDiseaseManager.CanGetSick);
            int estimatedCitizensCase = Mathf.RoundToInt(Mathf.Min(potentialCitizensToBeSick, uninfectableCitizensCount) / 5) * 5;

            int medicationsCurrent = ResourceManager.GetResourceAmount("Medications");
            int healthCareCapacity = Mathf.Min(GetHealthCareCapacity(), medicationsCurrent);

            StringBuilder summary = new StringBuilder();
            summary.AppendLine($"{LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicStrengthLabel.GetTranslationFromId() + " " + Strength?.LocKey.GetTranslationFromId()}");
            summary.AppendLine(((totalSickCitizens * 0.25f + healthCareCapacity >= estimatedCitizensCase) ? LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicUnderControlLabel : LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_EpidemicOutOfControlLabel)?.GetTranslationFromId() ?? "");

            return summary.ToString();
        }

        /// <summary>
        /// Cleanup runs only when the game controller allows it; base.OnDestroy always runs.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                CitizenManager.GetState().EventSickCitizenChanged -= OnSickCitizenChanged;
                // Ending the epidemic here also cures every citizen and unregisters both timers.
                EndEpidemic();
            }
            base.OnDestroy();
        }

        public void DEBUG_EndEpidemic()
        {
            EndEpidemic();
        }

        public void SendCitizensHealedNotification()
        {
            SendCitizenDiseaseRelatedNotification(ENotificationType.CitizenHealed);
        }

        public void SendCitizenInfectedNotification()
        {
            SendCitizenDiseaseRelatedNotification(ENotificationType.CitizenInfected);
        }

        /// <summary>
        /// Types other than healed and infected return without logging.
        /// </summary>
        void SendCitizenDiseaseRelatedNotification(ENotificationType type)
        {
            string valueKey = "";
            string keyString = "";
            Sprite sprite = null;
            switch (type)
            {
                case ENotificationType.CitizenHealed:
                    keyString = LocalizationStaticKeys.LOGS_Log_CitizensHealed;
                    valueKey = EDescriptionStringKey.Healed.ToString();
                    sprite = Defaults.CommonVisualDefinition.CitizenHealed;
                    break;
                case ENotificationType.CitizenInfected:
                    keyString = LocalizationStaticKeys.LOGS_Log_CitizensInfected;
                    valueKey = EDescriptionStringKey.Infected.ToString();
                    sprite = Defaults.CommonVisualDefinition.CitizenInfected;
                    break;
                default:
                    return;
            }

            var log = NotificationManager.TryGetStackedLogByCluster(type, Cluster);
            PCNotificationStackableEntity stackableEntity;
            // An existing log for this type and cluster is stacked, with the count raised to
            // StackedEntitiesCount + 1; otherwise a new low-priority log starts at 1 and is sent.
            if (log)
            {
                log.Stack(out stackableEntity, keyString, new Dictionary<string, string>
                        {
                            { valueKey, $"{log.StackedEntitiesCount + 1}" },
                            { EDescriptionStringKey.District.ToString(), Cluster.GetClusterName() }
                        }).SetSource(Cluster, stackableEntity);
            }
            else
            {
                log = NotificationManager.CreateNotificationObject<PCNotificationLog>(
                                                            keyString,
                                                            sprite, type,
                                                            new Dictionary<string, string>
                                                            {
                                                                { valueKey, 1.ToString()},
                                                                { EDescriptionStringKey.District.ToString(), Cluster.GetClusterName() }
                                                            }).AsLow().Stack(out stackableEntity)
                                                            .SetSource(Cluster);
                NotificationManager.SendLog(log);
            }
        }





        /// <summary>
        /// Does nothing when already contaminated. A customDelay below 1 means the computed
        /// interval is used.
        /// </summary>
        void StartEpidemic(PCCluster sourceCluster, int customDelay = -1)
        {
            if (IsContaminated) return;

            SetDiseaseStrength(sourceCluster.ClusterDiseaseManager.DiseaseStrengthId);
            int interval = customDelay < 1 ? GetDiseaseSpreadInterval() : customDelay;
            // Strength is null only if the id is missing from the defaults table; in that case the
            // window lasts Int32.MaxValue ticks.
            if (Strength != null)
                SpreadTimeout = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Strength.Timeout, OnSpreadTimout);
            else
                SpreadTimeout = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Int32.MaxValue, OnSpreadTimout);

            // The first tick carries FromCluster and the source cluster's key, which SpreadDisease
            // reads back from Parameters.
            DiseaseSpreadTimeEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(interval,
                                                                                              SpreadDisease,
                                                                                              EDiseaseSource.FromCluster,
                                                                                              sourceCluster.GetClusterNameKeyId());
            CoreEventEpidemicStarted.Invoke();
        }

   

        /// <summary>
        /// Empty ids fall back to the default strength. The first strength assigned multiplies the
        /// chance by its modifier; later calls keep the existing strength and change nothing.
        /// </summary>
        void SetDiseaseStrength(string diseaseStrengthId)
        {
            if (diseaseStrengthId.IsNullOrEmpty())
                diseaseStrengthId = Defaults.Data.DefaultDiseaseStrength;

            if (DiseaseStrengthId == null)
            {
                this.DiseaseStrengthId = diseaseStrengthId;
                IncreaseDiseaseSpreadingChance(StrengthSpreadingChanceModifier);
            }
        }

        /// <summary>
        /// Divides out the strength modifier before clearing the id, since
        /// StrengthSpreadingChanceModifier reads 1 once the id is null.
        /// </summary>
        void ClearDiseaseStrength()
        {
            DecreaseDiseaseSpreadingChance(StrengthSpreadingChanceModifier);
            DiseaseStrengthId = null;
        }

        /// <summary>
        /// Clearing the timer closes the spreading window.
        /// </summary>
        void OnSpreadTimout(PCTimeTickBasedEvent tickBasedEvent)
        {
            SpreadTimeout = null;
        }

        /// <summary>
        /// Fails while anyone is sick. Once the window has closed it ends outright. Otherwise each
        /// call adds a random amount to HerdImmunityChance and ends when that reaches the
        /// non-immune share: with 10 citizens and 6 immune the share is 0.4, so increments of 0.15
        /// end it on the third call.
        /// </summary>
        bool TryEndEpidemic()
        {
            var citizens = Cluster.ClusterCitizenManager.Citizens;
            bool anySick = citizens.Any(c => c.CitizenDiseaseManager.IsSick());
            if (anySick) return false;

            bool canEndEpidemic = SpreadTimeout == null;
            if (!canEndEpidemic)
            {
                HerdImmunityChance += UnityEngine.Random.Range(Defaults.Data.HerdImmunityChanceRange.x, Defaults.Data.HerdImmunityChanceRange.y);

                int immuneCitizensCount = citizens.Count(c => c.CitizenDiseaseManager.HasDiseaseImmunity);
                float ratio = 1 - ((float)immuneCitizensCount / citizens.Count);


                canEndEpidemic = HerdImmunityChance >= ratio;
            }

            if (!canEndEpidemic)
                return false;

            EndEpidemic();
            return true;
        }

        /// <summary>
        /// Unregisters both timers, resets the counters, and cures every citizen and removes their
        /// immunity. It then clears the strength, which also undoes the strength modifier on the
        /// chance.
        /// </summary>
        void EndEpidemic()
        {
            DeactivateSpreadTimeout();
            DeactivateDiseaseSpread();
            HerdImmunityChance = 0;
            SpareInfectionCount = 0;
            foreach (var citizen in Cluster.ClusterCitizenManager.Citizens)
            {
                citizen.CitizenDiseaseManager.Cure(true, false);
                citizen.CitizenDiseaseManager.RemoveDiseaseImmunity();
            }

            ClearDiseaseStrength();
        }

        /// <summary>
        /// Reschedules itself before checking for free buildings, so spawning continues even when
        /// every building already shows the effect.
        /// </summary>
        void SpawnEpidemicFX(PCTimeTickBasedEvent relatedEvent)
        {
            // Integer arithmetic: (n + 1) / n is 2 for one building and 1 for more, multiplied by
            // the FX interval modifier.
            int interval = (Cluster.ClusterBuildingManager.BuildingInstances.Count + 1) / Cluster.ClusterBuildingManager.BuildingInstances.Count * Defaults.Data.DiseaseFXIntervalModifier;
            EffectSpawnRequest = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(interval, SpawnEpidemicFX);

            var effectsToSpawnOn = Cluster.ClusterBuildingManager.BuildingInstances.Except(EpidemicEffects.Keys).ToList();
            if (effectsToSpawnOn.Count == 0) return;

            var randomBuilding = effectsToSpawnOn.GetRandomElement();
            PCTerrainGridController.Instance.RequestStructureEffect(randomBuilding.GetStructureInstance(), TerrainGridManager.EpidemicEffectObject, false);

            // The removal timer carries the building as Parameters[0] for
            // RemoveBuildingEpidemicEffectAfterTime.
            EpidemicEffects.Add(randomBuilding,
                                PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.Data.DiseaseFXDuration, RemoveBuildingEpidemicEffectAfterTime, randomBuilding));
        }

        /// <summary>
        /// Unregisters every pending removal timer and removes the visual from buildings that still
        /// exist, then stops the spawn timer.
        /// </summary>
        void ClearEpidemicEffects()
        {
            foreach (var eventPair in EpidemicEffects)
            {
                eventPair.Value.Unregister(RemoveBuildingEpidemicEffectAfterTime);
                if (eventPair.Key)
                    PCTerrainGridController.Instance.RequestRemoveStructureEffect(eventPair.Key.GetStructureInstance(), TerrainGridManager.EpidemicEffectObject);
            }

            EpidemicEffects.Clear();
            if (EffectSpawnRequest)
            {
                EffectSpawnRequest.Unregister(SpawnEpidemicFX);
                EffectSpawnRequest = null;
            }
        }

        /// <summary>
        /// In the normal case the building still exists, so its visual and its entry are removed.
        /// If it was destroyed, every destroyed or disposed entry is swept instead; their other
        /// timers are unregistered, but the one now firing is skipped.
        /// </summary>
        void RemoveBuildingEpidemicEffectAfterTime(PCTimeTickBasedEvent relatedEvent)
        {
            var building = relatedEvent.Parameters[0] as PCBuildingInstance;
            if (building)
            {
                PCTerrainGridController.Instance.RequestRemoveStructureEffect(building.GetStructureInstance(), TerrainGridManager.EpidemicEffectObject);
                EpidemicEffects.Remove(building);
                return;
            }

            foreach (var destroyedBuilding in EpidemicEffects.Keys.Where(k => !k || k.WasDisposed()).ToArray())
            {
                if (EpidemicEffects[destroyedBuilding] != relatedEvent)
                {
                    EpidemicEffects[destroyedBuilding].Unregister(RemoveBuildingEpidemicEffectAfterTime);
                }

                EpidemicEffects.Remove(destroyedBuilding);
            }
        }
    }
}
