/*
 * One hyperlink record holds a string ID, a destination and a child destination held as enums, and
 * a ChildId string. Each value lives in a serialized private field behind a pass-through property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

//------------------------------
//		PCDataHyperlinksTuple
//		Data Structure for Hyperlinks
//------------------------------
[System.Serializable]
public class PCDataHyperlinksTuple : IBaseData {
	[SerializeField]
	private string _ID;
	/// <summary>
	/// The field is named _EDestination while the property is Destination; Unity stores data under
	/// the field name.
	/// </summary>
	[SerializeField]
	private EDestination _EDestination;
	[SerializeField]
	private EChildDestination _EChildDestination;
	[SerializeField]
	private String _ChildId;

	public String ID {
		get{ return _ID; }
		set{ _ID = value; }
	}

	public EDestination Destination {
		get{ return _EDestination; }
		set{ _EDestination = value; }
	}

	public EChildDestination ChildDestination {
		get{ return _EChildDestination; }
		set{ _EChildDestination = value; }
	}

	public String ChildId {
		get{ return _ChildId; }
		set{ _ChildId = value; }
	}

	/// <summary>
	/// Unity serializes enum fields by their integer value, so changing these explicit numbers
	/// alters what saved records point at.
	/// </summary>
	public enum EChildDestination {
		Node = 0,
		Category = 1,
		TribeIndex = 2,
	}

	public enum EDestination {
		TechTree = 0,
		LawTree = 1,
		MainToolbar = 2,
		TribePanel = 3,
		FilterView = 4,
		RelationshipPanel = 5,
		TaskList = 6,
	}

}
