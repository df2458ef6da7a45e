/*
 * Builds and holds the runtime resource deposits created from a deposit asset set. Initialize
 * makes one PCResourceDeposit per asset inside the runtime state, keys it by its id, and links it
 * to its default building when the building manager finds one; lookups, id-list filtering and the
 * undepletable-supplies toggle all read that state. Refresh methods reload the asset set when a
 * list of worksheet names includes its own. PCResourceDepositManagerState holds the deposit
 * dictionary and the flag, and empties the dictionary when destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
	[CreateAssetMenu(fileName = "ResourceDepositManager", menuName = "PC/Resource Deposit Manager")]
	public class PCResourceDepositManager : PCManagerWithState<PCResourceDepositManagerState>, IModableManager
	{
		[SerializeField]
		protected string AssetPath = "Assets/SO/ResourceDeposits";

		[Inject] private PCBuildingManager BuildingManager;

		[field: SerializeField]
		public PCResourceDepositAssetSet ResourceDepositAssetSet { get; private set; }
		
		public override List<VMAbstractAssetSet> GetAssetSets()
		{
			return new List<VMAbstractAssetSet>()
			{
				ResourceDepositAssetSet
			};
		}

		public List<PCResourceDeposit> RuntimeStateList => RuntimeState.ResourceDepositById.Values.ToList();

		public bool AreSuppliesUnDepletable => RuntimeState.AreSuppliesUnDepletable;

		public void Initialize()
		{
			foreach (var resourceDepositAsset in ResourceDepositAssetSet.GetAssets())
			{
				var depositInstance = GenericFactory.Create<PCResourceDeposit>(RuntimeState);
				depositInstance.name = resourceDepositAsset.name;
				depositInstance.Initialize(resourceDepositAsset);

				// When two assets yield the same id, only the first is registered and linked to
				// its building; later ones are created but not kept in the dictionary.
				if (!RuntimeState.ResourceDepositById.ContainsKey(depositInstance.GetId()))
				{
					RuntimeState.ResourceDepositById.Add(depositInstance.GetId(), depositInstance);
					// The building link is made only for a newly registered deposit, and is
					// skipped when no building matches the default building id.
					if (BuildingManager.TryGetBuilding(depositInstance.Asset.Data.DefaultBuilding, out var building))
					{
						building.ResourceDeposit = depositInstance;
					}
				}
			}
		}

		public void Reset()
		{
			if (RuntimeState)
			{
				// DestroyImmediate runs the state's OnDestroy, which clears and nulls its deposit
				// dictionary.
				DestroyImmediate(RuntimeState);
			}

			RuntimeState = null;
		}

		public PCResourceDeposit GetResourceDeposit(string resourceDepositId)
		{
			return RuntimeState.ResourceDepositById.Get(resourceDepositId, true);
		}
		
		public bool TryGetResourceDeposit(string id, out PCResourceDeposit resourceDeposit)
		{
			return RuntimeState.ResourceDepositById.TryGetValue(id, out resourceDeposit);
		}
        
		public void ToggleSuppliesDepletion()
		{
			// Flips the current value; reads go through RuntimeState while the write goes through
			// GetState().
			GetState().AreSuppliesUnDepletable = !AreSuppliesUnDepletable;
		}
        
        public List<PCResourceDepositAsset> GetAllResourceDepositAssets()
        {
	        return ResourceDepositAssetSet.GetAssets();
        }
        
        public List<PCResourceDepositAsset> GetAllResourceDepositAssetsByIds(params string[] id)
        {
	        var ResourceDepositAssets = new List<PCResourceDepositAsset>();
	        foreach (var resource in ResourceDepositAssetSet.GetAssets())
	        {
		        // Ids match by exact string equality; results keep the asset set's order and
		        // repeated ids in the arguments add nothing extra.
		        if (id.Any(a => a.Equals(resource.Data.ID)))
		        {
			        ResourceDepositAssets.Add(resource);
		        }
			}
	
			return ResourceDepositAssets;
        }
        
        public PCResourceDepositAsset GetRawAssetByBuildingID(string buildingID)
        {
	        // Returns the first asset whose default building matches, or null when none does.
	        return ResourceDepositAssetSet.GetAssets().FirstOrDefault(r => r.Data.DefaultBuilding == buildingID);
        }
        
        public HashSet<PCResourceDeposit> GetFilteredDeposits(string[] depositList){
        
        	var filteredDeposits = new HashSet<PCResourceDeposit>();
        	
	        // Unknown ids are logged and skipped rather than failing the call, and the HashSet
	        // collapses ids that resolve to the same deposit.
	        foreach (var id in depositList)
	        {
		        if (TryGetResourceDeposit(id, out var deposit))
		        {
			        filteredDeposits.Add(deposit);
		        }
		        else
		        {
			        Debug.LogError("There is no deposit with ID: [" + id + "]");
		        }
	        }
		        
	        return filteredDeposits;
        }
        
		private string GetResourceDepositPath(PCDataResourceDepositsTuple data)
		{
			// Example: id "X" with the default path gives
			// "Assets/SO/ResourceDeposits/PCResourceDepositX.asset".
			return AssetPath + "/" + typeof(PCResourceDeposit).Name + data.ID + ".asset";
		}
        
		public void RefreshResourceDeposits()
		{
			var refreshTuple = GetDefaultRefreshTuple(new string[] { ResourceDepositAssetSet.Data.WorksheetName });
			
			RefreshAssetSet(refreshTuple);
		}

		public void RefreshAssetSet(List<System.Tuple<string, bool>> fileNamesWithIsAdditive)
		{
			// The reload happens only when the asset set exists, the list names its worksheet,
			// which also supplies the additive flag, and the reload reports success; any other
			// case does nothing.
			if(ResourceDepositAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, 
				   ResourceDepositAssetSet.Data.WorksheetName, out var isAdditiveFile) 
			   && ResourceDepositAssetSet.RefreshDataSetWithAssets(isAdditive:isAdditiveFile))
			{
				Debug.Log("Refresh successful!!!");
			}
		}

		private void ClearResourceDeposits()
		{
			ResourceDepositAssetSet.GetAssets().Clear();
		}
	}
    
	public class PCResourceDepositManagerState : VMSerializableScriptableObject
	{
		public Dictionary<string, PCResourceDeposit> ResourceDepositById = new Dictionary<string, PCResourceDeposit>();

		public bool AreSuppliesUnDepletable = false;
        
		public override void OnDestroy()
		{
			base.OnDestroy();
			// The null-conditional guards against the dictionary already having been set to null.
			ResourceDepositById?.Clear();
			ResourceDepositById = null;
		}
	}
}
