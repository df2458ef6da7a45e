/*
 * Defines data tables stored as Unity ScriptableObject assets, each implementing IBaseDataSet over
 * one row type, along with the serializable row classes they hold. A sheet's TryLoad asks a new
 * VMSheetsManager for the rows of its WorksheetName and SheetName, optionally passing a default
 * row and extra rows, and replaces dataArray with the result. DataArray and GetWorksheetName
 * expose that stored state. OnEnable runs when the asset loads and makes dataArray non-null, so
 * readers get an empty array rather than null before any load. Row classes keep private serialized
 * fields behind public properties, so Unity stores the values while code uses the properties.
 */
using UnityEngine;
using UnityQuickSheet;
using System;
using VM.Sheets;

[Serializable]
public class PCDataTilesSheet : ScriptableObject, IBaseDataSet<PCDataTilesTuple>
{
 	/// <summary>
 	/// Names handed to VMSheetsManager by TryLoad; they are saved with the asset but hidden from
 	/// the inspector, so they cannot be edited there by hand.
 	/// </summary>
 	[HideInInspector][SerializeField] public string SheetName = "";
 	[HideInInspector][SerializeField] public string WorksheetName = "";
 	[HideInInspector][SerializeField] public string ClassPrefix = "";
	/// <summary>
	/// Public so Unity saves the loaded rows into the asset; TryLoad replaces the whole array
	/// rather than appending to it.
	/// </summary>
	public PCDataTilesTuple[] dataArray;

	public string GetWorksheetName()
	{
		return WorksheetName;
	}

	/// <summary>
	/// Returns the stored array itself, so writes through it change the asset's rows.
	/// </summary>
	public PCDataTilesTuple[] DataArray
	{
	    get
	    {
	        return dataArray;
	    }
	}

	void OnEnable()
	{
		// Gives assets that hold no rows an empty array, so callers can iterate without a null
		// check.
		if(dataArray == null)
		{
		    dataArray = new PCDataTilesTuple[0];
		}
	}

	/// <summary>
	/// Both optional arguments go to GetTupleList unchanged. The method returns true whenever that
	/// call completes, so the result does not say whether any rows were found.
	/// </summary>
	public bool TryLoad(PCDataTilesTuple defaultTuple = null, PCDataTilesTuple[] extraData = null)
	{
	    VMSheetsManager sheetsManager = new VMSheetsManager();
	    dataArray = sheetsManager.GetTupleList<PCDataTilesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
}
/// <summary>
/// Loads the same way as PCDataTilesSheet, but its rows are PCDataTokensTuple.
/// </summary>
[Serializable]
public class PCDataTokensSheet : ScriptableObject, IBaseDataSet<PCDataTokensTuple>
{
 	[HideInInspector][SerializeField] public string SheetName = "";
 	[HideInInspector][SerializeField] public string WorksheetName = "";
 	[HideInInspector][SerializeField] public string ClassPrefix = "";
	public PCDataTokensTuple[] dataArray;

	public string GetWorksheetName()
	{
		return WorksheetName;
	}

	public PCDataTokensTuple[] DataArray
	{
	    get
	    {
	        return dataArray;
	    }
	}

	void OnEnable()
	{
		if(dataArray == null)
		{
		    dataArray = new PCDataTokensTuple[0];
		}
	}

	public bool TryLoad(PCDataTokensTuple defaultTuple = null, PCDataTokensTuple[] extraData = null)
	{
	    VMSheetsManager sheetsManager = new VMSheetsManager();
	    dataArray = sheetsManager.GetTupleList<PCDataTokensTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
}
/// <summary>
/// Loads the same way as PCDataTilesSheet, but its rows are PCDataTraitsTuple.
/// </summary>
[Serializable]
public class PCDataTraitsSheet : ScriptableObject, IBaseDataSet<PCDataTraitsTuple>
{
 	[HideInInspector][SerializeField] public string SheetName = "";
 	[HideInInspector][SerializeField] public string WorksheetName = "";
 	[HideInInspector][SerializeField] public string ClassPrefix = "";
	public PCDataTraitsTuple[] dataArray;

	public string GetWorksheetName()
	{
		return WorksheetName;
	}

