/*
 * Keeps the citizen tribe rows in a Unity asset: DataArray exposes the live array field, OnEnable
 * ensures it is never null on load, and TryLoad swaps in the list fetched by worksheet and sheet
 * name.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenTribesSheet : ScriptableObject, IBaseDataSet<PCDataCitizenTribesTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    public PCDataCitizenTribesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenTribesTuple[] DataArray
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
            dataArray = new PCDataCitizenTribesTuple[0];
        }
    }
    /// <summary>
    /// Prior rows are discarded on every call, and the result is true whenever the fetch and
    /// ToArray complete.
    /// </summary>
    public bool TryLoad(PCDataCitizenTribesTuple defaultTuple = null, PCDataCitizenTribesTuple[] extraData = null)
    {

        VMSheetsManager manager = new VMSheetsManager();
        
        dataArray = manager.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        
        return true;
    }
}
