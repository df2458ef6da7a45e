/*
 * Per-module data built from a derelict module asset. Initialize scales the asset's listed
 * resources into a new resource set and, when the asset names a point of interest, links the
 * matching point of interest data instance. Derelict modules read their resources, point of
 * interest and citizens-to-find setting from here.
 */
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Buildings
{
    public class PCBuildingDerelictModuleDataInstance: VMAssetInstance<PCBuildingDerelictModuleAsset, PCDataDerelictModulesTuple, PCBuildingDerelictModuleDataInstance>
    {
	    // ================================
        #region //DATA
        // ================================
		[Inject]
		PCResourceSet.Factory ResourceSetFactory;
		
		[Inject]
		PCPointOfInterestManager PointOfInterestManager;
		
		[Inject]
		PCDefaults Defaults;
		
		// ================================
        #region //GETTERS
        // ================================
		[field: SerializeField]
		[field: JsonProperty(PropertyName = "R")]
		public PCResourceSet Resources { get; private set; }
		
		[field: SerializeField]
		[field: JsonProperty(PropertyName = "P")]
		public PCPointOfInterestDataInstance PointOfInterestDataInstance { get; private set; }
		
		public PCDataDerelictModulesTuple.ECitizensToFound CitizensToFound => Asset.Data.CitizensToFound;

		#endregion
        // ================================
        // ================================
		
		public override void Initialize(PCBuildingDerelictModuleAsset asset)
		{
			base.Initialize(asset);
			
			Resources = ResourceSetFactory.Create(this);
			// Amounts are scaled by the on-map resources multiplier from the defaults.
			Resources.InitializeSetWithResources(asset.Data.Resources, Defaults.OnMapResourcesMultiplicator(), 1f);

			// Without a point of interest ID, PointOfInterestDataInstance stays null; an unknown
			// ID logs an error and also leaves it null.
			if (ExtensionMethods.IsNullOrEmpty(Asset.Data.PointOfInterestID))
				return;
			
			if (PointOfInterestManager.GetState().PointsOfInterestByID.TryGetValue(Asset.Data.PointOfInterestID, out var pointOfInterest))
			{
				PointOfInterestDataInstance = pointOfInterest;
				return;
			}

			Debug.LogError($"There is no Point Of Interest with ID: {Asset.Data.PointOfInterestID}");
		}
        #endregion
        // ================================
        // ================================
    }
}
