/*
 * Holds need records as serializable data in a ScriptableObject sheet, and TryLoad refills the
 * sheet's array through VMSheetsManager. Each record carries flags, a Vector2Int value range, a
 * base value, a list of value changes and three lists of threshold tuples. The threshold tuples
 * are built from rows of strings, and each position is converted to int or string by the inherited
 * ConvertToType, so the column order in a source row must match the Item order.
 */
using UnityEngine;
using System;
using UnityQuickSheet;
using Sirenix.OdinInspector;
using Sirenix.Utilities;

[System.Serializable]
public class PCDataNeedsWorkplaceSheetSheet : ScriptableObject, IBaseDataSet<PCDataNeedsWorkplaceSheetTuple>
{
    public PCDataNeedsWorkplaceSheetTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataNeedsWorkplaceSheetTuple[] DataArray { get { return dataArray;} }
    /// <summary>
    /// Runs when Unity enables the asset, so a sheet that was never loaded still exposes an empty
    /// array rather than null.
    /// </summary>
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataNeedsWorkplaceSheetTuple[0];
        }
    }
    public bool TryLoad(PCDataNeedsWorkplaceSheetTuple defaultTuple = null, PCDataNeedsWorkplaceSheetTuple[] extraData = null)
    {
        // Builds a new manager on each call and overwrites dataArray with its result; the returned
        // bool is always true.
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataNeedsWorkplaceSheetTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataNeedsWorkplaceSheetTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string _Name;
    [SerializeField]
    private bool _IsPositive;
    [SerializeField]
    private bool _IsHighNeed;
    /// <summary>
    /// Has no initializer, so an unset record has (0, 0); BaseNeedValue is stored on its own and is
    /// not clamped to this range here.
    /// </summary>
    [SerializeField]
    private Vector2Int _NeedValueRange;
    [SerializeField]
    private int _BaseNeedValue;
    /// <summary>
    /// Empty by default like the tuple arrays below, so iterating over an unset record does
    /// nothing.
    /// </summary>
    [SerializeField]
    private int[] _NeedValueChanges = new int[0];
    [SerializeField]
    private ActivityThresholdTuple[] _ActivityThreshold = new ActivityThresholdTuple[0];
    [SerializeField]
    private StatusesThresholdTuple[] _StatusesThreshold = new StatusesThresholdTuple[0];
    [SerializeField]
    private AffectedNeedThresholdTuple[] _AffectedNeedThreshold = new AffectedNeedThresholdTuple[0];
    [SerializeField]
    private bool _CauseDeath;
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string Name
    {
        get { return _Name; }
        set { _Name = value; }
    }
    public bool IsPositive
    {
        get { return _IsPositive; }
        set { _IsPositive = value; }
    }
    public bool IsHighNeed
    {
        get { return _IsHighNeed; }
        set { _IsHighNeed = value; }
    }
    public Vector2Int NeedValueRange
    {
        get { return _NeedValueRange; }
        set { _NeedValueRange = value; }
    }
    public int BaseNeedValue
    {
        get { return _BaseNeedValue; }
        set { _BaseNeedValue = value; }
    }
    public int[] NeedValueChanges
    {
        get { return _NeedValueChanges; }
        set { _NeedValueChanges = value; }
    }
    public ActivityThresholdTuple[] ActivityThreshold
    {
        get { return _ActivityThreshold; }
        set { _ActivityThreshold = value; }
    }
    public StatusesThresholdTuple[] StatusesThreshold
    {
        get { return _StatusesThreshold; }
        set { _StatusesThreshold = value; }
    }
    public AffectedNeedThresholdTuple[] AffectedNeedThreshold
    {
        get { return _AffectedNeedThreshold; }
        set { _AffectedNeedThreshold = value; }
    }
    public bool CauseDeath
    {
        get { return _CauseDeath; }
        set { _CauseDeath = value; }
    }
    #endregion

    #region Inner Classes

    [System.Serializable]
    public class ActivityThresholdTuple : BaseTupleClass
    {
        public int Item1;
        public int Item2; 
        public string Item3; 
        public int Item4; 

        /// <summary>
        /// Leaves the ints at 0 and Item3 null.
        /// </summary>
        public ActivityThresholdTuple() { }

        /// <summary>
        /// Needs a row of at least four strings: positions 0, 1 and 3 become ints and position 2
        /// stays a string. If ConvertToType parses plain integers, {"5", "10", "X", "2"} gives
        /// Item1 5, Item2 10, Item3 "X" and Item4 2.
        /// </summary>
        public ActivityThresholdTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
            Item3 = ConvertToType<string>(values[2]);
            Item4 = ConvertToType<int>(values[3]);
        }
    }
    [System.Serializable]
    public class StatusesThresholdTuple : BaseTupleClass
    {
        public int Item1;
        public string Item2;

        public StatusesThresholdTuple() { }

        /// <summary>
        /// Needs two entries, an int then a string, which is the reverse of the string-then-int
        /// order used by SkillsNeededTuple.
        /// </summary>
        public StatusesThresholdTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<string>(values[1]);
        }
    }
    [System.Serializable]
    public class AffectedNeedThresholdTuple : BaseTupleClass
    {
        public int Item1;
        public int Item2; 
        public string Item3; 
        public int Item4; 

        public AffectedNeedThresholdTuple() { }

        /// <summary>
        /// Same four-column layout and conversions as ActivityThresholdTuple, but a separate type,
        /// so arrays of one cannot be stored in the other's field.
        /// </summary>
        public AffectedNeedThresholdTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
            Item3 = ConvertToType<string>(values[2]);
            Item4 = ConvertToType<int>(values[3]);
        }
    }

    #endregion
}
