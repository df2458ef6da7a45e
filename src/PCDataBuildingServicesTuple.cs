/*
 * One serializable building-service row: an id, a name and a CitizenService flag, each behind a
 * get/set property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;


[Serializable]
public class PCDataBuildingServicesTuple : IBaseData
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

/// <summary>
/// Unset rows read as false.
/// </summary>
[SerializeField]
private bool _CitizenService;

public bool CitizenService
{
    get {
        return _CitizenService;
    }
    set {
        _CitizenService= value;
    }
}

public PCDataBuildingServicesTuple()
{

}
}
