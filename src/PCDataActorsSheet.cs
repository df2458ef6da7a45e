/*
 * Asset that holds the actor rows read from a worksheet. OnEnable replaces a null array with an
 * empty one. TryLoad overwrites the array with rows fetched by VMSheetsManager.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

#region DataSheet
[Serializable]
public class PCDataActorsSheet : ScriptableObject, IBaseDataSet<PCDataActorsTuple>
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

    public PCDataActorsTuple[] dataArray;

    public PCDataActorsTuple[] DataArray
    {
        // Returns the stored array itself, so changes to its elements are seen by every reader.
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataActorsTuple[0];
        }
    }
    /// <summary>
    /// Builds a new array from the manager's list and discards the old rows; returns true unless
    /// the load throws.
    /// </summary>
    public bool TryLoad(PCDataActorsTuple defaultTuple = null, PCDataActorsTuple[] extraData = null)
    {
        VMSheetsManager manager = new();
        dataArray = manager.GetTupleList<PCDataActorsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
#endregion
