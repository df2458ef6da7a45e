/*
 * Holds a registry of effect assets keyed first by condition target and then by an effect type
 * string. Callers can read the registry but not change it, and can look up a single effect; a
 * failed lookup is logged.
 */
using PC.Conditions;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "PCEffectManager", menuName = "PC/Effects/EffectManager")]
    public class PCEffectManager : VMSerializableScriptableObject
    {
        [SerializeField]
        private Dictionary<PCCondition.ETarget, Dictionary<string, PCEffect>> Effects = new Dictionary<PCCondition.ETarget, Dictionary<string, PCEffect>>();

        public IReadOnlyDictionary<PCCondition.ETarget, Dictionary<string, PCEffect>> ReadOnlyEffects => this.Effects;

        [UnityEngine.RuntimeInitializeOnLoadMethod(loadType: UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticFieldsOnGameStart()
        {
        }

        /// <summary>
        /// A missing target and a missing type both reach the same error log, so callers only need
        /// the returned bool; effect is null whenever false is returned.
        /// </summary>
        public bool TryGetEffect(PCCondition.ETarget target, string type, out PCEffect effect)
        {
            Dictionary<string, PCEffect> effectsOfTarget;
            if (Effects.TryGetValue(target, out effectsOfTarget))
            {
                if (effectsOfTarget.TryGetValue(type, out effect))
                {
                    return true;
                }
            }

            Debug.LogError($"Could not find effect: {target}.{type}");
            effect = null;
            return false;
        }
    }
}
