/*
 * Keeps one tribe's citizen roster and the subset of members without a workplace, and updates both
 * as citizens are added, die, are exiled or migrate. Initialize must set the tribe first, because
 * adding, exiling, migrating and telemetry all dereference it. New or incoming citizens pass
 * through AddCitizen, which also fixes residences, tribe activation and exile flags. Count changes
 * go to telemetry, CitizenCountUpdated and the citizen manager's delayed free-count event. Each
 * member's status events are re-raised with the tribe attached; handlers are attached when a
 * citizen joins and detached when it migrates away.
 */
using PC.Achievements;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.GameEvents;
using PC.Laws;
using PC.Logistics;
using PC.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeCitizensManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Citizens includes members already marked ShouldBeKilled; FreeCitizens holds only members
        /// without any workplace.
        /// </summary>
        [SerializeField]
        private List<PCCitizen> Citizens = new List<PCCitizen>();
        public List<PCCitizen> FreeCitizens = new List<PCCitizen>();

        [SerializeField]
        private Dictionary<PCCitizenTribe, float> MigrationPartValues = new Dictionary<PCCitizenTribe, float>();

        [Inject]
        private PCCitizenManager CitizenManager;
        [Inject]
        private PCDefaults Defaults;
        [Inject]
        private PCTelemetryManager TelemetryManager;
        [Inject]
        private PCTimeManager TimeManager;
        [Inject]
        private INotificationManager NotificationManager;
        [Inject]
        private PCAchievementsManager AchievementsManager;
        [Inject]
        private PCGameEventsFlagsController GameEventsFlagsController;
        [Inject]
        protected PCLawManager LawManager;
        [Inject]
        private PCConditionManager ConditionManager;
        

        [field: SerializeField]
        public event Action CitizenCountUpdated;
        [field: SerializeField]
        public int CitizenDeathsCountForNotification { get; private set; }
        [field: SerializeField]
        public int TotalCitizenDeathsInCurrentMonthCount { get; private set; }
        /// <summary>
        /// -1 means no arrival recorded yet; SetArriveTickIfNotSet replaces it only that once.
        /// </summary>
        [field: SerializeField]
        public int ArriveTick { get; private set; } = -1;
        [SerializeField]
        private PCCitizenTribe Tribe;
        /// <summary>
        /// True only when the recorded tick is above 0.
        /// </summary>
        public bool DidArrive => ArriveTick > 0;

        [field: SerializeField]
        public event Action<PCCitizenTribe, PCCitizenStatusInstance> EventCitizenStatusChanged;
        public event Action<PCCitizenTribe, PCCitizenStatusInstance> EventNonSerializedCitizenStatusAdded;
        public event Action<PCCitizenTribe, PCCitizenStatusInstance> EventNonSerializedCitizenStatusRemoved;

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;
        }

        public List<PCCitizen> GetCitizens()
        {
            return Citizens;
        }

        /// <summary>
        /// With showMarkedToKill true every roster entry counts; with false only living citizens
        /// not marked ShouldBeKilled count.
        /// </summary>
        public int GetTotalCitizensCount(bool showMarkedToKill = true) =>
            showMarkedToKill ? Citizens.Count : Citizens.Count(c => c.IsAlive() && !c.ShouldBeKilled);

        public int GetFreeCitizensCount()
        {
            return FreeCitizens.Count;
        }

        public List<PCCitizen> GetIdleCitizens(bool showMarkedToKill = true) =>
            Citizens.Where(citizen => citizen.IsIdle() && (showMarkedToKill || !citizen.ShouldBeKilled)).ToList();

        /// <summary>
        /// isActive is read before the citizen joins so the checks below can tell whether this
        /// citizen is what made the tribe active.
        /// </summary>
        private void AddCitizen(PCCitizen citizen)
            {
                var isActive = Tribe.IsActive();
                citizen.SetTribe(Tribe);

                // Contains guards keep a citizen from being listed twice when it is added again.
                if (!Citizens.Contains(citizen))
                    Citizens.Add(citizen);

            if (!citizen.HasAnyWorkplace)
                {
                    if (!FreeCitizens.Contains(citizen))
                        FreeCitizens.Add(citizen);

                CitizenManager.DelayFreeCitizenAmountchangedEvent();
                }

            // A resident whose home does not accept this tribe is moved out, except travelers, who
            // keep their residence.
            if (citizen.Residence && !citizen.Residence.CitizenTribeFilter.IsTribeAllowed(Tribe) && !citizen.IsTraveler)
                citizen.Residence.RemoveCitizen(citizen);

            // Runs only on the inactive-to-active transition: extra leaders are assigned and
            // law-based tribe statuses are refreshed.
            if (!isActive && Tribe.IsActive())
            {
                Tribe.TribeLeaderManager.AssignExtraLeaders();
                LawManager.GetState().RefreshTribesStatuses();
            }

            // Any addition to a tribe that was inactive beforehand sets RemoveAllHash on the
            // condition manager.
            if (!isActive)
                ConditionManager.RemoveAllHash = true;

            // Rejoining clears the WasExiled flag that Exile sets.
            if (GameEventsFlagsController.HasTribeFlag(Tribe, "WasExiled"))
                GameEventsFlagsController.RemoveTribeFlag(Tribe, "WasExiled");
            
                Tribe.AlreadyAppeared = true;
            Tribe.AlreadyAddedCitizens = true;
            }

            /// <summary>
            /// Creates count new citizens, places them at spawnPosition when one is given, and
            /// returns them; a count of 0 or less returns an empty list.
            /// </summary>
            public IEnumerable<PCCitizen> AddCitizens(int count, PCLogisticPoint spawnPosition = null)
            {
            // The arrival tick is recorded even when nothing is created.
            SetArriveTickIfNotSet();

                var newCitizens = new List<PCCitizen>();
                for (int i = 0; i < count; i++)
                {
                    var citizen = GenericFactory.Create<PCCitizen>(this, nameof(Citizens));
                    citizen.Initialize();

                    if (spawnPosition)
                    citizen.PositionManager.SetNewPosition(spawnPosition);

                    AddCitizen(citizen);
                    newCitizens.Add(citizen);

                    // Detaching before attaching leaves exactly one handler per citizen even if
                    // the same citizen passes through here twice.
                    citizen.StatusManager.EventStatusAdded -= OnStatusAdded;
                    citizen.StatusManager.EventStatusAdded += OnStatusAdded;
                    citizen.StatusManager.EventStatusRemoved -= OnStatusRemoved;
                    citizen.StatusManager.EventStatusRemoved += OnStatusRemoved;
                }

            // Registration, traits and the cumulative and record counts are updated only when at
            // least one citizen was created.
            if (newCitizens.Count > 0)
                {
                    CitizenManager.RegisterNewCitizens(newCitizens);
                    CitizenCountUpdated?.Invoke();
                    
                    Tribe.TribeTraitsManager.UpdateTribeTraitsInCitizens(newCitizens, true);
                    CitizenManager.GetState().IncreaseCumulativeCitizenCountAndTribe(newCitizens.Count, Tribe);
                    CitizenManager.GetState().UpdateMaxRecordedCitizenCount();
                }
            // Telemetry is sent even for a change of 0.
            SetCitizensCountChangeTelemetryEvent(newCitizens.Count);

            return newCitizens;
            }

        public void SetArriveTickIfNotSet()
        {
            if (ArriveTick == -1)
                ArriveTick = TimeManager.CurrentTick;
        }

            /// <summary>
            /// Used by Migrate on the destination tribe for citizens that already exist. Unlike the
            /// count overload it does not register them with the citizen manager, does not touch
            /// cumulative or record counts and does not set the arrival tick.
            /// </summary>
            private void AddCitizens(List<PCCitizen> citizens)
            {
                foreach (PCCitizen citizen in citizens)
                {
                    AddCitizen(citizen);

                    citizen.StatusManager.EventStatusAdded -= OnStatusAdded;
                    citizen.StatusManager.EventStatusAdded += OnStatusAdded;
                    citizen.StatusManager.EventStatusRemoved -= OnStatusRemoved;
                    citizen.StatusManager.EventStatusRemoved += OnStatusRemoved;
                }

                Tribe.TribeTraitsManager.UpdateTribeTraitsInCitizens(citizens, true);

                SetCitizensCountChangeTelemetryEvent(citizens.Count);
                CitizenCountUpdated?.Invoke();
            }

            /// <summary>
            /// delta is measured against the full roster, marked-to-kill members included. With 10
            /// citizens, count 12 gives delta 2 and returns the 2 new citizens; count 7 gives delta
            /// -3 and asks the citizen manager to kill 3, reporting how many it removed. Reductions
            /// and no change return an empty list.
            /// </summary>
            public IEnumerable<PCCitizen> SetCitizenCountTo(int count, out int removedCitizens, bool isChangedInGameEvent = false, bool ignoreExpeditionWorkersOnReduction = false)
            {
                var delta = count - GetTotalCitizensCount();

                removedCitizens = 0;

                if (delta > 0)
                    return AddCitizens(delta);

                if (delta < 0)
                {
                removedCitizens = CitizenManager.KillCitizens(Mathf.Abs(delta), Tribe, false, isChangedInGameEvent, ignoreExpeditionWorkersOnReduction);
                // The count event fires only if the citizen manager reports at least one removal.
                if (removedCitizens > 0)
                    CitizenCountUpdated?.Invoke();
                }

                return new List<PCCitizen>();
            }

            /// <summary>
            /// A citizen that has a workplace is ignored and not listed as free.
            /// </summary>
            public void AddFreeCitizen(PCCitizen citizen)
            {
                if (citizen.HasAnyWorkplace)
                    return;

                if (!FreeCitizens.Contains(citizen))
                    FreeCitizens.Add(citizen);

            CitizenManager.DelayFreeCitizenAmountchangedEvent();
            }

            /// <summary>
            /// Removes a citizen only if it now has a workplace; a citizen still without one stays
            /// in FreeCitizens.
            /// </summary>
            public void RemoveFreeCitizen(PCCitizen citizen)
            {
                if (!citizen.HasAnyWorkplace)
                    return;

                if (!FreeCitizens.Contains(citizen))
                    return;

                FreeCitizens.Remove(citizen);

            CitizenManager.DelayFreeCitizenAmountchangedEvent();
            }

            /// <summary>
            /// Returns the first living citizen in roster order that is not yet marked
            /// ShouldBeKilled.
            /// </summary>
            public bool TryGetCitizenToKill(out PCCitizen citizen)
            {
                for (var i = 0; i < Citizens.Count; i++)
                {
                    PCCitizen c = Citizens[i];
                    if (c.IsAlive() && !c.ShouldBeKilled)
                    {
                        citizen = c;
                        return true;
                    }
                }

                citizen = null;
                return false;
            }

            /// <summary>
            /// Takes a citizen from the front of FreeCitizens, or from the back when last is true,
            /// and removes it there, so the caller now owns it.
            /// </summary>
            public bool TryGetFreeCitizen(out PCCitizen citizen, bool last = false)
            {
                if (FreeCitizens.Count > 0)
                {
                    var index = last ? FreeCitizens.Count - 1 : 0;

                    citizen = FreeCitizens[index];

                    FreeCitizens.RemoveAt(index);

                CitizenManager.DelayFreeCitizenAmountchangedEvent();

                return true;
                }

                citizen = null;

                return false;
            }            

            public void OnCitizenKilled(PCCitizen citizen)
            {
            // Exiled citizens leave the roster like the dead but do not raise either death
            // counter.
            if (!citizen.WasExiled())
                {
                    CitizenDeathsCountForNotification++;
                    TotalCitizenDeathsInCurrentMonthCount++;
                }

                Citizens.Remove(citizen);
                FreeCitizens.Remove(citizen);

            CitizenManager.DelayFreeCitizenAmountchangedEvent();

            SetCitizensCountChangeTelemetryEvent(-1);
                CitizenCountUpdated?.Invoke();

            // An empty roster sets RemoveAllHash, as adding to an inactive tribe does.
            if (Citizens.Count == 0)
                ConditionManager.RemoveAllHash = true;
            }

        public void ResetTotalCitizenDeathsInCurrentMonthCount()
        {
            TotalCitizenDeathsInCurrentMonthCount = 0;
        }

        public void ResetCitizenDeathsForNotification()
        {
            CitizenDeathsCountForNotification = 0;
        }

            /// <summary>
            /// Exiles the whole tribe. Each other active tribe gets a status picked from
            /// DueExileOfTribeStatuses by its relation level toward this tribe, for the configured
            /// duration, and then recalculates its unrest.
            /// </summary>
            public void Exile()
            {
            List<PCCitizenTribe> tribes = CitizenManager.GetActiveTribes().Where(tribe => tribe != Tribe).ToList();
            for (int i = tribes.Count - 1; i >= 0; i--)
            {
                var tribeStatus = Defaults.Data.DueExileOfTribeStatuses[tribes[i].GetRelations()[Tribe].CurrentRelationLevel];
                tribes[i].TribeStatusManager.AddTribeStatus(tribeStatus, Defaults.Data.DueExileOfTribeStatusesDuration);
                tribes[i].TribeUnrest.RecalculateUnrest();
            }

            // The loop runs over a copy, so it does not depend on Citizens staying unchanged while
            // each member is exiled.
            Citizens.ToList().ForEach(citizen => citizen.Exile());

            GameEventsFlagsController.AddTribeFlag(Tribe, "WasExiled");

            // BeingExiled is added with a duration of -1, and only if the tribe is still active
            // after its members are exiled.
            if (Tribe.IsActive())
                Tribe.TribeStatusManager.AddTribeStatus("BeingExiled", -1);

            // The achievement depends on whether the tribe carries the IsObjectOfExile flag.
            AchievementsManager.UnlockAchievement(GameEventsFlagsController.HasTribeFlag(Tribe, "IsObjectOfExile") ? "ach_getout" : "ach_farewell");

            SendTribeExileLog();
            }

            /// <summary>
            /// Shuffles first so that ties stay random, then sorts with stable false-before-true
            /// keys. Citizens outside the given cluster come first, idle citizens before busy ones,
            /// and non-travelers before travelers. The first howMany in that order are exiled.
            /// </summary>
            public void ExileCitizens(int howMany, PCCluster cluster = null)
            {
                List<PCCitizen> citizens = Citizens.ToList();
                citizens.Shuffle();
                citizens = citizens.OrderBy(c => c.ClusterCitizenManager != null && c.ClusterCitizenManager.Cluster == cluster)
                                        .ThenByDescending(c => c.IsIdle())
                                        .ThenBy(c => c.IsTraveler).ToList();

                // A request bigger than the roster is capped at the roster size.
                howMany = Math.Min(howMany, citizens.Count);

                for (int i = 0; i < howMany; i++)
                {
                    citizens[i].Exile();
                }
            }

            /// <summary>
            /// Moves whole citizens to another tribe and carries the fraction forward. With 0.6
            /// requested twice, the first call floors 0.6 to 0, stores 0.6 and moves nobody; the
            /// second floors 1.2 to 1, stores 0.2 and moves one citizen.
            /// </summary>
            public void Migrate(PCCitizenTribe tribeToMigrateTo, float citizensToMigrateCount)
            {
            // A null or same-tribe target logs an error and returns before the stored fraction
            // changes.
            if (tribeToMigrateTo == null || tribeToMigrateTo == Tribe)
            {
                Debug.LogError($"PCCitizenTribe[{Tribe.GetId()}].Migrate: something wrong with tribeToMigrateTo[{(tribeToMigrateTo ? tribeToMigrateTo.GetId() : "null")}]");
                return;
            }

            MigrationPartValues.TryGetValue(tribeToMigrateTo, out var migrationPartValue);

            var totalMigration = citizensToMigrateCount + migrationPartValue;
            int citizensCountToMigrate = Mathf.FloorToInt(totalMigration);

            MigrationPartValues[tribeToMigrateTo] = totalMigration - citizensCountToMigrate;

            // A request larger than the roster is cut to one less than the roster size, so one
            // citizen stays behind.
            if (citizensCountToMigrate > Citizens.Count)
                citizensCountToMigrate = Citizens.Count - 1;

            if (citizensCountToMigrate <= 0)
                    return;

            // Migrants are the first entries in roster order.
            List<PCCitizen> migration = Citizens.GetRange(0, citizensCountToMigrate);

                Citizens.RemoveRange(0, citizensCountToMigrate);

                FreeCitizens.RemoveAll(c => migration.Contains(c));

                foreach (PCCitizen citizen in migration)
                {
                    // Only this tribe's handlers are detached; the destination's AddCitizens
                    // attaches its own.
                    citizen.StatusManager.EventStatusAdded -= OnStatusAdded;
                    citizen.StatusManager.EventStatusRemoved -= OnStatusRemoved;
                }

                // Tribe traits are taken off (false) before handing over; the destination applies
                // its own with true.
                Tribe.TribeTraitsManager.UpdateTribeTraitsInCitizens(migration, false);

                tribeToMigrateTo.TribeCitizensManager.AddCitizens(migration);

            Debug.Log($"PCCitizenTribe.Migrate: Count[{citizensCountToMigrate}] from[{Tribe.GetId()}] to[{tribeToMigrateTo.GetId()}]");

            SetCitizensCountChangeTelemetryEvent(-citizensCountToMigrate);
            ConditionManager.RemoveAllHash = true;

                CitizenCountUpdated?.Invoke();
            }

        /// <summary>
        /// The status ID is resolved through the tribe's needs data; an unknown ID gives 0.
        /// </summary>
        public int GetTotalCitizensWithActiveStatus(string statusId)
        {
            PCCitizenStatusInstance statusInstance = Tribe.GetNeedsDataManager.GetStatusInstanceByID(statusId);

            if (!statusInstance)
                return 0;

            return GetTotalCitizensWithActiveStatus(statusInstance);
        }

        public int GetTotalCitizensWithActiveStatus(PCCitizenStatusInstance status)
        {
            return Citizens.Count(citizen => citizen.HasStatus(status));
        }

        /// <summary>
        /// Returns a fraction from 0 to 1 over the full roster, marked-to-kill included; 3 of 12
        /// gives 0.25. An empty tribe returns 0 instead of dividing by zero.
        /// </summary>
        public float GetCitizensWithStatusPercentage(string statusId)
        {
            int citizenCount = GetTotalCitizensCount();

            if (citizenCount <= 0)
                return 0;

            return (float)GetTotalCitizensWithActiveStatus(statusId) / citizenCount;
        }

        public float GetAverageNeedValueChange(string needId)
        {
            // Citizens without the need add 0 to the average, and an empty roster returns 0.
            return Citizens.Count > 0 ? (float)Citizens.Average(citizen => citizen.NeedManager.HasNeed(needId) ? citizen.NeedManager.GetNeedInstanceByID(needId).NeedValueChange : 0) : 0f;
        }

        /// <summary>
        /// Counts citizens with at least one tier-filtered active status in the category; each
        /// citizen counts at most once.
        /// </summary>
        public int GetTotalCitizensWithActiveStatusCategory(string categoryID)
        {
            int count = 0;
            PCCitizenStatusCategoryAsset statusCategory = Tribe.GetNeedsDataManager.GetCategoryAssetByID(categoryID);
            foreach(var citizen in Citizens)
            {
                if (citizen.StatusManager.StatusCategoryAssetToActiveStatusesFilteredByTiersAvailability.TryGetValue(statusCategory, out var activeStatuses) 
                    && activeStatuses.Count > 0)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Returns null when no citizen has any active status, and an empty list when statuses
        /// exist but none belong to the category.
        /// </summary>
        public List<string> GetAllActivatedStatusesForCategory(string categoryId)
        {
            List<PCCitizenStatusInstance> activatedStatuses = GetAllActivatedStatusesAmongCitizens();

            if (activatedStatuses.IsNullOrEmpty())
                return null;

            List<string> statusesIds = new List<string>();
            for (int j = 0; j < activatedStatuses.Count; j++)
            {
                var status = activatedStatuses.ElementAt(j);
                if (status.Data.StatusCategory == categoryId)
                    statusesIds.Add(status.GetId());
            }

            return statusesIds;
        }

        public bool AnyActiveStatusWithTierType(PCDataCitizenStatusesTuple.ETier tierType)
        {
            var activatedStatuses = GetAllActivatedStatusesAmongCitizens();

            if (activatedStatuses.Count == 0)
                return false;

            // Each status is resolved again by ID and its tier compared; a found instance converts
            // to true and none gives false.
            return activatedStatuses.FirstOrDefault(status => Tribe.GetNeedsDataManager.GetStatusInstanceByID(status.GetId()).Data.Tier == tierType);
        }

        /// <summary>
        /// Collects distinct tier-filtered active statuses across all citizens in first-seen order;
        /// the Contains check makes this quadratic in the number of statuses.
        /// </summary>
        public List<PCCitizenStatusInstance> GetAllActivatedStatusesAmongCitizens()
        {
            List<PCCitizenStatusInstance> activatedStatuses = new List<PCCitizenStatusInstance>();

            foreach (var citizen in Citizens)
            {
                foreach (var status in citizen.StatusManager.ActiveStatusesFilteredByTiersAvailability)
                {
                    if (!activatedStatuses.Contains(status))
                        activatedStatuses.Add(status);
                }
            }

            return activatedStatuses;
        }

        /// <summary>
        /// Uses the unfiltered ActiveStatuses, keeps only statuses in categories of type Other, and
        /// maps each status ID to how many times it occurs across citizens.
        /// </summary>
        public Dictionary<string, int> GetCitizensCountByOtherStatusIds()
        {
            return
                    Citizens.SelectMany(citizen => citizen.ActiveStatuses)
                    .Where(status => status.CategoryAsset.Data.Type == PCDataCitizenStatusesCategoriesTuple.EType.Other)
                    .GroupBy(status => status)
                    .ToDictionary(group => group.Key.GetId(), group => group.Count());
        }

        public void CONSOLE_MakeCitizensSick(int infectionCount, int diseaseStatusThreshold)
        {
            // Debug path; the list of newly infected citizens is discarded.
            PCClusterDiseaseManager.MakeCitizensSick(infectionCount, Citizens, out var citizensIsNewlyInfected, new VMTuple<EDiseaseSource, string>(EDiseaseSource.Debug, "Console Command"), diseaseStatusThreshold);
        }

        #region Event Handling
        /// <summary>
        /// Both handlers raise the shared changed event plus a matching add or remove event, each
        /// with the tribe attached.
        /// </summary>
        private void OnStatusAdded(PCCitizenStatusManager manager, PCCitizenStatusInstance status)
        {
            this.EventCitizenStatusChanged?.Invoke(this.Tribe, status);
            this.EventNonSerializedCitizenStatusAdded?.Invoke(this.Tribe, status);
        }

        private void OnStatusRemoved(PCCitizenStatusManager manager, PCCitizenStatusInstance status)
        {
            this.EventCitizenStatusChanged?.Invoke(this.Tribe, status);
            this.EventNonSerializedCitizenStatusRemoved?.Invoke(this.Tribe, status);
        }

        /// <summary>
        /// Sends a critical log showing the tribe's emblem and name.
        /// </summary>
        private void SendTribeExileLog()
        {
            PCNotificationLog log = NotificationManager.CreateNotificationObject<PCNotificationLog>(LocalizationStaticKeys.LOGS_Log_TribeExile,
                                                                                         Tribe.EmblemIcon,
                                                                                         ENotificationType.TribeExile,
                                                                                         new Dictionary<string, string> { { "Tribe", Tribe.GetName() } })
                                            .AsCritical();
            NotificationManager.SendLog(log);
        }
        #endregion

        /// <summary>
        /// Does nothing until the telemetry host is initialized. changeValue is positive for
        /// additions and negative for removals, and the counts are read after the roster has
        /// changed.
        /// </summary>
        private void SetCitizensCountChangeTelemetryEvent(int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized)
                return;

            object eventData = new
            {
                ticksPassed = TelemetryManager.Telemetry_Daytime,
                tribeID = Tribe.GetId(),
                changeValue = changeValue,
                citizensCount = Citizens.Count,
                idleCount = Citizens.Count(citizen => citizen.IsIdle()),
                tick = TimeManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("tribe_citizenscount_changed", eventData);
        }
    }
}
