/*
 * Holds one law record as serializable data. Each value lives in a private field that Unity stores
 * because it carries SerializeField, and a public property with a plain getter and setter exposes
 * it. Cooldown is the exception: its property converts between the stored float and an integer
 * count of tenths. The nested tuple classes hold grouped multi-column values and can be built from
 * a row of strings, which the inherited ConvertToType converts position by position.
 */
using UnityEngine;
using System;
using UnityQuickSheet;
using Sirenix.OdinInspector;
using Sirenix.Utilities;

/// <summary>
/// Marked serializable so Unity can store an instance inside whatever object references it; the
/// private fields below take part only because each carries SerializeField.
/// </summary>
[System.Serializable]
public class PCDataLawsTuple : IBaseData
{
    #region Members

    [SerializeField]
    private string _ID;

    [SerializeField]
    private string _Name;

    [SerializeField]
    private string _NameKey;

    [SerializeField]
    private string _DescriptionFluff;

    [SerializeField]
    private string _DescriptionFluffKey;

    [SerializeField]
    private string _DescriptionTechnical;

    [SerializeField]
    private string _DescriptionTechnicalKey;

    [SerializeField]
    private string _UnlockedTrait;

    /// <summary>
    /// Array fields start as empty arrays, so a freshly constructed record reports Length 0 instead
    /// of null; the setters store any array given, null included, so a non-null array is only
    /// certain until something assigns otherwise.
    /// </summary>
    [SerializeField]
    private string[] _UnlockedBuildingMode = new string[0];

    [SerializeField]
    private string[] _BuildingRequired = new string[0];

    [SerializeField]
    private string _LawCategory;

    [SerializeField]
    private string[] _ParentNodes = new string[0];

    [SerializeField]
    private bool _AllParentsRequired;

    [SerializeField]
    private string[] _ExcludingNodes = new string[0];

    [SerializeField]
    private string[] _ExcludingAtOneTribeNodes = new string[0];

    [SerializeField]
    private IdeologiesBackingTuple[] _IdeologiesBacking = new IdeologiesBackingTuple[0];

    /// <summary>
    /// Stored in tenths as a float, not as the integer the Cooldown property exposes; any negative
    /// number kept here reads back as -1 through the property.
    /// </summary>
    [SerializeField]
    private float _Cooldown;

    [SerializeField]
    private SkillsNeededTuple[] _SkillsNeeded = new SkillsNeededTuple[0];

    [SerializeField]
    private bool _PerTribe;

    /// <summary>
    /// Single nested objects rather than arrays, with no initializer, so a record created with new
    /// in code holds null here until assigned.
    /// </summary>
    [SerializeField]
    private PerTribeBackingSelectedTuple _PerTribeBackingSelected;

    [SerializeField]
    private PerTribeBackingUnselectedTuple _PerTribeBackingUnselected;

    [SerializeField]
    private int _MinSelectedTribes;

    [SerializeField]
    private int _MaxSelectedTribes;

    [SerializeField]
    private bool _Instant;

    [SerializeField]
    private int _InstantTime;

    [SerializeField]
    private string _InstantEffectID;

    [SerializeField]
    private bool _Suspendable;

    [SerializeField]
    private int _InfluenceCost;

    [SerializeField]
    private string[] _ResourcesNeeded = new string[0];

    [SerializeField]
    private string[] _Tag = new string[0];

    #endregion

