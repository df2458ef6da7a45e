/*
 * Exposes an actor asset's data row as read-only properties (age, tribe-creation permission, sex,
 * flags, available tribe affiliations, asset id), and resolves the title and fluff text through
 * their translation keys.
 */
using PC.Extensions;
using IXRANEX;

namespace PC.Actors
{
    public class PCActor : VMAssetInstance<PCActorsAsset,PCDataActorsTuple, PCActor>
    {
        public int Age => Asset.Data.Age; 
        public bool AllowDuringTribeCreation => Asset.Data.AllowDuringTribeCreation;
        public PCDataActorsTuple.ESex Sex => Asset.Data.Sex; 
        /// <summary>
        /// Any sex value other than M maps to the female gender.
        /// </summary>
        public I2.Loc.Gender GetGender => Sex == PCDataActorsTuple.ESex.M ? I2.Loc.Gender.Male : I2.Loc.Gender.Female;

        public string GetAssetId() => Asset.Data.ID;
        public string[] Flags => Asset.Data.Flags;
        /// <summary>
        /// Unlike the other members, this is a mutable list held on the object rather than read
        /// from the asset data.
        /// </summary>
        public System.Collections.Generic.List<string> NameKeys = new System.Collections.Generic.List<string>();
        public string[] AvailableTribeAffiliations => Asset.Data.AvailableTribeAffiliations;

        public string GetLocalizedTitle()
        {
            return Asset.Data.TitleKey.GetTranslationFromId();
        }
        
        public string GetLocalizedFluff()
        {
            return Asset.Data.FluffKey.GetTranslationFromId();
        }
    }
}
