/*
 * Stores the derelict-module rows as a serialized array on a Unity ScriptableObject and exposes
 * them through IBaseDataSet. OnEnable turns a null array into an empty one, so DataArray gives an
 * empty array rather than null before any load. TryLoad then replaces the whole array with the
 * rows VMSheetsManager returns for WorksheetName and SheetName.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

[Serializable]
public class PCDataDerelictModulesSheet : ScriptableObject, IBaseDataSet<PCDataDerelictModulesTuple>
{
    public PCDataDerelictModulesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    #region IBaseDataSet implementation

    public PCDataDerelictModulesTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataDerelictModulesTuple[0];
    }

    /// <summary>
    /// Each call creates a new manager and assigns a new array, so earlier rows are dropped, not
    /// merged. The method returns true whatever the manager produced.
    /// </summary>
    public bool TryLoad(PCDataDerelictModulesTuple defaultTuple = null, PCDataDerelictModulesTuple[] extraData = null)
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
