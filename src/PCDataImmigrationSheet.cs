/*
 * A Unity ScriptableObject asset that keeps immigration records in dataArray, next to hidden
 * serialized sheet, worksheet and class-prefix names that DataArray and GetWorksheetName expose.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

//------------------------------
//		PCDataImmigrationSheet
//		Definition of Sheets
//		Fields & Property and Data Instance
//------------------------------
[System.Serializable]
public class PCDataImmigrationSheet : ScriptableObject, IBaseDataSet<PCDataImmigrationTuple>
{
	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string SheetName = "";
	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string WorksheetName = "";
	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string ClassPrefix = "";

	public PCDataImmigrationTuple[] dataArray;

	public PCDataImmigrationTuple[] DataArray{ get{ return dataArray;}}
    public string GetWorksheetName() => this.WorksheetName;

    private void OnEnable()
	{
		// On enable, a null dataArray becomes an empty array, so readers of DataArray get
		// zero-length rather than null.
		if (dataArray == null) {
			dataArray = new PCDataImmigrationTuple[0];
		}
	}

	public bool TryLoad(PCDataImmigrationTuple defaultTuple = null, PCDataImmigrationTuple[] extraData = null )
	{
		return true;
	}
}
