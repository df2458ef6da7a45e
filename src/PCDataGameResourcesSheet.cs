/*
 * Holds the game-resource rows in a ScriptableObject behind IBaseDataSet. When Unity enables the
 * object, a null array becomes empty, and TryLoad later swaps in the list VMSheetsManager builds
 * from WorksheetName and SheetName.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

[Serializable]
public class PCDataGameResourcesSheet : ScriptableObject, IBaseDataSet<PCDataGameResourcesTuple>
{
    public PCDataGameResourcesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    #region IBaseDataSet implementation

    public PCDataGameResourcesTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataGameResourcesTuple[0];
    }

    /// <summary>
    /// Replaces, rather than extends, any rows already present, and reports true whatever the
    /// manager returned.
    /// </summary>
    public bool TryLoad(PCDataGameResourcesTuple defaultTuple = null, PCDataGameResourcesTuple[] extraData = null)
    {
        var VMSheetsMgr = new VMSheetsManager();
        dataArray = VMSheetsMgr.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        return true;
    }
    #endregion

    [HideInInspector]
    [SerializeField]
    public string SheetName = "";

    [HideInInspector]
    [SerializeField]
    public string WorksheetName = "";

    [HideInInspector]
    [SerializeField]
    public string ClassPrefix = "";
}
