/*
 * Returns a citizen together with its logistic request executor and a display sprite.
 */
using PC.Logistics;
using UnityEngine;

namespace PC.Citizens
{
    public interface IVisibleCitizen
    {
        PCCitizen GetCitizen();
        PCLogisticRequestExecutor GetExecutor();
        Sprite GetSprite();
    }
}
