/*
 * Keeps computing production points separate from reading them back, through two distinct calls.
 */
namespace PC
{
    public interface IProductionPointsProvider
    {
        void CalculateProductionPoints();
        int GetCalculatedProductionPoints();
    }
}
