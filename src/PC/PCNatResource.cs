namespace PC
{
	/// <summary>
	/// A natural resource gathered by cutting, passed to IResourceRequestHandlerChangesCaller. No
	/// code reads its members.
	/// </summary>
	public class PCNatResource
	{
	}
}
