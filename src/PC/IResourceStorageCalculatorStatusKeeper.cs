using PC.Citizens;

namespace PC
{
    /// <summary>
    /// Gives the storage calculator, its provider, and whether the calculator was prepared.
    /// </summary>
    public interface IResourceStorageCalculatorStatusKeeper
    {
        IResourceStorageCalculator GetResourceStorageCalculator();

        bool WasCalculatorPrepared { get; }

        IResourceStorageCalculatorProvider GetCalculationProvider();
    }
}
