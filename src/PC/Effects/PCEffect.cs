/*
 * Runs data-driven game effects. A PCEffectDescription parsed from a text line names an effect and
 * holds its string values. TryToExecute checks the value count against
 * RequiredNumberOfValues..MaxAllowedNumberOfValues before it dispatches to the abstract Execute or
 * to the overload that takes a target. Subclasses use the parsing helpers to turn values into
 * numbers and citizen counts. They use AddLog and AddStatusLog to create entries in the injected
 * events manager's state, which also collects the logs of the last choice's effects. ParseEffects
 * turns raw effect strings into descriptions and picks the conditional form for lines that start
 * with "where".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Effects
{

    /// <summary>
    /// Abstract base that each concrete effect asset derives from; subclasses fix Target, declare
    /// how many values they accept and implement Execute.
    /// </summary>
    public abstract class PCEffect : VMSerializableScriptableObject
    {
        /// <summary>
        /// Injected dependency that AddLog dereferences, so any effect that logs needs injection to
        /// have happened before it executes.
        /// </summary>
        [Inject] protected PCGameEventsManager RuntimeEventManager;
        
        [field: SerializeField] public string EffectId { get; private set; }
        
        public abstract PCCondition.ETarget Target { get; }

        /// <summary>
        /// The primary id lowercases EffectId and the secondary one keeps its case; for example,
        /// Target City with EffectId "UnlockUI" gives
        /// "EventsConditionsAndEffects/Effect_City_unlockui" and
        /// "EventsConditionsAndEffects/Effect_City_UnlockUI".
        /// </summary>
        protected virtual string LogId => $"EventsConditionsAndEffects/Effect_{Target}_{EffectId.ToLower()}";
        protected virtual string SecondaryLogId => $"EventsConditionsAndEffects/Effect_{Target}_{EffectId}";

        protected abstract int RequiredNumberOfValues { get; }
        /// <summary>
        /// By default the minimum and maximum are equal, so exactly RequiredNumberOfValues values
        /// are accepted; subclasses raise the maximum to allow optional trailing values.
        /// </summary>
        protected virtual int MaxAllowedNumberOfValues => RequiredNumberOfValues;

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionContext context);

        /// <summary>
        /// Both TryToExecute overloads skip Execute without throwing when the value count is wrong;
        /// the count check itself logs the error.
        /// </summary>
        public void TryToExecute(PCEffectDescription effectDescription, IConditionContext context)
        {
            if (IsCorrectNumberOfValues(effectDescription))
            {
                Execute(effectDescription, context);
            }
        }

        public void TryToExecute(PCEffectDescription effectDescription, IConditionContext context, VMSerializableScriptableObject target)
        {
            if (IsCorrectNumberOfValues(effectDescription))
            {
                Execute(effectDescription, context, target);
            }
        }

        /// <summary>
        /// Does nothing by default, so a per-target call from a conditional description has no
        /// effect unless a subclass overrides this overload.
        /// </summary>
        protected virtual void Execute(PCEffectDescription effectDescription, IConditionContext context, VMSerializableScriptableObject target)
        {
            
        }
        
        /// <summary>
        /// The log entry is always created in the events state; only appending it to
        /// LastChoiceEffectLogs depends on the EffectId check below.
        /// </summary>
        protected void AddLog(PCGameEventsLogEntry.ELogType logType, 
                               Dictionary<string, string> parameters = null)
        {
            PCGameEventsLogEntry newLog = RuntimeEventManager.GetState().CreateNewLog(LogId, SecondaryLogId, logType, parameters);
            // Achievements are marked as achievements, so that Effects/Outcomes of such a type are not added to the lists of Effects (describes Outcome)
            if (EffectId == "unlockachievement" || EffectId == "UnlockAchievement")
            {
                return;
            }
            RuntimeEventManager.GetState().LastChoiceEffectLogs.Add(newLog);
        }
        
        /// <summary>
        /// Zero is Neutral; otherwise the sign is compared with positiveValueIsGood, so for example
        /// -3 with positiveValueIsGood false gives (false == false), which is Positive.
        /// </summary>
        protected PCGameEventsLogEntry.ELogType GetEffectValueProfit(int effectValue, bool positiveValueIsGood = true)
        {
            if (effectValue == 0) return PCGameEventsLogEntry.ELogType.Neutral;
            
            return effectValue > 0 == positiveValueIsGood ? PCGameEventsLogEntry.ELogType.Positive : PCGameEventsLogEntry.ELogType.Negative;
        }
        
        /// <summary>
        /// On failure it logs a warning and returns false, and intValue is left at 0 by
        /// int.TryParse.
        /// </summary>
        protected bool TryParseToInt(string stringValue, out int intValue)
        {
            if (!int.TryParse(stringValue, out intValue))
            {
                Debug.LogWarning("PCEffect.TryParseToInt: cannot parse [" + stringValue + "] to int");
                return false;
            }

            return true;
        }
        
        protected bool TryParseToFloat(string stringValue, out float floatValue)
        {
            // Tries a dot decimal separator first; if that fails, it retries with a comma
            // separator and thousands allowed, and it warns even when the retry succeeds.
            var numberFormat = new NumberFormatInfo {NumberDecimalSeparator = "."};
            if (!float.TryParse(stringValue, NumberStyles.Float, numberFormat,
                out floatValue))
            {
                numberFormat.NumberDecimalSeparator = ",";
                if (!float.TryParse(stringValue, NumberStyles.Float | NumberStyles.AllowThousands, numberFormat,
                    out floatValue))
                {
                    Debug.LogWarning("PCEffect.TryParseToFloat: cannot parse [" + stringValue + "] to float");
                    return false;
                }
                else
                {
                    Debug.LogWarning("PCEffect.TryParseToFloat: [" + stringValue + "] Use dot instead of coma within float values");
                }
            }

            return true;
        }

        /// <summary>
        /// Treats the value as a fraction of citizensCount and truncates it: "0.3" with 10 citizens
        /// gives 3, and "0.01" with 10 gives 0, which is clamped up to 1; a parse failure returns
        /// 0.
        /// </summary>
        protected int GetNumberOfCitizensWithPercentageByDescription(string parameterDescription, int citizensCount)
        {
            int resultNumber = 0;
            if (TryParseToFloat(parameterDescription, out float percentage))
            {
                // using clamp here to avoid rare cases where (citizensCount * percentage) would produce negative or zero value
                resultNumber = Mathf.Clamp((int)(citizensCount * percentage), 1, citizensCount);
            }
            else
            {
                Debug.LogError("Could not parse value to float: " + parameterDescription);
            }

            return resultNumber;
        }
        
        /// <summary>
        /// Treats the value as an absolute count clamped to the range 1..citizensCount: "20" with 8
        /// citizens gives 8, and "0" gives 1; a parse failure returns 0.
        /// </summary>
        protected int GetNumberOfCitizensWithNumberByDescription(string intParameterDescription, int citizensCount)
        {
            int resultNumber = 0;
            if (int.TryParse(intParameterDescription, out int number))
            {
                resultNumber = Mathf.Clamp(number, 1, citizensCount);
                if (resultNumber < 1)
                {
                    Debug.LogError("Value zero or negative has no sense in this context. int: " + intParameterDescription);
                }
            }
            else
            {
                Debug.LogError("Could not parse value to int: " + intParameterDescription);
            }

            return resultNumber;
        }

        /// <summary>
        /// A null description or null value list fails the check; with a required count of 5 and a
        /// maximum of 7, counts of 4 or 8 are rejected and counts of 5 to 7 pass.
        /// </summary>
        private bool IsCorrectNumberOfValues(PCEffectDescription effectDescription)
        {
            bool result = effectDescription != null && 
                          effectDescription.Values != null &&
                          effectDescription.Values.Count >= RequiredNumberOfValues &&
                          effectDescription.Values.Count <= MaxAllowedNumberOfValues;
            if (!result)
            {
                Debug.LogError($"Number of values in effect: {EffectId} is wrong! Required number " +
                               $"is {RequiredNumberOfValues}. Check the effect in google sheet and make sure the values are written in correctly.");
            }
            
            return result;
        }

        /// <summary>
        /// Skips entries that are empty or only whitespace, and runs each remaining string through
        /// FixDataString with the parent before it builds a description.
        /// </summary>
        public static void ParseEffects(string[] effects, VMScriptableObject parent, out List<PCEffectDescription> effectDescriptions)
        {
            effectDescriptions = new List<PCEffectDescription>();
            foreach (var effectString in effects.Where(effect => !effect.Trim().IsNullOrEmpty()))
            {
                string fixedDataString = PCGameEventsManager.FixDataString(effectString, parent);

                // The "where" test is case-sensitive and runs on the original string, not on the
                // fixed one.
                PCEffectDescription effectDescription = effectString.StartsWith("where") ? new PCEffectConditionalDescription(fixedDataString) : new PCEffectDescription(fixedDataString);

                effectDescriptions.Add(effectDescription);
            }
        }
        
        /// <summary>
        /// If the status id is unknown, the log uses the raw id and the Neutral type; a known
        /// status uses its localized name and logs Negative for any problem tier other than None.
        /// </summary>
        protected void AddStatusLog(PCCitizenNeedsDataManager NeedsDataManager, PCCitizenTribe tribe, int affectedCitizens, string statusId)
        {
            var statusLogName = statusId;
            var logType = PCGameEventsLogEntry.ELogType.Neutral;
            if (NeedsDataManager.GetState().StatusesDataByID.TryGetValue(statusId, out var statusInstance))
            {
                statusLogName = statusInstance.LocalizedName;
                logType = statusInstance.ProblemTier == PCDataCitizenStatusesTuple.EProblemTier.None ? PCGameEventsLogEntry.ELogType.Neutral : PCGameEventsLogEntry.ELogType.Negative;
            }
            
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                ["Tribe"]            = tribe.GetName(),
                ["AffectedCitizens"] = affectedCitizens.ToString(),
                ["Status"]           = statusLogName,
            };
            AddLog(logType, parameters);
        }
    }
}
