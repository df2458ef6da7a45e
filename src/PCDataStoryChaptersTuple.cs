/*
 * Serializable record for one story chapter row: six string fields, stored privately with
 * SerializeField and exposed through pass-through properties that neither validate nor transform
 * values.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataStoryChaptersTuple : IBaseData {
	
    [SerializeField]
    private string _ID;
    public string ID
    {
		get { return _ID; }
		set { this._ID = value; }
	}   
	
    /// <summary>
    /// Like every string field here, the Key-suffixed values start null and hold whatever text is
    /// assigned; this class does nothing to resolve them.
    /// </summary>
    [SerializeField]
    private string _NumberKey;
    public string NumberKey
    {
		get { return _NumberKey; }
		set { this._NumberKey = value; }
	}   
	
    [SerializeField]
    private string _HeaderKey;
    public string HeaderKey
    {
		get { return _HeaderKey; }
		set { this._HeaderKey = value; }
	}   
	
    [SerializeField]
    private string _BodyKey;
    public string BodyKey
    {
		get { return _BodyKey; }
		set { this._BodyKey = value; }
	}   
	
    [SerializeField]
    private string _ObjectiveKey;
    public string ObjectiveKey
    {
		get { return _ObjectiveKey; }
		set { this._ObjectiveKey = value; }
	}   
	
    [SerializeField]
    private string _MusicTrackOneShot;
    public string MusicTrackOneShot
    {
		get { return _MusicTrackOneShot; }
		set { this._MusicTrackOneShot = value; }
	}   
	
}
