/*
 * Stores one row of the resource-spawner worksheet, which PCDataResourceSpawnersSheet.TryLoad
 * loads; every column except IntervalDiffLvl is a plain field behind a same-named property.
 */
using System;
using UnityEngine;
using System.Linq;

[Serializable]
public class PCDataResourceSpawnersTuple : UnityQuickSheet.IBaseData {
    [SerializeField]
    private string _ID;
    [SerializeField]
    private string _ResourceDeposit;
    [SerializeField]
    private float[] _IntervalDiffLvl = new float[0];
    [SerializeField]
    private int _ObjectsLimitLvl0;
    [SerializeField]
    private int _ObjectsLimitLvl1;
    [SerializeField]
    private int _ObjectsLimitLvl2;
    [SerializeField]
    private int _ObjectsLimitLvl3;
    [SerializeField]
    private int _Range;

    public string ID
    {
        get { return _ID; }
        set { _ID = value; }
    }

    public string ResourceDeposit
    {
        get { return _ResourceDeposit; }
        set { _ResourceDeposit = value; }
    }

    /// <summary>
    /// The getter builds a new array on each call, so editing its elements leaves the tuple
    /// unchanged and the whole array must be set back. A stored {1.5f, 3f} reads as {15, 30}. The
    /// setter scales each entry by 0.1, turning {20, -4} into {2f, -1f}, and throws
    /// ArgumentNullException when given null.
    /// </summary>
    public int[] IntervalDiffLvl
    {
        get { return _IntervalDiffLvl.Select(v => Mathf.RoundToInt(v / 0.1f)).ToArray(); }
        set { _IntervalDiffLvl = value.Select(v => v < 0 ? -1f : v * 0.1f).ToArray(); }
    }

    public int ObjectsLimitLvl0
    {
        get { return _ObjectsLimitLvl0; }
        set { _ObjectsLimitLvl0 = value; }
    }

    public int ObjectsLimitLvl1
    {
        get { return _ObjectsLimitLvl1; }
        set { _ObjectsLimitLvl1 = value; }
    }

    public int ObjectsLimitLvl2
    {
        get { return _ObjectsLimitLvl2; }
        set { _ObjectsLimitLvl2 = value; }
    }

    public int ObjectsLimitLvl3
    {
        get { return _ObjectsLimitLvl3; }
        set { _ObjectsLimitLvl3 = value; }
    }

    public int Range
    {
        get { return _Range; }
        set { _Range = value; }
    }
}
