using System;
using UnityEngine;
using UnityQuickSheet;
#if UNITY_EDITOR
using UnityEditor;
#endif

[Serializable]
public class PCDataScenariosSheet : ScriptableObject, IBaseDataSet<PCDataScenariosTuple> {

    public PCDataScenariosTuple[] dataArray;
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
    public PCDataScenariosTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataScenariosTuple[0];
        }
    }

    public bool TryLoad(PCDataScenariosTuple defaultTuple = null, PCDataScenariosTuple[] extraData = null)
    {        
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataScenariosTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
