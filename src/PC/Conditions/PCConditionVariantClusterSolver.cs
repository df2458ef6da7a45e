/*
 * Variant solver over clusters. It keeps only the conditions that target clusters, takes a copy of
 * all clusters as the candidates, and answers cluster lookups from the variant that is currently
 * selected. SetResults pushes each id-to-cluster pair of a chosen variant into the original
 * cluster context.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions {
public class PCConditionVariantClusterSolver : PCConditionVariantSolver<PCCluster>, IConditionClusterContext {
    protected override PCCondition.ETarget Target { get { return PCCondition.ETarget.Cluster; } }
    protected override List<PCCluster> AllElements { get { return Clusters; } }


    private List<PCCluster> Clusters;
    private IConditionClusterContext ClusterContext;


    public PCConditionVariantClusterSolver(
        PCClusterManager clusterManager, IReadOnlyCollection<PCConditionDescription> conditions,
        IConditionContext context, IConditionDefaultContext preSetContext) {
        SelectedConditions = conditions.Where((c) => { return c.Target == PCCondition.ETarget.Cluster; }).ToList();
        AllConditions = conditions;
        ClusterContext = context as IConditionClusterContext;
        if (ClusterContext == null) {
            Debug.LogError("PCConditionVariantClusterSolver: given context is not IConditionClusterContext");
        }
        // The copy is made once per solver, so changes to the cluster manager afterwards do not
        // affect its candidates.
        Clusters = clusterManager.GetClustersCopy();
        Initialize(preSetContext);
    }


    public List<int> GetClusterKeys() {
        return ClusterContext.GetClusterKeys();
    }
    public PCCluster GetCluster(int id) {
        // Reads from the variant chosen by VariantIterator. The answer therefore depends on which
        // combination the container selected last.
        return Variants[VariantIterator].Id2Element[id];
    }
    public void SetCluster(int id, PCCluster actor) {
    }


    public override void SetResults(PCConditionVariantSolver<PCCluster>.Variant variant) {
        foreach (KeyValuePair<int, PCCluster> kvp in variant.Id2Element) {
            ClusterContext.SetCluster(kvp.Key, kvp.Value);
        }
    }
}
}
