/*
 * Unity asset holding an array of PCDataCitizenIdeologiesTuple rows. OnEnable replaces a null
 * array with an empty one. TryLoad leaves the array untouched and returns true, so the rows are
 * whatever was serialized into the asset.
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
/// My data ideologies.
/// </summary>
[Serializable]
public class PCDataCitizenIdeologiesSheet : ScriptableObject, IBaseDataSet<PCDataCitizenIdeologiesTuple>
{
    /// <summary>
    /// DataArray hands out this same array, so edits made through it change the asset's data.
    /// </summary>
    public PCDataCitizenIdeologiesTuple[] dataArray;
    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenIdeologiesTuple[] DataArray
    {
        get { return dataArray; }
    }

    void OnEnable()
    {
        if (dataArray == null)
            dataArray = new PCDataCitizenIdeologiesTuple[0];
    }

    public bool TryLoad(PCDataCitizenIdeologiesTuple defaultTuple = null, PCDataCitizenIdeologiesTuple[] extraData = null)
    {
              return true;
    }

    [HideInInspector][SerializeField]
    public string SheetName = "";
    [HideInInspector][SerializeField]
    public string WorksheetName = "";
    [HideInInspector][SerializeField]
    public string ClassPrefix = "";
}
