/*
 * Exposes the AnyFromInventory resource set of a resource source.
 */
using PC.TerrainGrid;

namespace PC
{
	public interface IResourceSource
	{
		PCResourceSet AnyFromInventory { get; }
	}
}
