namespace PC
{
	/// <summary>
	/// A building function whose citizens holder is a shack.
	/// </summary>
	public interface IPCBuildingFunctionModuleShackCitizensHolderProvider : IPCBuildingFunctionModuleCitizensHolderProvider
	{
	}
}
