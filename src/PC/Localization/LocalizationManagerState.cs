using System;
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using PC.Extensions;

namespace PC.Localization
{
    /// <summary>
    /// Rotates through the variants of a term ("X", "X_VARIANT...") so that each one is shown once
    /// before any repeats. Suffixes narrow the variants to the ones whose name contains one of them.
    /// </summary>
    public class LocalizationManagerState
    {
        private const string ConditionSeparator = "_CONDITION";

        /// <summary>
        /// Variants not yet shown, per id and suffix set.
        /// </summary>
        private Dictionary<string, List<string>> LeftTerms = new Dictionary<string, List<string>>();

        /// <summary>
        /// Returns the id itself when it is null or empty, and a plain translation of the id when
        /// it has no variants. Without a variant matching the suffixes, every variant takes part.
        /// </summary>
        public string NextTranslationFromId(string id, List<string> suffixes = null, Dictionary<string, string> parameters = null)
        {
            if (string.IsNullOrEmpty(id))
            {
                return id;
            }

            var rotationKey = suffixes == null || suffixes.Count == 0 ? id : id + "|" + string.Join("|", suffixes);
            if (!LeftTerms.TryGetValue(rotationKey, out var left) || left.Count == 0)
            {
                left = findVariants(id, suffixes);
                LeftTerms[rotationKey] = left;
            }

            if (left.Count == 0)
            {
                return id.GetTranslationFromId(parameters);
            }

            var term = left[0];
            left.RemoveAt(0);
            return term.GetTranslationFromId(parameters, false);
        }

        private List<string> findVariants(string id, List<string> suffixes)
        {
            var variants = LocalizationManager.GetAllVariantsOfTerm(id)
                .Where(term => term.IndexOf(ConditionSeparator, StringComparison.Ordinal) < 0)
                .ToList();

            if (suffixes != null && suffixes.Count > 0)
            {
                var withSuffix = variants
                    .Where(term => suffixes.Any(suffix => term.IndexOf(suffix, StringComparison.Ordinal) >= 0))
                    .ToList();
                if (withSuffix.Count > 0)
                {
                    variants = withSuffix;
                }
            }

            return variants.OrderBy(term => UnityEngine.Random.value).ToList();
        }
    }
}
