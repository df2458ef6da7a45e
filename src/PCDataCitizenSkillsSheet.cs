/*
 * Holds the citizen skill rows as a Unity asset, with the same OnEnable null guard as the other
 * sheets but a TryLoad that leaves dataArray untouched.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[System.Serializable]
public class PCDataCitizenSkillsSheet : ScriptableObject, IBaseDataSet<PCDataCitizenSkillsTuple>
{
	[HideInInspector][SerializeField]
    public string SheetName = "";
	[HideInInspector][SerializeField]
    public string WorksheetName = "";
	[HideInInspector][SerializeField]
    public string ClassPrefix = "";


    public PCDataCitizenSkillsTuple[] dataArray;

    public string GetWorksheetName()
    {
        return WorksheetName;
    }

    public PCDataCitizenSkillsTuple[] DataArray
    {
        get
        {
            return dataArray;
        }
    }

    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataCitizenSkillsTuple[0];
        }
    }
    /// <summary>
    /// Ignores both arguments and reports true, so DataArray stays whatever was serialized into the
    /// asset, or empty.
    /// </summary>
    public bool TryLoad(PCDataCitizenSkillsTuple defaultTuple = null, PCDataCitizenSkillsTuple[] extraData = null)
    {
        return true;
    }
}
