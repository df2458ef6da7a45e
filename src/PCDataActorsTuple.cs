/*
 * One serializable actor row: id, sex, age, allowed tribe affiliations, title, name keys, flavour
 * text keys and flags. Each value sits in a serialized private field behind a get/set property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;


[Serializable]
public class PCDataActorsTuple : IBaseData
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
private ESex _ESex;

public ESex Sex
{
    get {
        return _ESex;
    }
    set {
        _ESex= value;
    }
}

/// <summary>
/// Stored as a number: M is 0 and F is 1, so reordering the members swaps the sex of saved rows.
/// </summary>
public enum ESex
{
        M,
        F ,
}

[SerializeField]
private int _Age;

public int Age
{
    get {
        return _Age;
    }
    set {
        _Age= value;
    }
}

/// <summary>
/// The array fields AvailableTribeAffiliations, NameKeys and Flags start empty rather than null.
/// </summary>
[SerializeField]
private string[] _AvailableTribeAffiliations = new string[]{};

public string[] AvailableTribeAffiliations
{
    get {
        return _AvailableTribeAffiliations;
    }
    set {
        _AvailableTribeAffiliations= value;
    }
}

/// <summary>
/// Serialized as a plain bool, so rows that never set it read as false.
/// </summary>
[SerializeField]
private bool _AllowDuringTribeCreation;

public bool AllowDuringTribeCreation
{
    get {
        return _AllowDuringTribeCreation;
    }
    set {
        _AllowDuringTribeCreation= value;
    }
}

[SerializeField]
private string _Title;

public string Title
{
    get {
        return _Title;
    }
    set {
        _Title= value;
    }
}

[SerializeField]
private string _TitleKey;

public string TitleKey
{
    get {
        return _TitleKey;
    }
    set {
        _TitleKey= value;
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
private string[] _NameKeys = new string[]{};

public string[] NameKeys
{
    get {
        return _NameKeys;
    }
    set {
        _NameKeys= value;
    }
}

[SerializeField]
private string _Fluff;

public string Fluff
{
    get {
        return _Fluff;
    }
    set {
        _Fluff= value;
    }
}

[SerializeField]
private string _FluffKey;

public string FluffKey
{
    get {
        return _FluffKey;
    }
    set {
        _FluffKey= value;
    }
}

[SerializeField]
private string[] _Flags = new string[]{};

public string[] Flags
{
    get {
        return _Flags;
    }
    set {
        _Flags= value;
    }
}

public PCDataActorsTuple()
{

}
}
