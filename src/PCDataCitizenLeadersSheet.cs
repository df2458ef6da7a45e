/*
 * Holds the citizen leader rows as a Unity asset: OnEnable makes sure dataArray is at least an
 * empty array, and TryLoad rebuilds it from the sheets manager using the stored worksheet and
 * sheet names.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenLeadersSheet : ScriptableObject, IBaseDataSet<PCDataCitizenLeadersTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    public PCDataCitizenLeadersTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenLeadersTuple[] DataArray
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
            dataArray = new PCDataCitizenLeadersTuple[0];
        }
    }
    /// <summary>
    /// Replaces dataArray wholesale with the manager's result, so earlier rows are dropped; it
    /// reports true whenever the call returns.
    /// </summary>
    public bool TryLoad(PCDataCitizenLeadersTuple defaultTuple = null, PCDataCitizenLeadersTuple[] extraData = null)
    {

        VMSheetsManager manager = new VMSheetsManager();
        
        dataArray = manager.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        
        return true;
    }
}
