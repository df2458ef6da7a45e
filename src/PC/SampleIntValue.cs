/*
 * Holds one int in a value-type wrapper set by its constructor.
 */
using UnityEngine;
using IXRANEX;

namespace PC;

[JsonIgnoreSerializationAttribute]
public struct SampleIntValue
{
	public int Value;

	public SampleIntValue(int value)
	{
		Value = value;
	}
}
