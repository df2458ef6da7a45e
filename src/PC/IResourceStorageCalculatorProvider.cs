/*
 * Marker interface that declares no members.
 */
namespace PC
{
	public interface IResourceStorageCalculatorProvider { }
}
