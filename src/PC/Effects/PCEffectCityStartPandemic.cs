/*
 * Starts a disease outbreak in one random cluster whose spreading chance meets a threshold. The
 * values are the threshold, the fraction of the cluster's citizens to make sick and an optional
 * reason text. The origin comes from the triggering game event or token, and the sick count is
 * logged.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.Extensions;
using PC.GameEvents;
using PC.Tokens;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
	[CreateAssetMenu(fileName = "EffectCityStartPandemic", menuName = "PC/Effects/City/StartPandemic")]
	public class PCEffectCityStartPandemic : PCEffectCity
	{
		[Inject] private PCClusterManager ClusterManager;
		[Inject] private PCGameEventsManager EventManager;

		protected override int RequiredNumberOfValues => 2;
		protected override int MaxAllowedNumberOfValues => 3;

		protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
		{
			if (!TryParseToFloat(effectDescription.Values[0], out float spreadingChanceTreshold))
			{
				return;
			}
			if (!TryParseToFloat(effectDescription.Values[1], out float sickPercentage))
			{
				return;
			}
			// The third value is optional, as MaxAllowedNumberOfValues allows; without it the
			// reason is empty.
			string reason = effectDescription.Values.Count > 2 ? effectDescription.Values[2] : "";

			List<PCCluster> validClusters = ClusterManager.GetState().Clusters
				.Where(c => c.ClusterDiseaseManager.DiseaseSpreadingChance >= spreadingChanceTreshold).ToList();

			int sickAmount = 0;
			// With no qualifying cluster, nothing happens and nothing is logged.
			if (validClusters.Count > 0)
			{
				// Get random Cluster
				PCCluster targetCluster = validClusters.GetRandomElement();
				// Rounds up: 10 citizens at 0.25 gives 2.5, so 3 become sick, and any positive
				// fraction of a non-empty cluster makes at least one citizen sick.
				sickAmount = Mathf.CeilToInt(targetCluster.ClusterCitizenManager.Citizens.Count * sickPercentage);
				
				//Get origin
				EDiseaseSource origin = EDiseaseSource.Event; 
				string originName = "";
				// The event lookup takes priority over the token check. If neither matches, an
				// error is logged, but citizens are still made sick with origin Event and an empty
				// name.
				PCGameEventInstance gameEvent = EventManager.GetState().GetEventByID(context.GetContextId());
				if (gameEvent)
				{
					origin = EDiseaseSource.Event;
					originName = gameEvent.GetHubHeader();
				} else if (context is PCToken)
				{
					origin = EDiseaseSource.Token;
					originName = ((PCToken) context).Asset.Data.NameKey.GetTranslationFromId();
				}
				else
				{
					Debug.LogError("PCEffectCityStartPandemic: not implemented case");
				}
				
				//Make sick
				targetCluster.ClusterDiseaseManager.MakeCitizensSick(sickAmount, originName, reason, origin);
				
				//Log
				AddLog(sickAmount);
			}
		}
		
		private void AddLog(int valueToAdd)
		{
			Dictionary<string, string> colorsToInject = new(){{"Value", valueToAdd.ToString()}};
			
			AddLog(GetEffectValueProfit(valueToAdd), colorsToInject);
		}
	}
}
