/*
 * Holds an event hub's parsed data: its choices, conditions, an optional location condition,
 * effects and the major event graphic. The Parse methods build the description lists from the data
 * strings. ActivateEffects runs the hub's own effects, then any quest effects queued through
 * AddQuestEffects, and then discards the queued quest effects.
 */
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;

using PC.Mods;
using System.Linq;
using PC.Conditions;
using PC.Effects;

namespace PC.GameEvents
{
    public class PCGameEventHubAsset : VMAsset<PCDataHubsTuple>
    {
        /// <summary>
        /// A sprite registered by mods under this hub's ID takes precedence over the resource
        /// graphic.
        /// </summary>
        public Sprite MajorEventGraphic => PCModsManager.TryGetSprite(Data.ID, out var sprite) ? sprite : ResourceMajorEventGraphic.GetLoadedObject<Sprite>();

        [field: SerializeField]
        public VMResourceObject                 ResourceMajorEventGraphic { get; private set; }

        [SerializeField]
        private List<PCGameEventChoiceAsset>    Choices;
        [SerializeField]
        private List<PCConditionDescription>    ConditionDescriptions;
        [SerializeField]
        private List<PCConditionDescription>    LocationConditionDescriptions;
        [SerializeField]
        private List<PCEffectDescription>       EffectDescriptions;

        public IReadOnlyCollection<PCGameEventChoiceAsset>      ChoicesReadOnly => Choices;
        public IReadOnlyCollection<PCConditionDescription>      ConditionDescriptionsReadOnly => ConditionDescriptions;
        public IReadOnlyCollection<PCConditionDescription>      LocationConditionDescriptionsReadOnly => LocationConditionDescriptions;
        public IReadOnlyCollection<PCEffectDescription>         EffectDescriptionsReadOnly => EffectDescriptions;

        /// <summary>
        /// Quest effects queued for the next activation only, because ActivateEffects clears the
        /// list after running them.
        /// </summary>
        private List<PCEffectDescription> QuestEffects = new List<PCEffectDescription>();

        public void SetChoices(List<PCGameEventChoiceAsset> choices)
        {
            Choices = choices;
        }

        public void LoadMajorEventGraphic(object loadingSource)
        {
            // When a mod sprite is present the resource is not loaded, which matches the
            // precedence in MajorEventGraphic.
            if(PCModsManager.TryGetSprite(Data.ID, out var sprite))
            {
                return;
            }
            ResourceMajorEventGraphic?.LoadItem<Sprite>(loadingSource);
        }


        public void ParseConditions()
        {
            ConditionDescriptions = Data.Conditions.Select((condition, i) => new PCConditionDescription(condition, i)).ToList();            
            // The location marker becomes a single condition with index 0, and without one the
            // list is empty rather than null.
            if(!Data.LocationMarker.IsNullOrEmpty())
            {
                LocationConditionDescriptions = new List<PCConditionDescription> { new PCConditionDescription(Data.LocationMarker, 0) }; 
            }
            else
            {
                LocationConditionDescriptions = new List<PCConditionDescription>();
            }

        }

        public void ParseEffects()
        {
            EffectDescriptions = new List<PCEffectDescription>();
            // Blank and whitespace-only entries are skipped. A raw string beginning with "where"
            // becomes a conditional description, and this test is made on the string before
            // FixDataString changes it.
            foreach (string effect in Data.Effects.Where(a=>!a.Trim().IsNullOrEmpty()))
            {
                var description = PCGameEventsManager.FixDataString(effect, this);
                var effectDescription = effect.StartsWith("where") ? new PCEffectConditionalDescription(description) : new PCEffectDescription(description);
                EffectDescriptions.Add(effectDescription);
            }
        }


        public void ActivateEffects(PCGameEventInstance eventInstance)
        {
            // An exception from any effect propagates out, skipping the remaining effects and
            // leaving queued quest effects uncleared.
            foreach (var effect in EffectDescriptions)
            {
                effect.Execute(eventInstance);
            }
            foreach (var effect in QuestEffects)
            {
                effect.Execute(eventInstance);
            }
            QuestEffects.Clear();
        }

        public void AddQuestEffects(IEnumerable<PCEffectDescription> questEffects)
        {
            QuestEffects.AddRange(questEffects);
        }
    }
}
