/*
 * Wraps one conditional key asset, carrying a usage count and a leader to disagree with, both
 * written by the keys manager state. Key joins the worksheet name and Keys. BaseKey joins the
 * worksheet name and ID, then strips variant suffixes so that variants group together.
 */
using System.Collections.Generic;
using PC.Conditions;
using PC.Citizens;
using IXRANEX;

namespace PC.Localization
{
    public class PCConditionalKey : VMAssetInstance<PCConditionalKeysAsset, PCDataConditionalKeysTuple, PCConditionalKey>
    {
        public int NumberOfUsage;
        public PCCitizenLeader LeaderToDisagreeWith;

        public IReadOnlyCollection<PCConditionDescription> ConditionDescriptionsReadOnly => Asset.ConditionDescriptions;
        public string Dependencies => Asset.Data.Dependencies;

        public PCConditionalKey Initialize(PCConditionalKeysAsset asset)
        {
            base.Initialize(asset);
            return this;
        }

        public string Key => Asset.Data.WorksheetName + "/" + Asset.Data.Keys;
        
        public string BaseKey()
        {
            return GenerateBaseKey(Asset.Data.WorksheetName + "/" + Asset.Data.ID);
        }
        
        /// <summary>
        /// Cuts at the first "_VARIANT", then at the first "_CONDITIONAL" in what remains:
        /// "Sheet/HELLO_VARIANT2" becomes "Sheet/HELLO". Input with neither separator is returned
        /// unchanged.
        /// </summary>
        public static string GenerateBaseKey(string fullKey)
        {
            var baseKey = fullKey;
            foreach (var seperator in Separators)
            {
                var indexOfSeparator = baseKey.IndexOf(seperator);
                if (indexOfSeparator >= 0)
                {
                    baseKey = baseKey.Substring(0, indexOfSeparator);
                }
            }
            return baseKey;
        }
        
        public static readonly string[] Separators = new string[]{"_VARIANT", "_CONDITIONAL" };
    }
}
