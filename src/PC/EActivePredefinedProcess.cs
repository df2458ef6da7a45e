namespace PC
{
	/// <summary>
	/// Predefined process of a request handler, asked about in IResourceRequestHandlerProcessesInfo.
	/// No code names a value.
	/// </summary>
	public enum EActivePredefinedProcess
	{
	}
}
