/*
 * Holds one scenario row as a plain serializable record. Each value lives in a private field
 * marked SerializeField, so Unity's serializer stores it, and a matching public property reads and
 * writes that field with no checks or side effects. The class has no behaviour of its own beyond
 * that storage. Array fields start as empty arrays, while strings start null, ints zero and bools
 * false. StartingLeaders is the one member built from a nested type, StartingLeadersTuple, whose
 * second constructor fills a pair of strings from a string array through
 * BaseTupleClass.ConvertToType.
 */
using System;
using UnityEngine;
using VM.Sheets;
using UnityQuickSheet;

/// <summary>
/// Serializable is what lets Unity serialize instances of this class as fields or array elements of
/// other serialized objects.
/// </summary>
[Serializable]
public class PCDataScenariosTuple : IBaseData {
	
    [SerializeField]
    private string _ID;
    public string ID
    {
		get { return _ID; }
		set { this._ID = value; }
	}   
	
    /// <summary>
    /// LevelGeneratorWithScenerio is the only member and has the value 0, so a new tuple's
    /// ScenerioType already equals it before anything is assigned.
    /// </summary>
    public enum EScenerioType
    {
    	LevelGeneratorWithScenerio,
    }
    [SerializeField]
    private EScenerioType _EScenerioType;
    public EScenerioType ScenerioType
    {
		get { return _EScenerioType; }
		set { this._EScenerioType = value; }
	}   
	
    [SerializeField]
    private string _Scene;
    public string Scene
    {
		get { return _Scene; }
		set { this._Scene = value; }
	}   
	
    /// <summary>
    /// Initialised to an empty array so that a newly constructed tuple returns a zero-length array
    /// here rather than null. The setter still stores any value it is given, null included, and
    /// every other array field below follows the same pattern.
    /// </summary>
    [SerializeField]
    private int[] _ForTestsPresetDifficultyLevel = new int[]{};
    public int[] ForTestsPresetDifficultyLevel
    {
		get { return _ForTestsPresetDifficultyLevel; }
		set { this._ForTestsPresetDifficultyLevel = value; }
	}   
	
    [SerializeField]
    private bool _AvailableForShowProgression;
    public bool AvailableForShowProgression
    {
		get { return _AvailableForShowProgression; }
		set { this._AvailableForShowProgression = value; }
	}   
	
    [SerializeField]
    private string[] _ForTestsPresetStartingTribes = new string[]{};
    public string[] ForTestsPresetStartingTribes
    {
		get { return _ForTestsPresetStartingTribes; }
		set { this._ForTestsPresetStartingTribes = value; }
	}   
	
    /// <summary>
    /// Nothing in this class checks that PopulationsForTribes, ExperienceForTribes,
    /// StatusesForTribes or any other array has a particular length or matches another array's
    /// length.
    /// </summary>
    [SerializeField]
    private int[] _PopulationsForTribes = new int[]{};
    public int[] PopulationsForTribes
    {
		get { return _PopulationsForTribes; }
		set { this._PopulationsForTribes = value; }
	}   
	
    [SerializeField]
    private string[] _AvailableStartingMainTribes = new string[]{};
    public string[] AvailableStartingMainTribes
    {
		get { return _AvailableStartingMainTribes; }
		set { this._AvailableStartingMainTribes = value; }
	}   
	
    /// <summary>
    /// Int fields such as OtherTribesCount and ExplorationEventsCount default to 0 and accept any
    /// int, negative values included, because the setters do no range checks.
    /// </summary>
    [SerializeField]
    private int _OtherTribesCount;
    public int OtherTribesCount
    {
		get { return _OtherTribesCount; }
		set { this._OtherTribesCount = value; }
	}   
	
    [SerializeField]
    private string[] _ForTestsPresetAvailableStartingOtherTribes = new string[]{};
    public string[] ForTestsPresetAvailableStartingOtherTribes
    {
		get { return _ForTestsPresetAvailableStartingOtherTribes; }
		set { this._ForTestsPresetAvailableStartingOtherTribes = value; }
	}   
	
    [SerializeField]
    private int _ForTestsPresetMinIdeologyDifferenceForOtherTribes;
    public int ForTestsPresetMinIdeologyDifferenceForOtherTribes
    {
		get { return _ForTestsPresetMinIdeologyDifferenceForOtherTribes; }
		set { this._ForTestsPresetMinIdeologyDifferenceForOtherTribes = value; }
	}   
	
    [SerializeField]
    private string[] _InitialResources = new string[]{};
    public string[] InitialResources
    {
		get { return _InitialResources; }
		set { this._InitialResources = value; }
	}   
	
	/// <summary>
	/// Pairs two strings. Item1 and Item2 are public fields, so Unity serializes them without
	/// needing SerializeField.
	/// </summary>
	[Serializable]
	public class StartingLeadersTuple : BaseTupleClass
	{
	    public string Item1;
	    public string Item2;

