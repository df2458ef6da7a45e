/*
 * ScriptableObject holding the rows for the fourth tech tree layout category in dataArray.
 * GetWorksheetName returns the same WorksheetName that TryLoad passes to GetTupleList.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayout_Category4Sheet : ScriptableObject, IBaseDataSet<PCDataTechTreeLayout_Category4Tuple>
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

	public PCDataTechTreeLayout_Category4Tuple[] dataArray;

	public PCDataTechTreeLayout_Category4Tuple[] DataArray
	{
		get { return dataArray; }
	}

	/// <summary>
	/// Unity calls this when the asset is enabled. A null array becomes empty, so DataArray never
	/// returns null before the first TryLoad.
	/// </summary>
	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreeLayout_Category4Tuple[0];
        }
    }
    
	/// <summary>
	/// Replaces every existing row with the array built from GetTupleList on a new VMSheetsManager,
	/// then returns true.
	/// </summary>
	public bool TryLoad(PCDataTechTreeLayout_Category4Tuple defaultTuple = null, PCDataTechTreeLayout_Category4Tuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreeLayout_Category4Tuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
