/*
 * Describes one derelict-module row: localisation keys and texts for three description states,
 * tech and skill requirements for entering and deconstructing, event and token references, and two
 * chance values. Each private field is serialized by Unity and read or written through a plain
 * pass-through property. Two nested tuple classes hold skill-and-level pairs built from string
 * cells, and a nested enum selects which citizens are found.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[Serializable]
public class PCDataDerelictModulesTuple : IBaseData
{
	#region Field Variables
	
	[SerializeField]
	private string _ID;
	[SerializeField]
	private string _NameKey;
	[SerializeField]
	private string _InitialStateDescription;
	[SerializeField]
	private string _InitialStateDescriptionKey;
	[SerializeField]
	private string _SeenStateDescription;
	[SerializeField]
	private string _SeenStateDescriptionKey;
	[SerializeField]
	private string _ScavengedStateDescription;
	[SerializeField]
	private string _ScavengedStateDescriptionKey;
	[SerializeField]
	private string _ModuleMesh;
	[SerializeField]
	private bool _DisappearOnResolution;
	[SerializeField]
	private string  _PointOfInterestID;
	/// <summary>
	/// Array fields start as empty arrays, so a row with no entries in a list column reads as
	/// length zero instead of null. A setter can still store null.
	/// </summary>
	[SerializeField]
	private string[] _RequiredTech = new string[0];
	[SerializeField]
	private RequiredSkillTuple[] _RequiredSkill = new RequiredSkillTuple[0];
	[SerializeField]
	private string 	_RequiredKey;
	[SerializeField]
	private string[] _DeconstructTech = new string[0];
	[SerializeField]
	private DeconstructSkillTuple[] _DeconstructSkill = new DeconstructSkillTuple[0];
	[SerializeField]
	private string  _DeconstructKey;
	[SerializeField]
	private string 	_RepeatableEvent;
	[SerializeField]
	private string 	_IncidentEvent;
	[SerializeField]
	private string  _WarningTooltip;
	[SerializeField]
	private string 	_TokenID;
	[SerializeField]
	private int   	_TokenChance;
	[SerializeField]
	private int   	_ExplorationInfectionChance;
	/// <summary>
	/// The matching property is named CitizensToFound, without the leading E that the field has.
	/// </summary>
	[SerializeField]
	private ECitizensToFound _ECitizensToFound;
	[SerializeField]
	private string[] _Resources = new string[0];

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
    public string InitialStateDescription {
        get { return _InitialStateDescription; }
        set { _InitialStateDescription = value; }
    }       
    public string InitialStateDescriptionKey {
        get { return _InitialStateDescriptionKey; }
        set { _InitialStateDescriptionKey = value; }
    }       
    public string SeenStateDescription {
        get { return _SeenStateDescription; }
        set { _SeenStateDescription = value; }
    }       
    public string SeenStateDescriptionKey {
        get { return _SeenStateDescriptionKey; }
        set { _SeenStateDescriptionKey = value; }
    }       
    public string ScavengedStateDescription {
        get { return _ScavengedStateDescription; }
        set { _ScavengedStateDescription = value; }
    }       
    public string ScavengedStateDescriptionKey {
        get { return _ScavengedStateDescriptionKey; }
        set { _ScavengedStateDescriptionKey = value; }
    }       
    public string ModuleMesh {
        get { return _ModuleMesh; }
        set { _ModuleMesh = value; }
    }       
    public bool DisappearOnResolution {
        get { return _DisappearOnResolution; }
        set { _DisappearOnResolution = value; }
    }       
    public string PointOfInterestID {
        get { return _PointOfInterestID; }
        set { _PointOfInterestID = value; }
    }       
    /// <summary>
    /// Array getters return the stored array itself, not a copy, so changing an element through
    /// RequiredTech changes this tuple.
    /// </summary>
    public string[] RequiredTech {
        get { return _RequiredTech; }
        set { _RequiredTech = value; }
    }       
    public RequiredSkillTuple[] RequiredSkill {
        get { return _RequiredSkill; }
        set { _RequiredSkill = value; }
    }       
    public string RequiredKey {
        get { return _RequiredKey; }
        set { _RequiredKey = value; }
    }       
    public string[] DeconstructTech {
        get { return _DeconstructTech; }
        set { _DeconstructTech = value; }
    }       
    public DeconstructSkillTuple[] DeconstructSkill {
        get { return _DeconstructSkill; }
        set { _DeconstructSkill = value; }
    }       
    public string DeconstructKey {
        get { return _DeconstructKey; }
        set { _DeconstructKey = value; }
    }       
    public string RepeatableEvent {
        get { return _RepeatableEvent; }
        set { _RepeatableEvent = value; }
    }       
    public string IncidentEvent {
        get { return _IncidentEvent; }
        set { _IncidentEvent = value; }
    }       
    public string WarningTooltip {
        get { return _WarningTooltip; }
        set { _WarningTooltip = value; }
    }       
    public string TokenID {
        get { return _TokenID; }
        set { _TokenID = value; }
    }       
    public int TokenChance {
        get { return _TokenChance; }
        set { _TokenChance = value; }
    }       
    public int ExplorationInfectionChance {
        get { return _ExplorationInfectionChance; }
        set { _ExplorationInfectionChance = value; }
    }       
    public ECitizensToFound CitizensToFound {
        get { return _ECitizensToFound; }
        set { _ECitizensToFound = value; }
    }       
    public string[] Resources {
        get { return _Resources; }
        set { _Resources = value; }
    }
	#endregion


    /// <summary>
    /// None is declared as an alias of Empty, so both names carry the value 0. A field left at its
    /// default therefore equals both. Tribe2nd is 1 and AnyTravelers is 2.
    /// </summary>
    public enum ECitizensToFound
    {
        Empty,
        Tribe2nd,
        AnyTravelers,
        None = Empty
    }

    /// <summary>
    /// Pairs a string in Item1 with an int in Item2. ConvertToType is inherited from BaseTupleClass
    /// and does the conversion of each cell.
    /// </summary>
    [Serializable]
    public class RequiredSkillTuple : BaseTupleClass
    {
        
        public string Item1;
        public int Item2;
        
        /// <summary>
        /// Declaring the array constructor removes the implicit parameterless one, so this empty
        /// constructor keeps new RequiredSkillTuple() available.
        /// </summary>
        public  RequiredSkillTuple () { }

        /// <summary>
        /// Reads only values[0] and values[1]. An array with fewer than two elements throws
        /// IndexOutOfRangeException, and any extra elements are ignored.
        /// </summary>
        public RequiredSkillTuple (string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }

    /// <summary>
    /// Has the same layout and constructors as RequiredSkillTuple, but it is a separate type, so
    /// the two arrays cannot be assigned to each other.
    /// </summary>
    [Serializable]
    public class DeconstructSkillTuple : BaseTupleClass
    {
        
        public string Item1;
        public int Item2;
        
        public  DeconstructSkillTuple () { }

        public DeconstructSkillTuple (string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }
}
