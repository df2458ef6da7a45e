/*
 * A Unity ScriptableObject asset that keeps immigration-resource records in dataArray. The sheet,
 * worksheet and class-prefix names are serialized but hidden from the inspector, and DataArray and
 * GetWorksheetName read them back.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

//------------------------------
//		PCDataImmigrationResourcesSheet
//		Definition of Sheets
//		Fields & Property and Data Instance
//------------------------------
[System.Serializable]
public class PCDataImmigrationResourcesSheet : ScriptableObject, IBaseDataSet<PCDataImmigrationResourcesTuple>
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

	public PCDataImmigrationResourcesTuple[] dataArray;

	public PCDataImmigrationResourcesTuple[] DataArray{ get{ return dataArray;}}
    public string GetWorksheetName() => this.WorksheetName;

    private void OnEnable()
	{
		// Replacing a null array with an empty one on enable means callers of DataArray can loop
		// over it without a null check.
		if (dataArray == null) {
			dataArray = new PCDataImmigrationResourcesTuple[0];
		}
	}

	public bool TryLoad(PCDataImmigrationResourcesTuple defaultTuple = null, PCDataImmigrationResourcesTuple[] extraData = null )
	{
		return true;
	}
}
