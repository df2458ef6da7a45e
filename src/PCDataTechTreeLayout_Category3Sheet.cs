/*
 * ScriptableObject holding the rows for the third tech tree layout category in dataArray.
 * GetWorksheetName returns the same WorksheetName that TryLoad passes to GetTupleList.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayout_Category3Sheet : ScriptableObject, IBaseDataSet<PCDataTechTreeLayout_Category3Tuple>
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

	public PCDataTechTreeLayout_Category3Tuple[] dataArray;

	public PCDataTechTreeLayout_Category3Tuple[] DataArray
	{
		get { return dataArray; }
	}

	/// <summary>
	/// Unity calls this when the asset is enabled. A null array becomes empty, so DataArray never
	/// returns null before the first TryLoad.
	/// </summary>
	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreeLayout_Category3Tuple[0];
        }
    }
    
	/// <summary>
	/// Replaces every existing row with the array built from GetTupleList on a new VMSheetsManager,
	/// then returns true.
	/// </summary>
	public bool TryLoad(PCDataTechTreeLayout_Category3Tuple defaultTuple = null, PCDataTechTreeLayout_Category3Tuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreeLayout_Category3Tuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
