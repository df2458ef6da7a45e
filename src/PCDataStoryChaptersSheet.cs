/*
 * ScriptableObject that keeps the story chapter rows in dataArray and refills them through
 * VMSheetsManager, using WorksheetName and SheetName to pick the source.
 */
using System;
using System.Linq;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataStoryChaptersSheet : ScriptableObject, IBaseDataSet<PCDataStoryChaptersTuple>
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

	public PCDataStoryChaptersTuple[] dataArray;

	public PCDataStoryChaptersTuple[] DataArray
	{
		get { return dataArray; }
	}

	void OnEnable() {
        if (dataArray == null) {
		    dataArray = new PCDataStoryChaptersTuple[0];
        }
    }
    
	/// <summary>
	/// Replaces dataArray with a new array built from GetTupleList on a fresh VMSheetsManager. It
	/// returns true whenever that call completes, without looking at how many rows came back, and
	/// any exception from loading propagates.
	/// </summary>
	public bool TryLoad(PCDataStoryChaptersTuple defaultTuple = null, PCDataStoryChaptersTuple[] extraData = null)
    {
		dataArray = new VMSheetsManager().GetTupleList<PCDataStoryChaptersTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray();
		return true;
	}
	
}
