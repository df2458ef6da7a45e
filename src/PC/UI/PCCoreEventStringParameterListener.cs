/*
 * Generic one-parameter listener specialized for string events and string UnityEvent responses.
 */
using UnityEngine;
using PC.CoreEvents;
using IXRANEX;
using UnityEngine.Events;

namespace PC.UI
{
    public class PCCoreEventStringParameterListener : VMEventOneParameterListener<string, PCCoreEventStringParameter, UnityEventStringParameter>
    {
    }
}
