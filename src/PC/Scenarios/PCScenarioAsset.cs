/*
 * Scenario asset that, besides its editor-set icon and flags, turns three string lists from its
 * data into effect descriptions: general effects, mandatory exploration events and extra
 * exploration events. ParseEffects rebuilds all three lists from the data each time it runs. Other
 * code reads them through the read-only views.
 */
using PC.Effects;
using PC.GameEvents;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;

namespace PC.Scenarios
{
    [CreateAssetMenu(fileName = "PCScenario", menuName = "PC/Scenarios/PCScenarioAsset")]
    public class PCScenarioAsset : VMAsset<PCDataScenariosTuple>
    {
        [field: SerializeField]
        public Sprite Icon { get; private set; }

        [field: SerializeField]
        public bool OnlyInDevelopmentBuild { get; private set; }

        /// <summary>
        /// These lists are left out of JSON and are rebuilt by ParseEffects, which
        /// PCScenarioManager.RefreshAssetSet calls for every asset.
        /// </summary>
        [SerializeField]
        [Newtonsoft.Json.JsonIgnore]
        List<PCEffectDescription> EffectDescriptions;

        [SerializeField]
        [Newtonsoft.Json.JsonIgnore]
        List<PCEffectDescription> MandatoryExplorationEventsEffectDescriptions;

        [SerializeField]
        [Newtonsoft.Json.JsonIgnore]
        List<PCEffectDescription> ExtraExplorationEventsEffectDescriptions;

        public IReadOnlyCollection<PCEffectDescription> EffectDescriptionsReadOnly { get { return EffectDescriptions; } }

        public IReadOnlyCollection<PCEffectDescription> MandatoryExplorationEventsEffectDescriptionsReadOnly { get { return MandatoryExplorationEventsEffectDescriptions; } }

        public IReadOnlyCollection<PCEffectDescription> ExtraExplorationEventsEffectDescriptionsReadOnly { get { return ExtraExplorationEventsEffectDescriptions; } }

        [field: SerializeField]
        public bool ShowInScenarioLoader { get; private set; }

        /// <summary>
        /// The three blocks share one rule set. Entries that are empty or only whitespace are
        /// dropped. The rest go through PCGameEventsManager.FixDataString with this asset and keep
        /// their source order. If a constructor throws, the list being built stays partly filled
        /// and the lists after it keep their earlier contents.
        /// </summary>
        public void ParseEffects()
        {
            #region Normal effects
            EffectDescriptions = new List<PCEffectDescription>();
            var stringEffects = Data.Effects.Where((a) => { return !a.Trim().IsNullOrEmpty(); });
            foreach (string e in stringEffects)
            {
                PCEffectDescription newDescription;
                string effectString = PCGameEventsManager.FixDataString(e, this);

                // The check tests the raw string e before FixDataString and is not trimmed. An
                // entry is built as a conditional description only when "where" is its very first
                // text.
                if (e.StartsWith("where"))
                    newDescription = new PCEffectConditionalDescription(effectString);
                else
                    newDescription = new PCEffectDescription(effectString);

                EffectDescriptions.Add(newDescription);
            }
            #endregion

            #region Mandatory exploration event effects

            MandatoryExplorationEventsEffectDescriptions = new List<PCEffectDescription>();
            var stringMandatoryExplorationEventsEffects = Data.MandatoryExplorationEvents.Where((a) => { return !a.Trim().IsNullOrEmpty(); });
            foreach (string e in stringMandatoryExplorationEventsEffects)
            {
                PCEffectDescription newDescription;
                string effectString = PCGameEventsManager.FixDataString(e, this);

                if (e.StartsWith("where"))
                    newDescription = new PCEffectConditionalDescription(effectString);
                else
                    newDescription = new PCEffectDescription(effectString);

                MandatoryExplorationEventsEffectDescriptions.Add(newDescription);
            }
            #endregion

            #region Extra exploration event effects

            ExtraExplorationEventsEffectDescriptions = new List<PCEffectDescription>();
            var stringExtraExplorationEventsEffects = Data.ExtraExplorationEvents.Where((a) => { return !a.Trim().IsNullOrEmpty(); });
            foreach (string e in stringExtraExplorationEventsEffects)
            {
                PCEffectDescription newDescription;
                string effectString = PCGameEventsManager.FixDataString(e, this);

                if (e.StartsWith("where"))
                    newDescription = new PCEffectConditionalDescription(effectString);
                else
                    newDescription = new PCEffectDescription(effectString);

                ExtraExplorationEventsEffectDescriptions.Add(newDescription);
            }

            #endregion
        }
    }
}
