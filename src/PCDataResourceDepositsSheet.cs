using System;
using UnityEngine;
using UnityQuickSheet;
#if UNITY_EDITOR
using UnityEditor;
#endif

[Serializable]
public class PCDataResourceDepositsSheet : ScriptableObject, IBaseDataSet<PCDataResourceDepositsTuple> {

    public PCDataResourceDepositsTuple[] dataArray;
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
    public PCDataResourceDepositsTuple[] DataArray
    {
        get { return dataArray; }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataResourceDepositsTuple[0];
        }
    }

    public bool TryLoad(PCDataResourceDepositsTuple defaultTuple = null, PCDataResourceDepositsTuple[] extraData = null)
    {        
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataResourceDepositsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
}
