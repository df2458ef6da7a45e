
/*
 * Update hooks named PCUpdate, with a derived interface adding PCLateUpdate.
 */
namespace PC
{
    public interface IUpdatable
    {
        void PCUpdate();
    }
    
    public interface IUpdatableWithLateUpdate: IUpdatable
    {
        void PCLateUpdate();
    }
}
