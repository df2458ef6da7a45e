/*
 * Disposable structure instance that supplies its deconstruction products and receives cancel,
 * finish and dispose callbacks from a PCDeconstructionCommand.
 */
namespace PC
{
	public interface IDeconstructableInstance : System.IDisposable
	{
		IBuildableArchetype GetBuildableArchetype();

		PCStructureInstance GetStructureInstance();

		PCResourceSet GetDeconstructionProducts();

		void OnDeconstructionCommandCanceled(PCDeconstructionCommand command);

		void OnDeconstructionCommandFinished(PCDeconstructionCommand command);

		void OnDeconstructionCommandDisposed(PCDeconstructionCommand command);
	}
}
