/*
 * Wraps the crisis-event rows in a ScriptableObject that implements IBaseDataSet. OnEnable
 * replaces a null array with an empty one. TryLoad overwrites the array with whatever
 * VMSheetsManager returns for the two stored sheet names.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

[Serializable]
public class PCDataGameEventCrisesSheet : ScriptableObject, IBaseDataSet<PCDataGameEventCrisesTuple>
{
    public PCDataGameEventCrisesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    #region IBaseDataSet implementation

    public PCDataGameEventCrisesTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataGameEventCrisesTuple[0];
    }

    /// <summary>
    /// A new manager is created per call and dataArray is reassigned wholesale. True is returned
    /// regardless of how many rows came back.
    /// </summary>
    public bool TryLoad(PCDataGameEventCrisesTuple defaultTuple = null, PCDataGameEventCrisesTuple[] extraData = null)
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
