/*
 * Describes one crisis event as an asset over a data tuple, holding its icon, the buildings it
 * affects and an effect object. The icon comes from a sprite the mods manager has for the tuple's
 * ID, if there is one.
 */
using System.Collections.Generic;

using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC.GameEvents
{
    [CreateAssetMenu(fileName = "PCGameEventCrises", menuName = "PC/GameEvents/Crises/PCGameEventCrisesAsset")]
    public class PCGameEventCrisesAsset : VMAsset<PCDataGameEventCrisesTuple>
    {
        public const string EpidemicCrisisID   = "EpidemicCrisis";
        public const string CrimeStateCrisisID = "CrimeStateCrisis";
		
        [SerializeField] private Sprite Icon { get; set; }
        /// <summary>
        /// Falls back to the serialized Icon only when the mods manager has no sprite under
        /// Data.ID.
        /// </summary>
        public Sprite GetIcon => !PCModsManager.TryGetSprite(Data.ID, out Sprite spr) ? Icon : spr;

        [SerializeField] public List<PCBuildingAsset> BuildingsWithEffect;
		
        [SerializeField] public GameObject EffectGameObject { get; private set; }
    }
}
