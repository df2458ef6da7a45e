/*
 * Part of the visible archetype contract: asset name and visible object type.
 */
namespace PC
{
	public partial interface IVisibleArchetype
	{
		string GetVisibleAssetName();

		EVisibleObjectType GetVisibleObjectType();
	}
}
