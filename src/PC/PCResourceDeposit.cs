/*
 * Defines a resource-deposit archetype built from a data asset. Initialize fills the deposit's
 * resource set using the map multiplier from defaults, and looks up its default and optional
 * buildings by ID through the building manager. Size, icon, prefab, tile groups and gathering
 * figures are all read from the default building, so most queries depend on that lookup
 * succeeding. Per-map deposit instances are created and disposed through this archetype, and
 * required tech is checked against the tech tree state.
 */
using System;
using System.Collections.Generic;
using PC.Buildings;
using PC.TechTree;
using IXRANEX;
using Zenject;
using UnityEngine;
using UnityEngine.Serialization;

namespace PC {
public class PCResourceDeposit : IXRANEX.VMAssetInstance<PCResourceDepositAsset, PCDataResourceDepositsTuple, PCResourceDeposit>
  , IConsumableArchetype, IVisibleArchetype
  , IDisposable<PCResourceDepositInstance> 
{
    /// <summary>
    /// Looked up from the asset's DefaultBuilding ID in Initialize, but only when that ID is
    /// non-empty; the gathering getters report 0 without it.
    /// </summary>
    public PCBuilding DefaultBuilding;

    /// <summary>
    /// Rebuilt on every Initialize from the asset's optional IDs, holding only the buildings the
    /// manager found, in asset order.
    /// </summary>
    public List<PCBuilding> OptionalBuildingsList;

    [Inject]
    private PCDefaults Defaults;
    
    [Inject]
    private PCBuildingManager BuildingManager;

    [Inject] 
    private PCResourceSet.Factory ResourceSetFactory;

    [Inject]
    private PCTechTreeManager TechTreeManager;

    [field:SerializeField]
    public PCResourceSet DepositResourcesList { get; private set; }                        //Materials Contained in the Deposit

    public override void Initialize(PCResourceDepositAsset asset)
    {
        base.Initialize(asset);
        
        DepositResourcesList = ResourceSetFactory.Create(this);
        // Resource amounts from the asset are passed together with the map-wide multiplier taken
        // from Defaults.
        DepositResourcesList.InitializeSetWithResources(
            asset.Data.DepositResourcesList,
            Defaults.OnMapResourcesMultiplicator(),
            1.0f
        );

        //Building
        if (asset.Data.DefaultBuilding.Length > 0 && !BuildingManager.TryGetBuilding(asset.Data.DefaultBuilding, out DefaultBuilding))
            Debug.LogWarningFormat("PCResourceDeposit[{0}].Initialize: cannot find DefaultBuilding[{1}]",asset.Data.ID, asset.Data.DefaultBuilding);

        OptionalBuildingsList = new List<PCBuilding>();
        foreach (var buildingID in  asset.Data.OptionalBuildingsList)
        {
           // Blank IDs are skipped silently, while non-empty IDs the manager cannot find log a
           // warning and are left out.
           if(string.IsNullOrEmpty(buildingID))
               continue;
           PCBuilding building = null;
           if(!BuildingManager.TryGetBuilding(buildingID, out building)) 
               Debug.LogWarningFormat("PCResourceDeposit[{0}].Initialize: cannot find OptionalBuildingActivitiesList[{1}]",asset.Data.ID, buildingID);
           else
           {
               OptionalBuildingsList.Add(building);
           }
        }
    }

    /// <summary>
    /// The factory builds the instance with this archetype as its argument, then Initialize links
    /// it both to this archetype and to the structure it sits on.
    /// </summary>
    public PCResourceDepositInstance CreateResourceDepositInstance(PCStructureInstance structureInstance)
    {
        var resourceDepositInstance = GenericFactory.Create<PCResourceDepositInstance>(this);
        resourceDepositInstance.Initialize(this, structureInstance);
        return resourceDepositInstance;
    }

    /// <summary>
    /// A null instance logs a missing-instance message and an already disposed one logs a
    /// multiple-dispose error, so through this path Dispose runs at most once per instance.
    /// </summary>
    public void DisposeInstance(PCResourceDepositInstance instance)
    {
        if (instance == null)
        {
            VMDebug.InstanceDoesntExist(GetType());
            return;
        }

        if (instance.WasDisposed())
        {
            VMDebug.ErrorInstanceMultipleDispose(GetType());
            return;
        }

        instance.Dispose();
    }

    /// <summary>
    /// Only reports a null instance; no other cleanup happens here.
    /// </summary>
    public void OnInstanceDisposed(PCResourceDepositInstance instance)
    {
        if (instance == null)
        {
            VMDebug.InstanceDoesntExist(GetType());
        }
    }

    public EVisibleObjectType GetVisibleObjectType()
	{
		return EVisibleObjectType.ResourceDeposit;
	}

    public string GetVisibleAssetName()
	{
		return Asset.name;
	}

	public PCResourceSet GetMaterials()
	{
		return DepositResourcesList;
	}

	/// <summary>
	/// Production points come from the default building's function; a deposit with no default
	/// building reports 0, as the workforce getter below also does.
	/// </summary>
	public int GetGatheringProductionPoints()
    {
        if (!DefaultBuilding)
            return 0;
        
        var function = DefaultBuilding.GetFunction();
        return function.GetProductionPoints();
    }

    public int GetGatheringWorkforceSlots()
    {
        if (!DefaultBuilding)
            return 0;
        var function = DefaultBuilding.GetFunction();
        return function.GetWorkforceSlots();
    }

    /// <summary>
    /// Unlike the gathering getters, these size and visual getters read DefaultBuilding without a
    /// check, so they need a default building to have been resolved.
    /// </summary>
    public int GetWidth()
    {
        return DefaultBuilding.GetWidth();
    }

    public int GetLength()
    {
        return DefaultBuilding.GetLength();
    }

    public Vector2Int GetSize()
    {
        return new Vector2Int(GetWidth(), GetLength());
    }

    public string GetAssetID()
    {
        return Asset.Data.ID;
    }

    public string GetName()
    {
        return Asset.Data.Name;
    }

    public string GetNameKey()
    {
        return Asset.Data.NameKey;
    }

    public string GetDescription()
    {
        return Asset.Data.Description;
    }

    public string GetDescriptionKey()
    {
        return Asset.Data.Description;
    }

    public Sprite GetIcon()
    {
        return DefaultBuilding.Asset.GetIcon;
    }

    public GameObject GetPrefab()
    {
        return DefaultBuilding.Asset.GetOriginalPrefab();
    }
    
    public bool PrefabUseLegacyWorldScale()
    {
        return DefaultBuilding.Asset.PrefabUseLegacyWorldScale;
    }

    public Color GetPrimitiveColor()
    {
       return DefaultBuilding.Asset.PrimitiveColor;
    }

    public bool IsOnWaterSurface()
    {
        return DefaultBuilding.IsOnWaterSurface();
    }

    public List<PCTilesDefinitionsGroupInstance> TilesGroups => DefaultBuilding.TilesGroups;

    public bool HaveTilesGroups()
    {
        return DefaultBuilding.HaveTilesGroups();
        
    }

    public bool IsSingleTilesGroups()
    {
        return DefaultBuilding.IsSingleTilesGroups();
    }
    
    public PCTilesDefinitionsGroupInstance GetFirstTilesGroup()
    {
        return DefaultBuilding.GetFirstTilesGroup();
    }

    /// <summary>
    /// Replenishable whenever the asset's replenish-rate entry is non-empty.
    /// </summary>
    public bool CanBeReplenished()
    {
        return !Asset.Data.DepositReplenishRate.IsNullOrEmpty();
    }
    
    public bool CanGatherNow()
    {
        return DefaultBuilding != null;
    }

    /// <summary>
    /// True in any of four cases: the set holds only Wood; it holds Food and either nothing else or
    /// a Food value of -1; it holds Water with value -1; or it holds GoodWater with value -1. For
    /// example {Food: -1, Stone: 5} passes on the Food case, while {Wood: 10, Stone: 5} fails every
    /// case and returns false.
    /// </summary>
    public bool IsNaturalResource()
    {
        if (!(DepositResourcesList.ContainsResource("Wood") && DepositResourcesList.ValueByResource.Count == 1))
            if (!(
                DepositResourcesList.ContainsResource("Food") && 
                (DepositResourcesList.ValueByResource.Count == 1 || DepositResourcesList.GetResourceKeyValuePair("Food").Value == -1))
            )
                if (!(DepositResourcesList.ContainsResource("Water") && DepositResourcesList.GetResourceKeyValuePair("Water").Value == -1))
                    return DepositResourcesList.ContainsResource("GoodWater") && DepositResourcesList.GetResourceKeyValuePair("GoodWater").Value == -1;
        return true;
    }
    
    /// <summary>
    /// Locked if any required tech ID is missing from the tech tree perks (also logged as an error)
    /// or names a locked perk, and the scan stops at the first such ID; no required tech means
    /// unlocked.
    /// </summary>
    public bool IsLocked()
    {
        string[] arr = Asset.Data.RequiredTech;
        if (arr == null || arr.Length == 0)
            return false;
        
        Dictionary<string, PCTechTreePerk> techTreeDict = TechTreeManager.GetState().PerksById;
        foreach (var tech in arr)
        {
            if (!techTreeDict.TryGetValue(tech, out var perk))
            {
                Debug.LogError("There is no perk with ID: " + tech);
                return true;
            }

            if (perk.IsLocked())
                return true;

        }

        return false;
    }
}
}
