using System;
using UnityEngine;
using UnityQuickSheet;
#if UNITY_EDITOR
using UnityEditor;
#endif

[Serializable]
public class PCDataRoadsSheet : ScriptableObject, IBaseDataSet<PCDataRoadsTuple> {

    public PCDataRoadsTuple[] dataArray;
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
    public PCDataRoadsTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataRoadsTuple[0];
        }
    }

    public bool TryLoad(PCDataRoadsTuple defaultTuple = null, PCDataRoadsTuple[] extraData = null)
    {        
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataRoadsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
