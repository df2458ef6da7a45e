/*
 * Percent-driven visual controller that uses the shared base behaviour unchanged.
 */
using UnityEngine;


namespace PC.WorldView
{
    [ExecuteInEditMode]
    public class PCWorldViewResourceVisualController : PCWorldViewPercentVisualController
    {

    } // class PCWorldViewResourceVisualController
}
