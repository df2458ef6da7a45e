/*
 * Serializable record for one layout setup row: an ID string plus a TechTreeData string array that
 * starts empty.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeLayout_SetupTuple : IBaseData {
	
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
