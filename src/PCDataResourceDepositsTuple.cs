/*
 * Stores one row of the resource-deposit worksheet, which PCDataResourceDepositsSheet.TryLoad
 * loads into its dataArray. Four nested classes derived from BaseTupleClass hold the composite
 * columns. Each one is built from a string array whose entries it converts one by one with
 * ConvertToType, and the row keeps an array of each kind. Scalar and string-array columns follow
 * the same pattern as the other tuples: a SerializeField private field behind a same-named
 * property. The replenish and decay tuples keep their third value in tenths and expose it through
 * a scaling Item3 property.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

[Serializable]
public class PCDataResourceDepositsTuple : UnityQuickSheet.IBaseData {
    [Serializable]
    public class DepositReplenishRateTuple : BaseTupleClass {
        public DepositReplenishRateTuple() {
        }
        /// <summary>
        /// Reads values by position: index 0 as text, index 1 as an int and index 2 as a float. The
        /// array needs at least three entries or indexing throws IndexOutOfRangeException, and any
        /// further entries are ignored.
        /// </summary>
        public DepositReplenishRateTuple(string[] values) {
            Item1 = ConvertToType<System.String>(values[0]);
            Item2 = ConvertToType<System.Int32>(values[1]);
            // The raw value goes straight into _Item3 and bypasses the Item3 setter, so the sheet
            // cell holds tenths: a cell of 0.5 reads back through Item3 as 5.
            _Item3 = ConvertToType<System.Single>(values[2]);
        }
        public string Item1;
        public int Item2;
        /// <summary>
        /// Unity serializes a protected field only when it is marked SerializeField, which keeps
        /// the tenths value saved while callers use Item3.
        /// </summary>
        [SerializeField]
        protected float _Item3;
        /// <summary>
        /// Reads as RoundToInt(_Item3 / 0.1f), and any negative stored value shows as -1. Writing
        /// 12 stores 1.2f, and writing any negative stores -1.
        /// </summary>
        public int Item3 {
            get { return _Item3 < 0 ? -1 : Mathf.RoundToInt(_Item3 / 0.1f); }
            set { _Item3 = value < 0 ? -1 : value * 0.1f; }
        }
    }
    [Serializable]
    public class DepositMaximumCapacityTuple : BaseTupleClass {
        public DepositMaximumCapacityTuple() {
        }
        /// <summary>
        /// Needs at least two entries in values, and only the first two are read.
        /// </summary>
        public DepositMaximumCapacityTuple(string[] values) {
            Item1 = ConvertToType<System.String>(values[0]);
            Item2 = ConvertToType<System.Int32>(values[1]);
        }
        public string Item1;
        public int Item2;
    }
    [Serializable]
    public class DepositDecayRateTuple : BaseTupleClass {
        public DepositDecayRateTuple() {
        }
        public DepositDecayRateTuple(string[] values) {
            Item1 = ConvertToType<System.String>(values[0]);
            Item2 = ConvertToType<System.Int32>(values[1]);
            // As in DepositReplenishRateTuple, the third cell is stored unscaled in _Item3 and
            // Item3 multiplies it by ten on read, so 2.5 reads as 25.
            _Item3 = ConvertToType<System.Single>(values[2]);
        }
        public string Item1;
        public int Item2;
        [SerializeField]
        protected float _Item3;
        public int Item3 {
            get { return _Item3 < 0 ? -1 : Mathf.RoundToInt(_Item3 / 0.1f); }
            set { _Item3 = value < 0 ? -1 : value * 0.1f; }
        }
    }
    [Serializable]
    public class DepositMinimumCapacityTuple : BaseTupleClass {
        public DepositMinimumCapacityTuple() {
        }
        public DepositMinimumCapacityTuple(string[] values) {
            Item1 = ConvertToType<System.String>(values[0]);
            Item2 = ConvertToType<System.Int32>(values[1]);
        }
        public string Item1;
        public int Item2;
    }
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string _NameKey;
    [SerializeField]
    private string _Name;
    [SerializeField]
    private string _Description;
    [SerializeField]
    private string _DefaultBuilding;
    /// <summary>
    /// Composite columns start as empty arrays, so a tuple made in code has no null arrays to guard
    /// against.
    /// </summary>
    [SerializeField]
    private DepositReplenishRateTuple[] _DepositReplenishRate = new DepositReplenishRateTuple[0];
    [SerializeField]
    private DepositMaximumCapacityTuple[] _DepositMaximumCapacity = new DepositMaximumCapacityTuple[0];
    [SerializeField]
    private DepositDecayRateTuple[] _DepositDecayRate = new DepositDecayRateTuple[0];
    [SerializeField]
    private DepositMinimumCapacityTuple[] _DepositMinimumCapacity = new DepositMinimumCapacityTuple[0];
    [SerializeField]
    private bool _DisappearOnDeplation;
    [SerializeField]
    private bool _CollectedOnlyByBuilding;
    [SerializeField]
    private string[] _RequiredTech = new string[0];
    [SerializeField]
    private string[] _RangeBuildingList = new string[0];
    [SerializeField]
    private string[] _OptionalBuildingsList = new string[0];
    [SerializeField]
    private string[] _DepositResourcesList = new string[0];

    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }

    public string NameKey
    {
        get { return _NameKey; }
        set { _NameKey = value; }
    }

    public string Name
    {
        get { return _Name; }
        set { _Name = value; }
    }

    public string Description
    {
        get { return _Description; }
        set { _Description = value; }
    }

    public string DefaultBuilding
    {
        get { return _DefaultBuilding; }
        set { _DefaultBuilding = value; }
    }

    public DepositReplenishRateTuple[] DepositReplenishRate
    {
        get { return _DepositReplenishRate; }
        set { _DepositReplenishRate = value; }
    }

    public DepositMaximumCapacityTuple[] DepositMaximumCapacity
    {
        get { return _DepositMaximumCapacity; }
        set { _DepositMaximumCapacity = value; }
    }

    public DepositDecayRateTuple[] DepositDecayRate
    {
        get { return _DepositDecayRate; }
        set { _DepositDecayRate = value; }
    }

    public DepositMinimumCapacityTuple[] DepositMinimumCapacity
    {
        get { return _DepositMinimumCapacity; }
        set { _DepositMinimumCapacity = value; }
    }

    public bool DisappearOnDeplation
    {
        get { return _DisappearOnDeplation; }
        set { _DisappearOnDeplation = value; }
    }

    public bool CollectedOnlyByBuilding
    {
        get { return _CollectedOnlyByBuilding; }
        set { _CollectedOnlyByBuilding = value; }
    }

    public string[] RequiredTech
    {
        get { return _RequiredTech; }
        set { _RequiredTech = value; }
    }

    public string[] RangeBuildingList
    {
        get { return _RangeBuildingList; }
        set { _RangeBuildingList = value; }
    }

    public string[] OptionalBuildingsList
    {
        get { return _OptionalBuildingsList; }
        set { _OptionalBuildingsList = value; }
    }

    public string[] DepositResourcesList
    {
        get { return _DepositResourcesList; }
        set { _DepositResourcesList = value; }
    }
}
