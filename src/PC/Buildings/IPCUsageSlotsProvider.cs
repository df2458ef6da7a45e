/*
 * Single-method contract for anything that hands out its structure content usage slots.
 */
namespace PC.Buildings
{
    public interface IPCUsageSlotsProvider
    {
        PCStructureContentUsageSlots GetUsageSlots();
    }
}
