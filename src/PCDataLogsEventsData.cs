/*
 * Binds a list of records holding an ID and a Header string to a ScriptableObject asset. The sheet
 * keeps the worksheet and sheet names it was set up with, keeps its array non-null once enabled,
 * and refills that array from VMSheetsManager when TryLoad is called.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[System.Serializable]
public class PCDataLogsEventsSheet : ScriptableObject, IBaseDataSet<PCDataLogsEventsTuple>
{
    public PCDataLogsEventsTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataLogsEventsTuple[] DataArray { get { return dataArray;} }
    /// <summary>
    /// Unity calls OnEnable when the asset loads; replacing a null array with an empty one lets
    /// DataArray readers iterate without null checks.
    /// </summary>
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataLogsEventsTuple[0];
        }
    }
    public bool TryLoad(PCDataLogsEventsTuple defaultTuple = null, PCDataLogsEventsTuple[] extraData = null)
    {
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataLogsEventsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataLogsEventsTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string _Header;
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string Header
    {
        get { return _Header; }
        set { _Header = value; }
    }
    #endregion


}
