using System;
using UnityEngine;
using UnityQuickSheet;
#if UNITY_EDITOR
using UnityEditor;
#endif

[Serializable]
public class PCDataResourceSpawnersSheet : ScriptableObject, IBaseDataSet<PCDataResourceSpawnersTuple> {

    public PCDataResourceSpawnersTuple[] dataArray;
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
    public PCDataResourceSpawnersTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataResourceSpawnersTuple[0];
        }
    }

    public bool TryLoad(PCDataResourceSpawnersTuple defaultTuple = null, PCDataResourceSpawnersTuple[] extraData = null)
    {        
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataResourceSpawnersTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
