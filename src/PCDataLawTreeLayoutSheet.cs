/*
 * A ScriptableObject holding law tree layout records. TryLoad refills dataArray by asking a new
 * VMSheetsManager for the tuples of the named worksheet and sheet, and DataArray and
 * GetWorksheetName read back the result. OnEnable makes sure the array is at least empty before
 * any load.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

//------------------------------
//		PCDataLawTreeLayoutSheet
//		Definition of Sheets
//		Fields & Property and Data Instance
//------------------------------
[System.Serializable]
public class PCDataLawTreeLayoutSheet : ScriptableObject, IBaseDataSet<PCDataLawTreeLayoutTuple>
{
	private IBaseDataSet<PCDataLawTreeLayoutTuple> _baseDataSetImplementation;

	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string SheetName = "";
	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string WorksheetName = "";
	[UnityEngine.HideInInspector]
	[UnityEngine.SerializeField]
	public string ClassPrefix = "";

	public PCDataLawTreeLayoutTuple[] dataArray;

	public PCDataLawTreeLayoutTuple[] DataArray{ get{ return dataArray;}}
    public string GetWorksheetName() => this.WorksheetName;

    private void OnEnable()
	{
		if (dataArray == null) {
			dataArray = new PCDataLawTreeLayoutTuple[0];
		}
	}

	public bool TryLoad(PCDataLawTreeLayoutTuple defaultTuple = null, PCDataLawTreeLayoutTuple[] extraData = null )
	{
		// WorksheetName is passed before SheetName, and defaultTuple and extraData go through
		// unchanged. The returned list is copied into a new array that replaces the old one, and
		// true is returned whenever the call comes back.
		dataArray = new VMSheetsManager().GetTupleList<PCDataLawTreeLayoutTuple>(WorksheetName , SheetName,defaultTuple , extraData).ToArray();
		return true;
	}
}
