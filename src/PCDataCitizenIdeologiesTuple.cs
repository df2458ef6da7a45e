/*
 * Holds one ideology row: an ID and an OpposingIdeology string, both plain serialized fields that
 * pass through their properties unchanged.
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
public class PCDataCitizenIdeologiesTuple : IBaseData
{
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

    /// <summary>
    /// No code here checks that this value names an existing row or that the pairing is mutual.
    /// </summary>
    [SerializeField]
    string _OpposingIdeology;
    //index: OpposingIdeology

    public string OpposingIdeology
    {
        get
        {
            return this._OpposingIdeology;
        }
        set
        {
            this._OpposingIdeology = value;
        }
    }
}
