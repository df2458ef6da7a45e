/*
 * Asset that holds the activity-fulfillment rows read from a worksheet. OnEnable turns a null
 * array into an empty one. TryLoad replaces the whole array with rows from VMSheetsManager, using
 * WorksheetName and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

#region DataSheet
[Serializable]
public class PCDataActivitiesFulfillmentsSheet : ScriptableObject, IBaseDataSet<PCDataActivitiesFulfillmentsTuple>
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

    public PCDataActivitiesFulfillmentsTuple[] dataArray;

    public PCDataActivitiesFulfillmentsTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        // Gives DataArray an empty array rather than null for assets that were never loaded.
        if (dataArray == null)
        {
            dataArray = new PCDataActivitiesFulfillmentsTuple[0];
        }
    }
    /// <summary>
    /// Previous rows are dropped, not merged. The result is true whenever the load does not throw.
    /// </summary>
    public bool TryLoad(PCDataActivitiesFulfillmentsTuple defaultTuple = null, PCDataActivitiesFulfillmentsTuple[] extraData = null)
    {
        VMSheetsManager manager = new();
        dataArray = manager.GetTupleList<PCDataActivitiesFulfillmentsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
#endregion
