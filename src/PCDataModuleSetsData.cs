/*
 * Keeps records in a ScriptableObject, each holding an ID, a main-module string array, a pool of
 * random-module strings and a min/max count pair. TryLoad replaces the whole array from
 * VMSheetsManager on each call.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[System.Serializable]
public class PCDataModuleSetsSheet : ScriptableObject, IBaseDataSet<PCDataModuleSetsTuple>
{
    /// <summary>
    /// A public field, so Unity serializes it with the asset; DataArray returns this same array
    /// instance, so element edits made through DataArray change the asset's data.
    /// </summary>
    public PCDataModuleSetsTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataModuleSetsTuple[] DataArray { get { return dataArray;} }
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataModuleSetsTuple[0];
        }
    }
    public bool TryLoad(PCDataModuleSetsTuple defaultTuple = null, PCDataModuleSetsTuple[] extraData = null)
    {
        // A new manager instance is created on every call; none is kept on the sheet.
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataModuleSetsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataModuleSetsTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string[] _MainModule = new string[0];
    [SerializeField]
    private string[] _RandomModules = new string[0];
    /// <summary>
    /// Min and max are independent ints that default to 0; the setters store any value as given,
    /// including a min above the max.
    /// </summary>
    [SerializeField]
    private int _MinRandomModules;
    [SerializeField]
    private int _MaxRandomModules;
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string[] MainModule
    {
        get { return _MainModule; }
        set { _MainModule = value; }
    }
    public string[] RandomModules
    {
        get { return _RandomModules; }
        set { _RandomModules = value; }
    }
    public int MinRandomModules
    {
        get { return _MinRandomModules; }
        set { _MinRandomModules = value; }
    }
    public int MaxRandomModules
    {
        get { return _MaxRandomModules; }
        set { _MaxRandomModules = value; }
    }
    #endregion


}
