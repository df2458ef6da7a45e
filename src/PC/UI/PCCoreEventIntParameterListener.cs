/*
 * Generic one-parameter listener specialized for int events and int responses.
 */
using UnityEngine;
using PC.CoreEvents;
using IXRANEX;
using UnityEngine.Events;

namespace PC.UI
{
    public class PCCoreEventIntParameterListener : VMEventOneParameterListener<int, PCCoreEventIntParameter, UnityEventIntParameter>
    {
    }
}
