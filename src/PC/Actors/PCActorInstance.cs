/*
 * Wraps an actor definition as a serializable per-game instance with its own id, chosen name key,
 * optional leader record and tribe affiliations. Initialize sets the actor and id suffix, and for
 * a non-empty suffix registers the instance with every matching tribe in the citizen manager's
 * state. A tribe counts as affiliated when its asset id appears in the actor's available
 * affiliations list. That result is cached in a non-serialized set, which AffiliatedTribes builds
 * lazily and CheckIsAffiliatedWithTribe extends, so both the id and the set are recomputed on
 * demand after deserialization.
 */
using Newtonsoft.Json;
using PC.Citizens;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;

namespace PC.Actors
{
    public class PCActorInstance : VMSerializableScriptableObject
    {
        [Inject]
        private PCActorsManager ActorsManager;
        
        [Inject]
        private PCCitizenManager CitizenManager;
        
        [field: SerializeField]
        public PCActor Actor { get; private set; }
        
        /// <summary>
        /// Stays null until AffiliatedTribes is first read; until then CheckIsAffiliatedWithTribe
        /// neither creates nor consults it.
        /// </summary>
        [NonSerialized]
        private HashSet<PCCitizenTribe> _AffiliatedTribesHelper;

        /// <summary>
        /// Empty until a name is picked; GetLocalizedName fills it lazily.
        /// </summary>
        public string NameKey = "";

        private const string DefaultIdSuffix = "_0";
        /// <summary>
        /// Asset id joined with _IdSuffix, kept out of JSON so it is rebuilt from the serialized
        /// suffix.
        /// </summary>
        [JsonIgnore]
        private string _CashedID = null;
        [SerializeField]
        private string _IdSuffix = "";
        
        [SerializeField]
        private PCCitizenLeader _Leader = null;

        /// <summary>
        /// On the first call this takes the actor's first name key and asks the actors state to
        /// remove that key from all actors. If the key is still empty, the raw data name is
        /// returned instead of a translation.
        /// </summary>
        public string GetLocalizedName()
        {
            if (NameKey.IsNullOrEmpty())
            {
                NameKey = Actor.NameKeys[0];
                ActorsManager.GetState().RemoveNameKeyFromAllActors(NameKey);
            }
            
            if (NameKey.IsNullOrEmpty())
            {
                return Actor.Asset.Data.Name;
            }
            
            return NameKey.GetTranslationFromId();
        }
        
        /// <summary>
        /// A tribe leader gets the chief title with the tribe name filled into its TribeName
        /// placeholder; everyone else gets the actor's own title.
        /// </summary>
        public string GetLocalizedTitle()
        {
            if(Leader != null && Leader.IsTribeLeader)
            {
                var context = new Dictionary<string, string>();
                context.Add("TribeName", Leader.Tribe.GetName());
                return LocalizationStaticKeys.ACTORSTITLES_IsChief_Title.GetTranslationFromId(context);
            }

            return Actor.GetLocalizedTitle();
        }
        
        public string GetLocalizedFluff()
        {
            return Actor.GetLocalizedFluff();
        }
        
        public int Age => Actor.Age;
        public bool AllowDuringTribeCreation => Actor.AllowDuringTribeCreation;
        public PCDataActorsTuple.ESex Sex => Actor.Sex;
        public I2.Loc.Gender GetGender => Actor.GetGender;

        /// <summary>
        /// Example: asset id Hunter with suffix _0 gives Hunter_0. It is computed once and reused
        /// until Initialize resets the cache.
        /// </summary>
        public string GetId()
        {
            if (_CashedID.IsNullOrEmpty())
            {
                _CashedID = Actor.GetAssetId() + _IdSuffix;
            }

            return _CashedID;
        }

        public string GetAssetId() => Actor.GetAssetId();

        public string[] AvailableTribeAffiliations => Actor.AvailableTribeAffiliations;

        public PCCitizenLeader Leader
        {
            get
            {
                return _Leader;
            }
            // A leader whose ActorID differs from the actor's id is ignored without error, leaving
            // the previous leader in place.
            set
            {
                if (value.ActorID == Actor.GetId())
                    _Leader = value;
            }
        }
        
        /// <summary>
        /// An empty suffix becomes _0 and returns before tribe registration. A given suffix
        /// registers this instance in each affiliated tribe and, for active tribes, in the state's
        /// cached list. Clearing the cached id first makes GetId reflect the new suffix.
        /// </summary>
        public void Initialize(PCActor actor, string idSuffix)
        {
            var shouldReinjectToTribe = idSuffix.IsNullOrEmpty();
            if (shouldReinjectToTribe)
                idSuffix = DefaultIdSuffix;
            
            _CashedID = null;
            _IdSuffix = idSuffix;
            Actor = actor;

            // add to tribes
            if (shouldReinjectToTribe) 
                return;
            
            var tribes = CitizenManager.GetState().Tribes;
            foreach (var tribe in tribes)
            {
                if (CheckIsAffiliatedWithTribe(tribe))
                {
                    tribe.AffiliatedActors.Add(this);
                    
                    // add to the cached list of affiliated actors
                    if(tribe.IsActive())
                        CitizenManager.GetState().CachedAffiliatedActorsWithActiveTribes.Add(this);
                }
            }
        }
        
        /// <summary>
        /// Later reads return the same set. An actor with no available affiliations gets an empty
        /// set, which is still cached.
        /// </summary>
        public HashSet<PCCitizenTribe> AffiliatedTribes
        {
            get
            {
                if (_AffiliatedTribesHelper != null) 
                    return _AffiliatedTribesHelper;
                
                _AffiliatedTribesHelper = new HashSet<PCCitizenTribe>();
                var tribeAffiliations = Actor.Asset.Data.AvailableTribeAffiliations;
                if (tribeAffiliations.Length <= 0)
                    return _AffiliatedTribesHelper;
                
                var allTribes = CitizenManager.GetState().Tribes;
                foreach (var tribe in allTribes)
                {
                    if (!tribeAffiliations.Contains(tribe.GetAssetId()))
                        continue;
                    
                    _AffiliatedTribesHelper.Add(tribe);
                }

                return _AffiliatedTribesHelper;
            }
        }

        /// <summary>
        /// Checks the cached set first, then the affiliation ids. A match found by id is added to
        /// the cached set only if that set already exists.
        /// </summary>
        public bool CheckIsAffiliatedWithTribe(PCCitizenTribe tribe)
        {
            var tribeAffiliations = Actor.Asset.Data.AvailableTribeAffiliations;
            if (tribeAffiliations.Length <= 0)
                return false;
            
            // is in helper
            if(_AffiliatedTribesHelper != null && _AffiliatedTribesHelper.Contains(tribe))
                return true;
                
            // has affiliation
            if (!tribeAffiliations.Contains(tribe.GetAssetId()))
                return false;
            
            // add to helper if not null
            _AffiliatedTribesHelper?.Add(tribe);
            return true;
        }
    }
}
