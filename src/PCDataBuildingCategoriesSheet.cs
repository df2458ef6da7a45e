/*
 * Asset that holds the building-category rows read from a worksheet. OnEnable keeps the array
 * non-null. TryLoad replaces its contents with the rows VMSheetsManager returns for WorksheetName
 * and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

#region DataSheet
[Serializable]
public class PCDataBuildingCategoriesSheet : ScriptableObject, IBaseDataSet<PCDataBuildingCategoriesTuple>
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

    public PCDataBuildingCategoriesTuple[] dataArray;

    /// <summary>
    /// Exposes the stored array without copying it.
    /// </summary>
    public PCDataBuildingCategoriesTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataBuildingCategoriesTuple[0];
        }
    }
    /// <summary>
    /// Each call starts over from the sheet; earlier rows are not kept. The default tuple and extra
    /// rows are passed to the manager unchanged.
    /// </summary>
    public bool TryLoad(PCDataBuildingCategoriesTuple defaultTuple = null, PCDataBuildingCategoriesTuple[] extraData = null)
    {
        VMSheetsManager manager = new();
        dataArray = manager.GetTupleList<PCDataBuildingCategoriesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
#endregion
