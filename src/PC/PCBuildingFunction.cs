/*
 * Wraps one building mode's data as a serializable building function and creates the runtime
 * function objects that run it. Initialize stores the owning building and mode, then resolves the
 * provided and needed services through the building manager. Most properties read straight from
 * the mode's asset data, so the mode must be set before any of them is used. After deserialization
 * the services are resolved again once the game reports it has loaded, because they are not
 * serialized. The nested factory maps a function type to a concrete PCBuildingFunctionAbstract
 * resolved from the Zenject container by id.
 */
using Newtonsoft.Json;
using PC.Buildings;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingFunction : VMSerializableScriptableObject
    {
        /// <summary>
        /// Reads the factory from the injected building manager on each access, so injection must
        /// have happened before any function instance is created.
        /// </summary>
        private PCBuildingFunction.FunctionFactory BuildingFunctionFactory => BuildingManager.BuildingFunctionFactory;

        [Inject]
        private PCBuildingManager BuildingManager;
        [Inject]
        private IGameManager GameManager;
        [SerializeField] private PCBuilding Building;

        /// <summary>
        /// Neither this property nor the injected Defaults needs RelatedBuildingMode, but Building
        /// must be set by Initialize before use.
        /// </summary>
        private PCDataBuildingsTuple BuildingData => Building.Asset.Data;

        [field: SerializeField] public PCBuildingModeInstance RelatedBuildingMode { get; private set; }
        [field: SerializeField, JsonIgnore] public PCBuildingService Service { get; private set; }
        [field: SerializeField, JsonIgnore] public PCBuildingService ServiceNeeded { get; private set; }
        [Inject]
        private PCDefaults Defaults;

        public string ID => RelatedBuildingMode.Asset.Data.ID;
        public PCDataBuildingsModesTuple.EFunctionType Type => RelatedBuildingMode.Asset.Data.FunctionType;
        public int DefaultRange => RelatedBuildingMode.Asset.Data.FunctionRange;
        public PCDataBuildingsModesTuple.NeedFulfillmentTuple[] NeedFulfillment => RelatedBuildingMode.Asset.Data.NeedFulfillment;
        public int Capacity => RelatedBuildingMode.Asset.Data.FunctionCapacity;
        public int UsageSlots => RelatedBuildingMode.Asset.Data.UsageSlots;
        /// <summary>
        /// Both are needed: a range alone, with no service id to offer, does not count as a service
        /// range.
        /// </summary>
        public bool HaveServiceRange() 
            => RelatedBuildingMode.Asset.Data.FunctionRange > 0 && !string.IsNullOrEmpty(ServiceId);
        /// <summary>
        /// A null service id in the data becomes an empty string, so TryGetBuildingService is never
        /// called with null.
        /// </summary>
        public string ServiceId => RelatedBuildingMode.Asset.Data.FunctionService ?? string.Empty;
        public string ServiceNeededId => RelatedBuildingMode.Asset.Data.FunctionServiceNeeded ?? string.Empty;
        public string[] AccessPointResourcesList =>  RelatedBuildingMode.Asset.Data.AccessPointResources;
        public PCResourceSet Resources => RelatedBuildingMode.Resources;

        public PCBuildingService GetService() => Service;
        public void Initialize(PCBuilding data, PCBuildingModeInstance relatedBuildingMode)
        {
            Building = data;
            RelatedBuildingMode = relatedBuildingMode;
            this.name = RelatedBuildingMode.Asset.Data.FunctionType.ToString();
            SetServiceData();
        }

        /// <summary>
        /// Called from Initialize and again after a game load; a lookup that fails leaves the
        /// current value unchanged.
        /// </summary>
        private void SetServiceData()
        {
            if (BuildingManager.TryGetBuildingService(ServiceId, out var service))
                Service = service;

            if (BuildingManager.TryGetBuildingService(ServiceNeededId, out var serviceNeeded))
                ServiceNeeded = serviceNeeded;
        }

        public int GetProductionPoints()
        {
            return RelatedBuildingMode.GetProductionPoints();
        }

        public int GetWorkforceSlots()
        {
            return RelatedBuildingMode.Asset.Data.FunctionWorkforceSlots;
        }

        /// <summary>
        /// Converts per-production-unit resource amounts into an amount per milestone, rounded to
        /// the nearest integer.
        /// </summary>
        public int CountSumOfResourcesPerMilestone(bool isProducedAmount, int forceCountForProductionUnit = 0)
        {
            // Resource values mix production (positive) and consumption (negative), so only one
            // sign is summed. For values {+4, -3, +2}, produced gives 6 and consumed gives 3. A
            // non-zero forceCountForProductionUnit replaces this sum with its absolute value.
            int amount = forceCountForProductionUnit != 0 ? Mathf.Abs(forceCountForProductionUnit) :
            //since there is sum of production and consumption
                Mathf.Abs(Resources.ValueByResource.Values.Where(resource =>
                    isProducedAmount ? resource > 0 : resource < 0).Sum());

            // Ticks per milestone divided by ticks per production unit. With 100 ticks per
            // milestone, 10 production points, 5 productivity per citizen and 2 workforce slots,
            // the divisor is 10 / (5 × 2) = 1, so 100 milestones and 6 produced gives 600. Zero
            // production points give an infinite value, and zero points with zero slots give NaN;
            // both return 0.
            float numberOfMilestonesThatBuildingCanFulfill =
                Defaults.BaseTicksPerMilestone /
                ((float)GetProductionPoints() / (Defaults.ProductivityPerCitizen * GetWorkforceSlots()));

            //we don't want to see NaN if we can't divide (productivity of the building is 0)
            return float.IsNaN(numberOfMilestonesThatBuildingCanFulfill) || float.IsInfinity(numberOfMilestonesThatBuildingCanFulfill) ? 0 :
                Mathf.RoundToInt(amount * numberOfMilestonesThatBuildingCanFulfill);
        }

        public PCBuildingFunctionAbstract CreateFunctionInstance(PCBuildingInstance buildingInstance)
        {
            return CreateFunctionInstance(buildingInstance, Type);
        }
        public PCBuildingFunctionAbstract CreateDefaultFunctionInstance(PCBuildingInstance buildingInstance)
        {
            return CreateFunctionInstance(buildingInstance, PCDataBuildingsModesTuple.EFunctionType.Default);
        }
        /// <summary>
        /// Resolves a fresh instance for the type and links it back to this function. The caller
        /// still has to call Initialize on it with the building instance.
        /// </summary>
        private PCBuildingFunctionAbstract CreateFunctionInstance(PCBuildingInstance buildingInstance, PCDataBuildingsModesTuple.EFunctionType type)
        {
            PCBuildingFunctionAbstract instance = BuildingFunctionFactory.Create(type);
            instance.SetDataForInitialize(this);
            return instance;
        }

        public string FunctionName => RelatedBuildingMode.Asset.Data.Name;
        public string FunctionNameKey => RelatedBuildingMode.NameKey;
        public string FunctionDescriptionKey => RelatedBuildingMode.Asset.Data.DescriptionKey;

        /// <summary>
        /// Services carry JsonIgnore, so they are looked up again once the whole game has loaded
        /// and the building manager can resolve them.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);

            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// Unsubscribes first, so the lookup runs once for each deserialization.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;
            SetServiceData();
        }

        /// <summary>
        /// Zenject factory that returns the PCBuildingFunctionAbstract bound in the container under
        /// the given function type as its id.
        /// </summary>
        public class FunctionFactory : PlaceholderFactory<PCDataBuildingsModesTuple.EFunctionType, PCBuildingFunctionAbstract>
        {
            [JsonIgnore]
            private readonly DiContainer _container;

            public FunctionFactory(DiContainer container)
            {
                _container = container;
            }

            /// <summary>
            /// Overrides the placeholder behaviour and resolves by id, so each function type needs
            /// its own binding.
            /// </summary>
            public override PCBuildingFunctionAbstract Create(PCDataBuildingsModesTuple.EFunctionType param)
            {
                return _container.ResolveId<PCBuildingFunctionAbstract>(param);
            }
        }
    }
}
