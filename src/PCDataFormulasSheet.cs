/*
 * Exposes the formula rows serialized on this ScriptableObject through IBaseDataSet. A null array
 * becomes an empty one when Unity enables the object.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

[Serializable]
public class PCDataFormulasSheet : ScriptableObject, IBaseDataSet<PCDataFormulasTuple>
{
    public PCDataFormulasTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    #region IBaseDataSet implementation

    public PCDataFormulasTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataFormulasTuple[0];
    }

    /// <summary>
    /// Neither argument is read and dataArray keeps its serialized contents. The method returns
    /// true without using VMSheetsManager.
    /// </summary>
    public bool TryLoad(PCDataFormulasTuple defaultTuple = null, PCDataFormulasTuple[] extraData = null)
    {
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
