/*
 * A Unity ScriptableObject asset that holds hyperlink records in dataArray, along with sheet,
 * worksheet and class-prefix names that are serialized but hidden from the inspector; DataArray
 * and GetWorksheetName expose them read-only.
 */
using System;
using UnityEngine;
using UnityQuickSheet;
using VM.Sheets;

//------------------------------
//		PCDataHyperlinksSheet
//		Definition of Sheets
//		Fields & Property and Data Instance
//------------------------------
[System.Serializable]
public class PCDataHyperlinksSheet : ScriptableObject, IBaseDataSet<PCDataHyperlinksTuple>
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

	public PCDataHyperlinksTuple[] dataArray;

	public PCDataHyperlinksTuple[] DataArray{ get{ return dataArray;}}
    public string GetWorksheetName() => this.WorksheetName;

    private void OnEnable()
	{
		// When the asset is enabled, a null dataArray is swapped for an empty one, so DataArray
		// yields a zero-length array instead of null.
		if (dataArray == null) {
			dataArray = new PCDataHyperlinksTuple[0];
		}
	}

	public bool TryLoad(PCDataHyperlinksTuple defaultTuple = null, PCDataHyperlinksTuple[] extraData = null )
	{
		return true;
	}
}
