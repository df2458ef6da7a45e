/*
 * Describes one resource row: names, tooltip and atlas strings, type and prediction enums, health,
 * logistics, storage and radio numbers, and several flags. Most properties pass straight through
 * to their serialized field. RadioBroadcastingTime is the exception, because it converts between
 * the stored float and an int in tenths. The two enums are nested here.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[Serializable]
public class PCDataGameResourcesTuple : IBaseData
{
	#region Field Variables
	
	[SerializeField]
	private string _ID;
	[SerializeField]
	private string _NameKey;
	[SerializeField]
	private string _Name;
	[SerializeField]
	private string _Description;
	[SerializeField]
	private string _TooltipKey;
	[SerializeField]
	private string _TooltipText;
	[SerializeField]
	private string _AtlasName;
	/// <summary>
	/// The property over this field is EResourceType, and the one over _EPredictionMethod is
	/// PredictionMethod; both drop one leading E.
	/// </summary>
	[SerializeField]
	private EEResourceType _EEResourceType;
	[SerializeField]
	private string _ResourceCategory;
	[SerializeField]
	private string _NeedComplementaryResourceID;
	[SerializeField]
	private int _LogisticsRequestExecutorCapacity;
	[SerializeField]
	private int _HealthInfectionRateOnConsumption;
	[SerializeField]
	private bool _HealthSufferingCount;
	[SerializeField]
	private string _HealthCauseLog;
	[SerializeField]
	private EPredictionMethod _EPredictionMethod;
	[SerializeField]
	private string _PredictionActivity;
	[SerializeField]
	private string _PredictionNeed;
	[SerializeField]
	private string _AccessPointCategory;
	[SerializeField]
	private bool _IsBasic;
	[SerializeField]
	private bool _ShowOnBar;
	[SerializeField]
	private bool _IsGlobal;
	[SerializeField]
	private bool _IgnoreStorageLimit;
	[SerializeField]
	private bool _ProductionRangeRenewable;
	[SerializeField]
	private int _StorageLimitStarting;
	/// <summary>
	/// Starts as an empty array, so a resource with no per-tier entries reads as length zero.
	/// </summary>
	[SerializeField]
	private int[] _StorageLimitIncreasePerTier = new int[0];
	/// <summary>
	/// Stored as a float, but only reached through the int property RadioBroadcastingTime, which
	/// counts it in tenths.
	/// </summary>
	[SerializeField]
	private float _RadioBroadcastingTime;
	[SerializeField]
	private int _RadioBroadcastingCost;
	[SerializeField]
	private string _HyperlinkBuildingID;
	[SerializeField]
	private string _TurnsIntoQuestResourceID;
	[SerializeField]
	private bool _IsImmuneToTheft;

	#endregion
	
	#region Propertoes

    public string ID {
        get { return _ID; }
        set { _ID = value; }
    }       
    public string NameKey {
        get { return _NameKey; }
        set { _NameKey = value; }
    }       
    public string Name {
        get { return _Name; }
        set { _Name = value; }
    }       
    public string Description {
        get { return _Description; }
        set { _Description = value; }
    }       
    public string TooltipKey {
        get { return _TooltipKey; }
        set { _TooltipKey = value; }
    }       
    public string TooltipText {
        get { return _TooltipText; }
        set { _TooltipText = value; }
    }       
    public string AtlasName {
        get { return _AtlasName; }
        set { _AtlasName = value; }
    }       
    public EEResourceType EResourceType {
        get { return _EEResourceType; }
        set { _EEResourceType = value; }
    }       
    public string ResourceCategory {
        get { return _ResourceCategory; }
        set { _ResourceCategory = value; }
    }       
    public string NeedComplementaryResourceID {
        get { return _NeedComplementaryResourceID; }
        set { _NeedComplementaryResourceID = value; }
    }       
    public int LogisticsRequestExecutorCapacity {
        get { return _LogisticsRequestExecutorCapacity; }
        set { _LogisticsRequestExecutorCapacity = value; }
    }       
    public int HealthInfectionRateOnConsumption {
        get { return _HealthInfectionRateOnConsumption; }
        set { _HealthInfectionRateOnConsumption = value; }
    }       
    public bool HealthSufferingCount {
        get { return _HealthSufferingCount; }
        set { _HealthSufferingCount = value; }
    }       
    public string HealthCauseLog {
        get { return _HealthCauseLog; }
        set { _HealthCauseLog = value; }
    }       
    public EPredictionMethod PredictionMethod {
        get { return _EPredictionMethod; }
        set { _EPredictionMethod = value; }
    }       
    public string PredictionActivity {
        get { return _PredictionActivity; }
        set { _PredictionActivity = value; }
    }       
    public string PredictionNeed {
        get { return _PredictionNeed; }
        set { _PredictionNeed = value; }
    }       
    public string AccessPointCategory {
        get { return _AccessPointCategory; }
        set { _AccessPointCategory = value; }
    }       
    public bool IsBasic {
        get { return _IsBasic; }
        set { _IsBasic = value; }
    }       
    public bool ShowOnBar {
        get { return _ShowOnBar; }
        set { _ShowOnBar = value; }
    }       
    public bool IsGlobal {
        get { return _IsGlobal; }
        set { _IsGlobal = value; }
    }       
    public bool IgnoreStorageLimit {
        get { return _IgnoreStorageLimit; }
        set { _IgnoreStorageLimit = value; }
    }       
    public bool ProductionRangeRenewable {
        get { return _ProductionRangeRenewable; }
        set { _ProductionRangeRenewable = value; }
    }       
    public int StorageLimitStarting {
        get { return _StorageLimitStarting; }
        set { _StorageLimitStarting = value; }
    }       
    public int[] StorageLimitIncreasePerTier {
        get { return _StorageLimitIncreasePerTier; }
        set { _StorageLimitIncreasePerTier = value; }
    }       
    /// <summary>
    /// The getter divides the stored float by 0.1 and rounds, and the setter multiplies by 0.1. Any
    /// negative value becomes -1 in both directions. For example, setting 25 stores 2.5, and
    /// reading gives back 25, with RoundToInt absorbing the float error of 0.1f. A stored 0.26
    /// reads as 3, a stored 0.04 reads as 0, and both -0.5 and a set value of -7 read as -1.
    /// </summary>
    public int RadioBroadcastingTime {
        get { return _RadioBroadcastingTime < 0? -1: Mathf.RoundToInt(_RadioBroadcastingTime / 0.1f); }
        set { _RadioBroadcastingTime = value < 0? (-1): (value * 0.1f); }
    }       
    public int RadioBroadcastingCost {
        get { return _RadioBroadcastingCost; }
        set { _RadioBroadcastingCost = value; }
    }       
    public string HyperlinkBuildingID {
        get { return _HyperlinkBuildingID; }
        set { _HyperlinkBuildingID = value; }
    }       
    public string TurnsIntoQuestResourceID {
        get { return _TurnsIntoQuestResourceID; }
        set { _TurnsIntoQuestResourceID = value; }
    }       
    public bool IsImmuneToTheft {
        get { return _IsImmuneToTheft; }
        set { _IsImmuneToTheft = value; }
    }
	#endregion


    /// <summary>
    /// Consumable is 0, so a row with no value set reads as Consumable.
    /// </summary>
    public enum EEResourceType
    {
        Consumable,
        Construction,
    }
    /// <summary>
    /// CitizenCount is 0 and None is 2, so a field left at its default reads as CitizenCount, not
    /// None. Reordering these names would change the meaning of values already serialized as
    /// numbers.
    /// </summary>
    public enum EPredictionMethod
    {
        CitizenCount,
        Illness,
        None,
        Need,
    }
}
