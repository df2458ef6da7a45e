/*
 * Holds the tribes, leaders, actors and clusters that a condition is evaluated against, each keyed
 * by an int id and serialized to JSON. The getters return null for an unknown id instead of
 * throwing. The setters replace any existing entry with the same id. Returning the object to the
 * pool empties all four dictionaries, so a reused instance starts with no entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using PC;
using PC.Citizens;
using PC.Actors;
using PC.Conditions;
using IXRANEX;

public class PCConditionDefaultContext : VMSerializableScriptableObject, IConditionDefaultContext, IVMPoolable
{
    /// <summary>
    /// The JSON property names are single letters, so renaming a property does not change saved
    /// data, but changing "T", "L", "A" or "C" does.
    /// </summary>
    [field: SerializeField]
    [field: JsonProperty(PropertyName = "T")]
    public Dictionary<int, PCCitizenTribe> Tribes { get; private set; } = new();
    [field: SerializeField]
    [field: JsonProperty(PropertyName = "L")]
    public Dictionary<int, PCCitizenLeader> Leaders { get; private set; } = new();
    [field: SerializeField]
    [field: JsonProperty(PropertyName = "A")]
    public Dictionary<int, PCActorInstance> Actors { get; private set; } = new();
    [field: SerializeField]
    [field: JsonProperty(PropertyName = "C")]
    public Dictionary<int, PCCluster> Clusters { get; private set; } = new();

    public void ClearConditionContext()
    {
        Tribes.Clear();
        Leaders.Clear();
        Actors.Clear();
        Clusters.Clear();
    }

    public string GetContextId() => "";

    /// <summary>
    /// ToList gives a new list, so callers can change Tribes while they walk the returned keys.
    /// </summary>
    public List<int> GetTribeKeys() => Tribes.Keys.ToList();

    public PCCitizenTribe GetTribe(int id) => Tribes.TryGetValue(id, out var tribe) ? tribe : null;

    public void SetTribe(int id, PCCitizenTribe tribe) => Tribes[id] = tribe;

    public List<int> GetLeaderKeys() => Leaders.Keys.ToList();

    public PCCitizenLeader GetLeader(int id) => Leaders.TryGetValue(id, out var leader) ? leader : null;

    public void SetLeader(int id, PCCitizenLeader leader) => Leaders[id] = leader;

    public bool IsAnyActorAssigned() => Actors.IsNullOrEmpty() == false;

    /// <summary>
    /// Returns the first value in dictionary enumeration order, so with several actors the choice
    /// does not follow the ids.
    /// </summary>
    public PCActorInstance GetAssignActor() => Actors.IsNullOrEmpty() == false? Actors.Values.First() : null;

    public List<int> GetActorKeys() => Actors.Keys.ToList();

    public PCActorInstance GetActor(int id) => Actors.TryGetValue(id, out var actor) ? actor : null;

    public void SetActor(int id, PCActorInstance actor) => Actors[id] = actor;

    public List<int> GetClusterKeys() => Clusters.Keys.ToList();

    public PCCluster GetCluster(int id) => Clusters.TryGetValue(id, out var cluster) ? cluster : null;

    public void SetCluster(int id, PCCluster cluster) => Clusters[id] = cluster;

    /// <summary>
    /// Clearing on return to the pool keeps entries from leaking into the next user of this
    /// instance.
    /// </summary>
    public void OnReturnToPool() => ClearConditionContext();
}
