/*
 * Structure kinds, including build and deconstruction commands; Unknown is the default value.
 */
namespace PC
{
	public enum EStructureType
	{
		Unknown,
		Building,
		Road,
		BuildingBuildCommand,
		RoadBuildCommand,
		DeconstructionCommand,
		Decoration,
		Empty
	}
}
