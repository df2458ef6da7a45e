/*
 * Holds one citizen activity row for Unity serialization: an ID, an activity type, resource
 * strings, and a duration. The duration is kept as a float in tenths but read and written as an
 * int, and any negative value means off.
 */
using System;
using UnityEngine;
using IXRANEX;
using UnityQuickSheet;

#region Preamble
#pragma warning disable 0105
using System;
using UnityEngine;
using UnityQuickSheet;
#pragma warning restore 0105
#endregion

/// <summary>
/// My sheet 2 tuple. 
/// </summary>
[Serializable]
public class PCDataCitizenActivitiesTuple : IBaseData
{
    /// <summary>
    /// Unity serializes enum fields by their numeric value, so renumbering these members changes
    /// the meaning of rows already saved.
    /// </summary>
    public enum EType
    {
        NotWork = 0,
        Emergency = 1,
        Rest = 2,
        Work = 3,
        Leisure = 4,
        Default = 5,
    }

    [SerializeField]
    string _ID;
    //index: ID

    public string ID
    {
        get
        {
            return this._ID;
        }
        set
        {
            this._ID = value;
        }
    }

    [SerializeField]
    EType _EType;
    //index: Type

    public EType Type
    {
        get
        {
            return this._EType;
        }
        set
        {
            this._EType = value;
        }
    }

    /// <summary>
    /// Starts empty rather than null, and the getter returns the stored array itself.
    /// </summary>
    [SerializeField]
    string[] _ActivityFulfillmentsResources = new string[0];
    //index: ActivityFulfillmentsResource

    public string[] ActivityFulfillmentsResources
    {
        get
        {
            return this._ActivityFulfillmentsResources;
        }
        set
        {
            this._ActivityFulfillmentsResources = value;
        }
    }

    /// <summary>
    /// Uses the tenths scheme: setting 12 stores about 1.2f, and reading divides by 0.1 and rounds
    /// back to 12. A fresh tuple reads 0.
    /// </summary>
    [SerializeField]
    float _ActivityTime = new float();
    //index: ActivityTimeIntegerValue

    public int ActivityTime
    {
        get
        {
            if (_ActivityTime < 0f) // < 0.0f is deactivated
                return -1;
            return Mathf.RoundToInt(_ActivityTime / 0.1f);
        }
        set
        {
            // Every negative input is stored as -1.0f.
            _ActivityTime = value < 0 ? -1.0f : value * 0.1f;
        }
    }
}
