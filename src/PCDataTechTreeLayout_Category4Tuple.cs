/*
 * Serializable record for one row of the fourth layout category: an ID string and a TechTreeData
 * string array that starts empty.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayout_Category4Tuple : IBaseData {
	
    [SerializeField]
    private string _ID;
    public string ID
    {
		get { return _ID; }
		set { this._ID = value; }
	}   
	
    [SerializeField]
    private string[] _TechTreeData = new string[]{};
    public string[] TechTreeData
    {
		get { return _TechTreeData; }
		set { this._TechTreeData = value; }
	}   
	
}
