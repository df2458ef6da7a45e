namespace PC
{
	/// <summary>
	/// A building function whose citizens holder is a shelter, where citizens live.
	/// </summary>
	public interface IPCBuildingFunctionModuleShelterCitizensHolderProvider : IPCBuildingFunctionModuleCitizensHolderProvider
	{
	}
}
