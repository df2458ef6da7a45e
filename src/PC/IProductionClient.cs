/*
 * Something driven by a production cycle. It supplies the cycle and its points, receives progress
 * and finish callbacks, and can veto finishing or hide its progress.
 */
namespace PC
{
    public interface IProductionClient
    {
        PCProductionCycle GetProductionCycle();
        int GetProductionCyclePoints();

        void OnProductionCycleUpdated(float progress);
        void OnProductionCycleFinished();
        bool CanFinishProductionCycle();
        float GetProductionProgress();
        bool IsProgressHidden();
    }
}
