using UnityEngine;

namespace PC.Effects
{
    /// <summary>
    /// Sets a need for an absolute number of citizens given in Values[2].
    /// </summary>
    [CreateAssetMenu(fileName = "EffectTribeSetNeedValueCitizens", menuName = "PC/Effects/Tribe/SetNeedValueCitizens")]
    public class PCEffectTribeSetNeedValueCitizens : PCEffectTribeSetNeedValueBase
    {
        protected override int GetNumberOfCitizensToSet(PCEffectDescription effectDescription, int citizensCount)
        {
            return GetNumberOfCitizensWithNumberByDescription(effectDescription.Values[2], citizensCount);
        }
    }
}
