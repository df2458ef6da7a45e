/*
 * One serializable activity row: its id, localized and plain names, category, needs-change pairs
 * and resource lists. Each value is a serialized private field behind a plain get/set property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;


[Serializable]
public class PCDataActivitiesFulfillmentsTuple : IBaseData
{
[SerializeField]
private string _ID;

public string ID
{
    get {
        return _ID;
    }
    set {
        _ID= value;
    }
}

[SerializeField]
private string _NameKey;

public string NameKey
{
    get {
        return _NameKey;
    }
    set {
        _NameKey= value;
    }
}

[SerializeField]
private string _Name;

public string Name
{
    get {
        return _Name;
    }
    set {
        _Name= value;
    }
}

[SerializeField]
private string _DislikeFluff;

public string DislikeFluff
{
    get {
        return _DislikeFluff;
    }
    set {
        _DislikeFluff= value;
    }
}

[SerializeField]
private ECategory _ECategory;

public ECategory Category
{
    get {
        return _ECategory;
    }
    set {
        _ECategory= value;
    }
}

[SerializeField]
private string _FulfillsNeedsString;

public string FulfillsNeedsString
{
    get {
        return _FulfillsNeedsString;
    }
    set {
        _FulfillsNeedsString= value;
    }
}

/// <summary>
/// Array fields start empty, so a newly built row never exposes a null array.
/// </summary>
[SerializeField]
private NeedsChangeTuple[] _NeedsChange = new NeedsChangeTuple[]{};

public NeedsChangeTuple[] NeedsChange
{
    get {
        return _NeedsChange;
    }
    set {
        _NeedsChange= value;
    }
}

/// <summary>
/// Pairs a string with an int for a needs change.
/// </summary>
[Serializable]
public class NeedsChangeTuple : BaseTupleClass
{
    public string Item1;
    public int Item2;

    public NeedsChangeTuple()
    {

    }

    /// <summary>
    /// Reads values[0] as the string and values[1] as the int through ConvertToType, so the array
    /// needs at least two entries.
    /// </summary>
    public NeedsChangeTuple(string[] values)
    {
        Item1 = ConvertToType< string>(values[0]);
        Item2 = ConvertToType< int>(values[1]);

    }
}

/// <summary>
/// Unity stores enum fields by number. FoodCategory is 0, DrinkCategory 1, None 2, HealthCategory 3
/// and LeisureCategory 4, so inserting or reordering members changes what saved rows mean.
/// </summary>
public enum ECategory
{
        FoodCategory,
        DrinkCategory,
        None,
        HealthCategory,
        LeisureCategory ,
}

[SerializeField]
private string[] _Resources = new string[]{};

public string[] Resources
{
    get {
        return _Resources;
    }
    set {
        _Resources= value;
    }
}

/// <summary>
/// An int array serialized separately from Resources; nothing here ties their lengths together.
/// </summary>
[SerializeField]
private int[] _DifficultyLvlResourcesMultiplicator = new int[]{};

public int[] DifficultyLvlResourcesMultiplicator
{
    get {
        return _DifficultyLvlResourcesMultiplicator;
    }
    set {
        _DifficultyLvlResourcesMultiplicator= value;
    }
}

public PCDataActivitiesFulfillmentsTuple()
{

}
}
