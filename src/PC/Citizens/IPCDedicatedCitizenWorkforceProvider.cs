/*
 * Exposes one dedicated workforce. IDepositGroup inherits this contract.
 */
namespace PC.Citizens
{
    public interface IPCDedicatedCitizenWorkforceProvider
    {
        PCCitizenWorkforce DedicatedWorkforce { get; }
    }
}
