/*
 * Holds point-of-interest records in a ScriptableObject sheet, and TryLoad refills the sheet's
 * array from VMSheetsManager. Each record keeps title and description text alongside their key
 * strings, two flags, and four string arrays.
 */
using UnityEngine;
using System;
using UnityQuickSheet;
using Sirenix.OdinInspector;
using Sirenix.Utilities;

[System.Serializable]
public class PCDataPointOfInterestSheet : ScriptableObject, IBaseDataSet<PCDataPointOfInterestTuple>
{
    public PCDataPointOfInterestTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataPointOfInterestTuple[] DataArray { get { return dataArray;} }
    private void OnEnable()
    {
        // If Unity deserialized no array, an empty one is put in its place, so callers can loop
        // over DataArray before any load.
        if (dataArray == null)
        {
            dataArray = new PCDataPointOfInterestTuple[0];
        }
    }
    public bool TryLoad(PCDataPointOfInterestTuple defaultTuple = null, PCDataPointOfInterestTuple[] extraData = null)
    {
        // Passes defaultTuple and extraData straight through, and both are null when omitted. The
        // new array replaces the old reference, so arrays fetched earlier through DataArray keep
        // the old records.
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataPointOfInterestTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataPointOfInterestTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    /// <summary>
    /// Each display string is paired with a key field; the two are stored independently, so
    /// updating one leaves the other unchanged.
    /// </summary>
    [SerializeField]
    private string _TitleKey;
    [SerializeField]
    private string _Title;
    [SerializeField]
    private string _DescriptionKey;
    [SerializeField]
    private string _Description;
    /// <summary>
    /// Both flags default to false.
    /// </summary>
    [SerializeField]
    private bool _QuestPoI;
    [SerializeField]
    private bool _QueueOnly;
    /// <summary>
    /// The condition arrays start empty rather than null on a record built with new, and their
    /// entries are plain strings with no checking here.
    /// </summary>
    [SerializeField]
    private string[] _TechCondition = new string[0];
    [SerializeField]
    private string[] _PoIRecievedCondition = new string[0];
    [SerializeField]
    private string[] _PoIScavengedCondition = new string[0];
    [SerializeField]
    private string[] _QueueAfterScavenge = new string[0];
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string TitleKey
    {
        get { return _TitleKey; }
        set { _TitleKey = value; }
    }
    public string Title
    {
        get { return _Title; }
        set { _Title = value; }
    }
    public string DescriptionKey
    {
        get { return _DescriptionKey; }
        set { _DescriptionKey = value; }
    }
    public string Description
    {
        get { return _Description; }
        set { _Description = value; }
    }
    public bool QuestPoI
    {
        get { return _QuestPoI; }
        set { _QuestPoI = value; }
    }
    public bool QueueOnly
    {
        get { return _QueueOnly; }
        set { _QueueOnly = value; }
    }
    public string[] TechCondition
    {
        get { return _TechCondition; }
        set { _TechCondition = value; }
    }
    public string[] PoIRecievedCondition
    {
        get { return _PoIRecievedCondition; }
        set { _PoIRecievedCondition = value; }
    }
    public string[] PoIScavengedCondition
    {
        get { return _PoIScavengedCondition; }
        set { _PoIScavengedCondition = value; }
    }
    /// <summary>
    /// Returns the stored array itself, like the condition arrays, so changing its elements changes
    /// the record.
    /// </summary>
    public string[] QueueAfterScavenge
    {
        get { return _QueueAfterScavenge; }
        set { _QueueAfterScavenge = value; }
    }
    #endregion


}
