/*
 * One law tree layout record holds an ID and a string array of layout data, and the array starts
 * empty rather than null.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

//------------------------------
//		PCDataLawTreeLayoutTuple
//		Data Structure for LawTreeLayout
//------------------------------
[System.Serializable]
public class PCDataLawTreeLayoutTuple : IBaseData {
	[SerializeField]
	private string _ID;
	[SerializeField]
	private string[] _LawTreeData = new string[0];

	public String ID {
		get{ return _ID; }
		set{ _ID = value; }
	}

	public string[] LawTreeData {
		get{ return _LawTreeData; }
		set{ _LawTreeData = value; }
	}

}
