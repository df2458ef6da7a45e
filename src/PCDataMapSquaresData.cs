/*
 * Stores records in a ScriptableObject asset, each holding an ID, type and tag string arrays, a
 * Vector2Int size and an active flag; TryLoad fills dataArray through VMSheetsManager.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[System.Serializable]
public class PCDataMapSquaresSheet : ScriptableObject, IBaseDataSet<PCDataMapSquaresTuple>
{
    public PCDataMapSquaresTuple[] dataArray = null;
    /// <summary>
    /// Serialized with the asset but hidden from the Inspector; TryLoad passes both names to
    /// GetTupleList, WorksheetName first.
    /// </summary>
    [SerializeField, HideInInspector] public string SheetName = "";
    [SerializeField, HideInInspector] public string WorksheetName = "";
    [SerializeField, HideInInspector] public string ClassPrefix = "";

    public string GetWorksheetName() { return WorksheetName; }
    public PCDataMapSquaresTuple[] DataArray { get { return dataArray;} }
    private void OnEnable()
    {
        if (dataArray == null)
        {
            dataArray = new PCDataMapSquaresTuple[0];
        }
    }
    public bool TryLoad(PCDataMapSquaresTuple defaultTuple = null, PCDataMapSquaresTuple[] extraData = null)
    {
        dataArray = new IXRANEX.Sheets.VMSheetsManager().GetTupleList<PCDataMapSquaresTuple>(WorksheetName, SheetName, defaultTuple, extraData).ToArray ();
        return true;
    }
}
[System.Serializable]
public class PCDataMapSquaresTuple : IBaseData
{
    #region Members
    [SerializeField]
    private string _ID;
    /// <summary>
    /// Type is an array of strings rather than a single value, and an unset record holds an empty
    /// array.
    /// </summary>
    [SerializeField]
    private string[] _Type = new string[0];
    /// <summary>
    /// Vector2Int has no initializer and defaults to (0, 0), so a record never given a size reports
    /// zero on both axes.
    /// </summary>
    [SerializeField]
    private Vector2Int _Size;
    [SerializeField]
    private string[] _Tag = new string[0];
    [SerializeField]
    private bool _ActiveInGame;
    #endregion

    #region Properties
    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }
    public string[] Type
    {
        get { return _Type; }
        set { _Type = value; }
    }
    public Vector2Int Size
    {
        get { return _Size; }
        set { _Size = value; }
    }
    public string[] Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }
    public bool ActiveInGame
    {
        get { return _ActiveInGame; }
        set { _ActiveInGame = value; }
    }
    #endregion


}
