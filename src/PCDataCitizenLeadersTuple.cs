/*
 * Describes one citizen leader row as plain get/set properties over serialized private fields, so
 * Unity stores the underscore field names while other code reads the properties.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenLeadersTuple : IBaseData
{
	[SerializeField]
	private string _ID;
	
	[SerializeField]
	private string _ActorID;
	
	[SerializeField]
	private string _ActivationFluff;
	
	[SerializeField]
	private string _ActivationFluffKey;
	
	[SerializeField]
	private StatusTuple _Status;
	
	[SerializeField]
	private bool _Locked;
    /// <summary>
    /// Array fields start empty so a newly constructed tuple never hands out null lists, though the
    /// setters still accept null.
    /// </summary>
    [SerializeField]
    private string[] _PromiseQuests = new string[0];
    [SerializeField]
    private string[] _TraitsList = new string[0];    
	
    public string ID
	{
		get { return _ID; }
		set{ _ID = value;}
	}
	
    public string ActorID
	{
		get { return _ActorID; }
		set{ _ActorID = value;}
	}
	
    public string ActivationFluff
	{
		get { return _ActivationFluff; }
		set{ _ActivationFluff = value;}
	}
	
    public string ActivationFluffKey
	{
		get { return _ActivationFluffKey; }
		set{ _ActivationFluffKey = value;}
	}
	
    public StatusTuple Status
	{
		get { return _Status; }
		set{ _Status = value;}
	}
	
    public bool Locked
	{
		get { return _Locked; }
		set{ _Locked = value;}
	}
	
    public string[] PromiseQuests
	{
		get { return _PromiseQuests; }
		set{ _PromiseQuests = value;}
	}

    public string[] TraitsList
    {
        get { return _TraitsList; }
        set { _TraitsList = value; }
    }

        ///<summary>
        ///Tupple data is used for arrays of pairs
        ///</summary>
        [System.Serializable]
    public class StatusTuple :BaseTupleClass {
        public string Item1;
        public int Item2;
    
        /// <summary>
        /// Kept explicit because declaring the array constructor removes the implicit parameterless
        /// one.
        /// </summary>
        public StatusTuple() {}
        /// <summary>
        /// Fills the pair from a split row: values[0] becomes Item1 and values[1] Item2, each
        /// through ConvertToType; an array shorter than two throws IndexOutOfRangeException and
        /// extra entries are ignored.
        /// </summary>
        public StatusTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }        
    }
}
