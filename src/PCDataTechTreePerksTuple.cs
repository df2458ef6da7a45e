/*
 * Holds one tech tree perk row: its texts and their keys, a functional type, category, parent
 * links, requirements, cost, unlocks and flags. Each value sits in a private SerializeField field
 * behind a property that only reads or writes it. Two nested BaseTupleClass types,
 * SkillsNeededTuple and UnlockedIdsTuple, build pairs from a string array via ConvertToType, and
 * arrays of them back SkillsNeeded and UnlockedIds. Arrays start empty, while strings start null,
 * ints zero and bools false.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

[Serializable]
public class PCDataTechTreePerksTuple : IBaseData {
	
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
    private string _DescriptionFluff;
    public string DescriptionFluff
    {
		get { return _DescriptionFluff; }
		set { this._DescriptionFluff = value; }
	}   
	
    [SerializeField]
    private string _DescriptionFluffKey;
    public string DescriptionFluffKey
    {
		get { return _DescriptionFluffKey; }
		set { this._DescriptionFluffKey = value; }
	}   
	
    [SerializeField]
    private string _DescriptionTechnical;
    public string DescriptionTechnical
    {
		get { return _DescriptionTechnical; }
		set { this._DescriptionTechnical = value; }
	}   
	
    [SerializeField]
    private string _DescriptionTechnicalKey;
    public string DescriptionTechnicalKey
    {
		get { return _DescriptionTechnicalKey; }
		set { this._DescriptionTechnicalKey = value; }
	}   
	
    /// <summary>
    /// Reordering or inserting members changes the integer values
    /// already serialized into assets.
    /// </summary>
    public enum EFunctionalType
    {
    	UnlockContent,
    	UnlockNoIncrease,
    }
    /// <summary>
    /// With no value assigned or deserialized, this is UnlockContent, the member with value 0.
    /// </summary>
    [SerializeField]
    private EFunctionalType _EFunctionalType;
    public EFunctionalType FunctionalType
    {
		get { return _EFunctionalType; }
		set { this._EFunctionalType = value; }
	}   
	
    [SerializeField]
    private string _TreeCategory;
    public string TreeCategory
    {
		get { return _TreeCategory; }
		set { this._TreeCategory = value; }
	}   
	
    /// <summary>
    /// Starts empty. This class stores the entries exactly as given, without checking them against
    /// other rows.
    /// </summary>
    [SerializeField]
    private string[] _ParentPerks = new string[]{};
    public string[] ParentPerks
    {
		get { return _ParentPerks; }
		set { this._ParentPerks = value; }
	}   
	
    [SerializeField]
    private string[] _InvisibleParent = new string[]{};
    public string[] InvisibleParent
    {
		get { return _InvisibleParent; }
		set { this._InvisibleParent = value; }
	}   
	
    [SerializeField]
    private bool _ParentPerkNeeded;
    public bool ParentPerkNeeded
    {
		get { return _ParentPerkNeeded; }
		set { this._ParentPerkNeeded = value; }
	}   
	
	/// <summary>
	/// Pairs a string with an int. The empty constructor leaves Item1 null and Item2 0.
	/// </summary>
	[Serializable]
	public class SkillsNeededTuple : BaseTupleClass
	{
	    public string Item1;
	    public int Item2;

		public SkillsNeededTuple(){}
		/// <summary>
		/// Reads values[0] through ConvertToType&lt;string&gt; and values[1] through
		/// ConvertToType&lt;int&gt;. Fewer than two elements throws IndexOutOfRangeException, and
		/// later elements are ignored. For {"x", "3"}, Item1 comes from "x" and Item2 from
		/// converting "3" to int.
		/// </summary>
		public SkillsNeededTuple(string[] values)
		{
	        this.Item1 = ConvertToType<string>(values[0]);
	        this.Item2 = ConvertToType<int>(values[1]);
		}
    }
    [SerializeField]
    private SkillsNeededTuple[] _SkillsNeeded = new SkillsNeededTuple[]{};
    public SkillsNeededTuple[] SkillsNeeded
    {
		get { return _SkillsNeeded; }
		set { this._SkillsNeeded = value; }
	}   
	
    /// <summary>
    /// Cost accepts any int, negative values included, since nothing here limits it.
    /// </summary>
    [SerializeField]
    private int _Cost;
    public int Cost
    {
		get { return _Cost; }
		set { this._Cost = value; }
	}   
	
	/// <summary>
	/// The constructor below reads values[0] and values[1] as strings, throwing
	/// IndexOutOfRangeException when the array has fewer than two elements. The empty constructor
	/// leaves both items null.
	/// </summary>
	[Serializable]
	public class UnlockedIdsTuple : BaseTupleClass
	{
	    public string Item1;
	    public string Item2;

		public UnlockedIdsTuple(){}
		public UnlockedIdsTuple(string[] values)
		{
	        this.Item1 = ConvertToType<string>(values[0]);
	        this.Item2 = ConvertToType<string>(values[1]);
		}
    }
    [SerializeField]
    private UnlockedIdsTuple[] _UnlockedIds = new UnlockedIdsTuple[]{};
    public UnlockedIdsTuple[] UnlockedIds
    {
		get { return _UnlockedIds; }
		set { this._UnlockedIds = value; }
	}   
	
    [SerializeField]
    private bool _Purchasable;
    public bool Purchasable
    {
		get { return _Purchasable; }
		set { this._Purchasable = value; }
	}   
	
    /// <summary>
    /// Purchasable and Hidden both default to false and are independent; this class does not forbid
    /// any combination of them.
    /// </summary>
    [SerializeField]
    private bool _Hidden;
    public bool Hidden
    {
		get { return _Hidden; }
		set { this._Hidden = value; }
	}   
	
    [SerializeField]
    private string[] _Tag = new string[]{};
    public string[] Tag
    {
		get { return _Tag; }
		set { this._Tag = value; }
	}   
	
}
