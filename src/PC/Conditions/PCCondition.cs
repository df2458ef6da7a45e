/*
 * Defines the shared base for conditions: serializable assets whose subclasses check a parsed
 * condition description against a context, plus the parsing, comparison and logging helpers they
 * share. SetupConditionalDescription splits a condition string into a type word, values before the
 * operator, an operator and values after it. TryToCheckCondition first validates the value counts
 * each subclass declares and only then calls the subclass's CheckCondition. Fulfilling and
 * unfulfilling both go through one protected overload; unfulfilling passes the opposite operator
 * from EOperatorMethods. Log texts are built through the injected events manager, with subclasses
 * adding their parameters first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Zenject;
// Projekt
using PC.Actors;
using PC.Citizens;
using PC.Effects;
using PC.GameEvents;
using PC.Quests;
using PC.Traits;
using IXRANEX;

namespace PC.Conditions
{
	internal static class EOperatorMethods
	{
		/// <summary>
		/// Returns the operator whose result is the logical negation, so TryUnfullfillCondition
		/// aims for the exact complement; for example, Lesser becomes GreaterOrEqual rather than
		/// Greater. Undefined and any unlisted value fall to the default branch, which logs a
		/// warning and yields Unequal.
		/// </summary>
		public static PCCondition.EOperator Opposite(this PCCondition.EOperator operatorType)
		{
			switch (operatorType)
			{
				case PCCondition.EOperator.Equal:
					return PCCondition.EOperator.Unequal;

				case PCCondition.EOperator.Unequal:
					return PCCondition.EOperator.Equal;

				case PCCondition.EOperator.Lesser:
					return PCCondition.EOperator.GreaterOrEqual;

				case PCCondition.EOperator.LesserOrEqual:
					return PCCondition.EOperator.Greater;

				case PCCondition.EOperator.Greater:
					return PCCondition.EOperator.LesserOrEqual;

				case PCCondition.EOperator.GreaterOrEqual:
					return PCCondition.EOperator.Lesser;

				default:
					Debug.LogWarning($"missing implementation of Opposite for EOperator [{operatorType}]");
					return PCCondition.EOperator.Unequal;
			}
		}
	}

	public abstract class PCCondition : VMSerializableScriptableObject
	{
		public const string OperatorSymbols = "!<>=";
		
		public enum ETarget
		{
			None,
			City,
			Tribe,
			RandomTribe,
			Citizen,
			Leader,
			Quest,
			Cluster,
			Scavenger,
			Location,
			Actor
		}

		public enum EOperator
		{
			Undefined,
			Equal,
			Unequal,
			Lesser,
			LesserOrEqual,
			Greater,
			GreaterOrEqual
		}
		
		public enum ConditionAutofillModeType {
			Allowed,
			NotAllowed,
			Indefinite,
			Partial
		}

		// Ikona signalizujici tap k cemu se ukol vaze
		[field: SerializeField] public Sprite Icon { get; private set; }
		public abstract ETarget Target { get; }
		[field: SerializeField] public string ConditionType { get; private set; }
		// Injected
		[Inject] protected PCQuestManager QuestManager;
		[Inject] protected GameEvents.PCGameEventsManager EventsManager;

		// Operator slouzi pri ptani se na podminku resp. zda-li je jeji futlfill potreba
		private const string OperatorsPattern = @"<=|>=|!=|==|=|<|>";
		/// <summary>
		/// Both "=" and "==" map to Equal, so either spelling parses the same.
		/// </summary>
		private static readonly Dictionary<string, EOperator> OperatorByString = new() {{"=", EOperator.Equal}, {"==", EOperator.Equal}, {"!=", EOperator.Unequal}, {"<", EOperator.Lesser}, {"<=", EOperator.LesserOrEqual}, {">", EOperator.Greater}, {">=", EOperator.GreaterOrEqual}};
		protected abstract int RequiredNumberOfValuesBeforeOperator { get; }
		/// <summary>
		/// By default exactly the required number of values is allowed; an override raises the
		/// upper bound so that optional trailing values are accepted.
		/// </summary>
		protected virtual int MaxAllowedNumberOfValuesBeforeOperator { get => RequiredNumberOfValuesBeforeOperator; }
		protected abstract int RequiredNumberOfValuesAfterOperator { get; }
		
		// Metoda vyhodnocuje danou podminku v konkretnim contextu
		protected abstract bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context);

		protected virtual ExtraContextType ExtraContextType { get => ExtraContextType.None; }
		
		public virtual ConditionAutofillModeType AutofillMode => ConditionAutofillModeType.NotAllowed;

		// Zafullfilluje condition podle jejich sablon - je natvrdo v kodu
		// Zafullfilluje podminku tak, aby byla splnena
		public bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context)
		{
			return TryFullfillCondition(conditionDescription, context, conditionDescription.Operator);
		}

		// Zafullfilluje podmínku tak, aby nebyla splněna
		public bool TryUnfullfillCondition(PCConditionDescription conditionDescription, IConditionContext context)
		{
			return TryFullfillCondition(conditionDescription, context, conditionDescription.Operator.Opposite());
		}
		
		/// <summary>
		/// The base version changes nothing and reports false; subclasses override it to alter
		/// state so the condition holds for the given operator.
		/// </summary>
		protected virtual bool TryFullfillCondition(PCConditionDescription conditionDescription, IConditionContext context, EOperator eoperator)
		{
			return false;
		}

		// Slouzi k vyhodnoceni podminek v contextu - condition description urcuje zda ano ci ne
		public virtual bool TryToCheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
		{
			// The count check runs first and short-circuits, so CheckCondition implementations can
			// index ValuesBeforeOperator and ValuesAfterOperator without their own bounds checks.
			return IsCorrectNumberOfValues(conditionDescription) && CheckCondition(conditionDescription, context);
		}

		/// <summary>
		/// Accepts a description only when the before-operator count lies between the required and
		/// maximum counts and the after-operator count matches exactly. When no after values are
		/// required, any after array passes, even a null one. A null description always fails and
		/// logs. For example, with 1 required on each side, ["Sick"] before and ["20"] after
		/// passes, while ["20","30"] after fails.
		/// </summary>
		protected bool IsCorrectNumberOfValues(IConditionalDescription conditionalDescription)
		{
			// Pokud neni ocekavano nic za operatorem -> pocet je 0
			bool rightCountOfAfterOperator = RequiredNumberOfValuesAfterOperator == 0;

			if (!rightCountOfAfterOperator)
			{
				// Pokud je ocekavano nastaveni zadne/konkretni hodnoty -> check
				rightCountOfAfterOperator = conditionalDescription != null && conditionalDescription.ValuesAfterOperator != null && conditionalDescription.ValuesAfterOperator.Length == RequiredNumberOfValuesAfterOperator;
			}

			bool isCorrectNumberOfValues = conditionalDescription != null && conditionalDescription.ValuesBeforeOperator != null && conditionalDescription.ValuesBeforeOperator.Length >= RequiredNumberOfValuesBeforeOperator && conditionalDescription.ValuesBeforeOperator.Length <= MaxAllowedNumberOfValuesBeforeOperator && rightCountOfAfterOperator;
			if (!isCorrectNumberOfValues)
			{
				Debug.LogError($"Number of values in condition: {ConditionType} is wrong! Max required number is {MaxAllowedNumberOfValuesBeforeOperator} before operator and {RequiredNumberOfValuesAfterOperator} after operator. Check the condition in google sheet and make sure the values are written in correctly. " + 
				               " ValuesBeforeOperator: " + (conditionalDescription?.ValuesBeforeOperator != null ? string.Join(" ", conditionalDescription.ValuesBeforeOperator) : "") +
				               " ValuesAfterOperator: " + (conditionalDescription?.ValuesAfterOperator != null ? string.Join(" ", conditionalDescription.ValuesAfterOperator) : ""));
			}

			return isCorrectNumberOfValues;
		}

		/// <summary>
		/// Case-insensitive enum name parse, so "tribe" and "Tribe" both give ETarget.Tribe;
		/// Enum.TryParse also accepts numeric strings.
		/// </summary>
		public static bool TryParseTarget(string conditionString, out ETarget target)
		{
			return Enum.TryParse(conditionString, true, out target);
		}

		private static EOperator ParseOperator(string operatorString)
		{	
			// An empty or unknown string gives Undefined. This includes the empty match value when
			// the condition has no operator.
			if (!OperatorByString.TryGetValue(operatorString, out var value))
			{
				return EOperator.Undefined;
			}	
			
			return value;
		}
		
		public static string ToString(EOperator eoperator) 
		{
			// Returns the first key mapped to the operator, or null when no key maps to it, as for
			// Undefined.
			return OperatorByString.FirstOrDefault(x => x.Value == eoperator).Key;
		}
		
		public static bool CompareValues(bool value1, string value2)
		{
			// Only "true" in any letter case counts as true; every other string, null included,
			// compares as false.
			return value1 == string.Equals(value2, "true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Equality uses Mathf.Approximately, so tiny float rounding differences don't break Equal,
		/// and the "or equal" cases accept near-equal values. Undefined returns false.
		/// </summary>
		protected static bool CompareValues(float val1, float val2, EOperator operatorType)
		{
			switch (operatorType)
			{
				case EOperator.Equal:
					return UnityEngine.Mathf.Approximately(val1, val2);

				case EOperator.Unequal:
					return UnityEngine.Mathf.Approximately(val1, val2) == false;

				case EOperator.Lesser:
					return val1 < val2;

				case EOperator.LesserOrEqual:
					return val1 < val2 || UnityEngine.Mathf.Approximately(val1, val2);

				case EOperator.Greater:
					return val1 > val2;

				case EOperator.GreaterOrEqual:
					return val1 > val2 || UnityEngine.Mathf.Approximately(val1, val2);
			}

			return false;
		}

		/// <summary>
		/// Undefined or any unlisted operator returns false.
		/// </summary>
		protected static bool CompareValues(int val1, int val2, EOperator operatorType)
		{
			switch (operatorType)
			{
				case EOperator.Equal:
					return val1 == val2;

				case EOperator.Unequal:
					return val1 == val2 == false;

				case EOperator.Lesser:
					return val1 < val2;

				case EOperator.LesserOrEqual:
					return val1 <= val2;

				case EOperator.Greater:
					return val1 > val2;

				case EOperator.GreaterOrEqual:
					return val1 >= val2;
			}

			return false;
		}

		/// <summary>
		/// Gives the signed amount by which val1 must change for the comparison to hold. The
		/// ordering operators give 0 when it already holds. For example, GreaterOrEqual with 3 and
		/// 5 gives 2, and Greater gives 3; Lesser with 5 and 3 gives -3, moving 5 to 2. Equal
		/// returns the raw difference, which can be negative, and Unequal returns 1 only when the
		/// values are equal.
		/// </summary>
		protected static int MissingQuantity(int val1, int val2, EOperator operatorType)
		{
			switch (operatorType)
			{
				case EOperator.Equal:
					return val2 - val1;

				case EOperator.Unequal:
					return (val1 != val2) ? 0 : 1;

				case EOperator.Lesser:
					return Math.Min(0, val2 - val1 - 1);

				case EOperator.LesserOrEqual:
					return Math.Min(0, val2 - val1);

				case EOperator.Greater:
					return Math.Max(0, val2 - val1 + 1);

				case EOperator.GreaterOrEqual:
					return Math.Max(0, val2 - val1);
			}

			return 0;
		}

		/// <summary>
		/// A ratio is computed only for Greater and GreaterOrEqual with a positive val2, rounded to
		/// one decimal: 75 against 50 gives Round(15) * 0.1 = 1.5. All other operators, and a zero
		/// or negative val2, give 1.
		/// </summary>
		protected static float Quotient(float val1, float val2, EOperator operatorType)  // jak velky je rozdil mezi value1 a value2
		{
			switch (operatorType)
			{
				case EOperator.Greater:
				case EOperator.GreaterOrEqual:
					if (val2 > 0) return UnityEngine.Mathf.Round(val1 / val2 * 10) * 0.1f;
					break;
			}

			return 1.0f;
		}

		/// <summary>
		/// Parses, for example, "Happiness 3 &gt;= 50". The regex finds "&gt;=", and the split
		/// yields "Happiness 3 " and " 50". The first word "Happiness" becomes the type, ["3"] the
		/// values before and ["50"] the values after; empty pieces from repeated spaces are
		/// dropped. Without an operator, the whole string is the before part and the operator is
		/// Undefined.
		/// </summary>
		public static void SetupConditionalDescription(string conditionString, IConditionalDescription conditionalDescription)
		{
			var regex = new Regex(OperatorsPattern);
			var m = regex.Match(conditionString);

			conditionalDescription.SetOperator(ParseOperator(m.Value));

			// Splitting on the matched text splits at every occurrence, so a string that repeats
			// the operator yields more than two parts.
			string[] conditionSplit = m.Success ? conditionString.Split(new[] { m.Value }, StringSplitOptions.None) : new[] { conditionString };
			string[] conditionSplitBeforeOperator = conditionSplit[0].Split(' ');

			conditionalDescription.SetConditionType(conditionSplitBeforeOperator[0]);
			conditionalDescription.SetValuesBeforeOperator(conditionSplitBeforeOperator.Skip(1).Where(s => !s.IsNullOrEmpty()).ToArray()); // for skip 1

			// After-operator values are set only when there are exactly two parts. With no
			// operator or a repeated one, the description keeps whatever after values it already
			// held.
			if (conditionSplit.Length == 2)
			{
				conditionalDescription.SetValuesAfterOperator(conditionSplit[1].Split(' ').Where(s => !s.IsNullOrEmpty()).ToArray());
			}
		}

		// zpracuj den PCDataGenericDayPhase.ESubType na string a zpet
		protected bool TryParseToDayPhase(string stringValue, out string phaseId)
		{
			// Only the three exact, case-sensitive phase ids are accepted; anything else yields an
			// empty id and false.
			if (stringValue != "Phase_Work" && stringValue != "Phase_Leisure" && stringValue != "Phase_Rest")
			{
				phaseId = "";
				return false;
			}
			
			phaseId = stringValue;
			return true;
		}
		
		/// <summary>
		/// Tries a dot decimal separator first. If that fails, it retries with a comma separator
		/// plus thousands grouping; a success there is accepted but logs an error asking for a dot.
		/// If both attempts fail, it logs and returns false.
		/// </summary>
		public static bool TryParseToFloat(string stringValue, out float floatValue)
		{
			bool canParseToFloat = false;

			System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
			provider.NumberDecimalSeparator = ".";
			
			if (float.TryParse(stringValue, System.Globalization.NumberStyles.Float, provider, out floatValue))
			{
				canParseToFloat = true;
			}
			else
			{
				provider.NumberDecimalSeparator = ",";
				if (float.TryParse(stringValue, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, provider, out floatValue))
				{
					Debug.LogError($"PCEffect.TryParseToFloat: [{stringValue}] Use dot instead of coma within float values");
					canParseToFloat = true;
				}
			}

			if (!canParseToFloat)
			{
				Debug.LogError($"PCCondition.TryParseToFloat: cannot parse [{stringValue}] to float");
				return false;
			}

			return canParseToFloat;
		}
		
		protected bool TryParseToInt(string stringValue, out int intValue)
		{
			// On failure, intValue is 0 and an error is logged.
			if (!int.TryParse(stringValue, out intValue))
			{
				Debug.LogError($"PCCondition.TryParseToInt: cannot parse [{stringValue}] to int");
				return false;
			}

			return true;
		}

		protected bool TryParseToSex(string stringValue, out PCDataActorsTuple.ESex sex)
		{
			// This Enum.TryParse overload is case-sensitive and also accepts numeric strings.
			if (!Enum.TryParse(stringValue, out sex))
			{
				Debug.LogError($"PCCondition.TryParseToSex: cannot parse [{stringValue}] to ESex");
				return false;
			}

			return true;
		}

		public string GetLog(PCConditionDescription conditionDescription, IConditionContext context)
		{
			// Builds a neutral log entry from this condition's log id and parameters and returns
			// only its Header text.
			return EventsManager.GetState().CreateNewLog(GetLogId(conditionDescription), "", PCGameEventsLogEntry.ELogType.Neutral, UpdateLogParameters(conditionDescription, context)).Header;
		}

		/// <summary>
		/// Subclass parameters are gathered first. "Operator" is then added with Dictionary.Add,
		/// which throws if a subclass already set that key. "Value" defaults to the first
		/// after-operator value only when the subclass didn't provide one.
		/// </summary>
		public Dictionary<string, string> UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			
			UpdateLogParameters(conditionDescription, context, parameters);
			
			parameters.Add("Operator", GetOperatorLog(conditionDescription));
			if (conditionDescription.ValuesAfterOperator.Length != 0)
			{					
				if (!parameters.ContainsKey("Value"))
				{
					parameters.Add("Value", conditionDescription.ValuesAfterOperator[0]); // defaultní acceptor
				}
			}
			
			return parameters;
		}

		protected virtual string GetLogId(PCConditionDescription conditionDescription)
		{
			// For example, target Tribe with type "Happiness" gives
			// ".../Condition_Tribe_happiness".
			return $"EventsConditionsAndEffects/Condition_{Target}_{ConditionType.ToLower()}";
		}

		private string GetOperatorLog(PCConditionDescription conditionDescription)
		{
			return EventsManager.GetState().CreateNewLog(GetOperatorLogId(conditionDescription), "", PCGameEventsLogEntry.ELogType.Neutral, null).Header;
		}
		
		private string GetOperatorLogId(PCConditionDescription conditionDescription)
		{
			// Uses the enum name, for example Operator_GreaterOrEqual.
			return $"EventsConditionsAndEffects/Operator_{conditionDescription.Operator}";
		}

		public virtual void UpdateLogParameters(PCConditionDescription conditionDescription, IConditionContext context, Dictionary<string, string> parameters)
		{}
		
		public bool AdditionalIdExist(ETarget target)
		{
			// True only for the matching pairs Tribe with Tribe and Leader with Leader.
			return (ExtraContextType == ExtraContextType.Tribe && target == ETarget.Tribe) || (ExtraContextType == ExtraContextType.Leader && target == ETarget.Leader);
		}

		// Vrací ID další potřebné entity v kontextu, např. pro Tribe je to ID triby
		public virtual bool TryGetAdditionalId(IConditionalDescription conditionDescription, ETarget target, out int id)
		{
			id = -1;
		
			if (conditionDescription.ValuesBeforeOperator.Length < 2)
			{
				Debug.LogWarning("PCCondition.TryGetAdditionalId: condition value doesn't exist");
				return false;
			}

			// Je extra kontext?
			if (ExtraContextType == ExtraContextType.Tribe)
			{
				if (target == ETarget.Tribe)
				{
					if (int.TryParse(conditionDescription.ValuesBeforeOperator[1], out id)) return true;
				}
				Debug.LogWarning($"PCCondition.TryGetAdditionalId: cannot parse [{conditionDescription.ValuesBeforeOperator[1]}] to int");
			}
	
			if (ExtraContextType == ExtraContextType.Leader)
			{
				if (target == ETarget.Leader)
				{
					if (int.TryParse(conditionDescription.ValuesBeforeOperator[1], out id)) return true;
				}
				Debug.LogWarning($"PCCondition.TryGetAdditionalId: cannot parse [{conditionDescription.ValuesBeforeOperator[1]}] to int");
			}

			return false;
		}

		public virtual (string, int) GetResourceCost(PCConditionDescription conditionDescription, IConditionContext context)
		{
			return (default, default);
		}

		public virtual int GetInfluenceCost(PCConditionDescription conditionDescription, IConditionContext context)
		{
			return default;
		}

		// vraci objekty citizeny pro filtraci effectu uvitane vuci PCEffectConditional
		public virtual List<VMSerializableScriptableObject> GetFulfillingTargets(PCEffectConditionalDescription effectConditionalDescription, IConditionContext context)
		{
			return new List<VMSerializableScriptableObject>();
		}

		/// <summary>
		/// Returns without change when the context isn't a quest context, the description is null
		/// or no quest is found. Otherwise it registers or unregisters the target as a marker
		/// location for that quest.
		/// </summary>
		protected static void RefreshQuestLocation(bool unregister, PCQuestManager questManager, PCConditionDescription conditionDescription, IConditionContext context, object target, PCQuestsLocationController.MarkerType markerType)
		{			
			var questContext = context as IConditionQuestContext;
			if (questContext == null) return;
			if (conditionDescription == null) return;

			PCQuest quest = questContext.GetQuest();
			if (quest == null) return;
			
			if(unregister) 
				questManager.GetState().LocationController.UnregisterLocation(quest, conditionDescription, target);
			else
				questManager.GetState().LocationController.RegisterLocation(quest, conditionDescription, markerType, target);
		}

		/// <summary>
		/// Acts only when the condition passed, the context is a trait instance and this
		/// description is that trait's quotient condition. The quotient target is the trait's tribe
		/// 0, or its cluster 0 when no tribe is set. An explicit operator wins over the
		/// description's unless it is Undefined.
		/// </summary>
		protected static void RefreshTraitQuotient(bool conditionResult, float val1, float val2, PCConditionDescription conditionDescription, IConditionContext context, EOperator eoperator = EOperator.Undefined)
		{
			if (!conditionResult || !(context is PCTraitInstance traitInstance)) return;
			PCConditionDescription quotientCondition = traitInstance.QuotientCondition;
			if (quotientCondition == null || conditionDescription != quotientCondition) return;

			ITraitConditionTarget conditionTarget;
			ITraitConditionTarget activeTribe = traitInstance.GetTribe(0);
			conditionTarget = activeTribe ?? (ITraitConditionTarget)traitInstance.GetCluster(0);

			traitInstance.TryUpdateQuotients(conditionTarget, Quotient(val1, val2, eoperator != EOperator.Undefined ? eoperator : conditionDescription.Operator));
		}
		
		/// <summary>
		/// Logs an error naming the context when the cast fails, so callers can simply return
		/// false.
		/// </summary>
		protected bool TryCastToTribeContext(IConditionContext context, out IConditionTribeContext tribeContext)
		{
			tribeContext = context as IConditionTribeContext;
			if (tribeContext == null)
			{
				Debug.LogError($"{nameof(PCConditionTribe)}.{nameof(TryCastToTribeContext)}: tribeContext is null - cast from {context}");
				return false;
			}

			return true;
		}
		
		/// <summary>
		/// Default progress is binary: 1 when the condition holds, 0 otherwise. It skips the count
		/// check that TryToCheckCondition performs.
		/// </summary>
		public virtual int GetConditionCurrentValue(PCConditionDescription conditionDescription, IConditionContext context)
		{
			if (!CheckCondition(conditionDescription, context))
			{
				return 0;
			}
			return 1;
		}
		
		public virtual int GetConditionRequiredValue(PCConditionDescription conditionDescription, IConditionContext context)
		{
			// A failed parse leaves 0, so a non-numeric required value reads as 0.
			int.TryParse(conditionDescription.ValuesAfterOperator[0], out int requiredValue);
			return requiredValue;
		}

		public virtual Sprite GetConditionIcon(PCConditionDescription conditionDescription)
		{
			return null;
		}
	}
}
