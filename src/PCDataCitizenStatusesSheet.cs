/*
 * Keeps the citizen status rows in a Unity asset, guaranteeing DataArray is non-null after
 * OnEnable and rebuilding it through the sheets manager when TryLoad runs.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenStatusesSheet : ScriptableObject, IBaseDataSet<PCDataCitizenStatusesTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    public PCDataCitizenStatusesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenStatusesTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataCitizenStatusesTuple[0];
        }
    }
    /// <summary>
    /// Each call builds a fresh VMSheetsManager and overwrites the whole array with its result; the
    /// return value is true whenever the call completes without throwing.
    /// </summary>
    public bool TryLoad(PCDataCitizenStatusesTuple defaultTuple = null, PCDataCitizenStatusesTuple[] extraData = null)
    {

        VMSheetsManager manager = new VMSheetsManager();
        
        dataArray = manager.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        
        return true;
    }
}
