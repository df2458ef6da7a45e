/*
 * Base for scavenger effects: it reads the current module event initializer from the injected
 * derelict-module data state and passes it to the derived effect as the scavenger.
 */
using PC.Buildings;
using PC.Conditions;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    public abstract class PCEffectScavenger : PCEffect
    {
        [Inject] protected PCBuildingDerelictModulesDataManager DerelictModulesDataManager;

        public override PCCondition.ETarget Target => PCCondition.ETarget.Scavenger;

        /// <summary>
        /// The value is passed on unchecked, so each derived effect deals with a missing scavenger
        /// itself.
        /// </summary>
        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            Execute(effectDescription, context, this.DerelictModulesDataManager.GetState().CurrentModuleEventInitializer);
        }

        protected abstract void Execute(PCEffectDescription effectDescription, IConditionContext context, PC.Logistics.PCLogisticRequestExecutor scavenger);
    }
}
