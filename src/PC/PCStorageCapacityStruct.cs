namespace PC
{
	/// <summary>
	/// A storage capacity worked out by an IResourceStorageCalculator. No code reads its contents.
	/// </summary>
	public struct PCStorageCapacityStruct
	{
	}
}
