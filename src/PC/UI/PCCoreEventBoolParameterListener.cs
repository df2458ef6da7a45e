/*
 * Generic one-parameter listener specialized for bool events and responses.
 */
using IXRANEX;

namespace PC.UI
{
    public class PCCoreEventBoolParameterListener : VMEventOneParameterListener<bool, PCCoreEventBoolParameter, UnityEventBoolParameter>
    {
    }
}
