/*
 * ScriptableObject that caches tech tree category rows in dataArray, refilled by TryLoad from the
 * worksheet named by WorksheetName within SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeCategoriesSheet : ScriptableObject, IBaseDataSet<PCDataTechTreeCategoriesTuple>
{
	// Ignore these fields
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

	public PCDataTechTreeCategoriesTuple[] dataArray;

	public PCDataTechTreeCategoriesTuple[] DataArray
	{
		get { return dataArray; }
	}

	/// <summary>
	/// Unity runs OnEnable when the asset is created or loaded. Replacing a null array here means
	/// DataArray yields an empty array rather than null until TryLoad runs.
	/// </summary>
	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreeCategoriesTuple[0];
        }
    }
    
	public bool TryLoad(PCDataTechTreeCategoriesTuple defaultTuple = null, PCDataTechTreeCategoriesTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreeCategoriesTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
