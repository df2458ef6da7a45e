/*
 * Holds one citizen status row as serialized private fields behind plain get/set properties,
 * mixing display text, enums for tier, problem tier and group, and nested pair types for effects
 * and the next status. The pair types share one shape, a string Item1 plus a number, and are built
 * either empty or from a split array of cell strings.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenStatusesTuple : IBaseData
{
	[SerializeField]
	private string _ID;
	
	[SerializeField]
	private string _StatusCategory;
	
	[SerializeField]
	private ETier _ETier;
	
	[SerializeField]
	private EProblemTier _EProblemTier;
	
	[SerializeField]
	private string _Name;
	
	[SerializeField]
	private string _NameKey;
	
	[SerializeField]
	private string _Description;
	
	[SerializeField]
	private string _DescriptionKey;
	
	[SerializeField]
	private int _Weight;
	
	/// <summary>
	/// Initialized empty so a new tuple reports no effects rather than null; _NextStatus has no
	/// initializer and is null when the tuple is created with new.
	/// </summary>
	[SerializeField]
	private EffectsTuple[] _Effects = new EffectsTuple[0];
	
	[SerializeField]
	private string _GrantTrait;
	
	[SerializeField]
	private NextStatusTuple _NextStatus;
	
	[SerializeField]
	private bool _TribeWide;
	
	[SerializeField]
	private string _LogWarningPercentOfTribe;
	
	[SerializeField]
	private string _LogWarningCitizen;
	
	[SerializeField]
	private EStatusGroup _EStatusGroup;

	
    public string ID
	{
		get { return _ID; }
		set{ _ID = value;}
	}
	
    public string StatusCategory
	{
		get { return _StatusCategory; }
		set{ _StatusCategory = value;}
	}
	
    public ETier Tier
	{
		get { return _ETier; }
		set{ _ETier = value;}
	}
	
    public EProblemTier ProblemTier
	{
		get { return _EProblemTier; }
		set{ _EProblemTier = value;}
	}
	
    public string Name
	{
		get { return _Name; }
		set{ _Name = value;}
	}
	
    public string NameKey
	{
		get { return _NameKey; }
		set{ _NameKey = value;}
	}
	
    public string Description
	{
		get { return _Description; }
		set{ _Description = value;}
	}
	
    public string DescriptionKey
	{
		get { return _DescriptionKey; }
		set{ _DescriptionKey = value;}
	}
	
    public int Weight
	{
		get { return _Weight; }
		set{ _Weight = value;}
	}
	
	///<summary>
    ///Tupple data is used for arrays of pairs
    ///</summary>
    public EffectsTuple[] Effects
	{
		get { return _Effects; }
		set{ _Effects = value;}
	}
	
    public string GrantTrait
	{
		get { return _GrantTrait; }
		set{ _GrantTrait = value;}
	}
	
	///<summary>
    ///Tupple data is used for arrays of pairs
    ///</summary>
    public NextStatusTuple NextStatus
	{
		get { return _NextStatus; }
		set{ _NextStatus = value;}
	}
	
    public bool TribeWide
	{
		get { return _TribeWide; }
		set{ _TribeWide = value;}
	}
	
    public string LogWarningPercentOfTribe
	{
		get { return _LogWarningPercentOfTribe; }
		set{ _LogWarningPercentOfTribe = value;}
	}
	
    public string LogWarningCitizen
	{
		get { return _LogWarningCitizen; }
		set{ _LogWarningCitizen = value;}
	}
	
    public EStatusGroup StatusGroup
	{
		get { return _EStatusGroup; }
		set{ _EStatusGroup = value;}
	}

		///<summary>
        ///Tupple data is used for arrays of pairs
        ///</summary>
        [System.Serializable]
    public class EffectsTuple :BaseTupleClass {
        public string Item1;
        public float Item2;
    
        public EffectsTuple() {}
        /// <summary>
        /// Item2 is converted as float, unlike the int second value of NextStatusTuple, so the
        /// second cell is read as a fractional number; values needs at least two entries or
        /// indexing throws.
        /// </summary>
        public EffectsTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<float>(values[1]);
        }        
    }

		///<summary>
        ///Tupple data is used for arrays of pairs
        ///</summary>
        [System.Serializable]
    public class NextStatusTuple :BaseTupleClass {
        public string Item1;
        public int Item2;
    
        public NextStatusTuple() {}
        /// <summary>
        /// Reads values[0] as the Item1 string and values[1] as an int; a one-element array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public NextStatusTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }        
    }
	
	/// <summary>
	/// Enum members are saved as their integer positions, so Default is 0 and ClanExile is 4;
	/// reordering any of these three enums silently remaps existing data.
	/// </summary>
	public enum EStatusGroup{
        Default,
        EventChoice,
        LawBacking,
        Death,
        ClanExile
    }

    /// <summary>
    /// Declared order, not severity, fixes the stored numbers: Serious is 0 and None is 4.
    /// </summary>
    public enum EProblemTier{
        Serious,
        Severe,
        Hidden,
        Minor,
        None
    }

    public enum ETier{
        Default,
        Basic,
        High
    }

}
