/*
 * Describes one crisis-event row: an ID, name and description keys, and a list of trait strings.
 * Unity serializes the fields, and each property passes straight through to one of them.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[Serializable]
public class PCDataGameEventCrisesTuple : IBaseData
{
	#region Field Variables
	
	[SerializeField]
	private string _ID;
	[SerializeField]
	private string _NameKey;
	[SerializeField]
	private string _DescriptionKey;
	/// <summary>
	/// Starts empty, so a row without traits reads as length zero rather than null.
	/// </summary>
	[SerializeField]
	private string[] _Traits = new string[0];

	#endregion
	
	#region Propertoes

    public string ID {
        get { return _ID; }
        set { _ID = value; }
    }       
    public string NameKey {
        get { return _NameKey; }
        set { _NameKey = value; }
    }       
    public string DescriptionKey {
        get { return _DescriptionKey; }
        set { _DescriptionKey = value; }
    }       
    public string[] Traits {
        get { return _Traits; }
        set { _Traits = value; }
    }
	#endregion
}
