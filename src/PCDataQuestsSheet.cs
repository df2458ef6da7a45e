using System;
using UnityEngine;
using UnityQuickSheet;
#if UNITY_EDITOR
using UnityEditor;
#endif

[Serializable]
public class PCDataQuestsSheet : ScriptableObject, IBaseDataSet<PCDataQuestsTuple> {

    public PCDataQuestsTuple[] dataArray;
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
    public PCDataQuestsTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataQuestsTuple[0];
        }
    }

    public bool TryLoad(PCDataQuestsTuple defaultTuple = null, PCDataQuestsTuple[] extraData = null)
    {        
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataQuestsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
