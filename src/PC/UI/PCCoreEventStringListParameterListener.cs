/*
 * Generic one-parameter listener specialized for string-list events and responses.
 */
using System.Collections.Generic;
using IXRANEX;

namespace PC.UI
{
    public class PCCoreEventStringListParameterListener : VMEventOneParameterListener<List<string>, PCCoreEventStringListParameter, UnityEventStringListParameter>
    {
    }
}
