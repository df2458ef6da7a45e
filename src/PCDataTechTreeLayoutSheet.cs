/*
 * ScriptableObject that stores tech tree layout rows in dataArray and reloads them on demand via
 * VMSheetsManager, keyed by WorksheetName and SheetName.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayoutSheet : ScriptableObject, IBaseDataSet<PCDataTechTreeLayoutTuple>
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

	public PCDataTechTreeLayoutTuple[] dataArray;

	public PCDataTechTreeLayoutTuple[] DataArray
	{
		get { return dataArray; }
	}

	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataTechTreeLayoutTuple[0];
        }
    }
    
	/// <summary>
	/// Each call creates its own VMSheetsManager and overwrites dataArray entirely, rather than
	/// merging, with the converted result. It reports true whenever the call returns.
	/// </summary>
	public bool TryLoad(PCDataTechTreeLayoutTuple defaultTuple = null, PCDataTechTreeLayoutTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataTechTreeLayoutTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
