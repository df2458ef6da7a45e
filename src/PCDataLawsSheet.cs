/*
 * A ScriptableObject holding law records. TryLoad fills dataArray from a new VMSheetsManager,
 * keyed by the stored worksheet and sheet names, while OnEnable guarantees a non-null array before
 * any load.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

//------------------------------
//		PCDataLawsSheet
//		Definition of Sheets
//		Fields & Property and Data Instance
//------------------------------
[System.Serializable]
public class PCDataLawsSheet : ScriptableObject, IBaseDataSet<PCDataLawsTuple>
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

	public PCDataLawsTuple[] dataArray;

	public PCDataLawsTuple[] DataArray{ get{ return dataArray;}}
    public string GetWorksheetName() => this.WorksheetName;

    private void OnEnable()
	{
		if (dataArray == null) {
			dataArray = new PCDataLawsTuple[0];
		}
	}

	public bool TryLoad(PCDataLawsTuple defaultTuple = null, PCDataLawsTuple[] extraData = null )
	{
		// The call takes the worksheet name first and the sheet name second. It fully replaces
		// dataArray with the returned tuples, so anything held before is dropped, and true is
		// returned once the assignment completes.
		dataArray = new VMSheetsManager().GetTupleList<PCDataLawsTuple>(WorksheetName , SheetName,defaultTuple , extraData).ToArray();
		return true;
	}
}
