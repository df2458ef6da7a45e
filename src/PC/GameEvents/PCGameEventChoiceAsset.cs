/*
 * Holds one event choice's parsed data as description objects: its conditions, potential
 * conditions and effects, plus unrest outcome effects keyed either by ideology combination or by
 * target slot. The Parse methods must run before ActivateEffects, which relies on the lists and
 * maps they build. Activating a choice executes its ordinary effects first. It then matches the
 * hub's tribe- or leader-targeting conditions to ordered target slots and gives each active tribe
 * either its slot effect or the effect for its ideology combination. The class also picks child
 * event strings by numbered slot and sums the resource and influence costs of its conditions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using PC.Conditions;
using PC.Effects;
using PC.Mods;
using PC.Citizens;


namespace PC.GameEvents
{
    public class PCGameEventChoiceAsset : VMAsset<PCDataChoicesTuple>
    {
        public IReadOnlyCollection<PCConditionDescription> ConditionDescriptionsReadOnly => ConditionDescriptions;
        public IReadOnlyCollection<PCConditionDescription> PotentialConditionDescriptionsReadOnly => PotentialConditionDescriptions;
        public IReadOnlyCollection<PCEffectDescription> EffectDescriptionsReadOnly => EffectDescriptions;

        [SerializeField]
        private List<PCConditionDescription>                ConditionDescriptions;
        [SerializeField]
        private List<PCConditionDescription>                PotentialConditionDescriptions;
        [SerializeField]
        private List<PCEffectDescription>                   EffectDescriptions;

        /// <summary>
        /// Filled by ParseUnrestOutcomeEffects and holds only combinations whose data string is
        /// non-empty.
        /// </summary>
        [SerializeField]
        private Dictionary<EIdeologyCombinationType, PCEffectDescription> UnrestOutcomeEffectDescriptionsByIdeology;
        /// <summary>
        /// Keys are 0-based slots: key 0 comes from UnrestOutcomeTarget1 and key 4 from
        /// UnrestOutcomeTarget5. Each key is the index of a tribe in the target list built during
        /// activation.
        /// </summary>
        [SerializeField]
        private Dictionary<int, PCEffectDescription> UnrestOutcomeEffectDescriptionsByTargetId;
        private const int MaxUnrestOutcomeTargets = 5;

        public void ParseConditions()
        {
            ConditionDescriptions           = parseConditions(Data.Conditions);
            PotentialConditionDescriptions  = parseConditions(Data.PotentialConditions);
        }

        private List<PCConditionDescription> parseConditions(string[] conditions)
        {
            var conditionDescriptions = new List<PCConditionDescription>();
            for (int i = 0; i < conditions.Length; i++)
            {
                // Each description keeps its position in the data array as its index.
                conditionDescriptions.Add(new PCConditionDescription(conditions[i], i));
            }
            return conditionDescriptions;
        }

        public void ParseEffects()
        {
            // ParseEffects writes the list through the out parameter, replacing any previous one,
            // and the unrest maps are then rebuilt as well.
            PCEffect.ParseEffects(Data.Effects, this, out EffectDescriptions);
            ParseUnrestOutcomeEffects();
        }
        
        /// <summary>
        /// Rebuilds both unrest maps from scratch. Empty data strings yield no description and so
        /// no entry, which leaves the maps empty when a choice defines no unrest outcome.
        /// </summary>
        public void ParseUnrestOutcomeEffects()
        {
            UnrestOutcomeEffectDescriptionsByIdeology = new Dictionary<EIdeologyCombinationType, PCEffectDescription>();
            foreach (var ideologyCombinationType in System.Enum.GetValues(typeof(EIdeologyCombinationType)).Cast<EIdeologyCombinationType>())
            {
                PCEffectDescription description = this.TryGetEffectDescription(GetEffectDataByIdeology(ideologyCombinationType));
                if (description != null && UnrestOutcomeEffectDescriptionsByIdeology.ContainsKey(ideologyCombinationType) == false)
                {
                    UnrestOutcomeEffectDescriptionsByIdeology.Add(ideologyCombinationType, description);
                }
            }

            UnrestOutcomeEffectDescriptionsByTargetId = new Dictionary<int, PCEffectDescription>();
            for (int i = 0; i < MaxUnrestOutcomeTargets; i++)
            {
                PCEffectDescription description = this.TryGetEffectDescription(GetEffectDataByTargetId(i));
                if (description != null && UnrestOutcomeEffectDescriptionsByTargetId.ContainsKey(i) == false)
                {
                    UnrestOutcomeEffectDescriptionsByTargetId.Add(i, description);
                }
            }
        }


        public string GetRandomChild() 
        {
            // Range with int arguments excludes the upper bound, so this picks from 1 to N
            // inclusive; with three children it returns one of slots 1, 2 or 3.
            var TargetId = UnityEngine.Random.Range(1, GetNumberOfChilds() + 1); //ignore id 0, it's "no target"

            return GetChildByTargetId(TargetId);
        }

        public int GetNumberOfChilds()
        {
            // Counts filled slots from 1 upward and stops at the first empty one, so Child and
            // ChildRandom2 set with ChildRandom3 empty gives 2, even if ChildRandom4 is set.
            for (int i = 1; i <= 4; i++)
            {
                if (GetChildByTargetId(i).IsNullOrEmpty())
                {
                    return i - 1;
                }
            }
            return 4;
        }

        public string GetChildByTargetId(int id)
        {//ignore id 0, it's "no target"
            // Child slots are 1-based, unlike the 0-based unrest target slots, and out-of-range
            // ids return an empty string.
            switch (id)
            {
                case 0: return "";
                case 1: return Data.Child;
                case 2: return Data.ChildRandom2;
                case 3: return Data.ChildRandom3;
                case 4: return Data.ChildRandom4;
                default: return "";
            }
        }

        private string GetEffectDataByTargetId(int id)
        {
            switch (id)
            {
                case 0: return Data.UnrestOutcomeTarget1;
                case 1: return Data.UnrestOutcomeTarget2;
                case 2: return Data.UnrestOutcomeTarget3;
                case 3: return Data.UnrestOutcomeTarget4;
                case 4: return Data.UnrestOutcomeTarget5;
                default: return "";
            }
        }

        public void ActivateEffects(PCGameEventInstance eventInstance, bool clearLastChoiceEffectLogs = true)
        {
            if (clearLastChoiceEffectLogs)
            {
                // Clearing first means the logs hold only this activation's effects; passing false
                // keeps earlier entries and appends to them.
                eventInstance.RuntimeEventManager.LastChoiceEffectLogs.Clear();
            }

            foreach (var effect in EffectDescriptions)
            {
                // Each effect runs in its own try block, so a failing effect is logged by name and
                // the remaining effects and the unrest outcome still run.
                try
                {
                    effect.Execute(eventInstance);
                }
                catch (System.Exception)
                {
                    Debug.LogError("Error while executing effect: " + effect.Effect.GameObjectName);                 
                }
            }

            ActivateUnrestOutcome(eventInstance);
        }
        /// <summary>
        /// Target slot order follows the hub's condition order, and each tribe or leader condition
        /// adds its tribe once. For example, a condition on tribe A followed by one on a leader of
        /// tribe B gives targets [A, B], with A in slot 0 and B in slot 1. Tribes not in the list,
        /// or in a slot with no effect, fall back to the effect for their ideology combination.
        /// Tribes with neither get nothing.
        /// </summary>
        private void ActivateUnrestOutcome(PCGameEventInstance eventInstance)
        {
            //if no unrest outcome, just return
            if (eventInstance == null || UnrestOutcomeEffectDescriptionsByTargetId.IsNullOrEmpty() && UnrestOutcomeEffectDescriptionsByIdeology.IsNullOrEmpty())
            {
                return;
            }

            //get  targets (tribe)
            bool conditionsErrors = false;
            List<PCCitizenTribe> targets = new List<PCCitizenTribe>();
            foreach (var condition in eventInstance.HubAsset.ConditionDescriptionsReadOnly)
            {
                int tribeId;
                PCCitizenTribe tribe;
                // A condition may name a tribe in its additional ids and also have a direct
                // target, and both are checked. Duplicates are skipped, so a tribe keeps its first
                // slot.
                if (condition.AdditionalIdExist(PCCondition.ETarget.Tribe))//condition targeting tribes in additionalIDs
                {
                    if (condition.TryGetAdditionalId(PCCondition.ETarget.Tribe, out tribeId))
                    {
                        if (eventInstance.Tribes.TryGetValue(tribeId, out tribe))
                        {
                            if (!targets.Contains(tribe))
                                targets.Add(tribe);
                        }
                    }
                }
                if (condition.Target != PCCondition.ETarget.None) //condition targeting any target directly
                {
                    if (condition.Target == PCCondition.ETarget.Tribe && eventInstance.Tribes.TryGetValue(condition.TargetId, out tribe))
                    {
                        if (!targets.Contains(tribe))
                            targets.Add(tribe);
                    }
                    else if (condition.Target == PCCondition.ETarget.Leader && eventInstance.Leaders.TryGetValue(condition.TargetId, out var leader))
                    {
                        if (!targets.Contains(leader.Tribe))
                            targets.Add(leader.Tribe);
                    }
                    else
                    {
                        // A condition targeting neither a tribe nor a leader is flagged only when
                        // a slot effect exists at the index the next tribe would take.
                        if (UnrestOutcomeEffectDescriptionsByTargetId.ContainsKey(targets.Count))
                        {
                            conditionsErrors = true;
                        }
                        continue;
                    }
                }
            }

            //show warning/error if the number of specified effects is bigger than the number of detected target
            if (UnrestOutcomeEffectDescriptionsByTargetId.Count > targets.Count || UnrestOutcomeEffectDescriptionsByTargetId.Any(kvp => kvp.Key >= targets.Count) || conditionsErrors)
            {
                Debug.LogWarning("ActivateUnrestOutcome: At least one of the specified UnrestOutcomeTarget has no corresponding condition that return Tribe. Check event definition [" + eventInstance.HubAsset.Data.ID + "]");
                return;
            }

            //Get all tribes
            List<PCCitizenTribe> tribes = new List<PCCitizenTribe>(eventInstance.CitizenManager.GetActiveTribes());

            //For each tribe, execute the corresponding effect. (UnrestOutcomeTarget if found, UnrestOutcomeIdeology if not found)
            foreach (var tribe in tribes)
            {
                PCEffectDescription effect = null;
                //if tribe is the target -> execute the corresponding effect
                if (targets.Contains(tribe))
                {
                    var targetId = targets.IndexOf(tribe);
                    UnrestOutcomeEffectDescriptionsByTargetId?.TryGetValue(targetId, out effect);
                }

                //if effect not found (no target or target not specified for this id) -> get ideology effect
                if (effect == null)
                {
                    // The ideology lookup uses the tribe's combination at the moment of
                    // activation.
                    UnrestOutcomeEffectDescriptionsByIdeology?.TryGetValue(tribe.GetIdeologyCombination(), out effect);
                }

                //try executing the effect
                effect?.Effect.TryToExecute(effect, eventInstance, tribe);
            }
        }
        
        /// <summary>
        /// Returns null for empty data so callers skip unset outcomes; otherwise the string is
        /// passed through FixDataString with this asset before parsing.
        /// </summary>
        private PCEffectDescription TryGetEffectDescription(string dataEffect)
        {
            if (dataEffect.IsNullOrEmpty())
            {
                return null;
            }
            return new PCEffectDescription(PCGameEventsManager.FixDataString(dataEffect, this));
        }

        private string GetEffectDataByIdeology(EIdeologyCombinationType ideologyCombinationType)
        {
            switch (ideologyCombinationType)
            {
                case EIdeologyCombinationType.OldWorldAutocracy: return Data.UnrestOutcomeOWA;
                case EIdeologyCombinationType.OldWorldLiberty: return Data.UnrestOutcomeOWL;
                case EIdeologyCombinationType.NewWorldAutocracy: return Data.UnrestOutcomeNWA;
                case EIdeologyCombinationType.NewWorldLiberty: return Data.UnrestOutcomeNWL;
                default: return "";
            }
        }

        public Dictionary<string, int> GetResourceAmountById(IConditionContext context)
        {
            // Costs from several conditions with the same resource id are summed into one entry.
            return ConditionDescriptions
                .Select(conditionDescription => conditionDescription.GetResourceCost(context))
                .Where(cost => cost != default)
                .GroupBy(cost => cost.Item1)
                .ToDictionary(group => group.Key, group => group.Sum(cost => cost.Item2));
        }

        public int GetInfluenceAmountById(IConditionContext context)
        {
            // Sums influence cost over ConditionDescriptions only and returns a single total
            // rather than a per-id map, so potential conditions are not included.
            return ConditionDescriptions.Sum(conditionDescription => conditionDescription.GetInfluenceCost(context));
        }
    }
}
