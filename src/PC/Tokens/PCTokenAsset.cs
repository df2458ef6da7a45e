/*
 * A token asset that holds its icons and the effect descriptions built from its data. ParseEffects
 * replaces the description list by parsing Data.Effects, and EffectDescriptions exposes that same
 * list as read-only.
 */
using PC.Effects;
using UnityEngine;
using IXRANEX;
using System.Collections.Generic;

namespace PC.Tokens
{
    public class PCTokenAsset : IXRANEX.VMAsset<PCDataTokensTuple>
    {
        [SerializeField] List<PCEffectDescription> _EffectDescriptions = null;
        [SerializeField] Sprite _Icon = null;
        [SerializeField] Sprite _WarningIcon = null;

        public Sprite Icon => this._Icon;
        public Sprite WarningIcon => this._WarningIcon;

        public IReadOnlyList<PCEffectDescription> EffectDescriptions => _EffectDescriptions;

        public void ParseEffects()
        {
            PCEffect.ParseEffects(Data.Effects, this, out _EffectDescriptions);
        }
    }
}
