/*
 * Builds a runtime unit and instance for every content unit asset, grouped by sequence id. It then
 * answers text lookups for a sequence by joining the translated bodies of units whose conditions
 * pass. Initialize must run before ContentForId, since it fills the groups and creates the
 * condition context. After OnDestroy the dictionary is null, so lookups throw.
 */
using System;
using System.Collections.Generic;
using PC.Conditions;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = System.Object;

namespace PC.ContentUnit
{
    public class PCContentUnitManagerState : VMSerializableScriptableObject
    {
        [Inject]
        public PCConditionManager ConditionManager;

        [SerializeField] 
        private PCConditionDefaultContext DefaultContext;
        
        [SerializeField]
        private Dictionary<string, List<PCContentUnitInstance>> AllContentUnitBySeqId =
            new Dictionary<string, List<PCContentUnitInstance>>();

        public void Initialize(PCContentUnitAssetSet actorsSet)
        {

            foreach (var asset in actorsSet.GetAssets())
            {
                var unit = GenericFactory.Create<PCContentUnit>(this, nameof(PCContentUnit));
                unit.Initialize(asset);
                
                var instance = GenericFactory.Create<PCContentUnitInstance>(this);
                instance.Initialize(unit);

                // Units keep asset order within each sequence list, and that order decides which
                // unit wins for an element; calling Initialize again appends duplicates instead of
                // rebuilding.
                if (!AllContentUnitBySeqId.TryGetValue(unit.Asset.Data.SequenceID, out var tmpList))
                {
                    tmpList = new List<PCContentUnitInstance>();
                    AllContentUnitBySeqId[unit.Asset.Data.SequenceID] = tmpList;
                }
                tmpList.Add(instance);
            }
            

            DefaultContext = PoolingManager.Create<PCConditionDefaultContext>(this);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            AllContentUnitBySeqId?.Clear();
            AllContentUnitBySeqId = null;
            DefaultContext = null;
        }

        /// <returns>Empty string if there are no matches</returns>
        public string ContentForId(String seqId, IConditionContext contextForLocalisation = null)
        {
            if (!AllContentUnitBySeqId.TryGetValue(seqId, out var unitsInstances))
            {
                return "";
            }

            string str = "";
            List<string> elementIdsIAlreadyUsed = new List<string>();
            foreach (var instance in unitsInstances)
            {
                // Only the first unit per ElementId whose conditions pass is used, and conditions
                // are checked against DefaultContext, not the localisation context.
                if (
                    !(elementIdsIAlreadyUsed.Contains(instance.ContentUnit.Asset.Data.ElementId))
                    && ConditionManager.CheckConditions(instance.ContentUnit.Asset.ConditionDescriptionsReadOnly, instance.ContentUnit.Asset.Data.Dependencies, DefaultContext)
                    )
                {
                    // An element id is recorded only after its unit passes, so a failing unit does
                    // not block a later one with the same element: units A(e1, fails), B(e1),
                    // C(e1), D(e2) yield B's text, a space, then D's text.
                    elementIdsIAlreadyUsed.Add(instance.ContentUnit.Asset.Data.ElementId);
                    if (!str.IsNullOrEmpty())
                    {
                        str += " ";
                    }
                    
                    str += instance.ContentUnit.Asset.Data.BodyKey.GetTranslationFromId(context:contextForLocalisation);
                }
                
            }

            return str;
        }
    }
}
