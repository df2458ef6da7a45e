/*
 * Keeps running tallies of how strongly each ideology combination is supported. The tallies come
 * from two sources: event choices the player picks, and established laws that back a combination.
 * Choice counts only grow through RecordChoiceSelection. Law counts are rebuilt from the law
 * manager's state whenever a law is established, suspended or retrieved. Initialize must run after
 * injection, because it subscribes to LawManager events and zeroes both tables. The query methods
 * add the two tables per combination and turn the sums into signed ratios against the overall
 * total, and these ratios also feed the telemetry sent for each recorded choice.
 */
using PC.Citizens;
using PC.Effects;
using PC.Laws;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.GameEvents
{
    public class PCChoicesStatisticsManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Used only when a choice is recorded, to send telemetry, and nothing is sent while its
        /// host reports not initialized.
        /// </summary>
        [Inject]
        public PCTelemetryManager TelemetryManager;
        [Inject]
        private PCLawManager LawManager;

        /// <summary>
        /// Accumulated count of picked choice suggestions per combination, reset only when
        /// Initialize calls InitDictionaries.
        /// </summary>
        [SerializeField]
        private Dictionary<EIdeologyCombinationType, int> _ChoiceCountVsIdeology = new Dictionary<EIdeologyCombinationType, int>();
        /// <summary>
        /// Count of established, unsuspended laws with positive backing per combination, rebuilt
        /// from scratch by RefreshLawSupport rather than incremented over time.
        /// </summary>
        [SerializeField]
        private Dictionary<EIdeologyCombinationType, int> _LawBakingVsIdeology = new Dictionary<EIdeologyCombinationType, int>();


        public void Initialize()
        {
            // Unsubscribing before subscribing keeps a single handler per event even if Initialize
            // runs more than once, and removing a handler that was never added has no effect.
            LawManager.GetState().EventLawEstablished -= new System.Action<PCLaw>(OnLawEstablished);
            LawManager.GetState().EventLawEstablished += new System.Action<PCLaw>(OnLawEstablished);
            LawManager.GetState().EventLawSuspension -= new System.Action<PCLaw, List<PCCitizenTribe>>(OnLawSuspension);
            LawManager.GetState().EventLawSuspension += new System.Action<PCLaw, List<PCCitizenTribe>>(OnLawSuspension);
            // Retrieval reuses the establishment handler because both handlers only trigger a full
            // recount of law support.
            LawManager.GetState().EventLawRetrieval -= new System.Action<PCLaw>(OnLawEstablished);
            LawManager.GetState().EventLawRetrieval += new System.Action<PCLaw>(OnLawEstablished);

            // Resets both tables to zero for every enum value, so a second Initialize discards
            // previously recorded choice counts.
            InitDictionaries();
        }

        private void InitDictionaries()
        {
            InitDictionary(_ChoiceCountVsIdeology);
            InitDictionary(_LawBakingVsIdeology);
        }

        private void InitDictionary(Dictionary<EIdeologyCombinationType, int> dict)
        {
            // Writes an explicit 0 for each enum value so later lookups and increments find the
            // key.
            foreach (EIdeologyCombinationType type in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
            {
                dict[type] = 0;
            }
        }

        public void RecordChoiceSelection(PCGameEventChoiceAsset eventChoice, PCGameEventInstance eventInstance)
        {
            // A choice with exactly one suggestion gets weight 2 per match, and any other
            // suggestion count gives weight 1; for example, two suggestions each add 1 to their
            // own combination.
            bool is2Sides = eventChoice.Data.ChoicesSuggestions.Length == 1;

            foreach (var suggestion in eventChoice.Data.ChoicesSuggestions)
            {
                foreach (EIdeologyCombinationType ideologyCombination in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
                {
                    // Matching is by prefix on the enum name, so a suggestion must begin with a
                    // combination's exact name such as "OldWorldLiberty", and a suggestion
                    // matching no name adds nothing.
                    if(suggestion.StartsWith(ideologyCombination.ToString()))
                    {
                        var amount = is2Sides ? 2 : 1;
                        
                        for (int i = 0; i < amount; i++)
                        {
                            RecordSuggestionIdeologyCombination(ideologyCombination);
                        }

                        // Telemetry is sent after the counts are updated, so the most-supported
                        // fields in the payload already include this choice; one event goes out
                        // per matching combination, with the weight as Change.
                        CallEventChoiceSelectionInTelemetry(eventChoice, eventInstance, ideologyCombination, amount);
                    }
                }
            }
        }

        /// <summary>
        /// Adds 1 to the entry, so repeated calls accumulate the count.
        /// </summary>
        public void RecordSuggestionIdeologyCombination(EIdeologyCombinationType ideologyCombination)
        {
            // On a missing key TryGetValue leaves count at 0, so the first call stores 1.
            _ChoiceCountVsIdeology.TryGetValue(ideologyCombination, out var count);
            _ChoiceCountVsIdeology[ideologyCombination] = count + 1;
        }

        private void OnLawEstablished(PCLaw law)
        {
            RefreshLawSupport();
        }

        private void OnLawSuspension(PCLaw law, List<PCCitizenTribe> tribes)
        {
            RefreshLawSupport();
        }

        /// <summary>
        /// Rebuilds law support from the current law state: the table is zeroed, then each
        /// established, unsuspended law adds 1 to every combination whose backing entry has a
        /// positive first value. For example, two active laws both backing NewWorldLiberty
        /// positively give it 2, while a suspended law contributes nothing.
        /// </summary>
        public void RefreshLawSupport()
        {
            InitDictionary(_LawBakingVsIdeology);
            foreach (var law in LawManager.GetState().LawsById.Values)
            {
                if (law.Established == true && law.IsSuspended == false)
                {
                    foreach (EIdeologyCombinationType ideologyCombination in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
                    {
                        if(law.BackingEffectByCombinationType.TryGetValue(ideologyCombination, out var backingValue))
                        {
                            // Zero or negative backing is not counted, so law counts never go
                            // below zero.
                            if(backingValue.Item1 > 0)
                                RecordLawIdeologyCombination(ideologyCombination);
                        }                        
                    }
                }
            }
        }

        public void RecordLawIdeologyCombination(EIdeologyCombinationType ideologyCombination)
        {
            if(_LawBakingVsIdeology.ContainsKey(ideologyCombination))
            {
                // A missing key starts at 1, the same result an increment from 0 would give.
                _LawBakingVsIdeology[ideologyCombination]++;
            }
            else
            {
                _LawBakingVsIdeology[ideologyCombination] = 1;
            }
        }

        /// <summary>
        /// Builds an anonymous object of signed support ratios for the four single ideologies and
        /// the four combinations, each computed by the ratio methods below from the current tables.
        /// </summary>
        public object PrepareIdeologySuggestionData()
        {
            return new
            {
                OldWorld = GetChoicesValueForIdeology(EIdeologyType.OldWorld),
                Liberty = GetChoicesValueForIdeology(EIdeologyType.Liberty),
                NewWorld = GetChoicesValueForIdeology(EIdeologyType.NewWorld),
                Autocracy = GetChoicesValueForIdeology(EIdeologyType.Autocracy),
                OldWorldAutocracy = GetChoicesValueForIdeologyCombination(EIdeologyCombinationType.OldWorldAutocracy),
                OldWorldLiberty = GetChoicesValueForIdeologyCombination(EIdeologyCombinationType.OldWorldLiberty),
                NewWorldAutocracy = GetChoicesValueForIdeologyCombination(EIdeologyCombinationType.NewWorldAutocracy),
                NewWorldLiberty = GetChoicesValueForIdeologyCombination(EIdeologyCombinationType.NewWorldLiberty)
            };
        }

        /// <summary>
        /// Total support for one combination is its choice count plus its law count, with a missing
        /// key counting as 0.
        /// </summary>
        public int GetSupportValue(EIdeologyCombinationType ideologyCombination)
        {
            _ChoiceCountVsIdeology.TryGetValue(ideologyCombination, out var choiceSupport);
            _LawBakingVsIdeology.TryGetValue(ideologyCombination, out var lawSupport);
            return choiceSupport + lawSupport;
        }

        /// <summary>
        /// Returns (support of the combination minus support of its Opposite) divided by the
        /// support of all combinations. For example, 6 for the combination, 2 for its opposite and
        /// 12 overall give (6 - 2) / 12 ≈ 0.33. The result is negative when the opposite leads and
        /// 0 when there is no support at all.
        /// </summary>
        public float GetChoicesValueForIdeologyCombination(EIdeologyCombinationType ideologyCombination)
        {
            var selectedValue = 0;
            var oppositeValue = 0;
            var oppositeIdeology = ideologyCombination.Opposite();
            var totalValue = 0;
            foreach (EIdeologyCombinationType ideology in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
            {
                var value = GetSupportValue(ideology);
                totalValue += value;
                if(ideologyCombination == ideology)
                {
                    selectedValue += value;
                }
                if(oppositeIdeology == ideology)
                {
                    oppositeValue += value;
                }
            }
            return CalculateValueByRatio(selectedValue - oppositeValue, totalValue);
        }

        /// <summary>
        /// Computes the same ratio for a single ideology, but a combination counts toward it when
        /// its enum name contains the ideology's name as text, so OldWorldAutocracy counts for both
        /// OldWorld and Autocracy. With OldWorldAutocracy 3, OldWorldLiberty 1 and a total of 8,
        /// OldWorld collects 4 and the result is (4 minus the opposite's share) / 8.
        /// </summary>
        public float GetChoicesValueForIdeology(EIdeologyType ideology)
        {
            var totalValue= 0;
            var selectedValue = 0;
            var oppositeValue = 0;
            var oppositeIdeology = ideology.Opposite();
            foreach (EIdeologyCombinationType ideologyCombination in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
            {
                var value = GetSupportValue(ideologyCombination);
                totalValue += value;
                if(ideologyCombination.ToString().Contains(ideology.ToString()))
                {
                    selectedValue += value;
                }
                if (ideologyCombination.ToString().Contains(oppositeIdeology.ToString()))
                {
                    oppositeValue += value;
                }
            }
            return CalculateValueByRatio(selectedValue - oppositeValue, totalValue);
        }

        /// <summary>
        /// Can return several combinations on a near tie, or none when no ratio reaches 0.01.
        /// </summary>
        public List<EIdeologyCombinationType> GetMostSupportedIdeologyCombination()
        {
            var list = new List<EIdeologyCombinationType>();
            foreach (EIdeologyCombinationType ideology in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
            {
                if(IsMostSupportedIdeologyCombination(ideology))
                {
                    list.Add(ideology);
                }
            }
            return list;
        }

        public List<EIdeologyType> GetMostSupportedIdeology()
        {
            var list = new List<EIdeologyType>();
            foreach (EIdeologyType ideology in System.Enum.GetValues(typeof(EIdeologyType)))
            {
                if (IsMostSupportedIdeology(ideology))
                {
                    list.Add(ideology);
                }
            }
            return list;
        }

        /// <summary>
        /// True when the combination's ratio is at least 0.01 and no other combination beats it by
        /// more than 0.01. Values within 0.01 of the leader also qualify, so 0.30 and 0.305 are
        /// both most supported. Each call recomputes every ratio from the tables.
        /// </summary>
        public bool IsMostSupportedIdeologyCombination(EIdeologyCombinationType ideologyCombination)
        {
            var value = GetChoicesValueForIdeologyCombination(ideologyCombination);
            if (value < 0.01)
            {
                return false;
            }
            foreach (EIdeologyCombinationType ideology in System.Enum.GetValues(typeof(EIdeologyCombinationType)))
            {
                if(ideology != ideologyCombination && value < GetChoicesValueForIdeologyCombination(ideology) - 0.01)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies the same test as for combinations to single ideologies, with the same 0.01 floor
        /// and tie tolerance.
        /// </summary>
        public bool IsMostSupportedIdeology(EIdeologyType ideology)
        {
            var value = GetChoicesValueForIdeology(ideology);
            if (value < 0.01)
            {
                return false;
            }
            foreach (EIdeologyType ideo in System.Enum.GetValues(typeof(EIdeologyType)))
            {
                if (ideo != ideology && value < GetChoicesValueForIdeology(ideo) - 0.01)
                {
                    return false;
                }
            }
            return true;
        }

        private float CalculateValueByRatio(int selectedValue, int totalValue)
        {
            // Returns 0 on a zero total instead of dividing by zero, and a zero numerator also
            // returns 0 directly.
            if (selectedValue == 0 || totalValue == 0)
            {
                return 0;
            }

            return (float)selectedValue / totalValue;
        }

        private void CallEventChoiceSelectionInTelemetry(PCGameEventChoiceAsset choice, PCGameEventInstance eventInstance,  EIdeologyCombinationType combinationType, int change)
        {
            // Without an initialized telemetry host the method returns before building the
            // payload, so no ratios are computed.
            if(!TelemetryManager.HostIsInitialized)
            {
                return;
            }

            object data = new
            {
                Daytime = TelemetryManager.Telemetry_Daytime,
                EventId = eventInstance.HubAsset.Data.ID,
                EventDetails = PCGameEventInstance.SettingsDetailsDescription(eventInstance.HubAsset.Data, null),
                ChoiceId = choice.Data.ID,
                IdeologyCombination = combinationType.ToString(),
                Change = change,
                MostSupportedIdeologyCombination = ConvertEnumListToString(GetMostSupportedIdeologyCombination()),
                MostSupportedIdeology = ConvertEnumListToString(GetMostSupportedIdeology()),
                Tick = TelemetryManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("event_choice_selection", data);
        }

        /// <summary>
        /// Joins the enum names with ", ", adding the separator only once result already holds
        /// text, so an empty list gives an empty string.
        /// </summary>
        public static string ConvertEnumListToString<T>(List<T> list) where T : System.Enum
        {
            var result = "";
            list.ForEach(c => 
            {
                if(!result.IsNullOrEmpty())
                {
                    result += ", ";
                }
                result += c;
            });
            return result;

        }
    }
}
