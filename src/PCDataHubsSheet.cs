/*
 * Keeps the hub rows as a serialized array on a ScriptableObject exposed through IBaseDataSet.
 * OnEnable ensures the array is empty rather than null. TryLoad refills it from VMSheetsManager
 * using the stored worksheet and sheet names.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

[Serializable]
public class PCDataHubsSheet : ScriptableObject, IBaseDataSet<PCDataHubsTuple>
{
    public PCDataHubsTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    #region IBaseDataSet implementation

    public PCDataHubsTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataHubsTuple[0];
    }

    /// <summary>
    /// Assigns a fresh array from a new manager on every call, discarding earlier rows, and always
    /// returns true.
    /// </summary>
    public bool TryLoad(PCDataHubsTuple defaultTuple = null, PCDataHubsTuple[] extraData = null)
    {
        var VMSheetsMgr = new VMSheetsManager();
        dataArray = VMSheetsMgr.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
    #endregion

    [HideInInspector]
    [SerializeField]
    public string SheetName = "";

    [HideInInspector]
    [SerializeField]
    public string WorksheetName = "";

    [HideInInspector]
    [SerializeField]
    public string ClassPrefix = "";
}
