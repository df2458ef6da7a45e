/*
 * ScriptableObject that holds tile group rows in dataArray and reloads them through
 * VMSheetsManager from the worksheet named by WorksheetName in SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTilesGroupsSheet : ScriptableObject, IBaseDataSet<PCDataTilesGroupsTuple>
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

	public PCDataTilesGroupsTuple[] dataArray;

	public PCDataTilesGroupsTuple[] DataArray
	{
		get { return dataArray; }
	}

	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTilesGroupsTuple[0];
        }
    }
    
	/// <summary>
	/// Discards the old rows, stores the converted GetTupleList result and returns true whenever
	/// that call completes.
	/// </summary>
	public bool TryLoad(PCDataTilesGroupsTuple defaultTuple = null, PCDataTilesGroupsTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTilesGroupsTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
