/*
 * Unity asset that keeps the loaded PCDataCitizenActivitiesTuple rows. OnEnable swaps a null array
 * for an empty one. TryLoad overwrites the array with the result of VMSheetsManager.GetTupleList
 * for WorksheetName and SheetName, passing the optional default and extra rows along.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

#region Preamble
#pragma warning disable 0105
using System;
using UnityEngine;
using UnityQuickSheet;
#pragma warning restore 0105
#endregion

/// <summary>
/// My data activities.
/// </summary>
[Serializable]
public class PCDataCitizenActivitiesSheet : ScriptableObject, IBaseDataSet<PCDataCitizenActivitiesTuple>
{
    /// <summary>
    /// DataArray returns this same array, not a copy.
    /// </summary>
    public PCDataCitizenActivitiesTuple[] dataArray;
    IBaseDataSet<PCDataCitizenActivitiesTuple> _baseDataSetImplementation;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenActivitiesTuple[] DataArray
    {
        get { return dataArray; }
    }

    /// <summary>
    /// After OnEnable runs, DataArray is non-null unless null is assigned later.
    /// </summary>
    void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataCitizenActivitiesTuple[0];
    }

    public bool TryLoad(PCDataCitizenActivitiesTuple defaultTuple = null, PCDataCitizenActivitiesTuple[] extraData = null)
    {
        // If the call throws, dataArray keeps its previous contents; otherwise the old array is
        // replaced whole.
        dataArray = new VMSheetsManager().GetTupleList<PCDataCitizenActivitiesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();

              return true;
    }

    [HideInInspector][SerializeField]
    public string SheetName = "";
    [HideInInspector][SerializeField]
    public string WorksheetName = "";
    [HideInInspector][SerializeField]
    public string ClassPrefix = "";
}
