/*
 * Serializable record for one tech tree category row: four strings (ID, Name, NameKey,
 * Description), each null until assigned, held in SerializeField fields behind properties that
 * only read or write them.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreeCategoriesTuple : IBaseData {
	
    [SerializeField]
    private string _ID;
    public string ID
    {
		get { return _ID; }
		set { this._ID = value; }
	}   
	
    [SerializeField]
    private string _Name;
    public string Name
    {
		get { return _Name; }
		set { this._Name = value; }
	}   
	
    [SerializeField]
    private string _NameKey;
    public string NameKey
    {
		get { return _NameKey; }
		set { this._NameKey = value; }
	}   
	
    [SerializeField]
    private string _Description;
    public string Description
    {
		get { return _Description; }
		set { this._Description = value; }
	}   
	
}
