/*
 * Marker attribute with no members; VMSerializedData below carries it.
 */
using System;

namespace IXRANEX
{
	public sealed class JsonIgnoreSerializationAttribute : Attribute
	{
	}
}
