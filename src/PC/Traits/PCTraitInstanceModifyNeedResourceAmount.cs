/*
 * Builds a table of need resource amounts from the trait's values, then hands the whole trait to
 * tribe traits managers, which read NeedByData. It runs for every affected tribe or for one tribe,
 * and cluster conditions block activation.
 */
using System;
using System.Collections.Generic;
using PC.Citizens;
using PC.Scenarios;
using UnityEngine;
using Zenject;

namespace PC.Traits
{
    public class PCTraitInstanceModifyNeedResourceAmount : PCTraitInstanceModifyTribeFeature
    {
        /// <summary>
        /// Keyed by need ID, then by the first part of a string value. Amount and negativeModifier
        /// add up across entries, while positiveModifier stays 0 here.
        /// </summary>
        [field: SerializeField]
        public Dictionary<string, Dictionary<string, (int amount, float negativeModifier, float positiveModifier)>> NeedByData { get; private set; } = new();
        [Inject]
        private PCScenarioManager ScenarioManager;

        protected override bool CanBeActivated()
            => ConditionsTargetClusters == false && base.CanBeActivated();

        public override void Initialize(PCTrait trait, ETraitActivatorType activatorType, string activatorID)
        {
            base.Initialize(trait, activatorType, activatorID);
            var index = 0;
            foreach (var needID in TargetIDs)
            {
                // Each string value is split on '*' into a key and an integer amount. For example,
                // a second part of "3" with a float value of 0.5 adds 3 to amount and 0.5 to
                // negativeModifier.
                var values = StringValues[index].Split('*');
                if (!NeedByData.ContainsKey(needID))
                {
                    NeedByData.Add(needID, new());
                }
                if (!NeedByData[needID].ContainsKey(values[0]))
                {
                    NeedByData[needID].Add(values[0], (0, 0, 0));
                }
                // An entry whose amount fails to parse keeps its previous values, or zeros if it
                // is new.
                if (int.TryParse(values[1], out var result))
                {
                    var modifier = 1;
                    // For this one trait ID, the float is doubled when the goods consumption
                    // difficulty is above 2.
                    if (ID == "TraitAscetic")
                    {
                        modifier = ScenarioManager.GetState().DifficultyLevel.DifficultyLevelForCategory(DifficultyLevel.CategoryType.GoodsConsumption) > 2 ? 2 : 1;
                    }
                    var curentNeedData = NeedByData[needID][values[0]];
                    curentNeedData.amount += result;
                    curentNeedData.negativeModifier += modifier * FloatValues[index];
                    NeedByData[needID][values[0]] = curentNeedData;
                }
                index++;
            }
        }
        protected override void TraitAction(bool activate)
        {
            base.TraitAction(activate);
            AffectedTribes.ForEach((t) => t.TribeTraitsManager.ModifyNeedResourceAmount(activate, this));
        }
        protected override void TraitAction(bool activate, PCCitizenTribe tribe)
        {
            base.TraitAction(activate, tribe);
            tribe.TribeTraitsManager.ModifyNeedResourceAmount(activate, this);
        }
    }
}
