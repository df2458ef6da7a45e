/*
 * Describes one citizen skill row: an ID, name and description keys, a list of integer
 * productivity bonuses and a scavenging flag, each behind a get/set property over a serialized
 * field.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenSkillsTuple : IBaseData
{
	[SerializeField]
	private string _ID;
	
	[SerializeField]
	private string _NameKey;
	
	[SerializeField]
	private string _DescriptionKey;
	
	/// <summary>
	/// Starts as an empty array so a new tuple yields no bonuses instead of null.
	/// </summary>
	[SerializeField]
	private int[] _ProductivitySkilBonus = new int[0];
	
	[SerializeField]
	private bool _BonusToScavenging;

	
	public string ID {
		get {
			return _ID;
		}
		set{ 
			_ID = value;
		}
	}

	public string NameKey {
		get {
			return _NameKey;
		}
		set{ 
			_NameKey = value;
		}
	}

	public string DescriptionKey {
		get {
			return _DescriptionKey;
		}
		set{ 
			_DescriptionKey = value;
		}
	}

	public int[] ProductivitySkilBonus {
		get {
			return _ProductivitySkilBonus;
		}
		set{ 
			_ProductivitySkilBonus = value;
		}
	}

	public bool BonusToScavenging {
		get {
			return _BonusToScavenging;
		}
		set{ 
			_BonusToScavenging = value;
		}
	}

}
