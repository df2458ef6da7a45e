/*
 * One immigration-resource record holds an ID, an IsRandom flag, a Group name and an array of
 * resource strings, each a serialized field behind a pass-through property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

//------------------------------
//		PCDataImmigrationResourcesTuple
//		Data Structure for ImmigrationResources
//------------------------------
[System.Serializable]
public class PCDataImmigrationResourcesTuple : IBaseData {
	[SerializeField]
	private string _ID;
	[SerializeField]
	private bool _IsRandom;
	[SerializeField]
	private string _Group;
	/// <summary>
	/// Starts empty, so a new tuple returns a zero-length array here until something assigns null.
	/// </summary>
	[SerializeField]
	private string[] _Resources = new string[0];

	public String ID {
		get{ return _ID; }
		set{ _ID = value; }
	}

	public bool IsRandom {
		get{ return _IsRandom; }
		set{ _IsRandom = value; }
	}

	public String Group {
		get{ return _Group; }
		set{ _Group = value; }
	}

	public string[] Resources {
		get{ return _Resources; }
		set{ _Resources = value; }
	}

}
