/*
 * One serializable building-category row: id, plain and localized names, a description and an int
 * index used for UI ordering or grouping. Each value has a plain get/set property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;


[Serializable]
public class PCDataBuildingCategoriesTuple : IBaseData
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
private string _Description;

public string Description
{
    get {
        return _Description;
    }
    set {
        _Description= value;
    }
}

/// <summary>
/// Plain int field, so rows that never set it read as 0.
/// </summary>
[SerializeField]
private int _UICategoryIndex;

public int UICategoryIndex
{
    get {
        return _UICategoryIndex;
    }
    set {
        _UICategoryIndex= value;
    }
}

public PCDataBuildingCategoriesTuple()
{

}
}
