/*
 * Grants a token to the derelict module event in progress. It needs both the module that owns the
 * event and the logistic executor that started it. It looks up the token by the id in the single
 * value, assigns it and completes the event.
 */
using System.Collections.Generic;
using PC.Buildings;
using PC.Conditions;
using PC.GameEvents;
using PC.Logistics;
using PC.Tokens;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityModuleAddToken", menuName = "PC/Effects/City/ModuleAddToken")]
    public class PCEffectCityModuleAddToken : PCEffectCity
    {
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCTokensManager TokensManager;


        protected override int RequiredNumberOfValues => 1;


        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            PCBuildingDerelictModule module = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            PCLogisticRequestExecutor relatedExecutor = DerelictModulesDataManager.GetState().CurrentModuleEventInitializer;
            // A missing owner, a missing initializer or a structure without a building instance
            // ends the effect silently and leaves the event open.
            if (!module || !relatedExecutor || module.RelatedStructureInstance.GetStructureContent() is not PCBuildingInstance relatedBuilding)
            {
                return;
            }

            // Token
            if (!TokensManager.GetState().TokenByID.TryGetValue(effectDescription.Values[0], out PCToken token))
            {
                Debug.LogError("No Token: " + effectDescription.Values[0]);
                return;
            }

            // The token goes in a one-element list and is assigned through the controller reached
            // via the structure's ProvideBuildingInstance, while completion uses the building
            // taken from the structure content.
            PCTokensController.AssignDerelictTokens(relatedExecutor,
                module.RelatedStructureInstance.ProvideBuildingInstance.DerelictModulesController, new List<PCToken> { token });
            relatedBuilding.DerelictModulesController.CompleteEvent();
        }
    }
}
