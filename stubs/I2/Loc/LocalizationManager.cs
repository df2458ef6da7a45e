// Stand-in for the game's I2 Localization LocalizationManager (I2.Loc): the current language, term lookup in the loaded sources, shared {[PARAM]} parameters, random term variants and gendered forms.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace I2.Loc
{
    /// <summary>
    /// Text markup that the stand-in understands:
    /// {[NAME]} is replaced by the parameter NAME;
    /// {#male|female} takes the form for the gender passed to GetTermTranslation (the reader's);
    /// {N#male|female} takes the form for the N-th gender (from 1) passed to ApplyGenders.
    /// A term "X" may have variants "X_VARIANT..." (picked at random when asked) and conditional
    /// variants "X_CONDITION...".
    /// </summary>
    public static class LocalizationManager
    {
        private const string ConditionSeparator = "_CONDITION";

        private static readonly Regex ParameterRegex = new Regex(@"\{\[(.+?)\]\}");
        private static readonly Regex ReaderGenderRegex = new Regex(@"\{#([^{}|]*)(?:\|([^{}]*))?\}");
        private static readonly Regex NumberedGenderRegex = new Regex(@"\{(\d+)#([^{}|]*)(?:\|([^{}]*))?\}");
        private static readonly Dictionary<string, string> PendingParameters = new Dictionary<string, string>();
        private static string CurrentLanguageName;
        private const string LanguagePrefsKey = "I2 Language";

        /// <summary>The loaded sources; a term is looked up in them in this order.</summary>
        public static List<LanguageSourceData> Sources { get; } = new List<LanguageSourceData>();

        /// <summary>
        /// Name of the language texts are given in; until one is set, the one chosen in an earlier run
        /// (kept in the preferences, as the library keeps it), else the first language of the
        /// sources. Setting a language that no source has is ignored.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                if (CurrentLanguageName == null)
                {
                    List<string> languages = GetAllLanguages();
                    string chosen = PlayerPrefs.GetString(LanguagePrefsKey);
                    return languages.Contains(chosen) ? chosen : languages.Count > 0 ? languages[0] : "";
                }
                return CurrentLanguageName;
            }
            set
            {
                if (GetAllLanguages().Contains(value))
                {
                    CurrentLanguageName = value;
                    PlayerPrefs.SetString(LanguagePrefsKey, value);
                    PlayerPrefs.Save();
                }
            }
        }

        public static string CurrentLanguageCode
        {
            get
            {
                string current = CurrentLanguage;
                foreach (LanguageSourceData source in Sources)
                {
                    foreach ((string Name, string Code) language in source.Languages)
                    {
                        if (language.Name == current)
                        {
                            return language.Code;
                        }
                    }
                }
                return "";
            }
        }

        public static List<string> GetAllLanguages(bool SkipDisabled = true)
        {
            List<string> names = new List<string>();
            foreach (LanguageSourceData source in Sources)
            {
                foreach ((string Name, string Code) language in source.Languages)
                {
                    if (!names.Contains(language.Name))
                    {
                        names.Add(language.Name);
                    }
                }
            }
            return names;
        }

        /// <summary>Language codes; without allowRegions "en-US" is given as "en".</summary>
        public static List<string> GetAllLanguagesCode(bool allowRegions = true, bool SkipDisabled = true)
        {
            List<string> codes = new List<string>();
            foreach (LanguageSourceData source in Sources)
            {
                foreach ((string Name, string Code) language in source.Languages)
                {
                    string code = language.Code;
                    if (!allowRegions && code.Contains("-"))
                    {
                        code = code.Substring(0, code.IndexOf('-'));
                    }
                    if (code.Length > 0 && !codes.Contains(code))
                    {
                        codes.Add(code);
                    }
                }
            }
            return codes;
        }

        /// <summary>Full names of the terms in the category ("Category/Key").</summary>
        public static List<string> GetTermsList(string Category = null)
        {
            string prefix = string.IsNullOrEmpty(Category) ? "" : Category + "/";
            List<string> terms = new List<string>();
            foreach (LanguageSourceData source in Sources)
            {
                foreach (string term in source.AllTermNames)
                {
                    if (term.StartsWith(prefix, StringComparison.Ordinal) && !terms.Contains(term))
                    {
                        terms.Add(term);
                    }
                }
            }
            return terms;
        }

        /// <summary>The term itself (when it exists) and every term named Term + "_VARIANT..." or Term + "_CONDITION...".</summary>
        public static List<string> GetAllVariantsOfTerm(string Term)
        {
            return FindVariants(Term, true);
        }

        /// <summary>
        /// Adds the parameters to the shared ones that the next translation with applyParameters
        /// fills in (and then forgets); null changes nothing.
        /// </summary>
        public static void SetParameters(Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> parameter in parameters)
            {
                PendingParameters[parameter.Key] = parameter.Value;
            }
        }

        /// <summary>The term's text in the current language, as stored (no parameters filled in).</summary>
        public static bool TryGetTranslation(string Term, out string Translation)
        {
            return TryGetText(Term, null, out Translation);
        }

        /// <summary>
        /// The term's text, or null when no source has the term. The right-to-left arguments
        /// change nothing (no right-to-left language is handled) and localParametersRoot is not
        /// read. With applyParameters the shared parameters, then localParameters, fill in the
        /// {[NAME]} places (with allowLocalizedParameters a value that is itself a term is
        /// translated) and the shared parameters are forgotten. With allowToChooseRandomVariant
        /// the text comes from the term or one of its "_VARIANT" terms at random. The {#male|female}
        /// forms follow gender.
        /// </summary>
        public static string GetTermTranslation(string Term, bool FixForRTL = true, int maxLineLengthForRTL = 0, bool ignoreRTLnumbers = true, bool applyParameters = false, GameObject localParametersRoot = null, string overrideLanguage = null, bool allowLocalizedParameters = true, bool allowToChooseRandomVariant = false, Dictionary<string, string> localParameters = null, Gender gender = Gender.Unknown)
        {
            Dictionary<string, string> parameters = null;
            if (applyParameters)
            {
                parameters = new Dictionary<string, string>(PendingParameters);
                PendingParameters.Clear();
                if (localParameters != null)
                {
                    foreach (KeyValuePair<string, string> parameter in localParameters)
                    {
                        parameters[parameter.Key] = parameter.Value;
                    }
                }
            }

            string term = Term;
            if (allowToChooseRandomVariant)
            {
                List<string> variants = FindVariants(Term, false);
                if (variants.Count > 1)
                {
                    term = variants[UnityEngine.Random.Range(0, variants.Count)];
                }
            }

            if (!TryGetText(term, overrideLanguage, out string text))
            {
                return null;
            }

            if (parameters != null && parameters.Count > 0)
            {
                text = ParameterRegex.Replace(text, match =>
                {
                    if (!parameters.TryGetValue(match.Groups[1].Value, out string value) || value == null)
                    {
                        return match.Value;
                    }
                    if (allowLocalizedParameters && TryGetText(value, overrideLanguage, out string translatedValue))
                    {
                        return translatedValue;
                    }
                    return value;
                });
            }

            return ReaderGenderRegex.Replace(text, match => PickForm(match.Groups[1].Value, match.Groups[2], gender));
        }

        /// <summary>
        /// Replaces each {N#male|female} with the form for genders[N-1]; a missing or Unknown
        /// gender counts as defaultGender.
        /// </summary>
        public static void ApplyGenders(ref string text, Gender[] genders, Gender defaultGender)
        {
            if (text == null)
            {
                return;
            }
            text = NumberedGenderRegex.Replace(text, match =>
            {
                int index = int.Parse(match.Groups[1].Value) - 1;
                Gender gender = genders != null && index >= 0 && index < genders.Length ? genders[index] : defaultGender;
                if (gender == Gender.Unknown)
                {
                    gender = defaultGender;
                }
                return PickForm(match.Groups[2].Value, match.Groups[3], gender);
            });
        }

        private static string PickForm(string maleForm, Group femaleForm, Gender gender)
        {
            return gender == Gender.Female && femaleForm.Success ? femaleForm.Value : maleForm;
        }

        private static bool TryGetText(string term, string language, out string text)
        {
            foreach (LanguageSourceData source in Sources)
            {
                if (source.TryGetText(term, language ?? CurrentLanguage, out text))
                {
                    return true;
                }
            }
            text = null;
            return false;
        }

        private static List<string> FindVariants(string term, bool withConditional)
        {
            List<string> variants = new List<string>();
            if (string.IsNullOrEmpty(term))
            {
                return variants;
            }
            foreach (LanguageSourceData source in Sources)
            {
                if (source.ContainsTerm(term) && !variants.Contains(term))
                {
                    variants.Add(term);
                }
                foreach (string name in source.GetVariants(term))
                {
                    if (!variants.Contains(name) && (withConditional || name.IndexOf(ConditionSeparator, StringComparison.Ordinal) < 0))
                    {
                        variants.Add(name);
                    }
                }
            }
            return variants;
        }
    }
}
