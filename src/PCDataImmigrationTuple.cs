/*
 * One immigration record holds an ID, a resource ID, a tick, a count, a tribe ID and an immigrant
 * group name. Every property passes its value straight through except Tick, which converts to
 * tenths.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

//------------------------------
//		PCDataImmigrationTuple
//		Data Structure for Immigration
//------------------------------
[System.Serializable]
public class PCDataImmigrationTuple : IBaseData {
	[SerializeField]
	private string _ID;
	[SerializeField]
	private String _ResourceID;
	[SerializeField]
	private float _Tick;
	[SerializeField]
	private int _Count;
	[SerializeField]
	private String _TribeID;
	[SerializeField]
	private String _ImmigrantsGroup;

	public String ID {
		get{ return _ID; }
		set{ _ID = value; }
	}

	public String ResourceID {
		get{ return _ResourceID; }
		set{ _ResourceID = value; }
	}

	/// <summary>
	/// Tick is stored as a float and exposed as whole tenths: setting 30 stores 3.0 and reads back
	/// 30, while any negative input is stored and read as -1.
	/// </summary>
	public int Tick {
		get{ return _Tick< 0 ? -1 : Mathf.RoundToInt(_Tick  / 0.1f); }
		set{ _Tick = value < 0 ? -1 : ( value) * 0.1f; }
	}

	public int Count {
		get{ return _Count; }
		set{ _Count = value; }
	}

	public String TribeID {
		get{ return _TribeID; }
		set{ _TribeID = value; }
	}

	public String ImmigrantsGroup {
		get{ return _ImmigrantsGroup; }
		set{ _ImmigrantsGroup = value; }
	}

}
