/*
 * Translates localization term ids through I2 Localization, passing the user's gender and, when a
 * condition context is given, that context's parameters; afterwards any gender tags that name a
 * leader or actor of the context are renumbered and resolved with those characters' genders.
 */
using System;
using System.Text.RegularExpressions;
using I2.Loc;
using JetBrains.Annotations;
using PC.Conditions;
using UnityEngine;
using IXRANEX;

namespace PC.Extensions
{
    public static class LocalizationExtensionMethods
    {
        private const string LeaderPrefix = "Leader ";
        private const string ActorPrefix = "Actor ";

		private const string GenderParsePrefix = "{";
		private const string GenderParseSuffix = "#";

		/// <summary>
		/// Cached gender of the player; Unknown means it is read again from user prefs on the next
		/// translation.
		/// </summary>
		public static Gender UserGender = Gender.Unknown;

		/// <summary>
		/// Lazily matches from an opening brace up to the nearest hash, such as the "{Leader Boss#"
		/// part of a translated string.
		/// </summary>
		private static readonly Regex ContextGenderRegex = new Regex("\\{(.+?)\\#");

        public static void ResetUserGenderHash()
        {
	        UserGender = Gender.Unknown;
        }

        public static string GetTranslationFromId(this string id, System.Collections.Generic.Dictionary<string, string> parameters = null, bool allowToChooseRandomVariant = true, IConditionContext context = null)
        {
	        LocalizationManager.SetParameters(parameters);
			id = GetTranslation(id, allowToChooseRandomVariant, context);
			return id;
		}

        private static string GetTranslation(string id, bool allowToChooseRandomVariant, IConditionContext context = null)
        {
	        if (context != null)
		        LocalizationManager.SetParameters(PCLocalizationParametersHelper.ParametersForContext(context));

	        // A stored value of 0 selects Male and any other value selects Female.
	        if (UserGender == Gender.Unknown)
		        UserGender = VMUserPrefsManager.GetValue(PCUserPrefsKeys.UserSexKey) == 0 ? Gender.Male : Gender.Female;
	        
	        var result = LocalizationManager.GetTermTranslation(id,
		        true,
		        0,
		        true,
		        true,
		        null,
		        null,
		        true,
		        allowToChooseRandomVariant,
		        null,
		        UserGender);

	        if (result != null && context != null)
	        {
		        var list = new System.Collections.Generic.List<Gender>();
		        var matches = ContextGenderRegex.Matches(result);
		        var i = 1;
		        // Each tag naming a context key, such as "{Actor Hero#" with key Hero, is
		        // rewritten to "{1#", "{2#" and so on, and that character's gender is appended, so
		        // placeholder n maps to list index n-1.
		        foreach (Match match in matches)
		        {
			        var term = match.Value;
			        if (context is IConditionLeaderContext leaderContext)
				        foreach (var leaderContextKey in leaderContext.GetLeaderKeys())
					        if (term.Contains($"{LeaderPrefix}{leaderContextKey}"))
					        {
						        result = result.Replace(term, $"{GenderParsePrefix}{i}{GenderParseSuffix}");
						        i++;
						        list.Add(leaderContext.GetLeader(leaderContextKey).Actor.GetGender);
					        }

			        if (context is IConditionActorContext actorContext)
				        foreach (var actorContextKey in actorContext.GetActorKeys())
					        if (term.Contains($"{ActorPrefix}{actorContextKey}"))
					        {
						        result = result.Replace(term, $"{GenderParsePrefix}{i}{GenderParseSuffix}");
						        i++;
						        list.Add(actorContext.GetActor(actorContextKey).Actor.GetGender);
					        }
		        }

		        if (list.Count > 0)
			        LocalizationManager.ApplyGenders(ref result, list.ToArray(), Gender.Male);
	        }

	        return result;
        }
    }
}