	public PCDataTraitsTuple[] DataArray
	{
	    get
	    {
	        return dataArray;
	    }
	}

	void OnEnable()
	{
		if(dataArray == null)
		{
		    dataArray = new PCDataTraitsTuple[0];
		}
	}

	public bool TryLoad(PCDataTraitsTuple defaultTuple = null, PCDataTraitsTuple[] extraData = null)
	{
	    VMSheetsManager sheetsManager = new VMSheetsManager();
	    dataArray = sheetsManager.GetTupleList<PCDataTraitsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
}
[Serializable]
public class PCGameEventVariableSheet : ScriptableObject, IBaseDataSet<PCGameEventVariableTuple>
{
 	[HideInInspector][SerializeField] public string SheetName = "";
 	[HideInInspector][SerializeField] public string WorksheetName = "";
 	[HideInInspector][SerializeField] public string ClassPrefix = "";
	public PCGameEventVariableTuple[] dataArray;

	public string GetWorksheetName()
	{
		return WorksheetName;
	}

	public PCGameEventVariableTuple[] DataArray
	{
	    get
	    {
	        return dataArray;
	    }
	}

	void OnEnable()
	{
		if(dataArray == null)
		{
		    dataArray = new PCGameEventVariableTuple[0];
		}
	}

	/// <summary>
	/// Ignores both arguments and returns true; dataArray keeps whatever the asset already stores.
	/// </summary>
	public bool TryLoad(PCGameEventVariableTuple defaultTuple = null, PCGameEventVariableTuple[] extraData = null)
	{
		return true;
	}
}
/// <summary>
/// Unlike the PC sheets it has no ClassPrefix field, and its rows are ResourceCategoriesData.
/// </summary>
[Serializable]
public class ResourceCategories : ScriptableObject, IBaseDataSet<ResourceCategoriesData>
{
 	[HideInInspector][SerializeField] public string SheetName = "";
 	[HideInInspector][SerializeField] public string WorksheetName = "";
	public ResourceCategoriesData[] dataArray;

	public string GetWorksheetName()
	{
		return WorksheetName;
	}

	void OnEnable()
	{
		if(dataArray == null)
		{
		    dataArray = new ResourceCategoriesData[0];
		}
	}

	/// <summary>
	/// Ignores both arguments and returns true without touching dataArray, the same as TryLoad_old.
	/// </summary>
	public bool TryLoad(ResourceCategoriesData defaultTuple = null, ResourceCategoriesData[] extraData = null)
	{
		return true;
	}
	public ResourceCategoriesData[] DataArray
	{
	    get
	    {
	        return dataArray;
	    }
	}

