/*
 * Stores one row of the quest worksheet, which PCDataQuestsSheet.TryLoad reads through
 * VMSheetsManager.GetTupleList into its dataArray. Each column sits in a private field marked
 * SerializeField, so Unity saves it with the sheet asset, and a public property of matching name
 * reads and writes it for game code. Timed is the only property that converts between what is
 * stored and what callers see; every other property passes its field through unchanged. Array
 * columns start as empty arrays, while plain string fields start null on a tuple built with new.
 */
using System;
using UnityEngine;

[Serializable]
public class PCDataQuestsTuple : UnityQuickSheet.IBaseData {
    [SerializeField]
    private string _ID;
    [SerializeField]
    private bool _IsPromiseQuest;
    [SerializeField]
    private string _Name;
    [SerializeField]
    private string _NameKey;
    [SerializeField]
    private string _Description;
    [SerializeField]
    private string _DescriptionKey;
    [SerializeField]
    private string _ActorID;
    [SerializeField]
    private string _StartingDependencies;
    /// <summary>
    /// Array columns start as empty arrays so a tuple created in code can be iterated without a
    /// null check; assigning null through a property removes that guarantee.
    /// </summary>
    [SerializeField]
    private string[] _StartingConditions = new string[0];
    [SerializeField]
    private string _StartingEvent;
    [SerializeField]
    private string _SuccessDependencies;
    [SerializeField]
    private string _SuccessEvent;
    [SerializeField]
    private string[] _SuccessConditions = new string[0];
    [SerializeField]
    private string[] _SuccessConditionsKey = new string[0];
    [SerializeField]
    private string[] _SuccessConditionsTooltipsKey = new string[0];
    [SerializeField]
    private string[] _SuccessEffects = new string[0];
    [SerializeField]
    private string _FailureDependencies;
    [SerializeField]
    private string _FailureEvent;
    [SerializeField]
    private string[] _FailureConditions = new string[0];
    [SerializeField]
    private string[] _FailureConditionsKey = new string[0];
    [SerializeField]
    private string[] _FailureConditionsTooltipsKey = new string[0];
    [SerializeField]
    private string[] _FailureEffects = new string[0];
    /// <summary>
    /// Holds the timer at one tenth of the scale the Timed property reports, with -1 as the stored
    /// form of any negative value; see Timed for the conversion.
    /// </summary>
    [SerializeField]
    private float _Timed;
    /// <summary>
    /// Unity serializes enum fields by their integer value, so Minor is stored as 0 and Major as 1;
    /// reordering or inserting members changes how existing assets are read.
    /// </summary>
    public enum EType
    {
        Minor,
        Major
    }
    [SerializeField]
    private EType _EType;
    [SerializeField]
    private int _Repeatable;
    [SerializeField]
    private bool _CanBeAbandoned;
    [SerializeField]
    private bool _PlayerFinalization;
    [SerializeField]
    private bool _WIP;
    [SerializeField]
    private string[] _Tag = new string[0];

    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }

    public bool IsPromiseQuest
    {
        get { return _IsPromiseQuest; }
        set { _IsPromiseQuest = value; }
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

    public string Description
    {
        get { return _Description; }
        set { _Description = value; }
    }

    public string DescriptionKey
    {
        get { return _DescriptionKey; }
        set { _DescriptionKey = value; }
    }

    public string ActorID
    {
        get { return _ActorID; }
        set { _ActorID = value; }
    }

    public string StartingDependencies
    {
        get { return _StartingDependencies; }
        set { _StartingDependencies = value; }
    }

    /// <summary>
    /// Array properties hand back the stored array itself, so changing an element obtained through
    /// the getter changes this tuple.
    /// </summary>
    public string[] StartingConditions
    {
        get { return _StartingConditions; }
        set { _StartingConditions = value; }
    }

    public string StartingEvent
    {
        get { return _StartingEvent; }
        set { _StartingEvent = value; }
    }

    public string SuccessDependencies
    {
        get { return _SuccessDependencies; }
        set { _SuccessDependencies = value; }
    }

    public string SuccessEvent
    {
        get { return _SuccessEvent; }
        set { _SuccessEvent = value; }
    }

    public string[] SuccessConditions
    {
        get { return _SuccessConditions; }
        set { _SuccessConditions = value; }
    }

    public string[] SuccessConditionsKey
    {
        get { return _SuccessConditionsKey; }
        set { _SuccessConditionsKey = value; }
    }

    public string[] SuccessConditionsTooltipsKey
    {
        get { return _SuccessConditionsTooltipsKey; }
        set { _SuccessConditionsTooltipsKey = value; }
    }

    public string[] SuccessEffects
    {
        get { return _SuccessEffects; }
        set { _SuccessEffects = value; }
    }

    public string FailureDependencies
    {
        get { return _FailureDependencies; }
        set { _FailureDependencies = value; }
    }

    public string FailureEvent
    {
        get { return _FailureEvent; }
        set { _FailureEvent = value; }
    }

    public string[] FailureConditions
    {
        get { return _FailureConditions; }
        set { _FailureConditions = value; }
    }

    public string[] FailureConditionsKey
    {
        get { return _FailureConditionsKey; }
        set { _FailureConditionsKey = value; }
    }

    public string[] FailureConditionsTooltipsKey
    {
        get { return _FailureConditionsTooltipsKey; }
        set { _FailureConditionsTooltipsKey = value; }
    }

    public string[] FailureEffects
    {
        get { return _FailureEffects; }
        set { _FailureEffects = value; }
    }

    /// <summary>
    /// Converts between stored tenths and a whole number: setting 25 stores 2.5f, and reading gives
    /// RoundToInt(2.5f / 0.1f) = 25. Setting -7 stores -1, which reads back as -1. A value written
    /// straight by the serializer, such as 0.4, reads as 4, and any stored negative reads as -1.
    /// </summary>
    public int Timed
    {
        get { return _Timed < 0 ? -1 : Mathf.RoundToInt(_Timed / 0.1f); }
        set { _Timed = value < 0 ? -1 : value * 0.1f; }
    }

    public EType Type
    {
        get { return _EType; }
        set { _EType = value; }
    }

    public int Repeatable
    {
        get { return _Repeatable; }
        set { _Repeatable = value; }
    }

    public bool CanBeAbandoned
    {
        get { return _CanBeAbandoned; }
        set { _CanBeAbandoned = value; }
    }

    public bool PlayerFinalization
    {
        get { return _PlayerFinalization; }
        set { _PlayerFinalization = value; }
    }

    public bool WIP
    {
        get { return _WIP; }
        set { _WIP = value; }
    }

    /// <summary>
    /// Like the other array properties, Tag can be replaced wholesale by the setter, and the tuple
    /// keeps whatever array is passed, null included.
    /// </summary>
    public string[] Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }
}
