/*
 * Tracks which citizens live in a building function and how many slots they may use. Slots come
 * from the building's capacity and can be partly locked; a citizen only moves in while the root
 * function is active and the count is below the unlocked slots. AddCitizen moves a citizen out of
 * their old holder first, and every removal path fires either per-citizen or batch events plus the
 * shared value-changed event. Open and Close, driven by activation, subscribe to tribe-filter and
 * capacity events and register with the cluster's accommodation distributor. Refilling free slots
 * is left to the two callbacks passed to Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using PC.Citizens;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleCitizensHolder : PCBuildingFunctionModuleAbstract
    {
        [Inject] protected IGameManager GameManager;

        /// <summary>
        /// Null when the building has no cluster; otherwise the distributor of that cluster's
        /// citizen manager, which Open, Close and OnSetCluster register this holder with.
        /// </summary>
        public IBuildingAccommodationDistributor AccommodationDistributor
        {
            get
            {
                if (!RootFunction.BuildingInstance.ClusterInfo.Cluster)
                    return null;

                return RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager
                    .AccommodationDistributor;
            }
        }

        public List<PCCitizen> AccommodatedCitizens = new List<PCCitizen>();

        [field: SerializeField] public List<PCCitizen> CitizensDuringRelocation { get; private set; } = new List<PCCitizen>();

        [field: SerializeField] public bool IsProvidingShelter { get; private set; }

        /// <summary>
        /// Set by Initialize, then replaced by RootFunction.Capacity whenever the building's
        /// function capacity changes.
        /// </summary>
        [SerializeField] int SlotsCount;

        /// <summary>
        /// Kept between 0 and TotalSlots by the lock and unlock methods; locked slots are taken
        /// away from UnlockedSlots.
        /// </summary>
        [SerializeField] int LockedSlots;


        /// <summary>
        /// Callbacks supplied by Initialize; this class only invokes them, choosing the single one
        /// when exactly one slot frees up and the full one otherwise.
        /// </summary>
        [SerializeField] private Action SingleCitizenRefill;
        [SerializeField] private Action FullCitizensRefill;

        /// <summary>
        /// When false, Open, Close and OnSetCluster skip the distributor, and Open also skips the
        /// refill.
        /// </summary>
        [SerializeField] private bool RegisterInAccommodationManager;

        [field: SerializeField]
        public event Action<PCBuildingFunctionModuleCitizensHolder> EventAccommodatedCitizensValueChanged;

        public void Initialize(PCBuildingFunctionAbstract rootFunction, int maxSlots, bool isProvidingShelter,
            List<PCCitizenTribe> allowedTribes = null, Action singleCitizenRefill = null,
            Action fullCitizensRefill = null,
            bool registerInAccommodationManager = true)
        {
            base.Initialize(rootFunction);
            RegisterInAccommodationManager = registerInAccommodationManager;
            SlotsCount = maxSlots;

            IsProvidingShelter = isProvidingShelter;
            SingleCitizenRefill = singleCitizenRefill;
            FullCitizensRefill = fullCitizensRefill;

            // The filter is created here and destroyed in OnDestroying, so each Initialize call
            // creates a new one.
            CitizenTribeFilter = GenericFactory.Create<PCCitizenTribeFilter>(this);
            CitizenTribeFilter.Initialize(allowedTribes);
        }

        #region Citizens

        [field: SerializeField] public event Action<PCCitizen> EventCitizenAdded;
        [field: SerializeField] public event Action<PCCitizen> EventCitizenRemoved;
        [field: SerializeField] public event Action<List<PCCitizen>> EventCitizensRemoved;
        public int SlotsInUse => AccommodatedCitizens.Count;
        public int UnlockedSlots => TotalSlots - LockedSlots;

        /// <summary>
        /// Example: 5 total slots with 2 locked leave 3 unlocked, so a third resident fills the
        /// building and a fourth is refused.
        /// </summary>
        public bool HasFreeSlot()
        {
            return RootFunction.IsActive && SlotsInUse < UnlockedSlots;
        }

        public int TotalSlots => SlotsCount;

        /// <summary>
        /// Returns false when there is no free slot, the root function was disposed, or the citizen
        /// already lives here.
        /// </summary>
        public bool AddCitizen(PCCitizen citizen)
        {
            if (!HasFreeSlot() || RootFunction.WasDisposed())
                return false;

            if (citizen.Residence == this)
                return false;


            PCBuildingFunctionModuleCitizensHolder oldCitizensHolder = citizen.Residence;
            if (oldCitizensHolder)
            {
                // The citizen stays in the old holder's relocation list while it is removed there
                // and the new residence is set, so handlers of the old holder's removal events can
                // see that this is a move rather than a departure.
                oldCitizensHolder.CitizensDuringRelocation.Add(citizen);
                oldCitizensHolder.RemoveCitizen(citizen);
            }

            citizen.SetResidence(this);
            AccommodatedCitizens.Add(citizen);
            oldCitizensHolder?.CitizensDuringRelocation.Remove(citizen);

            // Both events fire only after the residence and the list are updated, so handlers see
            // the new state.
            EventAccommodatedCitizensValueChanged?.Invoke(this);
            EventCitizenAdded?.Invoke(citizen);


            return true;
        }

        /// <summary>
        /// Removes the most recently added resident; does nothing when empty.
        /// </summary>
        public void RemoveCitizen()
        {
            if (AccommodatedCitizens.Any())
            {
                RemoveCitizen(AccommodatedCitizens.Last());
            }
        }

        public void RemoveCitizen(PCCitizen citizen)
        {
            RemoveCitizen(citizen, true);
        }

        public void RemoveAllCitizens()
        {
            RemoveCitizens(AccommodatedCitizens);
        }

        /// <summary>
        /// Ignores citizens that don't live here. Besides clearing the residence, it frees the
        /// citizen from this building's usage slots and interrupts their current command if that
        /// command uses those same slots.
        /// </summary>
        private void RemoveCitizen(PCCitizen citizen, bool callEvents)
        {
            if (!AccommodatedCitizens.Contains(citizen))
                return;

            AccommodatedCitizens.Remove(citizen);
            citizen.UnsetResidence();

            if (callEvents)
                OnCitizenRemoved(citizen);

            //Interrupt when Residence in assigned to building
            RootFunction.BuildingInstance.GetUsageSlots().RemoveSingleUser(citizen);
            if (RootFunction.BuildingInstance.GetUsageSlots() == citizen.NeedManager
                .CurrentExecutionCommand?.RelatedUsageSlots)
                citizen.NeedManager.CurrentExecutionCommand?.Interrupt();
        }


        /// <summary>
        /// Works on a copy because each removal changes AccommodatedCitizens, which
        /// RemoveAllCitizens passes in directly. Per-citizen events are suppressed and one batch
        /// event fires at the end.
        /// </summary>
        private void RemoveCitizens(List<PCCitizen> citizens)
        {
            if (citizens.Count == 0)
                return;

            List<PCCitizen> citizensToDeparture = new List<PCCitizen>(citizens);

            foreach (PCCitizen citizen in citizensToDeparture)
                RemoveCitizen(citizen, false);

            OnCitizensRemoved(citizensToDeparture);
        }

        #endregion

        #region Electricity

        /// <summary>
        /// True only when the root function needs the electricity service and that service is
        /// currently provided.
        /// </summary>
        public bool HasElectricityProvided()
        {
            if (RootFunction.NeededService)
            {
                if (RootFunction.NeededService.GetId() == PCBuildingService.ServiceType.Electricity.ToString())
                    return RootFunction.IsNeededServiceProvided;
            }

            return false;
        }

        #endregion

        #region Tribe Filter

        [field: SerializeField] public PCCitizenTribeFilter CitizenTribeFilter { get; private set; }

        #endregion

        #region Lock Unlock Slot

        /// <summary>
        /// Locking takes away one slot, so at most one resident is evicted. Example: 4 slots, none
        /// locked, 4 residents; locking leaves 3 unlocked, so the last resident is removed.
        /// </summary>
        public void LockSlot()
        {
            if (LockedSlots == TotalSlots)
                return;

            LockedSlots++;
            if (SlotsInUse > UnlockedSlots)
                RemoveCitizen();
        }

        /// <summary>
        /// Every resident is evicted through the batch path, so EventCitizensRemoved fires once
        /// instead of EventCitizenRemoved for each.
        /// </summary>
        public void LockAllSlots()
        {
            LockedSlots = TotalSlots;
            RemoveAllCitizens();
        }

        /// <summary>
        /// Only the counter changes here; filling the freed slot is up to the single-refill
        /// callback.
        /// </summary>
        public void UnlockSlot()
        {
            if (LockedSlots == 0)
                return;

            LockedSlots--;
            SingleCitizenRefill?.Invoke();
        }

        public void UnlockAllSlots()
        {
            LockedSlots = 0;
            FullCitizensRefill?.Invoke();
        }

        #endregion

        #region Events

        /// <summary>
        /// Unsubscribes first so that calling Open more than once does not attach the handlers
        /// twice.
        /// </summary>
        private void AssignEvents()
        {
            UnassignEvents();
            CitizenTribeFilter.EventTribeToggledToAllowed += OnTribeToggledToAllowed;
            CitizenTribeFilter.EventTribeToggledToNotAllowed += OnTribeToggledToNotAllowed;
            if (RootFunction.Function)
                RootFunction.BuildingInstance.FunctionCapacityChanged += OnBuildingFunctionCapacityChanged;
        }

        private void UnassignEvents()
        {
            CitizenTribeFilter.EventTribeToggledToAllowed -= OnTribeToggledToAllowed;
            CitizenTribeFilter.EventTribeToggledToNotAllowed -= OnTribeToggledToNotAllowed;
            if (RootFunction.Function)
                RootFunction.BuildingInstance.FunctionCapacityChanged -= OnBuildingFunctionCapacityChanged;
        }

        #endregion

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            Close();
        }

        /// <summary>
        /// Unregisters from the distributor before evicting the residents.
        /// </summary>
        public void Close()
        {
            UnassignEvents();
            if (RegisterInAccommodationManager)
                AccommodationDistributor?.UnregisterCitizenHolder(this);
            RemoveAllCitizens();
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            Open();
        }

        /// <summary>
        /// The full refill runs only once the game has started.
        /// </summary>
        public void Open()
        {
            AssignEvents();
            if (!RegisterInAccommodationManager)
                return;
            
            AccommodationDistributor?.RegisterCitizenHolder(this);
            if (GameManager.IsGameStarted())
                FullCitizensRefill?.Invoke();
        }

        protected override void OnDestroying()
        {
            base.OnDestroying();
            CitizenTribeFilter.EventTribeToggledToAllowed -= OnTribeToggledToAllowed;
            CitizenTribeFilter.EventTribeToggledToNotAllowed -= OnTribeToggledToNotAllowed;
            // Destroys the filter created in Initialize.
            VMScriptableObject.DestroyImmediate(CitizenTribeFilter);
        }

        public bool HasCitizensFromTribe(PCCitizenTribe tribe)
        {
            return AccommodatedCitizens.Any(c => c.Tribe == tribe);
        }

        /// <summary>
        /// Evicts every resident of the tribe in one batch; ToList snapshots them because removal
        /// changes the list being filtered.
        /// </summary>
        private void OnTribeToggledToNotAllowed(PCCitizenTribe tribe)
        {
            RemoveCitizens(AccommodatedCitizens.Where(c => c.Tribe == tribe).ToList());
        }

        private void OnTribeToggledToAllowed(PCCitizenTribe tibe)
        {
            FullCitizensRefill?.Invoke();
        }

        /// <summary>
        /// Moves the registration from the old cluster's distributor to the new one; nothing
        /// happens while the root function is inactive or registration is turned off.
        /// </summary>
        protected override void OnSetCluster(PCCluster newCluster, PCCluster oldCluster)
        {
            base.OnSetCluster(newCluster, oldCluster);
            if (!RootFunction.IsActive)
                return;
            
            if (!RegisterInAccommodationManager)
                return;
            
            if (oldCluster)
                oldCluster.ClusterCitizenManager.AccommodationDistributor.UnregisterCitizenHolder(this);
            if (newCluster)
                newCluster.ClusterCitizenManager.AccommodationDistributor.RegisterCitizenHolder(this);

            if (GameManager.IsGameStarted())
                FullCitizensRefill?.Invoke();
        }

        protected virtual void OnCitizenRemoved(PCCitizen citizen)
        {
            EventCitizenRemoved?.Invoke(citizen);
            EventAccommodatedCitizensValueChanged?.Invoke(this);
        }

        protected virtual void OnCitizensRemoved(List<PCCitizen> citizens)
        {
            EventCitizensRemoved?.Invoke(citizens);
            EventAccommodatedCitizensValueChanged?.Invoke(this);
        }

        /// <summary>
        /// Example: capacity 4 to 6 gives delta 2 and a full refill; 4 to 5 gives a single refill;
        /// 6 to 4 gives delta -2, so at most two of the latest residents are removed while
        /// residents exceed the unlocked slots.
        /// </summary>
        void OnBuildingFunctionCapacityChanged()
        {
            int oldSlotsCount = SlotsCount;

            SlotsCount = RootFunction.Capacity;

            int deltaSlotsCount = SlotsCount - oldSlotsCount;

            // maxSlots were incremented
            if (deltaSlotsCount >= 0)
            {
                Refill(deltaSlotsCount);
                return;
            }

            // maxSlots were decremented

            int deltaAbsoluteValue = Mathf.Abs(deltaSlotsCount);
            for (int i = deltaAbsoluteValue; i > 0; i--)
            {
                // The loop stops once the residents fit within the unlocked slots, even if more
                // slots were lost than there are residents.
                if (SlotsInUse <= UnlockedSlots)
                    break;
                RemoveCitizen();
            }

            return;

            // Nothing to refill when the capacity did not grow.
            void Refill(int valueToRefill)
            {
                if (valueToRefill <= 0)
                    return;

                if (valueToRefill == 1)
                    SingleCitizenRefill?.Invoke();
                else
                    FullCitizensRefill?.Invoke();
            }
        }
    }
}
