/*
 * A generic ScriptableObject that holds one shared labels object and one data object for each of
 * Night, Sunrise, Day and Sunset. GetSettingsPerDayPhase builds a phase-to-data dictionary once,
 * on first use, and OnValidate does the same in the editor. While it builds, each non-null data
 * object gets a back-reference to this asset. That lets the data reach the shared labels through
 * RelatedParameters, which is null until the dictionary has been built.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;

namespace PC
{
    [JsonIgnoreSerialization]
    public abstract class PCDayPhaseSettingsAbstract<TDayPhaseSettingsLabels, TDayPhaseSettingsData> : SerializedScriptableObject, IDayPhaseSettings
        where TDayPhaseSettingsLabels : DayPhaseSettingsLabels
        where TDayPhaseSettingsData : DayPhaseSettingsData
    {
        /// <summary>
        /// Not serialized, so it is null after every load until
        /// InitializeSettingsPerDayPhaseIfNecessary runs again.
        /// </summary>
        [NonSerialized] private Dictionary<EDayPhase, TDayPhaseSettingsData> _SettingsPerDayPhase;
        public DayPhaseSettingsLabels GetParameters()
        {
            return Parameters;
        }
        public IReadOnlyDictionary<EDayPhase, TDayPhaseSettingsData> GetSettingsPerDayPhase()
        {
            InitializeSettingsPerDayPhaseIfNecessary();
            return _SettingsPerDayPhase;
        }
        /// <summary>
        /// Created through Activator because the constraints lack new(); a type argument without a
        /// public parameterless constructor throws here when the asset is constructed.
        /// </summary>
        public TDayPhaseSettingsLabels Parameters = (TDayPhaseSettingsLabels)Activator.CreateInstance(typeof(TDayPhaseSettingsLabels));
        public TDayPhaseSettingsData Settings_Night = (TDayPhaseSettingsData)Activator.CreateInstance(typeof(TDayPhaseSettingsData));
        public TDayPhaseSettingsData Settings_Sunrise = (TDayPhaseSettingsData)Activator.CreateInstance(typeof(TDayPhaseSettingsData));
        public TDayPhaseSettingsData Settings_Day = (TDayPhaseSettingsData)Activator.CreateInstance(typeof(TDayPhaseSettingsData));
        public TDayPhaseSettingsData Settings_Sunset = (TDayPhaseSettingsData)Activator.CreateInstance(typeof(TDayPhaseSettingsData));

        public void InitializeSettingsPerDayPhaseIfNecessary()
        {
            // Built only once, and it holds the data object references, so assigning a new object
            // to a Settings_ field later does not reach the dictionary.
            if (_SettingsPerDayPhase != null)
                return;
            _SettingsPerDayPhase = new Dictionary<EDayPhase, TDayPhaseSettingsData>();
            // Every EDayPhase value is visited; a value outside the four handled cases makes
            // TryGetSettingsDataByPhase throw.
            foreach (var phase in EnumHelpers<EDayPhase>.GetValues())
            {
                // A null data field is still added as a null value, so readers of the dictionary
                // must handle null; only non-null data gets the back-reference.
                if (TryGetSettingsDataByPhase(phase, out var data))
                    data.SetRelatedSettings(this);
                _SettingsPerDayPhase.Add(phase, data);
            }
        }
        
        private void OnValidate()
        {
            InitializeSettingsPerDayPhaseIfNecessary();
        }

        public bool TryGetSettingsDataByPhase(EDayPhase phase, out TDayPhaseSettingsData data)
        {
            switch (phase)
            {
                case EDayPhase.Night: data = Settings_Night; break;
                case EDayPhase.Sunrise: data = Settings_Sunrise; break;
                case EDayPhase.Day: data = Settings_Day; break;
                case EDayPhase.Sunset: data = Settings_Sunset; break;
                default: throw new ArgumentOutOfRangeException(nameof(phase), phase, null);
            }

            // The out value is still assigned when the field is null; the result is just false.
            return data != default;
        }
    }

    [Serializable, JsonIgnoreSerialization]
    public abstract class DayPhaseSettingsLabels
    { }

    [Serializable, JsonIgnoreSerialization]
    public abstract class DayPhaseSettingsData
    {
        /// <summary>
        /// Set by SetRelatedSettings while the owning asset builds its phase dictionary.
        /// </summary>
        [SerializeField] private IDayPhaseSettings _RelatedSettings;
        /// <summary>
        /// Null-conditional, so this yields null before the owner has linked this data.
        /// </summary>
        protected DayPhaseSettingsLabels RelatedParameters => RelatedSettings?.GetParameters();
        public void SetRelatedSettings(IDayPhaseSettings relatedSettings)
        {
            _RelatedSettings = relatedSettings;
        }
        public IDayPhaseSettings RelatedSettings => _RelatedSettings;
    }
}
