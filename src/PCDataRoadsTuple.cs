/*
 * Stores one row of the roads worksheet, which PCDataRoadsSheet.TryLoad loads into its dataArray.
 * Each column is a private field marked SerializeField so Unity saves it, paired with a public
 * property of the same name that reads or writes the field unchanged, with no scaling or
 * validation. On a tuple built with new, string-array columns start empty, string fields start
 * null, flags start false and numbers start at zero.
 */
using System;
using UnityEngine;

[Serializable]
public class PCDataRoadsTuple : UnityQuickSheet.IBaseData {
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string _Name;
    [SerializeField]
    private string _NameKey;
    [SerializeField]
    private string _Description;
    [SerializeField]
    private string _DescriptionKey;
    [SerializeField]
    private bool _PerkLock;
    [SerializeField]
    private bool _Constructable;
    [SerializeField]
    private bool _Wall;
    [SerializeField]
    private bool _RegionsConnector;
    [SerializeField]
    private string _RelatedConnector;
    /// <summary>
    /// Kept as a plain float and returned as is, unlike the tenth-scaled values in other tuples
    /// such as Timed, so fractional sheet values pass through unchanged.
    /// </summary>
    [SerializeField]
    private float _LogisticValue;
    [SerializeField]
    private int _ConstructingWorkforceSlots;
    [SerializeField]
    private int _ConstructingProductionPoints;
    /// <summary>
    /// Array columns start as empty arrays, so code that iterates a freshly constructed tuple needs
    /// no null check.
    /// </summary>
    [SerializeField]
    private string[] _ConstructionSlotsSkills = new string[0];
    [SerializeField]
    private string[] _Footprint = new string[0];
    [SerializeField]
    private string _TilesTypeOverride;
    [SerializeField]
    private string[] _Materials = new string[0];
    [SerializeField]
    private string _BuildingCategory;
    [SerializeField]
    private string _BlueprintSound;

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

    public bool PerkLock
    {
        get { return _PerkLock; }
        set { _PerkLock = value; }
    }

    public bool Constructable
    {
        get { return _Constructable; }
        set { _Constructable = value; }
    }

    public bool Wall
    {
        get { return _Wall; }
        set { _Wall = value; }
    }

    public bool RegionsConnector
    {
        get { return _RegionsConnector; }
        set { _RegionsConnector = value; }
    }

    public string RelatedConnector
    {
        get { return _RelatedConnector; }
        set { _RelatedConnector = value; }
    }

    public float LogisticValue
    {
        get { return _LogisticValue; }
        set { _LogisticValue = value; }
    }

    public int ConstructingWorkforceSlots
    {
        get { return _ConstructingWorkforceSlots; }
        set { _ConstructingWorkforceSlots = value; }
    }

    public int ConstructingProductionPoints
    {
        get { return _ConstructingProductionPoints; }
        set { _ConstructingProductionPoints = value; }
    }

    /// <summary>
    /// Returns the stored array itself rather than a copy, so element changes made through it
    /// affect this tuple; the same holds for Footprint and Materials.
    /// </summary>
    public string[] ConstructionSlotsSkills
    {
        get { return _ConstructionSlotsSkills; }
        set { _ConstructionSlotsSkills = value; }
    }

    public string[] Footprint
    {
        get { return _Footprint; }
        set { _Footprint = value; }
    }

    public string TilesTypeOverride
    {
        get { return _TilesTypeOverride; }
        set { _TilesTypeOverride = value; }
    }

    /// <summary>
    /// The setter keeps whatever array it is given, null included, and that array replaces the
    /// empty default.
    /// </summary>
    public string[] Materials
    {
        get { return _Materials; }
        set { _Materials = value; }
    }

    public string BuildingCategory
    {
        get { return _BuildingCategory; }
        set { _BuildingCategory = value; }
    }

    public string BlueprintSound
    {
        get { return _BlueprintSound; }
        set { _BlueprintSound = value; }
    }
}
