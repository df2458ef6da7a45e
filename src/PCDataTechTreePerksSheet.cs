/*
 * ScriptableObject that caches tech tree perk rows in dataArray and swaps them for freshly fetched
 * rows whenever TryLoad runs.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreePerksSheet : ScriptableObject, IBaseDataSet<PCDataTechTreePerksTuple>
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

	public PCDataTechTreePerksTuple[] dataArray;

	public PCDataTechTreePerksTuple[] DataArray
	{
		get { return dataArray; }
	}

	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreePerksTuple[0];
        }
    }
    
	/// <summary>
	/// Builds a new VMSheetsManager, converts the GetTupleList result to an array that replaces
	/// dataArray, and returns true without checking the row count. Exceptions propagate.
	/// </summary>
	public bool TryLoad(PCDataTechTreePerksTuple defaultTuple = null, PCDataTechTreePerksTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreePerksTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
