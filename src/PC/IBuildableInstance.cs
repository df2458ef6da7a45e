/*
 * Visible, disposable instance that also exposes its buildable archetype.
 */
namespace PC
{
	public interface IBuildableInstance : IVisibleArchetype, IDisposableInstance
	{
		IBuildableArchetype GetBuildableArchetype();
	}
}
