/*
 * Chooses which variant of a localization key to show, cycling through the variants so each is
 * used before any repeats. AllKeys groups every key instance under its base key. LeftKeys holds,
 * per base key, a shuffled queue of variants not yet consumed. NextTranslationFromId refills that
 * queue when needed, then takes, translates and removes the first variant whose conditions pass. A
 * pooled snapshot of the caller's context is restored before returning, because preset copies and
 * condition checks write into that context.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using Zenject;
using I2.Loc;

namespace PC.Localization
{
    public class PCConditionalKeysManagerState : VMSerializableScriptableObject
    {
        [Inject] public PCConditionManager ConditionManager;

        /// <summary>
        /// Every key instance grouped by base key; each list gets its first entry as soon as it is
        /// created, and only Initialize and OnDestroy change this dictionary.
        /// </summary>
        [SerializeField] private Dictionary<string, List<PCConditionalKey>> AllKeys = new Dictionary<string, List<PCConditionalKey>>();
        /// <summary>
        /// Per base key, the variants still available in the current cycle. An id appears here only
        /// after generateNewVariantsAndShuffle has found it in AllKeys.
        /// </summary>
        [SerializeField] private Dictionary<string, List<PCConditionalKey>> LeftKeys = new Dictionary<string, List<PCConditionalKey>>();
        
        /// <summary>
        /// Files each new key under its base key, so "Sheet/HELLO_VARIANT1" and
        /// "Sheet/HELLO_VARIANT2" share the list at "Sheet/HELLO". AllKeys is not cleared first, so
        /// a second call appends more instances.
        /// </summary>
        public void Initialize(PCConditionalKeysAssetSet conditionalKeysAssetSet)
        {
            foreach (var asset in conditionalKeysAssetSet.GetAssets())
            {
                var key = GenericFactory.Create<PCConditionalKey>(this, "PCConditionalKey").Initialize(asset);
                var baseKey = key.BaseKey();
                if (!AllKeys.ContainsKey(baseKey))
                {
                    AllKeys[baseKey] = new List<PCConditionalKey>();
                }
                
                AllKeys[baseKey].Add(key);
            }
        }

        /// <summary>
        /// After this, any lookup through either dictionary throws a NullReferenceException.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            AllKeys?.Clear();
            AllKeys = null;
            
            LeftKeys?.Clear();
            LeftKeys = null;
        }

        public PCConditionDefaultContext CreatePresetContextForLeader(PCCitizenLeader leader)
        {
            return ConditionManager.CreatePresetContextForLeader(leader);
        }
        
        /// <summary>
        /// The preset goes back to the pool only after the translation has been produced, since
        /// NextTranslationFromId reads it throughout.
        /// </summary>
        public string NextTranslationForLeaderCommentFromId(string id, out PCConditionalKey selectedKey, PCCitizenLeader leader, IConditionContext context = null, Dictionary<string, string> parameters = null)
        {
            var preSetContext = CreatePresetContextForLeader(leader);
            var nextTranslationFromId = NextTranslationFromId(id, out selectedKey, context, preSetContext, parameters);
            PoolingManager.ReturnToPool(preSetContext);
            return nextTranslationFromId;
        }
        
        public string NextTranslationFromId(string id, out PCConditionalKey selectedKey, IConditionContext context = null, PCConditionDefaultContext preSetContext = null, Dictionary<string, string> parameters = null)
        {
            selectedKey = null;
            var text = id;

            if (string.IsNullOrEmpty(id))
            {
                return text;
            }

            // Refills when the id was never requested or its cycle is used up. If AllKeys lacks
            // the id, nothing is added and the fallback below applies.
            if (!LeftKeys.ContainsKey(id) || LeftKeys[id].Count == 0)
            {
                generateNewVariantsAndShuffle(id);
            }
            
            // Snapshots the caller's context so it can be restored at the end, after the preset
            // copies and condition checks below have written into it.
            var contextCopy = PoolingManager.Create<PCConditionDefaultContext>(this);
            if (context != null)
                EConditionContext.CopyContextFrom(contextCopy, context, true, true);

            // The caller's parameters are applied first; the block below may replace them with
            // parameters derived from the context.
            LocalizationManager.SetParameters (parameters);
            
            // If variant do not exist, parse id
            if (!LeftKeys.ContainsKey(id))
            {
                EConditionContext.CopyContextFrom(context, preSetContext, false, true);
                text = id.GetTranslationFromId(null, context: context);
            }
            else
            {
                var variants = LeftKeys[id];
                
                if (variants.Count > 0)
                {
                    IReadOnlyDictionary<string, object> foundVariantConditionResultsValues;
                    var correctVariantIndex = findCorrectVariantIndex(variants, context, preSetContext, out foundVariantConditionResultsValues);

                    // If correct variant was not found, generate new ones
                    if (correctVariantIndex < 0)
                    {
                        generateNewVariantsAndShuffle(id);
                        variants = LeftKeys[id];
                        correctVariantIndex = findCorrectVariantIndex(variants, context, preSetContext, out foundVariantConditionResultsValues);
                    }

                    // If correct variant was found
                    if (correctVariantIndex >= 0)
                    {
                        // Lets set parameters only if they were not set before
                        if (parameters.IsNullOrEmpty() && context != null)
                        {
                            Dictionary<string, string> tempParameters = PCLocalizationParametersHelper.ParametersForContext(context);
                            if (preSetContext != null)
                            {
                                Dictionary<string, string> presetParameters = PCLocalizationParametersHelper.ParametersForContext(preSetContext);
                                foreach (var key in presetParameters.Keys)
                                {
                                    if (!tempParameters.ContainsKey(key))
                                        tempParameters[key] = presetParameters[key];
                                }
                            }
                            LocalizationManager.SetParameters (tempParameters);
                        }

                        // Copies the preset into the context so the translation call receives the
                        // preset values too.
                        EConditionContext.CopyContextFrom(context, preSetContext, false, true);
                        selectedKey = variants[correctVariantIndex];
                        text = variants[correctVariantIndex].Key.GetTranslationFromId(null, context: context);

                        // Removal keeps the variant out of later picks until a refill.
                        // NumberOfUsage persists across refills and across ResetLeftVariants.
                        variants[correctVariantIndex].NumberOfUsage++;
                        variants.RemoveAt(correctVariantIndex);
                    }
                    // If correct variant was not found, return base key 
                    else
                    {
                        EConditionContext.CopyContextFrom(context, preSetContext, false, true);
                        text = id.GetTranslationFromId(null, context: context);
                    }
                }
            }

            // The field is reset first so a value from an earlier pick does not linger. It is set
            // to the context's leader at index 2 only when a disagree-with-leader condition
            // expects true.
            if (context is IConditionLeaderContext leaderContext && selectedKey != null)
            {
                selectedKey.LeaderToDisagreeWith = null;
                foreach (var conditionDescription in selectedKey.ConditionDescriptionsReadOnly)
                {
                    if(conditionDescription.Condition is PCConditionLeaderDisagreeWithLeader && PCCondition.CompareValues(true, conditionDescription.ValuesAfterOperator[0]))
                    {
                        selectedKey.LeaderToDisagreeWith = leaderContext.GetLeader(2);
                        break;
                    }
                }
            }

            // Restores the snapshot so the caller's context ends as it was passed in, then returns
            // the copy to the pool.
            if (context != null)
                EConditionContext.CopyContextFrom(context, contextCopy, true, true);

            PoolingManager.ReturnToPool(contextCopy);
            
            return text;
        }
        
        /// <summary>
        /// Starts a fresh cycle for every id; the next request for each id copies and shuffles its
        /// full variant list.
        /// </summary>
        public void ResetLeftVariants()
        {
            LeftKeys = new Dictionary<string, List<PCConditionalKey>>();
        }

        public bool BaseKeyExists(string baseKey)
        {
            return AllKeys.ContainsKey(baseKey);
        }
        
        /// <summary>
        /// Does nothing when AllKeys has no such base key; a first call for the id copies and
        /// shuffles the full list.
        /// </summary>
        private void generateNewVariantsAndShuffle(string baseKey)
        {
            if (AllKeys.ContainsKey(baseKey))
            {
                if (LeftKeys.ContainsKey(baseKey))
                {
                    // usedVariants receives variants still in the left list and neverUsedVariants
                    // those already removed. Both groups are shuffled, and the still-left group
                    // goes first, so the rebuilt list again holds every variant.
                    var usedVariants = new List<PCConditionalKey>();
                    var neverUsedVariants = new List<PCConditionalKey>();
                    
                    foreach (var variant in AllKeys[baseKey])
                    {
                        if (LeftKeys[baseKey].Contains(variant))
                        {
                            usedVariants.Add(variant);
                        }
                        else
                        {
                            neverUsedVariants.Add(variant);
                        }
                    }
                    
                    usedVariants.Shuffle();
                    neverUsedVariants.Shuffle();

                    LeftKeys[baseKey] = usedVariants.Concat(neverUsedVariants).ToList();
                }
                else
                {
                    LeftKeys[baseKey] = AllKeys[baseKey].ToList();
                    LeftKeys[baseKey].Shuffle();
                }
            }
        }
        
        /// <summary>
        /// Returns the index of the first passing variant in list order, or -1, so the shuffled
        /// order decides which passing variant wins. The out value comes from the last variant
        /// checked.
        /// </summary>
        private int findCorrectVariantIndex(List<PCConditionalKey> variants, 
            IConditionContext context, 
            PCConditionDefaultContext preSetContext,
            out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            int correctVariantIndex = -1;
            conditionsResultsValues = null;
            for (int i = 0; i < variants.Count; i++)
            {
                if (isVariantCorrect(variants[i], context, preSetContext, out conditionsResultsValues))
                {
                    correctVariantIndex = i;
                    break;
                }
            }

            return correctVariantIndex;
        }
        
        /// <summary>
        /// A variant with no conditions passes without a context. With a null context but
        /// conditions present, the error is logged and the condition manager still decides.
        /// </summary>
        private bool isVariantCorrect(PCConditionalKey variant, 
            IConditionContext context, 
            PCConditionDefaultContext preSetContext, 
            out IReadOnlyDictionary<string, object> conditionsResultsValues)
        {
            if (context == null && variant.Asset.Data.Conditions.Length == 0)
            {
                conditionsResultsValues = null;
                return true;
            }

            if (context == null)
            {
                Debug.LogError("Key variant context is null but the condition list is not empty for key [" + variant.Key + "]");
            }

            return ConditionManager.CheckConditionsAndSetContext(variant.ConditionDescriptionsReadOnly, 
                variant.Dependencies, context, out conditionsResultsValues, preSetContext, true, true, true);
        }

        /// <summary>
        /// Builds a text report listing the preset's tribes and leaders, then the variants left in
        /// the cycle and those already used. Each variant is marked by whether its conditions pass
        /// right now. An id never requested returns early, because LeftKeys has no entry for it.
        /// The context is snapshotted and restored because the checks may write into it.
        /// </summary>
        public string DebugInfo(string id, IConditionContext context, PCConditionDefaultContext preSetContext)
        {
            string result = "BASE KEY: " + id;
            if (!LeftKeys.ContainsKey(id))
            {
                return result + "key do not exist";
            }
            
            if (preSetContext != null)
            {
                result += "\nPRESET CONTEXT: ";
                foreach (var tribeInfo in preSetContext.Tribes.Keys)
                {
                    result += $" Tribe{tribeInfo} {preSetContext.Tribes[tribeInfo].GetName()}";
                }
                foreach (var leaderInfo in preSetContext.Leaders.Keys)
                {
                    result += $" Leader{leaderInfo} {preSetContext.Leaders[leaderInfo].Name}";
                }
            }

            var variants = LeftKeys[id];
            
            var allVariants = AllKeys[id];
                
            var contextCopy = PoolingManager.Create<PCConditionDefaultContext>(this);
            if (context != null)
                EConditionContext.CopyContextFrom(contextCopy, context, true, true);
            

            result += "\nLEFT:\n";
            for (var index = 0; index < variants.Count; index++)
            {
                result += debugInfo(variants[index], context, preSetContext) + "\n";
            }
            
            result += "USED:\n";
            for (var index = 0; index < allVariants.Count; index++)
            {
                if(variants.Contains(allVariants[index]))
                    continue;
                
                result += debugInfo(allVariants[index], context, preSetContext) + "\n";
            }
            
            
            if (context != null)
                EConditionContext.CopyContextFrom(context, contextCopy, true, true);
            PoolingManager.ReturnToPool(contextCopy);
            return result;
        }

        /// <summary>
        /// Produces one line such as "[T] (3) Sheet/HELLO_VARIANT1": the pass mark, the usage
        /// count, then the full key.
        /// </summary>
        private string debugInfo(PCConditionalKey conditionalKey, IConditionContext context, PCConditionDefaultContext preSetContext)
        {
            string result = "";
            var isVariantCorrect = this.isVariantCorrect(conditionalKey, context, preSetContext, out IReadOnlyDictionary<string, object> _);

            result += isVariantCorrect ? "[T] (" : "[-] (";

            result += conditionalKey.NumberOfUsage + ") " + conditionalKey.Key;

            return result;
        }
    }
}
