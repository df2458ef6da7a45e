/*
 * Asset that holds the building-service rows read from a worksheet. OnEnable replaces a null array
 * with an empty one. TryLoad rebuilds the array from what VMSheetsManager returns for
 * WorksheetName and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

#region DataSheet
[Serializable]
public class PCDataBuildingServicesSheet : ScriptableObject, IBaseDataSet<PCDataBuildingServicesTuple>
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

    public PCDataBuildingServicesTuple[] dataArray;

    public PCDataBuildingServicesTuple[] DataArray
    {
        // Gives callers the live array, so edits to its entries change the asset's data.
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataBuildingServicesTuple[0];
        }
    }
    /// <summary>
    /// The returned list is copied into a new array that replaces the old one; the result is true
    /// unless the load throws.
    /// </summary>
    public bool TryLoad(PCDataBuildingServicesTuple defaultTuple = null, PCDataBuildingServicesTuple[] extraData = null)
    {
        VMSheetsManager manager = new();
        dataArray = manager.GetTupleList<PCDataBuildingServicesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
#endregion
