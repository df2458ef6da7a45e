namespace PC
{
	/// <summary>
	/// A building's side of resource requests, passed to production event listeners after allocation, packing and unpacking; only its type is named so far.
	/// </summary>
	public class PCBuildingResourceRequestHandler
	{
	}
}
