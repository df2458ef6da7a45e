/*
 * Describes one tribe preset row: ID, name and description keys, a list of ideology pairs, an
 * activation event ID and a WIP flag, each as a property over a serialized field.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenTribePresetDetailsTuple : IBaseData
{
	[SerializeField]
	private string _ID;
	
	[SerializeField]
	private string _NameKey;
	
	[SerializeField]
	private string _DescriptionKey;
	
	/// <summary>
	/// Starts empty so presets without ideology entries expose a zero-length array.
	/// </summary>
	[SerializeField]
	private IdeologiesTuple[] _Ideologies = new IdeologiesTuple[0];
	
	[SerializeField]
	private string _ActivationEventID;
	
	[SerializeField]
	private bool _WIP;

	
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
	
	///<summary>
    ///Tupple data is used for arrays of pairs
    ///</summary>
    public IdeologiesTuple[] Ideologies
	{
		get { return _Ideologies; }
		set{ _Ideologies = value;}
	}

	public string ActivationEventID {
		get {
			return _ActivationEventID;
		}
		set{ 
			_ActivationEventID = value;
		}
	}

	public bool WIP {
		get {
			return _WIP;
		}
		set{ 
			_WIP = value;
		}
	}

		///<summary>
        ///Tupple data is used for arrays of pairs
        ///</summary>
        [System.Serializable]
    public class IdeologiesTuple :BaseTupleClass {
        public string Item1;
        public int Item2;
    
        public IdeologiesTuple() {}
        /// <summary>
        /// Each pair needs at least two cells: values[0] becomes the string Item1 and values[1] the
        /// int Item2, both via ConvertToType; further cells are ignored.
        /// </summary>
        public IdeologiesTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }        
    }

}
