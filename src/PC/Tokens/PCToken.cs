/*
 * A token instance that lets its effect descriptions read the clusters and citizens involved in
 * one execution. ExecuteEffects rolls against the asset's execution chance, fills the two
 * dictionaries and runs every effect with the token as its condition context. It then empties the
 * dictionaries, so the context holds data only during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.Effects;
using PC.Extensions;
using PC.Notifications;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Tokens
{
    public class PCToken : VMAssetInstance<Tokens.PCTokenAsset, PCDataTokensTuple, PCToken>, IConditionClusterContext, IConditionCitizenContext
    {
        [field: SerializeField] public Dictionary<int, PCCluster> Clusters { get; private set; } = new();
        [field: SerializeField] public Dictionary<int, PCCitizen> Citizens { get; private set; } = new();

        [Inject] private INotificationManager NotificationManager;

        public void ClearConditionContext()
        {
            this.Clusters.Clear();
            this.Citizens.Clear();
        }

        public string GetContextId()
        {
            return this.Asset.Data.ID;
        }

        public bool ExecuteEffects(PCStructureInstance source, List<PCCitizen> sourceCitizens)
        {
            // Reseeds Unity's shared random generator with the current millisecond, a value from 0
            // to 999, then draws an integer from 0 to 99. The roll fails only when it is above
            // EffectExecutionChance. With a chance of 30, rolls 0 to 30 run the effects, which is
            // 31 values in 100, and a chance of 99 or more always runs them.
            UnityEngine.Random.InitState(DateTime.Now.Millisecond);

            if (UnityEngine.Random.Range(0, 100) > Asset.Data.EffectExecutionChance)
            {
                // A failed roll sends a low-priority log and returns before any context is set.
                var item = this.NotificationManager.CreateNotificationObject<PCNotificationLog>(Asset.Data.CuredNotificationKey, Asset.Icon,
                    ENotificationType.TokenNotExecuted, new Dictionary<string, string> { { "TokenName", Asset.Data.NameKey.GetTranslationFromId() } }).AsLow();
                item.SetSource(source, null);
                NotificationManager.SendLog(item);
                return false;
            }

            if (source.BuildingInstance != null)
            {
                // The source building's cluster is always stored under key 0. Citizens are keyed
                // by their ID, so a repeated ID keeps the last citizen.
                this.SetCluster(0, source.BuildingInstance.ClusterInfo.Cluster);
            }

            foreach (var citizen in sourceCitizens)
            {
                this.SetCitizen(citizen.ID, citizen);
            }

            foreach (var modifier in this.Asset.EffectDescriptions)
            {
                modifier.Execute(this);
            }

            ClearConditionContext();

            return true;
        }

        //IConditionClusterContext interface
        public List<int> GetClusterKeys()
        {
            return Clusters.Keys.ToList();
        }

        public PCCluster GetCluster(int id)
        {
            // A missing id gives null instead of throwing.
            if (Clusters.TryGetValue(id, out PCCluster cluster)) { return cluster; }
            return null;
        }

        public void SetCluster(int id, PCCluster cluster)
        {
            Clusters[id] = cluster;
        }
        //IConditionClusterContext interface

        //IConditionCitizenContext interface
        public List<int> GetCitizenKeys()
        {
            return this.Citizens.Keys.ToList();
        }

        public PCCitizen GetCitizen(int id)
        {
            if (this.Citizens.TryGetValue(id, out PCCitizen citizen)) { return citizen; }

            return null;
        }

        public void SetCitizen(int id, PCCitizen citizen)
        {
            this.Citizens[id] = citizen;
        }
        //IConditionCitizenContext interface

    }
}