    #region Properties

    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }

    public string Name
    {
        get { return _Name; }
        set { _Name = value; }
    }

    public string NameKey
    {
        get { return _NameKey; }
        set { _NameKey = value; }
    }

    public string DescriptionFluff
    {
        get { return _DescriptionFluff; }
        set { _DescriptionFluff = value; }
    }

    public string DescriptionFluffKey
    {
        get { return _DescriptionFluffKey; }
        set { _DescriptionFluffKey = value; }
    }

    public string DescriptionTechnical
    {
        get { return _DescriptionTechnical; }
        set { _DescriptionTechnical = value; }
    }

    public string DescriptionTechnicalKey
    {
        get { return _DescriptionTechnicalKey; }
        set { _DescriptionTechnicalKey = value; }
    }

    public string UnlockedTrait
    {
        get { return _UnlockedTrait; }
        set { _UnlockedTrait = value; }
    }

    public string[] UnlockedBuildingMode
    {
        get { return _UnlockedBuildingMode; }
        set { _UnlockedBuildingMode = value; }
    }

    public string[] BuildingRequired
    {
        get { return _BuildingRequired; }
        set { _BuildingRequired = value; }
    }

    public string LawCategory
    {
        get { return _LawCategory; }
        set { _LawCategory = value; }
    }

    public string[] ParentNodes
    {
        get { return _ParentNodes; }
        set { _ParentNodes = value; }
    }

    public bool AllParentsRequired
    {
        get { return _AllParentsRequired; }
        set { _AllParentsRequired = value; }
    }

    public string[] ExcludingNodes
    {
        get { return _ExcludingNodes; }
        set { _ExcludingNodes = value; }
    }

    public string[] ExcludingAtOneTribeNodes
    {
        get { return _ExcludingAtOneTribeNodes; }
        set { _ExcludingAtOneTribeNodes = value; }
    }

    public IdeologiesBackingTuple[] IdeologiesBacking
    {
        get { return _IdeologiesBacking; }
        set { _IdeologiesBacking = value; }
    }

    /// <summary>
    /// Converts on every access: the getter divides the stored float by 0.1 and rounds to the
    /// nearest int, and the setter multiplies by 0.1. Setting 25 stores 2.5f and reads back 25; a
    /// stored 1.23 reads back 12, so precision finer than a tenth is lost. Every negative value
    /// collapses to -1 in both directions, e.g. setting -7 stores -1.0f and reads -1.
    /// </summary>
    public int Cooldown
    {
        get { return _Cooldown < 0.0f ? -1 : Mathf.RoundToInt(_Cooldown / 0.1f); }
        set { _Cooldown = value < 0 ? -1.0f : value * 0.1f; }
    }

    public SkillsNeededTuple[] SkillsNeeded
    {
        get { return _SkillsNeeded; }
        set { _SkillsNeeded = value; }
    }

    public bool PerTribe
    {
        get { return _PerTribe; }
        set { _PerTribe = value; }
    }

    public PerTribeBackingSelectedTuple PerTribeBackingSelected
    {
        get { return _PerTribeBackingSelected; }
        set { _PerTribeBackingSelected = value; }
    }

    public PerTribeBackingUnselectedTuple PerTribeBackingUnselected
    {
        get { return _PerTribeBackingUnselected; }
        set { _PerTribeBackingUnselected = value; }
    }

    public int MinSelectedTribes
    {
        get { return _MinSelectedTribes; }
        set { _MinSelectedTribes = value; }
    }

    public int MaxSelectedTribes
    {
        get { return _MaxSelectedTribes; }
        set { _MaxSelectedTribes = value; }
    }

    public bool Instant
    {
        get { return _Instant; }
        set { _Instant = value; }
    }

    public int InstantTime
    {
        get { return _InstantTime; }
        set { _InstantTime = value; }
    }

    public string InstantEffectID
    {
        get { return _InstantEffectID; }
        set { _InstantEffectID = value; }
    }

    public bool Suspendable
    {
        get { return _Suspendable; }
        set { _Suspendable = value; }
    }

    public int InfluenceCost
    {
        get { return _InfluenceCost; }
        set { _InfluenceCost = value; }
    }

    public string[] ResourcesNeeded
    {
        get { return _ResourcesNeeded; }
        set { _ResourcesNeeded = value; }
    }

    public string[] Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }

    #endregion

    #region Inner Classes

    [System.Serializable]
    public class IdeologiesBackingTuple : BaseTupleClass
    {
        public string Item1;
        public int Item2;
        public int Item3;

        /// <summary>
        /// Leaves Item1 null and both ints at 0.
        /// </summary>
        public IdeologiesBackingTuple() { }

        /// <summary>
        /// Reads values by position, so the array needs at least three entries or indexing throws
        /// IndexOutOfRangeException; extra entries are ignored. Each string becomes the field's
        /// type through the inherited ConvertToType, which decides what a malformed cell turns
        /// into.
        /// </summary>
        public IdeologiesBackingTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
            Item3 = ConvertToType<int>(values[2]);
        }
    }

    [System.Serializable]
    public class SkillsNeededTuple : BaseTupleClass
    {
        public string Item1;
        public int Item2;

        public SkillsNeededTuple() { }

        /// <summary>
        /// Needs at least two entries: values[0] is kept as the string and values[1] is converted
        /// to int.
        /// </summary>
        public SkillsNeededTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }

    [System.Serializable]
    public class PerTribeBackingSelectedTuple : BaseTupleClass
    {
        public int Item1;
        public int Item2;

        public PerTribeBackingSelectedTuple() { }

        /// <summary>
        /// Same two-int layout as PerTribeBackingUnselectedTuple, but a distinct type, so one
        /// cannot be assigned where the other is expected.
        /// </summary>
        public PerTribeBackingSelectedTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }

    [System.Serializable]
    public class PerTribeBackingUnselectedTuple : BaseTupleClass
    {
        public int Item1;
        public int Item2;

        public PerTribeBackingUnselectedTuple() { }

        /// <summary>
        /// Needs at least two entries, both converted to int in order.
        /// </summary>
        public PerTribeBackingUnselectedTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }

    #endregion
}
