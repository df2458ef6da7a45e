/*
 * Picks a tribe to comment on a law and fetches that tribe's comment text from localization. Keys
 * are built from a prefix set in Initialize plus the tribe's ideology combination, with "Radical"
 * added for radical tribes. Tribes that have already commented are kept in the law manager's
 * shared state, so draws move through the other tribes before any repeats. Initialize must run
 * before any lookup, because the key prefix comes from it.
 */
using ModestTree;
using PC.Citizens;
using PC.Extensions;
using PC.Localization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace PC.Laws
{
    public class PCLawCommentManager : IXRANEX.VMSerializableScriptableObject
    {
        [Inject] protected PCLawManager LawManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCConditionalKeysManager ConditionalLocalizationManager;

        [SerializeField] private PCLawAsset Asset;
        [SerializeField] private string IdeologyCommentTranslationKeyPrefix = null;

        public void Initialize(PCLawAsset asset)
        {
            Asset = asset;
            // Hyphens are stripped from the law ID, so an ID of "law-01" gives the prefix
            // "Law/Comment_law01_".
            IdeologyCommentTranslationKeyPrefix = $"Law/Comment_{Asset.Data.ID.Replace("-", string.Empty)}_";
        }

        public PCCitizenTribe DrawCommentingTribe()
        {
            PCCitizenTribe tribe = null;
            IReadOnlyList<PCCitizenTribe> tribes = CitizenManager.GetActiveTribes();
            if(tribes.IsEmpty())
            {
                return null;
            }
            var lawState = LawManager.GetState();
            HashSet<PCCitizenTribe> prevTribes = lawState.PreviouslyCommentingTribes;
            // When the history is as large as the active tribe list, it is treated as a full round
            // and emptied, so the rotation starts over.
            if(prevTribes.Count == tribes.Count)
            {
                prevTribes.Clear();
            }
            tribe = GetTribeThatMeetsConditions();
            // If no tribe outside the history has a comment, the history is cleared and the pick
            // is tried once more. The result stays null only if no active tribe has a comment key
            // at all.
            if (tribe == null)
            {
                prevTribes.Clear();
                tribe = GetTribeThatMeetsConditions();
            }
            if(!tribe)
            {
                return null;
            }
            // Recording the pick makes later draws skip this tribe until the history is cleared.
            prevTribes.Add(tribe);
            return tribe;
        }

        private PCCitizenTribe GetTribeThatMeetsConditions()
        {
            var activeTribes = CitizenManager.GetActiveTribes();
            var lawState = LawManager.GetState();
            // A tribe is eligible when it is not in the history and the key for its plain ideology
            // combination translates to a non-empty string.
            IEnumerable<PCCitizenTribe> tribesWithComments = from t in activeTribes
                                                             where
                                                                !lawState.PreviouslyCommentingTribes.Contains(t)
                                                                && HasCommentWithIdeologyId(t.GetIdeologyCombination().ToString())
                                                             select t;
            return tribesWithComments?.GetRandomElement();
        }
        private string GetCommentByIdeologyId(string ideologyId)
        {
            return $"{IdeologyCommentTranslationKeyPrefix}{ideologyId}".GetTranslationFromId();
        }
        public bool HasCommentWithIdeologyId(string ideologyId)
        {
            // A key whose translation comes back null or empty counts as having no comment.
            return !GetCommentByIdeologyId(ideologyId).IsNullOrEmpty();
        }

        public string GetCommentForTribe(PCCitizenTribe commentingTribe)
        {
            if(!commentingTribe)
            {
                return "";
            }
            string baseId = commentingTribe.GetIdeologyCombination().ToString();
            // Radical tribes use the key prefix, then "Radical", then the combination, so their
            // text comes from a different key than the one checked during the draw.
            if(!commentingTribe.HasRadicalIdeologyCombination)
            {
                return GetCommentByIdeologyId(baseId);
            }
            return GetCommentByIdeologyId($"Radical{baseId}");
        }

        /// <summary>
        /// Test hooks that expose the private draw and lookup steps.
        /// </summary>
        public PCCitizenTribe TEST_GetTribeThatMeetsConditions()
        {
            return GetTribeThatMeetsConditions();
        }
        public string TEST_DrawTribeAndGetComment()
        {
            return GetCommentForTribe(DrawCommentingTribe());
        }
        public string Test_GetCommentByIdeologyId(string id) => GetCommentByIdeologyId(id);
    }
}
