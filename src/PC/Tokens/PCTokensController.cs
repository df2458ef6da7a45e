/*
 * Keeps the tokens a citizen or expedition slot has gathered from derelicts and runs them later.
 * AddTokens logs each token and appends it to the list saved in JSON. ExecuteTokens runs the
 * tokens in priority order, records each result in TokenExecutionState, empties the list and
 * raises EventNonSerializedTokensExecuted. The execution state is left out of the JSON data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens;
using PC.Citizens.Needs;
using PC.Extensions;
using PC.Logistics;
using PC.Notifications;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Tokens
{
    public class PCTokensController : VMSerializableScriptableObject
    {
        [SerializeField, JsonProperty(PropertyName = "T")]
        List<PCToken> CollectedTokens = new List<PCToken>();

        [field: SerializeField, JsonIgnore] public Dictionary<PCToken, bool> TokenExecutionState { get; private set; } = new Dictionary<PCToken, bool>();

        public event Action EventNonSerializedTokensExecuted;

        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCCitizenNeedsDataManager CitizenNeedsDataManager;

        public void AddTokens(List<PCToken> tokens, PCBuildingDerelictModulesController source)
        {
            // The same token can be added more than once, because nothing checks for duplicates.
            foreach (var token in tokens)
            {
                var item = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(token.Asset.Data.AcquireNotificationKey, token.Asset.Icon,
                        ENotificationType.TokenAcquired, new Dictionary<string, string> { { "TokenName", token.Asset.Data.NameKey.GetTranslationFromId() }, { "DerelictName", source.RelatedBuildingInstance.Building.GetNameKey().GetTranslationFromId() } })
                    .AsLow();
                item.SetSource(source.RelatedBuildingInstance.GetStructureInstance(), null);

                NotificationManager.SendLog(item);
                CollectedTokens.Add(token);
            }
        }

        public void ExecuteTokens(PCStructureInstance source, List<PCCitizen> sourceCitizens)
        {
            if (CollectedTokens.Count == 0) return;
            // The citizen needs effect history is cleared both before and after the run, so while
            // the tokens run it holds only effects from this execution.
            CitizenNeedsDataManager.GetState().ClearCitizensNeedsEffectsHistory();


            // OrderBy sorts ascending, so every negative priority comes first and is always tried.
            // After the first success, each remaining token with priority 0 or more is skipped and
            // recorded as false. Example: with priorities -1, 0 and 2, if -1 succeeds then 0 and 2
            // are skipped; if -1 fails and 0 succeeds, only 2 is skipped.
            var orderedTokens = CollectedTokens.OrderBy(t => t.Asset.Data.TokenPriority);
            bool executedSuccessed = false;

            foreach (var token in orderedTokens)
            {
                if (token.Asset.Data.TokenPriority >= 0 && executedSuccessed)
                {
                    if (!TokenExecutionState.ContainsKey(token))
                        TokenExecutionState.Add(token, false);
                    continue;
                }

                // A token already recorded as executed in an earlier call is not run again.
                if (TokenExecutionState.TryGetValue(token, out var executed) && executed)
                    continue;

                executed = token.ExecuteEffects(source, sourceCitizens);
                TokenExecutionState[token] = executed;

                if (executed)
                    executedSuccessed = true;
            }

            CitizenNeedsDataManager.GetState().ClearCitizensNeedsEffectsHistory();

            ClearTokens();

            EventNonSerializedTokensExecuted?.Invoke();
        }

        public void ClearTokens()
        {
            CollectedTokens.Clear();
        }

        public static void AssignDerelictTokens(PCLogisticRequestExecutor executor, PCBuildingDerelictModulesController derelictModulesController, List<PCToken> tokens = null)
        {
            // A token list passed in is used instead of pulling tokens from the derelict. Null or
            // empty input adds nothing.
            var pulledModules = tokens ?? derelictModulesController.PullAvailableScavengeTokens();

            if (pulledModules == null || pulledModules.Count == 0) return;

            // Tokens go to the expedition slot when the executor works for a scavenger camp
            // building that has a slot. Otherwise they go to the executor's own citizen.
            if (executor.ExecutorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance buildingContainer &&
                buildingContainer.ActiveFunction is PCBuildingFunctionScavengerCamp scavengerCampFunction && scavengerCampFunction.RelatedExpeditionSlot != null)
            {
                scavengerCampFunction.RelatedExpeditionSlot.TokensController.AddTokens(pulledModules, derelictModulesController);
            }
            else
            {
                executor.Citizen.TokensController.AddTokens(pulledModules, derelictModulesController);
            }
        }

        /// <summary>
        /// Returns the live list typed as read-only, not a copy, so the result changes when tokens
        /// are added or cleared.
        /// </summary>
        public IReadOnlyList<PCToken> GetTokens()
        {
            return CollectedTokens;
        }

        public void ClearTokenExecutionState()
        {
            CollectedTokens.Clear();
            TokenExecutionState.Clear();
        }
    }
}
