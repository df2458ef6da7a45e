/*
 * ScriptableObject that keeps tech tree layout setup rows in dataArray and repopulates them
 * through VMSheetsManager using WorksheetName and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayout_SetupSheet : ScriptableObject, IBaseDataSet<PCDataTechTreeLayout_SetupTuple>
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

	public PCDataTechTreeLayout_SetupTuple[] dataArray;

	public PCDataTechTreeLayout_SetupTuple[] DataArray
	{
		get { return dataArray; }
	}

	/// <summary>
	/// Turning a null array into an empty one on enable lets callers read DataArray.Length before
	/// any load without a null check.
	/// </summary>
	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreeLayout_SetupTuple[0];
        }
    }
    
	/// <summary>
	/// Overwrites the previous rows wholesale with the array from GetTupleList and returns true
	/// whenever that call completes.
	/// </summary>
	public bool TryLoad(PCDataTechTreeLayout_SetupTuple defaultTuple = null, PCDataTechTreeLayout_SetupTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreeLayout_SetupTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
