/*
 * Serializable state for the trait system: trait definitions by id, trait instances, activated
 * traits by functional type and by building, plus the conditions manager and the traits holder. On
 * a language change it resets each trait's localized parameters. After deserialization it waits
 * for the game-loaded event, then unsubscribes from it and binds the language handler again.
 * OnDestroy unsubscribes from both events and clears all collections before setting them to null.
 */
using PC.GameEvents;
using PC.Settings;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitsState : VMSerializableScriptableObject
    {
        [Inject]
        private PCSettingsManager SettingsManager;

        [Inject]
        private IGameManager GameManager;

        [field: UnityEngine.SerializeField]
        public event Action<PCTraitInstance, bool> EventActiveTraitsChanged;

        public PCTraitConditionsManager TraitConditionsManager;

        public PCTraitsHolder TraitsHolder;

        public void Initialize()
        {
            RebindToSettingsManager();
        }

        private void RebindToSettingsManager()
        {
            // Removing before adding keeps the handler subscribed once, however often this runs.
            SettingsManager.ModifiedNonSerializedSettingsValue -= OnLanguageChanged;
            SettingsManager.ModifiedNonSerializedSettingsValue += OnLanguageChanged;
        }

        private void OnLanguageChanged(PCSettingsManager.SettingsType settingstype)
        {
            // Only language changes matter, and an empty or null trait map needs no reset.
            if (settingstype != PCSettingsManager.SettingsType.Language || TraitsById.IsNullOrEmpty())
            {
                return;
            }

            foreach (var traitKvp in TraitsById)
            {
                traitKvp.Value.ResetLocalizedParams();
            }
        }

        public override void OnDestroy()
        {
            // The game-loaded unsubscription runs only when the game controller allows OnDestroy
            // work for this object, whereas the settings unsubscription always runs.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                GameManager.EventGameLoaded -= OnGameLoaded;
            }
            SettingsManager.ModifiedNonSerializedSettingsValue -= OnLanguageChanged;

            base.OnDestroy();

            // Listeners and collections are dropped after the base cleanup, with each collection
            // cleared before it is set to null.
            EventActiveTraitsChanged = null;
            TraitsById?.Clear();
            TraitsActivatedByBuilding?.Clear();
            ActivatedTraitsByType?.Clear();
            TraitsInstances?.Clear();
            TraitConditionsManager = null;
            TraitsHolder = null;

            TraitsById = null;
            TraitsActivatedByBuilding = null;
            ActivatedTraitsByType = null;
            TraitsInstances = null;
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);

            // The subscription is made inside a lock on the game manager object.
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        public void InvokeEventActiveTraitsChanged(PCTraitInstance traitInstance, bool active)
        {
            EventActiveTraitsChanged?.Invoke(traitInstance, active);
        }

        private void OnGameLoaded()
        {
            // Unsubscribes itself so the rebind runs once for each deserialization.
            GameManager.EventGameLoaded -= OnGameLoaded;
            RebindToSettingsManager();
        }

        public Dictionary<string, PCTrait> TraitsById = new Dictionary<string, PCTrait>();

        public Dictionary<string, List<PCTraitInstance>> TraitsActivatedByBuilding = new Dictionary<string, List<PCTraitInstance>>();
        
        public Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>> ActivatedTraitsByType = new Dictionary<PCDataTraitsTuple.EFunctionalType, List<PCTraitInstance>>();

        public List<PCTraitInstance> TraitsInstances = new List<PCTraitInstance>();
    }
}
