/*
 * Unity asset that keeps the loaded PCDataCitizenLeadersCommentsTuple rows. OnEnable swaps a null
 * array for an empty one. TryLoad overwrites the array with the result of
 * VMSheetsManager.GetTupleList for WorksheetName and SheetName, passing the optional default and
 * extra rows along.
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
/// My data leader comments.
/// </summary>
[Serializable]
public class PCDataCitizenLeadersCommentsSheet : ScriptableObject, IBaseDataSet<PCDataCitizenLeadersCommentsTuple>
{
    public PCDataCitizenLeadersCommentsTuple[] dataArray;
    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenLeadersCommentsTuple[] DataArray
    {
        get { return dataArray; }
    }

    void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataCitizenLeadersCommentsTuple[0];
    }

    public bool TryLoad(PCDataCitizenLeadersCommentsTuple defaultTuple = null, PCDataCitizenLeadersCommentsTuple[] extraData = null)
    {
        // The old array is replaced whole, not merged. If the call throws, dataArray keeps its
        // previous value.
        dataArray = new VMSheetsManager().GetTupleList<PCDataCitizenLeadersCommentsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();

              return true;
    }

    [HideInInspector][SerializeField]
    public string SheetName = "";
    [HideInInspector][SerializeField]
    public string WorksheetName = "";
    [HideInInspector][SerializeField]
    public string ClassPrefix = "";
}
