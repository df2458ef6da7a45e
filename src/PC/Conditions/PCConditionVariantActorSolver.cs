/*
 * Variant solver over actors: it keeps only the conditions that target actors and uses the
 * affiliated actors of active tribes as candidate elements. It also acts as an actor context that
 * reads from whichever variant is currently selected. SetResults copies a chosen variant's
 * assignments back into the outer context the solver was built with. The constructor fills every
 * field before it calls Initialize.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Actors;
using PC.Citizens;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions {
public class PCConditionVariantActorSolver : PCConditionVariantSolver<PCActorInstance>, IConditionActorContext {
    protected override PCCondition.ETarget Target { get { return PCCondition.ETarget.Actor; } }
    protected override List<PCActorInstance> AllElements { get { return AllActorsAtYourTribes; } }


    private List<PCActorInstance> AllActorsAtYourTribes;
    private IConditionActorContext ActorContext;


    public PCConditionVariantActorSolver(PCCitizenManager citizenManager, PCActorsManager actorsManager, IReadOnlyCollection<PCConditionDescription> conditions,
    IConditionContext context, IConditionDefaultContext preSetContext) {
        SelectedConditions = conditions.Where((c) => { return c.Target == PCCondition.ETarget.Actor; }).ToList();
        AllConditions = conditions;
        ActorContext = context as IConditionActorContext;
        if (ActorContext == null) {
            Debug.LogError("PCConditionVariantActorSolver: given context is not IConditionActorContext");
        }
        // Taken once at construction, so actors that join or leave later are not seen by this
        // solver.
        AllActorsAtYourTribes = actorsManager.GetCachedAffiliatedActorsWithActiveTribesCopy();
        Initialize(preSetContext);
    }


    public List<int> GetActorKeys() {
        return ActorContext.GetActorKeys();
    }
    public PCActorInstance GetActor(int id) {
        // Looks up the id in the variant picked by VariantIterator, so the result changes whenever
        // the container moves that iterator.
        return Variants[VariantIterator].Id2Element[id];
    }
    public bool IsAnyActorAssigned() {
        return !Variants[VariantIterator].Id2Element.IsNullOrEmpty();
    }
    public void SetActor(int id, PCActorInstance actor) {
    }


    /// <summary>
    /// Writes every id-to-actor pair of the chosen variant into the original context through its
    /// own SetActor.
    /// </summary>
    public override void SetResults(PCConditionVariantSolver<PCActorInstance>.Variant variant) {
        foreach (KeyValuePair<int, PCActorInstance> kvp in variant.Id2Element) {
            ActorContext.SetActor(kvp.Key, kvp.Value);
        }
    }
}
}
