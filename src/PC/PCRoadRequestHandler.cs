namespace PC
{
	/// <summary>
	/// A road's side of resource requests, passed to production event listeners as the requester of unpacking; only its type is named so far.
	/// </summary>
	public class PCRoadRequestHandler
	{
	}
}
