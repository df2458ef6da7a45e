/*
 * Asset that holds the building-mode rows read from a worksheet. OnEnable guarantees a non-null
 * array. TryLoad swaps in the rows VMSheetsManager returns for WorksheetName and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

#region DataSheet
[Serializable]
public class PCDataBuildingsModesSheet : ScriptableObject, IBaseDataSet<PCDataBuildingsModesTuple>
{
    [HideInInspector]
    [SerializeField]
    public string SheetName = "";

    [HideInInspector]
    [SerializeField]
    public string WorksheetName = "";

    [HideInInspector]
    [SerializeField]
    public string ClassPrefix = "";

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataBuildingsModesTuple[] dataArray;

    public PCDataBuildingsModesTuple[] DataArray
    {
        // Returns the same array the asset stores.
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataBuildingsModesTuple[0];
        }
    }
    /// <summary>
    /// Discards the previous rows on every call. The default tuple and extra rows go to the
    /// manager, and the result is true unless the load throws.
    /// </summary>
    public bool TryLoad(PCDataBuildingsModesTuple defaultTuple = null, PCDataBuildingsModesTuple[] extraData = null)
    {
        VMSheetsManager manager = new();
        dataArray = manager.GetTupleList<PCDataBuildingsModesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
#endregion