	public bool TryLoad_old()
	{
		return true;
	}
}

[Serializable] 
public class PCDataTilesTuple : IBaseData 
{
	/// <summary>
	/// The field is private but marked SerializeField, so Unity saves it while code goes through
	/// the ID property.
	/// </summary>
	[SerializeField] private string _ID; 
	public string ID { get { return _ID; } set { _ID = value; } }
	[SerializeField] private string _NameKey; 
	public string NameKey { get { return _NameKey; } set { _NameKey = value; } }
	[SerializeField] private float _LogisticValue; 
	public float LogisticValue { get { return _LogisticValue; } set { _LogisticValue = value; } }
	/// <summary>
	/// Array fields start empty, so a new row exposes a null array only if a setter assigns null.
	/// </summary>
	[SerializeField] private string[] _Group = new string[0]; 
	public string[] Group { get { return _Group; } set { _Group = value; } }
	/// <summary>
	/// Members are distinct powers of two, so they combine bitwise; for example, ShallowWater |
	/// DeepWater is 5. A new row's Type is 0, meaning no flag set.
	/// </summary>
	[Flags] public enum EType
	{
		ShallowWater = 1, 
		AvailableGround = 2, 
		DeepWater = 4, 
		UnavailableGround = 8, 
	}
	/// <summary>
	/// Unity saves enum fields as their integer value, so renumbering these members changes what
	/// stored assets mean.
	/// </summary>
	[SerializeField] private EType _EType; 
	public EType Type { get { return _EType; } set { _EType = value; } }


}

[Serializable] 
public class PCDataTokensTuple : IBaseData 
{
	[SerializeField] private string _ID; 
	public string ID { get { return _ID; } set { _ID = value; } }
	[SerializeField] private string _NameKey; 
	public string NameKey { get { return _NameKey; } set { _NameKey = value; } }
	[SerializeField] private string _DescriptionKey; 
	public string DescriptionKey { get { return _DescriptionKey; } set { _DescriptionKey = value; } }
	[SerializeField] private string _AcquireNotificationKey; 
	public string AcquireNotificationKey { get { return _AcquireNotificationKey; } set { _AcquireNotificationKey = value; } }
	[SerializeField] private string _CuredNotificationKey; 
	public string CuredNotificationKey { get { return _CuredNotificationKey; } set { _CuredNotificationKey = value; } }
	[SerializeField] private bool _ScavengeToken; 
	public bool ScavengeToken { get { return _ScavengeToken; } set { _ScavengeToken = value; } }
	[SerializeField] private bool _ExecuteOnComeback; 
	public bool ExecuteOnComeback { get { return _ExecuteOnComeback; } set { _ExecuteOnComeback = value; } }
	[SerializeField] private int _EffectExecutionChance; 
	public int EffectExecutionChance { get { return _EffectExecutionChance; } set { _EffectExecutionChance = value; } }
	[SerializeField] private string _EffectExecutedTextKey; 
	public string EffectExecutedTextKey { get { return _EffectExecutedTextKey; } set { _EffectExecutedTextKey = value; } }
	[SerializeField] private string _EffectNotExecutedTextKey; 
	public string EffectNotExecutedTextKey { get { return _EffectNotExecutedTextKey; } set { _EffectNotExecutedTextKey = value; } }
	/// <summary>
	/// Starts empty like the other arrays, so a row with no effects iterates zero times instead of
	/// throwing.
	/// </summary>
	[SerializeField] private string[] _Effects = new string[0]; 
	public string[] Effects { get { return _Effects; } set { _Effects = value; } }
	[SerializeField] private int _TokenPriority; 
	public int TokenPriority { get { return _TokenPriority; } set { _TokenPriority = value; } }


}

[Serializable] 
public class PCDataTraitsTuple : IBaseData 
{
	[SerializeField] private string _ID; 
	public string ID { get { return _ID; } set { _ID = value; } }
	[SerializeField] private string _Name; 
	public string Name { get { return _Name; } set { _Name = value; } }
	[SerializeField] private string _NameKey; 
	public string NameKey { get { return _NameKey; } set { _NameKey = value; } }
	[SerializeField] private string _FluffDesc; 
	public string FluffDesc { get { return _FluffDesc; } set { _FluffDesc = value; } }
	[SerializeField] private string _FluffDescKey; 
	public string FluffDescKey { get { return _FluffDescKey; } set { _FluffDescKey = value; } }
	[SerializeField] private string _MechDescKey; 
	public string MechDescKey { get { return _MechDescKey; } set { _MechDescKey = value; } }
	[SerializeField] private string[] _TargetIDs = new string[0]; 
	public string[] TargetIDs { get { return _TargetIDs; } set { _TargetIDs = value; } }
	/// <summary>
	/// Members have no explicit values, so they are numbered from 0 in order; Undefined is 0 and is
	/// what a new row's Affection holds.
	/// </summary>
	public enum EAffection
	{
		Undefined, 
		Positive, 
		Negative, 
		Neutral,
	}
	[SerializeField] private EAffection _EAffection; 
	public EAffection Affection { get { return _EAffection; } set { _EAffection = value; } }
	/// <summary>
	/// Tribe is 0, so it is the Scale of any row that never set one.
	/// </summary>
	public enum EScale
	{
		Tribe, 
		Community, 
		Individual,
	}
	[SerializeField] private EScale _EScale; 
	public EScale Scale { get { return _EScale; } set { _EScale = value; } }
	/// <summary>
	/// MainParent is 0 and is the default EntityType for new rows.
	/// </summary>
	public enum EEntityType
	{
		MainParent, 
		Child, 
		SubParent, 
	}
	[SerializeField] private EEntityType _EEntityType; 
	public EEntityType EntityType { get { return _EEntityType; } set { _EEntityType = value; } }
	/// <summary>
	/// Values follow declaration order from 0, so inserting a member anywhere but the end shifts
	/// every later value already saved in rows.
	/// </summary>
	public enum EFunctionalType
	{
		UnlockContent, 
		ModifyUnrestIncrease, 
		ModifyRelationChange, 
		ModifyDiseaseProgressRate, 
		ModifyScavengeSpeed, 
		ModifyLogisticPointsOnTerrain, 
		GenerateResource, 
		ModifySkillValue, 
		ModifyBuildingProductionTime, 
		ModifyBuildingServiceCapacity, 
		ModifyNeedResourceChance, 
		ModifyBuildingFunctionCapacity, 
		GrantStatus, 
		ModifyInfluenceGeneration, 
		ModifyStatusUnrestEffect, 
		ModifyRelationChangeSpeed, 
		ModifyTheftsRate, 
		ModifyMurdersRate, 
		CapSkill, 
		ModifyServiceSatisfactionSpeed, 
		ModifyConstructionCost, 
		ModifyCarryingCapacity, 
		ModifyModeMaterials, 
		ModifyFulfillment, 
		BlockBuildingSlots, 
		ModifyDiseaseSpreadingChance, 
		ModifyUnskilledWorkSlots, 
		SetNeedResourcesPriorityToHigh, 
		ModifyModeProducts, 
		ModifyRelationIdeologyChange, 
		RemoveMode, 
		AddMode, 
		ModifyProductionRange, 
		ModifyDeconstructionCost, 
		ModifyDepositReplenishRate, 
		ModifyExperienceGain, 
		ModifyNeedResourceAmount, 
		ModifyRelationsChangeByBrackets, 
	}
	[SerializeField] private EFunctionalType _EFunctionalType; 
	public EFunctionalType FunctionalType { get { return _EFunctionalType; } set { _EFunctionalType = value; } }
	/// <summary>
	/// Three separate value arrays, each empty by default; this class does not tie their lengths to
	/// each other or to FunctionalType.
	/// </summary>
	[SerializeField] private float[] _FloatValues = new float[0]; 
	public float[] FloatValues { get { return _FloatValues; } set { _FloatValues = value; } }
	[SerializeField] private int[] _IntValues = new int[0]; 
	public int[] IntValues { get { return _IntValues; } set { _IntValues = value; } }
	[SerializeField] private string[] _StringValues = new string[0]; 
	public string[] StringValues { get { return _StringValues; } set { _StringValues = value; } }
	/// <summary>
	/// Holds a string, not a reference to another row object.
	/// </summary>
	[SerializeField] private string _ParentTrait; 
	public string ParentTrait { get { return _ParentTrait; } set { _ParentTrait = value; } }
	[SerializeField] private string[] _LocDocValues = new string[0]; 
	public string[] LocDocValues { get { return _LocDocValues; } set { _LocDocValues = value; } }
	[SerializeField] private bool _Hidden; 
	public bool Hidden { get { return _Hidden; } set { _Hidden = value; } }
	[SerializeField] private string _MultiplicationCondition; 
	public string MultiplicationCondition { get { return _MultiplicationCondition; } set { _MultiplicationCondition = value; } }
	[SerializeField] private string _Dependencies; 
	public string Dependencies { get { return _Dependencies; } set { _Dependencies = value; } }
	[SerializeField] private string[] _Conditions = new string[0]; 
	public string[] Conditions { get { return _Conditions; } set { _Conditions = value; } }
	[SerializeField] private bool _HideInTribeSummary; 
	public bool HideInTribeSummary { get { return _HideInTribeSummary; } set { _HideInTribeSummary = value; } }


}

/// <summary>
/// A row that pairs an ID with one integer Value; a new row's Value is 0.
/// </summary>
[Serializable] 
public class PCGameEventVariableTuple : IBaseData 
{
	[SerializeField] private string _ID; 
	public string ID { get { return _ID; } set { _ID = value; } }
	[SerializeField] private int _Value; 
	public int Value { get { return _Value; } set { _Value = value; } }


}

[Serializable] 
public class ResourceCategoriesData : IBaseData 
{
	[SerializeField] private string _ID; 
	public string ID { get { return _ID; } set { _ID = value; } }
	[SerializeField] private string _Name; 
	public string Name { get { return _Name; } set { _Name = value; } }


}
