/*
 * Holds the citizen status category rows as a Unity asset; OnEnable guarantees a non-null array
 * before first use and TryLoad refills it from the sheets manager.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenStatusesCategoriesSheet : ScriptableObject, IBaseDataSet<PCDataCitizenStatusesCategoriesTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    /// <summary>
    /// Public and serialized, so the inspector and loaded assets write here directly without going
    /// through TryLoad.
    /// </summary>
    public PCDataCitizenStatusesCategoriesTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenStatusesCategoriesTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataCitizenStatusesCategoriesTuple[0];
        }
    }
    /// <summary>
    /// WorksheetName and SheetName go to GetTupleList unchanged along with the optional default and
    /// extra rows; the returned list replaces the old array.
    /// </summary>
    public bool TryLoad(PCDataCitizenStatusesCategoriesTuple defaultTuple = null, PCDataCitizenStatusesCategoriesTuple[] extraData = null)
    {

        VMSheetsManager manager = new VMSheetsManager();
        
        dataArray = manager.GetTupleList(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
        
        return true;
    }
}