		/// <summary>
		/// Leaves Item1 and Item2 null.
		/// </summary>
		public StartingLeadersTuple(){}
		/// <summary>
		/// Reads only values[0] and values[1]. An array shorter than two elements throws
		/// IndexOutOfRangeException, a null array throws NullReferenceException, and extra elements
		/// are ignored. For example, {"a", "b", "c"} gives Item1 from "a" and Item2 from "b", each
		/// passed through ConvertToType&lt;string&gt;.
		/// </summary>
		public StartingLeadersTuple(string[] values)
		{
	        this.Item1 = ConvertToType<string>(values[0]);
	        this.Item2 = ConvertToType<string>(values[1]);
		}
    }
    [SerializeField]
    private StartingLeadersTuple[] _StartingLeaders = new StartingLeadersTuple[]{};
    public StartingLeadersTuple[] StartingLeaders
    {
		get { return _StartingLeaders; }
		set { this._StartingLeaders = value; }
	}   
	
    /// <summary>
    /// Defaults to false, as do AvailableForShowProgression and RemoveAllContentLocks, until a
    /// value is assigned or deserialized.
    /// </summary>
    [SerializeField]
    private bool _RandomizeStartingLeader;
    public bool RandomizeStartingLeader
    {
		get { return _RandomizeStartingLeader; }
		set { this._RandomizeStartingLeader = value; }
	}   
	
    [SerializeField]
    private string _MapRuleset;
    public string MapRuleset
    {
		get { return _MapRuleset; }
		set { this._MapRuleset = value; }
	}   
	
    [SerializeField]
    private string[] _AvailableQuests = new string[]{};
    public string[] AvailableQuests
    {
		get { return _AvailableQuests; }
		set { this._AvailableQuests = value; }
	}   
	
    [SerializeField]
    private string[] _AddFlagsFromQuests = new string[]{};
    public string[] AddFlagsFromQuests
    {
		get { return _AddFlagsFromQuests; }
		set { this._AddFlagsFromQuests = value; }
	}   
	
    [SerializeField]
    private string[] _AvailableEvents = new string[]{};
    public string[] AvailableEvents
    {
		get { return _AvailableEvents; }
		set { this._AvailableEvents = value; }
	}   
	
    [SerializeField]
    private string[] _AvailableComments = new string[]{};
    public string[] AvailableComments
    {
		get { return _AvailableComments; }
		set { this._AvailableComments = value; }
	}   
	
    [SerializeField]
    private string[] _StartingLaws = new string[]{};
    public string[] StartingLaws
    {
		get { return _StartingLaws; }
		set { this._StartingLaws = value; }
	}   
	
    [SerializeField]
    private string[] _StartingTechNodes = new string[]{};
    public string[] StartingTechNodes
    {
		get { return _StartingTechNodes; }
		set { this._StartingTechNodes = value; }
	}   
	
    [SerializeField]
    private int[] _ExperienceForTribes = new int[]{};
    public int[] ExperienceForTribes
    {
		get { return _ExperienceForTribes; }
		set { this._ExperienceForTribes = value; }
	}   
	
    [SerializeField]
    private string[] _StatusesForTribes = new string[]{};
    public string[] StatusesForTribes
    {
		get { return _StatusesForTribes; }
		set { this._StatusesForTribes = value; }
	}   
	
    [SerializeField]
    private string[] _Effects = new string[]{};
    public string[] Effects
    {
		get { return _Effects; }
		set { this._Effects = value; }
	}   
	
    [SerializeField]
    private int _ExplorationEventsCount;
    public int ExplorationEventsCount
    {
		get { return _ExplorationEventsCount; }
		set { this._ExplorationEventsCount = value; }
	}   
	
    [SerializeField]
    private string[] _MandatoryExplorationEvents = new string[]{};
    public string[] MandatoryExplorationEvents
    {
		get { return _MandatoryExplorationEvents; }
		set { this._MandatoryExplorationEvents = value; }
	}   
	
    [SerializeField]
    private string[] _ExtraExplorationEvents = new string[]{};
    public string[] ExtraExplorationEvents
    {
		get { return _ExtraExplorationEvents; }
		set { this._ExtraExplorationEvents = value; }
	}   
	
    [SerializeField]
    private string[] _CityFlags = new string[]{};
    public string[] CityFlags
    {
		get { return _CityFlags; }
		set { this._CityFlags = value; }
	}   
	
    [SerializeField]
    private bool _RemoveAllContentLocks;
    public bool RemoveAllContentLocks
    {
		get { return _RemoveAllContentLocks; }
		set { this._RemoveAllContentLocks = value; }
	}   
	
}
