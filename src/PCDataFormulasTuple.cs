/*
 * Describes one formula row: an ID, a formula string, two custom values and two default values,
 * all kept as strings, plus a nested TestTuple and a Vector2. Unity serializes the private fields,
 * and the properties read and write them directly.
 */
using UnityEngine;
using System;
using UnityQuickSheet;

[Serializable]
public class PCDataFormulasTuple : IBaseData
{
	#region Field Variables
	
	[SerializeField]
	private string _ID;
	[SerializeField]
	private string _Formula;
	[SerializeField]
	private string _CustomValue1;
	[SerializeField]
	private string _CustomValue2;
	[SerializeField]
	private string _DefaultVal1;
	[SerializeField]
	private string _DefaultVal2;
	[SerializeField]
	private TestTuple _Test;
	[SerializeField]
	private Vector2 _Test2;

	#endregion
	
	#region Propertoes

    public string ID {
        get { return _ID; }
        set { _ID = value; }
    }       
    public string Formula {
        get { return _Formula; }
        set { _Formula = value; }
    }       
    public string CustomValue1 {
        get { return _CustomValue1; }
        set { _CustomValue1 = value; }
    }       
    public string CustomValue2 {
        get { return _CustomValue2; }
        set { _CustomValue2 = value; }
    }       
    public string DefaultVal1 {
        get { return _DefaultVal1; }
        set { _DefaultVal1 = value; }
    }       
    public string DefaultVal2 {
        get { return _DefaultVal2; }
        set { _DefaultVal2 = value; }
    }       
    public TestTuple Test {
        get { return _Test; }
        set { _Test = value; }
    }       
    /// <summary>
    /// Vector2 is a struct, so the getter returns a copy. Changing one component needs a whole new
    /// Vector2 passed through the setter.
    /// </summary>
    public Vector2 Test2 {
        get { return _Test2; }
        set { _Test2 = value; }
    }
	#endregion

    [Serializable]
    public class TestTuple : BaseTupleClass
    {
        
        public Vector2 Item1;
        
        public  TestTuple () { }

        /// <summary>
        /// Uses only values[0], so the array needs at least one element. Item1 is set through the
        /// inherited ConvertToType&lt;Vector2&gt;.
        /// </summary>
        public TestTuple (string[] values)
        {
            Item1 = ConvertToType<Vector2>(values[0]);
        }
    }
}
