/*
 * Pairs a ScriptableObject sheet with records of an ID plus two string arrays, following the same
 * pattern as the other data files. TryLoad builds a fresh VMSheetsManager and passes WorksheetName
 * before SheetName, together with the optional default record and extra rows. It then replaces
 * dataArray with the returned list copied to an array.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[System.Serializable]
public class PCDataMapRulesetSheet : ScriptableObject, IBaseDataSet<PCDataMapRulesetTuple>
{
    public PCDataMapRulesetTuple[] dataArray = null;
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataMapRulesetTuple[] DataArray { get { return dataArray;} }
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataMapRulesetTuple[0];
        }
    }
    /// <summary>
    /// Returns true whenever it finishes; a failure inside GetTupleList surfaces only as an
    /// exception, and in that case the previous dataArray is kept because the assignment is the
    /// last step.
    /// </summary>
    public bool TryLoad(PCDataMapRulesetTuple defaultTuple = null, PCDataMapRulesetTuple[] extraData = null)
    {
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataMapRulesetTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataMapRulesetTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string[] _TypeHierarchy = new string[0];
    [SerializeField]
    private string[] _Rules = new string[0];
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string[] TypeHierarchy
    {
        get { return _TypeHierarchy; }
        set { _TypeHierarchy = value; }
    }
    public string[] Rules
    {
        get { return _Rules; }
        set { _Rules = value; }
    }
    #endregion


}
