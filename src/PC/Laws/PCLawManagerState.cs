/*
 * Holds the runtime law state: laws by ID, the shared establishing cooldown, the tribes that have
 * already commented, and events for establishment, revocation, suspension, retrieval and tribe
 * selection changes. The law manager forwards lifecycle calls to the Register methods, which set
 * the cooldown and raise the matching events. The state also updates each active tribe's status
 * from its overall law backing and reports whether certain laws are in force.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Extensions;
using UnityEngine;
using Zenject;

namespace PC.Laws
{
    public class PCLawManagerState : IXRANEX.VMSerializableScriptableObject
    {
        [Inject] private PCLawManager LawManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCDefaults Defaults;

        public Dictionary<string, PCLaw> LawsById = new Dictionary<string, PCLaw>();
        
        /// <summary>
        /// When this is false, establishing a law sets no cooldown. ToggleEstablishLawCooldown
        /// flips it.
        /// </summary>
        [field: SerializeField] public bool IsEstablishLawCooldownEnabled { get; private set; } = true;

        public int Cooldown;

        /// <summary>
        /// PCLawCommentManager shares this set, adding each tribe it picks and clearing the set
        /// when a round completes.
        /// </summary>
        [SerializeField] internal HashSet<PCCitizenTribe> PreviouslyCommentingTribes = new HashSet<PCCitizenTribe>();

        [field: SerializeField] public event Action<PCLaw> EventLawEstablished;
        public event Action<PCLaw> EventNonSerializedLawRevoke;
        [field: SerializeField] public event Action<PCLaw, List<PCCitizenTribe>> EventLawSuspension;
        [field: SerializeField] public event Action<PCLaw> EventLawRetrieval;
        [field: SerializeField] public event Action<PCLaw, List<PCCitizenTribe>> EventLawTribeSelectionChanged;

        [JsonIgnore]
        private List<PCLaw> _NonSerializedBuildingLaws;
        /// <summary>
        /// The list is built once on first read from the laws that unlock buildings. Laws added to
        /// LawsById later are not picked up, and the list is left out of JSON, so it is rebuilt
        /// after loading.
        /// </summary>
        public List<PCLaw> BuildingLaws
        {
            get
            {
                if(_NonSerializedBuildingLaws == null)
                {
                    _NonSerializedBuildingLaws = new List<PCLaw>();
                    foreach (var lawItem in LawsById)
                    {
                        var law = lawItem.Value;
                        if(!law.UnlockedBuildings.IsNullOrEmpty())
                        {
                            _NonSerializedBuildingLaws.Add(law);
                        }
                    }
                }
                return _NonSerializedBuildingLaws;
            }
        }

        /// <summary>
        /// Handlers and collections are dropped so the destroyed state no longer holds subscribers
        /// or laws.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            EventLawEstablished = null;
            EventNonSerializedLawRevoke = null;
            EventLawSuspension = null;
            EventLawRetrieval = null;
            EventLawTribeSelectionChanged = null;
            LawsById?.Clear();
            LawsById = null;
            PreviouslyCommentingTribes?.Clear();
            PreviouslyCommentingTribes = null;
            _NonSerializedBuildingLaws?.Clear();
            _NonSerializedBuildingLaws = null;
        }

        public void RegisterNewLawEstablished(PCLaw law, bool ignoreCooldown = false)
        {
            // The cooldown is replaced by the law's own Cooldown, not added to what remains.
            if(!ignoreCooldown && IsEstablishLawCooldownEnabled)
            {
                Cooldown = law.Cooldown;
            }
            EventLawEstablished?.Invoke(law);
        }

        public void RegisterLawRevoke(PCLaw law)
        {
            EventNonSerializedLawRevoke?.Invoke(law);
        }

        public void RegisterLawSuspension(PCLaw law, List<PCCitizenTribe> prevChosenTribes)
        {
            EventLawSuspension?.Invoke(law, prevChosenTribes);
        }

        public void RegisterLawRetrieval(PCLaw law)
        {
            EventLawRetrieval?.Invoke(law);
        }

        public void RegisterLawTribeSelectionChanged(PCLaw law, List<PCCitizenTribe> changedTribes)
        {
            EventLawTribeSelectionChanged?.Invoke(law, changedTribes);
        }

        public void ZeroCooldown()
        {
            Cooldown = 0;
        }

        public void ToggleEstablishLawCooldown()
        {
            IsEstablishLawCooldownEnabled = !IsEstablishLawCooldownEnabled;
        }

        public void RefreshTribesStatuses()
        {
            RefreshRecreationSatisfactionStatuses();
            RefreshTribeTotalBackingStatuses();
        }

        private void RefreshRecreationSatisfactionStatuses()
        {
            foreach (PCCitizenTribe tribe in CitizenManager.GetActiveTribes())
            {
                tribe.RefreshRecreationSatisfactionStatus();
            }
        }

        private void RefreshTribeTotalBackingStatuses()
        {
            foreach (var tribe in CitizenManager.GetActiveTribes())
            {
                int overallBacking = tribe.CalculateOverallLawBacking();
                string oppStatus = "";
                string statusId = GetStatusIdForOverallBacking(overallBacking, out oppStatus);
                // An empty ID means backing sits between the two thresholds, so both backing
                // statuses are removed.
                if(statusId.IsNullOrEmpty())
                {
                    tribe.TribeStatusManager.RemoveTribeStatus(Defaults.Data.OverallPositiveLawBackingStatus);
                    tribe.TribeStatusManager.RemoveTribeStatus(Defaults.Data.OverallNegativeLawBackingStatus);
                }
                else
                {
                    // The opposite status is removed, and the new one is added only if it is not
                    // already active, so it is never applied twice.
                    tribe.TribeStatusManager.RemoveTribeStatus(oppStatus);
                    if(!tribe.TribeStatusManager.HasActiveStatus(statusId))
                    {
                        tribe.TribeStatusManager.AddTribeStatus(statusId);
                    }
                }
            }
        }

        /// <summary>
        /// With a positive threshold of 10 and a negative one of -10, a backing of 12 gives the
        /// positive status with negative as its opposite, while 0 gives empty strings. The negative
        /// check runs second, so it wins if the thresholds overlap.
        /// </summary>
        public string GetStatusIdForOverallBacking(int backing, out string oppositeSattus)
        {
            string id = "";
            oppositeSattus = "";
            if(backing >= Defaults.Data.OverallPositiveLawBackingStatusThreshold)
            {
                id = Defaults.Data.OverallPositiveLawBackingStatus;
                oppositeSattus = Defaults.Data.OverallNegativeLawBackingStatus;
            }
            if(backing <= Defaults.Data.OverallNegativeLawBackingStatusThreshold)
            {
                id = Defaults.Data.OverallNegativeLawBackingStatus;
                oppositeSattus = Defaults.Data.OverallPositiveLawBackingStatus;
            }
            return id;
        }
        
        /// <summary>
        /// Each of these is true only when the law exists in LawsById and is currently established.
        /// </summary>
        public bool IsAvailableDistrictAdministration => LawsById.TryGetValue(LawManager.GetLawAssetSet().DistrictAdministration.Data.ID, out var law) && law.Established;
        public bool IsAvailableDistrictAutonomy => LawsById.TryGetValue(LawManager.GetLawAssetSet().DistrictAutonomy.Data.ID, out var law) && law.Established;
        public bool IsAvailableExtendedShift => LawsById.TryGetValue(LawManager.GetLawAssetSet().ExtendedShift.Data.ID, out var law) && law.Established;

        #region Tests
        public HashSet<PCCitizenTribe> TEST_GetPreviouslyCommentingTribes() => PreviouslyCommentingTribes;
        #endregion
    }
}
