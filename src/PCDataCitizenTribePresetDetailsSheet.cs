/*
 * Stores the tribe preset detail rows in a Unity asset; OnEnable replaces a null array with an
 * empty one and TryLoad rebuilds the rows through the sheets manager.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenTribePresetDetailsSheet : ScriptableObject, IBaseDataSet<PCDataCitizenTribePresetDetailsTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    public PCDataCitizenTribePresetDetailsTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenTribePresetDetailsTuple[] DataArray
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
            dataArray = new PCDataCitizenTribePresetDetailsTuple[0];
        }
    }
    /// <summary>
    /// Overwrites dataArray with whatever GetTupleList yields for the stored worksheet and sheet
    /// names, so it should run after those names are set; it returns true whenever it completes.
    /// </summary>
    public bool TryLoad(PCDataCitizenTribePresetDetailsTuple defaultTuple = null, PCDataCitizenTribePresetDetailsTuple[] extraData = null)
    {

        VMSheetsManager manager = new VMSheetsManager();
        
        dataArray = manager.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        
        return true;
    }
}
