/*
 * Builds the advice a citizen leader gives about game events and laws, and picks which event hub
 * choices to highlight next to that advice. Each piece of advice is a localized string fetched
 * through the conditional keys manager and stored in an Advice value. Results are cached per event
 * or law until the matching ResetHashedAdvices call clears them. Each produced text is recorded in
 * the event's or law's GivenCommentsData, so leaders asked later skip texts already given. The
 * class also turns the leader's traits and status on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Actors;
using PC.Citizens.Needs;
using PC.Effects;
using PC.GameEvents;
using PC.Laws;
using PC.Localization;
using PC.Quests;
using PC.Traits;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    /// <summary>
    /// A leader built from a PCCitizenLeaderAsset. Its identity comes from the asset ID plus a
    /// suffix, and its portrait and names come from the attached actor. Initialize must run before
    /// GetId, advice generation or trait activation, because those read the asset and the
    /// registered traits.
    /// </summary>
    public class PCCitizenLeader : VMAssetInstance<PCCitizenLeaderAsset, PCDataCitizenLeadersTuple, PCCitizenLeader>, ITraitHolder
    {
        [Inject]
        private ITraitsManager TraitsManager;
        
        [Inject]
        private PCConditionalKeysManager LocalizationManager;
        
        [Inject]
        private PCCitizenNeedsDataManager NeedsDataManager;

        /// <summary>
        /// Appended to the asset ID to form GetId. Initialize replaces an empty value with
        /// DefaultIdSuffix, so several leaders can share one asset and still have distinct IDs.
        /// </summary>
        [SerializeField]
        private string _IdSuffix = "";

        /// <summary>
        /// Positions in the hub's choice list that TryAddIdeologyCombinationChoices reads as accept
        /// and decline for promise quests. It assumes the hub lists the accept choice first.
        /// </summary>
        private const int AcceptPromiseQuestChoiceIndex = 0;
        private const int DeclinePromiseQuestChoiceIndex = 1;

        /// <summary>
        /// Per-event and per-law caches of generated advice. An empty list is cached too, so a
        /// target with no advice is not regenerated until ResetHashedAdvices removes its entry.
        /// </summary>
        [SerializeField] private Dictionary<PCGameEventInstance, List<Advice>> _HashEventAdvices = new();
        [SerializeField] private Dictionary<PCLaw, List<Advice>> _HashLawAdvices = new();

        /// <summary>
        /// Looks up the traits registered for this leader by Initialize. If none are registered it
        /// returns a fresh empty list, so adding to that list changes nothing in the traits holder.
        /// </summary>
        public List<PCTraitInstance> GetTraits()
        {
            if (TraitsManager.TraitsHolder.LeadersTraits.TryGetValue(this, out var traits))
                return traits;
            
            return new List<PCTraitInstance>();
        }
        
        [field: SerializeField]
        public PCCitizenTribe Tribe { get; private set; }

        /// <summary>
        /// Uses Unity's object truth test, so a missing or destroyed tribe counts as not leading.
        /// </summary>
        public bool IsTribeLeader => Tribe && Tribe.TribeLeader == this;
        
        private const string DefaultIdSuffix = "_0";

        /// <summary>
        /// Not serialized to JSON, so after loading it is rebuilt on first GetId call from the
        /// asset ID and the serialized suffix.
        /// </summary>
        [JsonIgnore]
        private string _CashedID = null;

        /// <summary>
        /// Builds the ID lazily and caches it. For example, asset ID "A" with the default suffix
        /// gives "A_0".
        /// </summary>
        public string GetId()
        {
            if (_CashedID.IsNullOrEmpty())
            {
                _CashedID = Asset.Data.ID + _IdSuffix;
            }
            return _CashedID;
        }
        
        public string GetAssetId()
        {
            return Asset.Data.ID;
        }
        
        public string ActorID => Asset.Data.ActorID;
        
        private const string StringKeyPrefix = "ConditionalLeadersComments/LeaderComment_";

        private const string PositiveBakingStringKey = "PositiveBacking";
        private const string NegativeBakingStringKey = "NegativeBacking";
        private const string NeutralBakingStringKey = "NeutralBacking";

        private const string SuspendedStringKeySuffix = "_Suspended";
        private const string EstablishedStringKeySuffix = "_Established";
        
        public string Name => Actor != null ? Actor.GetLocalizedName() : "";
        public string Title => Actor != null ? Actor.GetLocalizedTitle() : "";
        public string Fluff => Actor != null ? Actor.GetLocalizedFluff() : "";
        public string ActivationFluff => Asset.Data.ActivationFluff;

        /// <summary>
        /// Reads the affiliations from the actor's asset rather than the leader asset. With no
        /// actor attached it returns an empty array.
        /// </summary>
        public string[] TribeAffiliationId()
        {
            if (Actor == null)
                return Array.Empty<string>();
            
            return Actor.Actor.Asset.Data.AvailableTribeAffiliations;
        }
        
        public string[] TraitsList => Asset.Data.TraitsList;
        
        public Sprite Icon => Actor != null ? Actor.Actor.Asset.GetCharacterIcon : null;
        public Sprite CharacterImage => Actor != null ? Actor.Actor.Asset.GetCharacterImage : null;
        
        public bool Locked => Asset.Data.Locked;
        
        public string[] PromiseQuests => Asset.Data.PromiseQuests;

        [SerializeField]
        private PCActorInstance _Actor;
        public PCActorInstance Actor
        {
            get => _Actor;
            // Only an actor whose asset ID matches this leader's ActorID is accepted. Any other
            // value is silently ignored and the previous actor stays in place.
            set
            {
                if (value.GetAssetId() == ActorID)
                    _Actor = value;
            }
        }
        
        /// <summary>
        /// The order matters. The base initialize sets Asset, which both the ID and the trait list
        /// depend on.
        /// </summary>
        public void Initialize(PCCitizenLeaderAsset asset, string idSuffix)
        {
            base.Initialize(asset);
            
            if (idSuffix.IsNullOrEmpty())
                idSuffix = DefaultIdSuffix;
            
            // Clears the cached ID so GetId rebuilds it with the new suffix instead of returning a
            // stale one.
            _CashedID = null;
            _IdSuffix = idSuffix;

            // The final argument passed as false is handed to the traits holder unchanged. Actual
            // activation happens later through ActivateTraits.
            foreach (var leaderTraitId in Asset.Data.TraitsList)
            {
                TraitsManager.TraitsHolder.AddLeaderTrait(this, leaderTraitId, false);
            }
        }
        
        public PCDataCitizenLeadersTuple.StatusTuple Status => Asset.Data.Status;
        public void AssignToTribe(PCCitizenTribe tribe)
        {
            Tribe = tribe;
        }
        
        /// <summary>
        /// Drops the cached law advice so the next GiveAdvicesAboutLaw call regenerates it. The
        /// texts already recorded in the law's GivenCommentsData stay there.
        /// </summary>
        public void ResetHashedAdvices(PCLaw law)
        {
            _HashLawAdvices.Remove(law);
        }
        
        /// <summary>
        /// True only when the ideology key derived from the law's backing and state exists in the
        /// localization base. Without it, no law advice is generated.
        /// </summary>
        public bool IsThereAnyAdvicesAboutLaw(PCLaw law)
        {
            var defaultLawIdeologyKey = Advice.GetDefaultLawIdeologyKey(law, Tribe);
            var state = LocalizationManager.GetState();
            
            return state.BaseKeyExists(defaultLawIdeologyKey);
        }
        
        /// <summary>
        /// Returns the cached list if one exists. Otherwise it generates the advice, caches it and
        /// records each text with this leader as its giver. Because generation filters out recorded
        /// texts, a second leader asked about the same law gets different text or none.
        /// </summary>
        public List<Advice> GiveAdvicesAboutLaw(PCLaw law)
        {
            if (_HashLawAdvices.ContainsKey(law))
                return _HashLawAdvices[law];

            var advices = IsThereAnyAdvicesAboutLaw(law)
                ? GenerateAdvicesAboutLaw(law)
                : Enumerable.Empty<Advice>().ToList();

            // The cache is written before the texts are recorded, so a repeated call returns the
            // same list rather than an empty one.
            _HashLawAdvices[law] = advices;

            foreach (var advice in advices)
            {
                if (!law.GivenCommentsData.Contains(advice.Text))
                {
                    law.GivenCommentsData.Add(advice.Text, this);
                }
            }
            
            return advices;
        }
        
        /// <summary>
        /// Produces at most one advice. It is dropped if its text is empty or another leader
        /// already gave it.
        /// </summary>
        private List<Advice> GenerateAdvicesAboutLaw(PCLaw law)
        {
            return new List<Advice>{
                    Advice.DefaultLawIdeology(law, Tribe, LocalizationManager)
                }
                .Where(advice =>
                    !advice.Text.IsNullOrEmpty() && !law.GivenCommentsData.Contains(advice.Text)).ToList();
        }
        
        /// <summary>
        /// Advice is offered unless the event is flagged as having no comments hub.
        /// </summary>
        public bool IsThereAnyAdvices(PCGameEventInstance @event)
        {
            return !@event.NoCommentsHub;
        }
        
        public void ResetHashedAdvices(PCGameEventInstance @event)
        {
            _HashEventAdvices.Remove(@event);
        }
        
        /// <summary>
        /// Same caching and recording scheme as GiveAdvicesAboutLaw, but for events.
        /// TryAddSkillChoices also calls this, so highlighting choices can generate and cache the
        /// advice as a side effect.
        /// </summary>
        public List<Advice> GiveAdvicesAbout(PCGameEventInstance @event)
        {
            if (_HashEventAdvices.ContainsKey(@event))
                return _HashEventAdvices[@event];

            var advices = IsThereAnyAdvices(@event)
                ? GenerateAdvicesAbout(@event)
                : Enumerable.Empty<Advice>().ToList();
            
            _HashEventAdvices[@event] = advices;

            // Registration uses this leader as the value, letting other code tell which leader
            // said which text.
            foreach (var advice in advices)
            {
                if (!@event.GivenCommentsData.Contains(advice.Text))
                {
                    @event.GivenCommentsData.Add(advice.Text, this);
                }
            }
            
            return advices;
        }
        
        /// <summary>
        /// Works through a fallback chain and stops at the first stage that leaves any advice:
        /// event target greeting, then skill comments, then ideology comment, then the generic
        /// default. Each stage drops empty texts and texts already in GivenCommentsData. A leader
        /// without a tribe gets an empty list.
        /// </summary>
        private List<Advice> GenerateAdvicesAbout(PCGameEventInstance @event)
        {
            var advices = Enumerable.Empty<Advice>().ToList();

            if (@event == null)
                return advices;

            // Tribe is tested with Unity's truth check. Every later stage reads the tribe's
            // skills, ideology or leader.
            if (Tribe)
            {
                //Events high priority, they are the lower numbers
                int eventTargetsPriority = @event.Tribes.FirstOrDefault(tribe => tribe.Value == Tribe).Key;
                int eventLeadersPriority = @event.Leaders.FirstOrDefault(leader => leader.Value == this).Key;
                int eventActorsPriority = @event.Actors.FirstOrDefault(actor => actor.Value == Actor).Key;
                // Each lookup yields key 0 when this tribe, leader or actor is not registered,
                // because FirstOrDefault returns a default pair. The largest of the three keys is
                // used. For example, tribe key 2, leader missing (0) and actor key 4 give 4. A
                // result of 0 matches no case in GetEventTargetText, so its null text is filtered
                // out and the chain moves on.
                int registeredTargetId = Math.Max(eventTargetsPriority, Math.Max(eventLeadersPriority, eventActorsPriority));
                
                //First, if the leader is registered within the event, the advice should greet him
                advices = new List<Advice>{
                    Advice.EventTarget(Tribe, @event, registeredTargetId, LocalizationManager)
                }
                .Where(advice =>
                    !advice.Text.IsNullOrEmpty() && !@event.GivenCommentsData.Contains(advice.Text)).ToList();

                // Keeps only skills the tribe has, highest required level first. For example,
                // "Education*3" and "Precision*1" with both skills present give the Education
                // advice first.
                if (advices.Count == 0)
                {
                    //Skills section
                    advices = ParseSkills(@event.HubAsset.Data.ChoicesSuggestions)
                        .Where(pair => Tribe.GetSkill(pair.Key))
                        .OrderByDescending(pair => pair.Value)
                        .Select(pair => Advice.NewSkill(@event, Tribe, pair, LocalizationManager))
                        .Where(advice =>
                            !advice.Text.IsNullOrEmpty() && !@event.GivenCommentsData.Contains(advice.Text)).ToList();
                }

                // Ideology is tried only when no skill advice survived the filter.
                if (advices.Count == 0)
                {
                    //Ideologies, if there are no skill advices available
                    advices = new List<Advice>{Advice.Ideology(@event, Tribe, LocalizationManager)}
                        .Where(advice =>
                            !advice.Text.IsNullOrEmpty() && !@event.GivenCommentsData.Contains(advice.Text)).ToList();
                }

                //This one it's a bit bizarre, because there are events that don't have any predetermined context 
                //written in the csv, so we take the values from those others and try to match it with the ongoing
                //event, The ideal scenario is to create csv lines for those events in the localization keys csv,
                //but it would be hundred thousand.
                if (advices.Count == 0)
                {
                    //Ideologies, when there are not another option, default generic answer
                    advices = new List<Advice>{Advice.GetDefaultEventIdeology(Tribe, @event, LocalizationManager)}
                        .Where(advice =>
                            !advice.Text.IsNullOrEmpty() && !@event.GivenCommentsData.Contains(advice.Text)).ToList();
                }
                
                // Contexts are replaced after filtering. The loop writes each copy back because
                // Advice is a struct, and changing the local copy alone would be lost.
                for (int i = 0; i < advices.Count; i++)
                {
                    var advice = advices[i];
                    advice.ReplaceContexts(@event);
                    advice.ReplaceContexts(@event);  //Deliberated replace context twice, due localizationHub mechanics
                                                     //storing the context word with buildercharacter, then we have to
                                                     //execute a second iteration to allow us to replace the context
                                                     //correctly. 
                    advices[i] = advice;
                }
            }
            
            return advices;
        }
        
        /// <summary>
        /// Checks the strategies in a fixed order, each tried only if the previous one returned
        /// nothing: target, skill, ideology combination, then law.
        /// </summary>
        public List<PCGameEventChoiceAsset> GetHighlightedChoices(PCGameEventInstance @event)
        {
            /*Only one section of the advices can be applied in any order here, when one of the next sections are
             * fulfilled it doesn't go through the others. 
             * The idea is to store the most adequate advice, in relation to the leader commentary, so to
             * follow the rule looking for highlighting the elements in the hub event, the events will be filtered
             * and can retrieve others when it's necessary. Filling the
             * requirements of one section we can rely on the fact that the player expect to see the relevant element
             * within the hub.*/
            HashSet<PCGameEventChoiceAsset> highlightedChoices = TryAddTargetChoices(@event);

            if (highlightedChoices.IsNullOrEmpty())
                highlightedChoices = TryAddSkillChoices(@event, @event.HubAsset.ChoicesReadOnly);
            if (highlightedChoices.IsNullOrEmpty())
                highlightedChoices = TryAddIdeologyCombinationChoices(@event);
            if (highlightedChoices.IsNullOrEmpty())
                highlightedChoices = TryAddLawChoices(@event, @event.HubAsset.ChoicesReadOnly);

            return highlightedChoices.ToList();
        }

        /// <summary>
        /// Picks the choices whose suggestions contain the exact string "Target * N", where N is
        /// the key of this tribe in that choice's context. A tribe absent from the context gives N
        /// = 0.
        /// </summary>
        private HashSet<PCGameEventChoiceAsset> TryAddTargetChoices(PCGameEventInstance @event)
        {
            //The idea is to find the registerTarget called on its start, and if the leader is within the event
            //and they are both the same leader, we can ensure this leader is registered in the event as target,
            //so the player expect to find the leader on the target on the hub ecause for sure they will talk
            //about him.
            return new HashSet<PCGameEventChoiceAsset>(@event.HubAsset.ChoicesReadOnly.Where(choice =>
                choice.Data.ChoicesSuggestions.Any(suggestion => 
                    suggestion == $"Target * {@event.ChoicesContext[choice].Tribes.
                            FirstOrDefault(tribe => tribe.Value == Tribe).Key}")));
        }

        //On this function we pass the hubChoices to allow us to modify the main list in a second moment
        private HashSet<PCGameEventChoiceAsset> TryAddSkillChoices(PCGameEventInstance @event, 
            IReadOnlyCollection<PCGameEventChoiceAsset> hubChoices)
        {
            //The most adequate skill to mention is the lowest leader comment about skill tribe, the idea is to teach
            //the new player on which skills they should focus their work.
            var highlightedChoices = new HashSet<PCGameEventChoiceAsset>();
            // Matches against all of the tribe's skill IDs. A choice is kept if any of its parsed
            // "Skill*level" suggestions names one of them.
            var skillsIds = Tribe.GetSkills().Select(skill => skill.GetSkillID());

            foreach (var skillId in skillsIds)
            {
                foreach (var choice in hubChoices)
                {
                    if (ParseSkills(choice.Data.ChoicesSuggestions)
                        .ContainsKey(skillId))
                            highlightedChoices.Add(choice);
                }
            }

            // Narrows the matches to the skill named by the first advice. If there is no advice,
            // or the first advice is not a skill advice (SkillID empty), nothing is highlighted
            // even when skill choices matched.
            if (highlightedChoices.Any())
            {
                var firstAdvice = GiveAdvicesAbout(@event).FirstOrDefault();

                // FirstOrDefault returns default(Advice) for an empty list. Comparing with it
                // detects that case through EqualsHelper, which compares Level, Text and SkillID.
                var lowerSkillChoices = !firstAdvice.Equals(default(Advice)) && !firstAdvice.SkillID.IsNullOrEmpty()
                    ? highlightedChoices.Where(choice => ParseSkills(choice.Data.ChoicesSuggestions)
                        .ContainsKey(firstAdvice.SkillID))
                    : new PCGameEventChoiceAsset[]{};

                return new HashSet<PCGameEventChoiceAsset>(lowerSkillChoices);
            }

            return new HashSet<PCGameEventChoiceAsset>();
        }

        /// <summary>
        /// Only applies to law-type promise quests. It highlights the accept choice when the
        /// tribe's ideology combination backs the law positively, the decline choice when
        /// negatively, and nothing when the backing is zero.
        /// </summary>
        private HashSet<PCGameEventChoiceAsset> TryAddLawChoices(PCGameEventInstance @event, 
            IReadOnlyCollection<PCGameEventChoiceAsset> hubChoices)
        {
            var highlightedChoices = new HashSet<PCGameEventChoiceAsset>();

            if (@event.Quest == null || !@event.Quest.IsPromiseQuestOfType(PromiseQuestType.Law))
                return highlightedChoices;

            PCGameEventChoiceAsset acceptChoice = null,
                declineChoice = null;

            // Any hub choice with a quest-accept effect becomes acceptChoice, and any choice
            // without one becomes declineChoice. When several qualify, the last one in the list
            // wins.
            foreach (var hubChoice in hubChoices)
            {
                bool acceptChoiceFound = false;

                foreach (var task in hubChoice.EffectDescriptionsReadOnly)
                {
                    if (task.Effect is PCEffectQuestAccept)
                    {
                        acceptChoice = hubChoice;
                        acceptChoiceFound = true;
                    }
                }

                if (!acceptChoiceFound)
                    declineChoice = hubChoice;
            }

            //If the law has link for the leader combination ideology, include this link to the possiblyApplied list
            @event.Quest.RequestedLaw.BackingEffectByCombinationType.TryGetValue(Tribe.GetIdeologyCombination(),
                out var backingEffectByCombinationType);

            // Item1 of the tuple is the backing value for the tribe's ideology combination. Only
            // its sign is used here.
            if (backingEffectByCombinationType.Item1 > 0 && acceptChoice != null)
                highlightedChoices.Add(acceptChoice);
            else if (backingEffectByCombinationType.Item1 < 0 && declineChoice != null)
                highlightedChoices.Add(declineChoice);

            return highlightedChoices;
        }

        /// <summary>
        /// A promise quest with a requested law and at least two choices is handled by position
        /// (accept at index 0, decline at index 1). Unlike TryAddLawChoices, zero backing counts as
        /// accept. Every other event instead matches choices whose suggestion starts with the name
        /// of the ideology combination enum value.
        /// </summary>
        private HashSet<PCGameEventChoiceAsset> TryAddIdeologyCombinationChoices(PCGameEventInstance gameEventInstance)
        {
            var hubChoices = gameEventInstance.HubAsset.ChoicesReadOnly;
            var highlightedChoices = new HashSet<PCGameEventChoiceAsset>();
            
            // The count check makes sure both fixed indices exist before ElementAt is called.
            if(gameEventInstance.Quest != null && gameEventInstance.Quest.RequestedLaw != null &&
               gameEventInstance.Quest.IsPromiseQuest && hubChoices.Count >= 2)
            {
                //If the law has link for the leader combination ideology, include this link to the possiblyApplied list
                if (gameEventInstance.Quest.RequestedLaw.BackingEffectByCombinationType.TryGetValue(
                    Tribe.GetIdeologyCombination(), out var backingEffectByCombinationType))
                {
                    // Nothing is added when the tribe's combination has no entry in the law's
                    // backing table.
                    if (backingEffectByCombinationType.Item1 >= 0)
                        highlightedChoices.Add(hubChoices.ElementAt(AcceptPromiseQuestChoiceIndex));
                    else
                        highlightedChoices.Add(hubChoices.ElementAt(DeclinePromiseQuestChoiceIndex));
                }
            }
            else
            {
                // Matches by prefix. For example, any suggestion starting with "OldWorldLiberty"
                // selects its choice for a tribe with that combination.
                var tribesIdeologiesChoices = hubChoices.Where(choiceAsset => choiceAsset.Data.ChoicesSuggestions
                        .Any(suggestion => suggestion.StartsWith(Tribe.GetIdeologyCombination().ToString())))
                        .ToList();
                
                if(tribesIdeologiesChoices != null) 
                    highlightedChoices.AddRange(tribesIdeologiesChoices);
            }

            return highlightedChoices;
        }

        /// <summary>
        /// Returns an empty dictionary without splitting anything when no suggestion contains '*'.
        /// </summary>
        private static Dictionary<string, int> ParseSkills(string[] choiceSuggestions)
        {
            if(!choiceSuggestions.Any(suggestion =>
                   suggestion.Contains("*")))
                return new Dictionary<string, int>();
            
            // Only suggestions containing '*' are split; a non-numeric value makes int.Parse throw,
            // and a repeated skill name keeps its first value. "Education*3" gives key "Education"
            // with value 3; "Target * 2" gives key "Target " with value 2.
            return choiceSuggestions.Where(suggestion => suggestion.Contains("*"))
                .Select(pair => pair.Split('*'))
                .GroupBy(pair => pair[0])
                .ToDictionary(group => group.Key, group => int.Parse(group.First()[1]));
        }

        /// <summary>
        /// Traits are always activated. The status effect is skipped during initialization, so
        /// adding a leader at setup does not apply its status yet.
        /// </summary>
        public void ActivateEffects(bool onInitialization)
        {
            ActivateTraits();
            
            //We don't want the effects to be trigger the first time the tribe leader is added
            //to the tribe citizen list
            if(!onInitialization)
                ActivateStatus();
        }

        public void DeactivateEffects()
        {
            DeactivateTraits();
        }


        public void ActivateTraits()
        {
            TraitsManager.ActivateTraits(GetTraits());
        }

        public void DeactivateTraits()
        {
            TraitsManager.DeactivateTraits(GetTraits());
        }

        /// <summary>
        /// Status is a tuple of (status ID, amount). Nothing happens without a tribe or when the
        /// amount is below 1.
        /// </summary>
        private void ActivateStatus()
        {
            if(!Tribe || Status.Item2 < 1)
                return;

            var status = NeedsDataManager.GetStatusInstanceByID(Status.Item1);

            //A null StatusID happens when we're adding citizens to the
            //tribe in the initialisation process, we must ensure the status
            //has been property loaded.
            if (status)
            {
                // The status is first removed for this leader as the source and then added again,
                // so activating twice leaves one copy at the current amount instead of stacking.
                if (status.IsTribeWide)
                {
                    Tribe.TribeStatusManager.RemoveTribeStatus(status.GetId(), this);
                    Tribe.TribeStatusManager
                        .AddTribeStatus(status.GetId(), Status.Item2, this, null);
                }
                else
                {
                    // Non-tribe-wide statuses are reapplied to each citizen in the same
                    // remove-then-add way, using the raw ID and amount.
                    Tribe.Citizens.ForEach(citizen => citizen.RemoveStatus(status.GetId()));
                    Tribe.Citizens.ForEach(citizen =>
                        citizen.AddStatus(status.GetId(), Status.Item2, true));
                }
            }
        }

        /// <summary>
        /// A serializable value holding one comment: its text, level, optional skill ID and the
        /// leader it disagrees with. Its static factories pick a localization key and fetch the
        /// next translation for the tribe's leader.
        /// </summary>
        [Serializable]
        public struct Advice
        {
            [SerializeField]
            private string dim;
            /// <summary>
            /// Backed by the serialized field dim. The private setter is still reachable from the
            /// object initializers in this struct's factories.
            /// </summary>
            public string Text { readonly get => dim; private set => dim = value; }
            
            public enum ELevel { None, Ideology, Low, High, EventTarget }
            public ELevel Level;
            
            public void ReplaceContexts(PCGameEventInstance @event)
            {
                Text = @event.GetStringWithReplacedContexts(Text);
            }

            /// <summary>
            /// Starts from an optional disagreement comment. If the law-specific key exists, it
            /// appends the law comment after a space. If the key is missing, only the disagreement
            /// text is returned, which can be empty.
            /// </summary>
            public static Advice DefaultLawIdeology(PCLaw law, PCCitizenTribe tribe, 
                PCConditionalKeysManager localizationManager)
            {
                var comment = localizationManager.NextTranslationForLeaderCommentFromId(
                    LocalizationStaticKeys.CONDITIONALLEADERSCOMMENTS_LeaderComment_Backing_DisAgree,
                    out var selectedLogKey, tribe.TribeLeader, law);
                // Without a selected key the returned text is discarded, so a comment without a
                // key is never shown.
                if(selectedLogKey == null)
                    comment = "";
                
                string leaderText = GetDefaultLawIdeologyKey(law, tribe);
                
                var state = localizationManager.GetState();

                if (!state.BaseKeyExists(leaderText))
                {
                    return new Advice
                    {
                        Text = comment,
                        Level = ELevel.None
                    };
                }
                
                // A space is inserted only when there is something to separate, so a missing
                // disagreement text does not leave a leading space.
                if(!comment.IsNullOrEmpty())
                    comment += " "; //temporal spacing
                
                var lawText = localizationManager.NextTranslationForLeaderCommentFromId(
                    leaderText,
                    out var selectedKey, tribe.TribeLeader, law);

                comment = comment + lawText;
                
                return new Advice
                {
                    Text = comment,
                    Level = ELevel.None,
                    DisagreeLeaderTarget = selectedLogKey != null ? selectedLogKey.LeaderToDisagreeWith : null
                };
            }

            /// <summary>
            /// Builds the localization key from the sign of the tribe's backing and the law's
            /// state. For example, backing 2 on an established law gives
            /// "ConditionalLeadersComments/LeaderComment_PositiveBacking_Established". An empty
            /// backing table or a missing entry leaves (0, 0) and gives NeutralBacking.
            /// </summary>
            public static string GetDefaultLawIdeologyKey(PCLaw law, PCCitizenTribe tribe)
            {
                var layTextSuffixTuple = new ValueTuple<int, int>(0, 0);
                
                // The tuple is only passed to TryGetValue when the table has entries, which keeps
                // the zero default for laws with no backing data.
                if (law.BackingEffectByCombinationType.Count > 0)
                    law.BackingEffectByCombinationType.TryGetValue(tribe.GetIdeologyCombination(),
                        out layTextSuffixTuple);

                string leaderPostfix = "";

                if (layTextSuffixTuple.Item1 > 0)
                    leaderPostfix = PositiveBakingStringKey;
                else if (layTextSuffixTuple.Item1 < 0)
                    leaderPostfix = NegativeBakingStringKey;
                else
                    leaderPostfix = NeutralBakingStringKey;

                string lawPostfix = "";
                
                if(law.IsSuspended)
                    lawPostfix = SuspendedStringKeySuffix;
                
                // This check comes after the suspended check, so a law that is both established
                // and suspended gets the _Established suffix.
                if(law.Established)
                    lawPostfix = EstablishedStringKeySuffix;

                return StringKeyPrefix + leaderPostfix + lawPostfix;
            }

            /// <summary>
            /// For a promise quest with a requested law, it uses the law's own comment for the
            /// tribe. Otherwise it uses the event's text for the tribe's ideology combination.
            /// </summary>
            public static Advice Ideology(PCGameEventInstance eventInstance, PCCitizenTribe tribe,
                PCConditionalKeysManager localizationManager)
            {
                string text;
                
                if (eventInstance.Quest != null && eventInstance.Quest.IsPromiseQuest && eventInstance.Quest.RequestedLaw != null)
                    text = eventInstance.Quest.RequestedLaw.LawCommentManager.GetCommentForTribe(tribe);
                else
                    text = GetEventIdeologyCombinationTypeText(tribe, out _, eventInstance, localizationManager);
                
                return new Advice
                {
                    Text = text,
                    Level = ELevel.Ideology
                };
            }

            public static Advice Agreement()
            {
                return new Advice
                {
                    Text = "I agree with [Leader_Name]",
                    Level = ELevel.None
                };
            }

            /// <summary>
            /// pair is a (skill ID, required level) entry from ParseSkills. If the tribe's level is
            /// below the requirement, it returns the Low text; otherwise the High text. Both record
            /// the skill ID that TryAddSkillChoices later matches against.
            /// </summary>
            public static Advice NewSkill(PCGameEventInstance eventInstance, PCCitizenTribe tribe,
                KeyValuePair<string, int> pair, PCConditionalKeysManager localizationManager)
            {
                var skill = tribe.GetSkill(pair.Key);
                PCConditionalKey selectedKey = null;
                
                if (!tribe.TribeSkills.HasSufficientSkillLvl(pair.Key, pair.Value))
                {
                    return new Advice
                    {
                        Text = GetLowSkillText(tribe, out selectedKey, eventInstance, skill, 
                            localizationManager),
                        Level = ELevel.Low,
                        SkillID = skill.GetSkillID()
                    };
                }

                return new Advice
                {
                    Text = GetHighSkillText(tribe, out selectedKey, eventInstance, skill, 
                        localizationManager),
                    Level = ELevel.High,
                    SkillID = skill.GetSkillID()
                };
            }

            /// <summary>
            /// registeredTargetId selects one of five target keys on the hub. Any other number
            /// yields null text, which callers filter out.
            /// </summary>
            public static Advice EventTarget(PCCitizenTribe tribe, PCGameEventInstance eventInstance, 
                int registeredTargetId, PCConditionalKeysManager localizationManager)
            {
                var text = GetEventTargetText(tribe, out var selectedKey, eventInstance, registeredTargetId, localizationManager);
                
                return new Advice
                {
                    Text = text,
                    Level = ELevel.EventTarget
                };
            }
            
            private static string GetEventTargetText(PCCitizenTribe tribe, out PCConditionalKey selectedKey,
                PCGameEventInstance eventInstance, int registeredTargetId, PCConditionalKeysManager localizationManager)
            {
                var hubData = eventInstance.HubAsset.Data;
                
                switch (registeredTargetId)
                {
                     case 1:
                     {
                         return localizationManager.NextTranslationForLeaderCommentFromId(hubData.EventTarget1Key,
                             out selectedKey, tribe.TribeLeader, eventInstance);
                     }
                     
                     case 2:
                     {
                         return localizationManager.NextTranslationForLeaderCommentFromId(hubData.EventTarget2Key,
                             out selectedKey, tribe.TribeLeader, eventInstance);
                     }
                     
                     case 3:
                     {
                         return localizationManager.NextTranslationForLeaderCommentFromId(hubData.EventTarget3Key,
                             out selectedKey, tribe.TribeLeader, eventInstance);
                     }
                     
                     case 4:
                     {
                         return localizationManager.NextTranslationForLeaderCommentFromId(hubData.EventTarget4Key,
                             out selectedKey, tribe.TribeLeader, eventInstance);
                     }
                     
                     case 5:
                     {
                         return localizationManager.NextTranslationForLeaderCommentFromId(hubData.EventTarget5Key,
                             out selectedKey, tribe.TribeLeader, eventInstance);
                     }
                }

                // Reached for IDs outside 1 to 5, including 0 for an unregistered leader.
                selectedKey = null;
                return null;
            }
            
            /// <summary>
            /// Maps each of the four ideology combinations to its hub key. None returns the literal
            /// text "None", which is not empty and so passes the callers' empty-text filter. Any
            /// other value returns an empty string.
            /// </summary>
            public static string GetEventIdeologyCombinationTypeText(PCCitizenTribe tribe,
                out PCConditionalKey selectedKey, PCGameEventInstance eventInstance,
                PCConditionalKeysManager localizationManager)
            {
                var hubData = eventInstance.HubAsset.Data;
                
                switch (tribe.GetIdeologyCombination())
                {
                    case EIdeologyCombinationType.OldWorldAutocracy:
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(hubData.OldWorldAutocracyKey, 
                            out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case EIdeologyCombinationType.OldWorldLiberty:
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(hubData.OldWorldLibertyKey, 
                            out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case EIdeologyCombinationType.NewWorldAutocracy:
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(hubData.NewWorldAutocracyKey, 
                            out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case EIdeologyCombinationType.NewWorldLiberty:
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(hubData.NewWorldLibertyKey, 
                            out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case EIdeologyCombinationType.None:
                    {
                        selectedKey = null;
                        return "None";
                    }
                    
                    default:
                    {
                        selectedKey = null;
                        return string.Empty;
                    }
                }
            }

            /// <summary>
            /// Tries the default disagreement key first. It falls back to the plain default key if
            /// that gives no text or no selected key.
            /// </summary>
            public static Advice GetDefaultEventIdeology(PCCitizenTribe tribe, PCGameEventInstance eventInstance,
                PCConditionalKeysManager localizationManager)
            {
                var text = localizationManager.NextTranslationForLeaderCommentFromId(
                    LocalizationStaticKeys.CONDITIONALLEADERSCOMMENTS_LeaderComment_Event_DefaultDisAgree,
                    out var selectedKey, tribe.TribeLeader, eventInstance);

                if (text.IsNullOrEmpty() || selectedKey == null)
                {
                    text = localizationManager.NextTranslationForLeaderCommentFromId(
                        LocalizationStaticKeys.CONDITIONALLEADERSCOMMENTS_LeaderComment_Event_Default,
                        out selectedKey, tribe.TribeLeader, eventInstance);
                }

                // If neither key was selected, it logs an error with the event and tribe IDs and
                // still returns whatever text was produced, with no disagreement target.
                if (selectedKey == null)
                {
                    Debug.LogError($"GetDefaultEventIdeology: Something goes wrong. No proper key for event " +
                              $"[{eventInstance.HubAsset.Data.ID}] and tribe [{tribe.Asset.Data.ID}]");

                    return new Advice
                    {
                        Text = text,
                        Level = ELevel.Ideology,
                        DisagreeLeaderTarget = default
                    };
                }
                
                return new Advice
                {
                    Text = text,
                    Level = ELevel.Ideology,
                    DisagreeLeaderTarget = selectedKey.LeaderToDisagreeWith
                };
            }

            /// <summary>
            /// Convenience overload that resolves the skill ID and delegates to the string-based
            /// version.
            /// </summary>
            public static string GetHighSkillText(PCCitizenTribe tribe, out PCConditionalKey selectedKey,
                PCGameEventInstance eventInstance, PCCitizenSkillInstance skill, 
                PCConditionalKeysManager localizationManager)
            {
                return GetHighSkillText(tribe, out selectedKey, eventInstance, skill.GetSkillID(), localizationManager);
            }
            
            /// <summary>
            /// Supports only five skill IDs, each mapped to its own High key on the hub. Any other
            /// ID returns an empty string, which the advice filters then drop.
            /// </summary>
            public static string GetHighSkillText(PCCitizenTribe tribe, out PCConditionalKey selectedKey,
                PCGameEventInstance eventInstance, string skillId, 
                PCConditionalKeysManager localizationManager)
            {
                var hubData = eventInstance.HubAsset.Data;

                switch (skillId)
                {
                    case "Discipline":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.DisciplineHighKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }

                    case "Education":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.EducationHighKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }

                    case "Expression":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.ExpressionHighKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }

                    case "Fortitude":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.FortitudeHighKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }

                    case "Precision":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.PrecisionHighKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                }

                selectedKey = null;
                return string.Empty;
            }
            
            public static string GetLowSkillText(PCCitizenTribe tribe, out PCConditionalKey selectedKey,
                PCGameEventInstance eventInstance, PCCitizenSkillInstance skill, 
                PCConditionalKeysManager localizationManager)
            {
                return GetLowSkillText(tribe, out selectedKey, eventInstance, skill.GetSkillID(), localizationManager);
            }

            /// <summary>
            /// Mirrors GetHighSkillText but reads the Low keys. An unknown skill ID likewise
            /// returns an empty string and a null key.
            /// </summary>
            public static string GetLowSkillText(PCCitizenTribe tribe, out PCConditionalKey selectedKey, 
                PCGameEventInstance eventInstance, string skillId, PCConditionalKeysManager localizationManager)
            {
                var hubData = eventInstance.HubAsset.Data;
                
                switch (skillId)
                {
                    case "Discipline":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.DisciplineLowKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case "Education":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.EducationLowKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case "Expression":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.ExpressionLowKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case "Fortitude":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.FortitudeLowKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                    
                    case "Precision":
                    {
                        return localizationManager.NextTranslationForLeaderCommentFromId(
                            hubData.PrecisionLowKey, out selectedKey, tribe.TribeLeader, eventInstance);
                    }
                }

                selectedKey = null;
                return string.Empty;
            }

            /// <summary>
            /// Two advices are equal when Level, Text and SkillID all match. DisagreeLeaderTarget
            /// is ignored.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is null)
                    return false;
                
                if (ReferenceEquals(this, obj))
                    return true;
                
                if (obj.GetType() != GetType())
                    return false;

                return EqualsHelper(this, (Advice) obj);
            }
            
            /// <summary>
            /// Hashes Level and Text only. This stays consistent with Equals, because equal values
            /// always share both fields. 397 is the multiplier that mixes the level into the hash.
            /// </summary>
            public override int GetHashCode() => (int) Level * 397 ^ (Text?.GetHashCode() ?? 0);

            private static bool EqualsHelper(Advice adviceA, Advice adviceB)
                => adviceA.Level == adviceB.Level && adviceA.Text == adviceB.Text && adviceA.SkillID == adviceB.SkillID;

            [SerializeField]
            private string din;
            public string SkillID { readonly get => din; private set => din = value; }
            /// <summary>
            /// Set by the law and default-event factories from the selected key's
            /// LeaderToDisagreeWith. It stays null for the other factories.
            /// </summary>
            public PCCitizenLeader DisagreeLeaderTarget;
        }
    }
}
