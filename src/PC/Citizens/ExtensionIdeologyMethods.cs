/*
 * Extension methods on the ideology enums. They turn an ideology, or a two-axis combination of
 * ideologies, into its opposite. They also map each of the four combinations to its localization
 * key for a description or a name, and a flag picks the radical variant of the name. Each mapping
 * is a separate switch or if-chain with no shared state, so call order does not matter.
 */
namespace PC.Citizens
{
    public static class ExtensionIdeologyMethods
    {
        public static EIdeologyCombinationType Opposite(this EIdeologyCombinationType input)
        {
            switch (input)
            {
                // Both axes flip at once: OldWorldAutocracy maps to NewWorldLiberty, so applying
                // Opposite twice gives back the input.
                case EIdeologyCombinationType.OldWorldAutocracy: return EIdeologyCombinationType.NewWorldLiberty;
                case EIdeologyCombinationType.NewWorldLiberty: return EIdeologyCombinationType.OldWorldAutocracy;
                case EIdeologyCombinationType.OldWorldLiberty: return EIdeologyCombinationType.NewWorldAutocracy;
                case EIdeologyCombinationType.NewWorldAutocracy: return EIdeologyCombinationType.OldWorldLiberty;
                // Any value outside the four named combinations comes back unchanged, so it counts
                // as its own opposite.
                default: return input;
            }
        }

        public static EIdeologyType Opposite(this EIdeologyType input)
        {
            switch (input)
            {
                // Single-axis values swap only within their own axis: OldWorld pairs with
                // NewWorld, and Liberty with Autocracy.
                case EIdeologyType.OldWorld: return EIdeologyType.NewWorld;
                case EIdeologyType.NewWorld: return EIdeologyType.OldWorld;
                case EIdeologyType.Liberty: return EIdeologyType.Autocracy;
                case EIdeologyType.Autocracy: return EIdeologyType.Liberty;
                default: return input;
            }
        }

        public static string GetIdeologiesCombinedDescriptionKey(this EIdeologyCombinationType ideologyCombination)
        {
            if (ideologyCombination == EIdeologyCombinationType.NewWorldAutocracy)
                return LocalizationStaticKeys.IDEOLOGIES_NewWorldAutocracy_Description;
            if (ideologyCombination == EIdeologyCombinationType.OldWorldAutocracy)
                return LocalizationStaticKeys.IDEOLOGIES_OldWorldAutocracy_Description;
            if (ideologyCombination == EIdeologyCombinationType.NewWorldLiberty)
                return LocalizationStaticKeys.IDEOLOGIES_NewWorldLiberty_Description;
            if (ideologyCombination == EIdeologyCombinationType.OldWorldLiberty)
                return LocalizationStaticKeys.IDEOLOGIES_OldWorldLiberty_Description;
            
            // Any other combination yields an empty string, so callers get no key for values
            // outside the four combinations.
            return "";
        }
        
        public static string GetIdeologiesCombinedNameKey(this EIdeologyCombinationType ideologyCombination, bool isRadical)
        {
            // isRadical picks the radical name key for the same combination; for example,
            // NewWorldAutocracy with isRadical true gives
            // IDEOLOGIES_Radical_NewWorldAutocracy_Name.
            if (ideologyCombination == EIdeologyCombinationType.NewWorldAutocracy)
                return isRadical ? LocalizationStaticKeys.IDEOLOGIES_Radical_NewWorldAutocracy_Name : LocalizationStaticKeys.IDEOLOGIES_NewWorldAutocracy_Name;
            if (ideologyCombination == EIdeologyCombinationType.OldWorldAutocracy)
                return isRadical ? LocalizationStaticKeys.IDEOLOGIES_Radical_OldWorldAutocracy_Name : LocalizationStaticKeys.IDEOLOGIES_OldWorldAutocracy_Name;
            if (ideologyCombination == EIdeologyCombinationType.NewWorldLiberty)
                return isRadical ? LocalizationStaticKeys.IDEOLOGIES_Radical_NewWorldLiberty_Name : LocalizationStaticKeys.IDEOLOGIES_NewWorldLiberty_Name;
            if (ideologyCombination == EIdeologyCombinationType.OldWorldLiberty)
                return isRadical ? LocalizationStaticKeys.IDEOLOGIES_Radical_OldWorldLiberty_Name : LocalizationStaticKeys.IDEOLOGIES_OldWorldLiberty_Name;
            
            // Unmatched combinations return an empty string whatever isRadical is.
            return "";
        }
    }
}
