namespace PC
{

	/// <summary>
	/// Reports through IsDuringBuilding whether building is under way.
	/// </summary>
	public interface IUIBuildingPanelController
	{
		bool IsDuringBuilding { get; }
	}
}
