/*
 * Variant solver over tribe leaders. It keeps only the leader-targeted conditions and builds its
 * candidates from the leaders of the active tribes. Any leaders supplied by a preset leader
 * context are added to that list. Lookups read from the selected variant. SetResults writes a
 * chosen variant's leader assignments into the original leader context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions {
public class PCConditionVariantLeaderSolver : PCConditionVariantSolver<PCCitizenLeader>, IConditionLeaderContext {
    protected override PCCondition.ETarget Target { get { return PCCondition.ETarget.Leader; } }
    protected override List<PCCitizenLeader> AllElements { get { return AllLeaders; } }


    private List<PCCitizenLeader> AllLeaders;
    private IConditionLeaderContext LeaderContext;


    public PCConditionVariantLeaderSolver(PCCitizenManager citizenManager, IReadOnlyCollection<PCConditionDescription> conditions,
    IConditionContext context, IConditionDefaultContext preSetContext) {
        SelectedConditions = conditions.Where((c) => { return c.Target == PCCondition.ETarget.Leader; }).ToList();
        AllConditions = conditions;
        LeaderContext = context as IConditionLeaderContext;
        if (LeaderContext == null) {
            Debug.LogError("PCConditionVariantLeaderSolver: given context is not IConditionLeaderContext");
        }
        // One leader per active tribe, taken in the order the citizen manager returns the tribes.
        AllLeaders = citizenManager.GetCachedActiveTribes().Select(tribe => { return tribe.TribeLeader; }).ToList();

        // Leaders from the preset context join the candidates even when their tribe is not active.
        // The Contains check prevents duplicates. For example, with active tribes A and B, and
        // preset leaders of C and A, the list becomes A, B, C.
        if (preSetContext != null) {
            IConditionLeaderContext preSetLeaderContext = preSetContext as IConditionLeaderContext;
            if (preSetLeaderContext != null) {
                List<int> leaderKeys = preSetLeaderContext.GetLeaderKeys();
                for (int iLeader = 0; iLeader < leaderKeys.Count; iLeader++) {
                    PCCitizenLeader leader = preSetLeaderContext.GetLeader(leaderKeys[iLeader]);
                    if (!AllLeaders.Contains(leader)) {
                        AllLeaders.Add(leader);
                    }
                }
            }
        }
        Initialize(preSetContext);
    }


    public List<int> GetLeaderKeys() {
        return LeaderContext.GetLeaderKeys();
    }
    public PCCitizenLeader GetLeader(int id) {
        return Variants[VariantIterator].Id2Element[id];
    }
    public void SetLeader(int id, PCCitizenLeader leader) {
    }


    public override void SetResults(PCConditionVariantSolver<PCCitizenLeader>.Variant variant) {
        foreach (KeyValuePair<int, PCCitizenLeader> kvp in variant.Id2Element) {
            LeaderContext.SetLeader(kvp.Key, kvp.Value);
        }
    }
}
}
