/*
 * Starts disease in a cluster when its spreading chance is high enough. Value 0 is the chance
 * threshold, value 1 the fraction of the cluster's citizens to make sick, and optional value 2 is
 * passed on to MakeCitizensSick. The source is the event whose id equals the context id, or
 * otherwise a token context, and its name is passed along with the sick count. The count is logged
 * only when citizens are made sick.
 */
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using PC.Tokens;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityClusterStartPandemic", menuName = "PC/Effects/City/ClusterStartPandemic")]
    public class PCEffectCityClusterStartPandemic : PCEffectCity
    {
        [Inject] private PCGameEventsManager EventManager;

        protected override int RequiredNumberOfValues => 2;
        protected override int MaxAllowedNumberOfValues => 3;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // A cluster context with at least one key is required.
            if (!(context is IConditionClusterContext clusterContext) || clusterContext.GetClusterKeys().Count == 0)
            {
                Debug.LogError("Not proper context");
                return;
            }

            float diseaseSpreadingChanceLimit;
            if (!TryParseToFloat(effectDescription.Values[0], out diseaseSpreadingChanceLimit))
            {
                return;
            }

            float percentageOfSickCitizens;
            if (!TryParseToFloat(effectDescription.Values[1], out percentageOfSickCitizens))
            {
                return;
            }

            int numberOfSickCitizens = 0;
            PCCluster cluster = clusterContext.GetCluster(0);
            // Below the threshold nothing happens and nothing is logged; a chance equal to the
            // threshold counts as reaching it.
            if (cluster.ClusterDiseaseManager.DiseaseSpreadingChance >= diseaseSpreadingChanceLimit)
            {
                // Rounded up, e.g. 0.1 of 25 citizens is 2.5 and makes 3 sick; any positive
                // fraction of a non-empty cluster makes at least one citizen sick.
                numberOfSickCitizens =
                    Mathf.CeilToInt(cluster.ClusterCitizenManager.Citizens.Count * percentageOfSickCitizens);

                EDiseaseSource diseaseSource = EDiseaseSource.Event;
                string sourceName = "";
                // The context id is tried as an event id first, so an event match takes precedence
                // over the token check.
                PCGameEventInstance gameEvent = EventManager.GetState().GetEventByID(context.GetContextId());
                if (gameEvent)
                {
                    diseaseSource = EDiseaseSource.Event;
                    sourceName = gameEvent.GetHubHeader();
                }
                else if (context is PCToken token)
                {
                    diseaseSource = EDiseaseSource.Token;
                    sourceName = token.Asset.Data.NameKey.GetTranslationFromId();
                }
                else
                {
                    // When the context is neither, the source stays Event with an empty name, and
                    // the sickness is still applied.
                    Debug.LogError("PCEffectCityStartPandemic: not implemented case");
                }
                
                cluster.ClusterDiseaseManager.MakeCitizensSick(numberOfSickCitizens, sourceName,
                    effectDescription.Values.Count > 2 ? effectDescription.Values[2] : "", diseaseSource);
                AddLog(numberOfSickCitizens);
            }
        }
        
        /// <summary>
        /// Logs the sick count, passing false to GetEffectValueProfit where the resource gain
        /// effects pass true.
        /// </summary>
        private void AddLog(int valueToAdd)
        {
            var placeholders = new System.Collections.Generic.Dictionary<string, string>()
            {
                ["Value"] = valueToAdd.ToString()
            };
            AddLog(GetEffectValueProfit(valueToAdd, false), placeholders);
        }
    }
}
