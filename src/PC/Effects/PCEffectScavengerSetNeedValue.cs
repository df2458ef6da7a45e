/*
 * Sets one need of the scavenger's citizen to an integer, either at once or by queueing it as a
 * scavenger need value. Values are the need ID and the integer, then an optional flag that chooses
 * the queued path. A further optional flag also queues the value for a random number of fellow
 * workers, when the scavenger's building lacks global storage access.
 */
using PC.Citizens.Needs;
using PC.Conditions;
using PC.Logistics;
using UnityEngine;
using System.Linq;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectScavengerSetNeedValue", menuName = "PC/Effects/Scavenger/SetNeedValue")]
    public class PCEffectScavengerSetNeedValue : PCEffectScavenger
    {
        protected override int RequiredNumberOfValues => 2;

        protected override int MaxAllowedNumberOfValues => 4;

        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context, PCLogisticRequestExecutor scavenger)
        {
            if (!scavenger) { Debug.LogError($"There is no scavenger."); return; }

            // The need is looked up on the scavenger's own citizen, and that same need instance is
            // then queued for the other workers too.
            string id = effectDescription.Values[0];
            if (!TryParseToInt(effectDescription.Values[1], out int valueToSetTo))
            {
                Debug.LogError($"Incorrect format of 2nd value. {effectDescription.Values[1]} is not int");
                return;
            }

            if (!scavenger.Citizen.NeedManager.TryGetNeedInstanceByID(id, out PCCitizenNeedInstance need))
            {
                Debug.LogError($"There is no need with ID: {id}");
                return;
            }

            // The queued path runs only when a third value parses as true; any other third value,
            // including one that fails to parse, falls to the immediate set below.
            if (effectDescription.Values.Count >= 3 && bool.TryParse(effectDescription.Values[2], out bool applyToScavengersCollectiveNeed) && applyToScavengersCollectiveNeed)
            {
                scavenger.Citizen.NeedManager.EnqueueScavengerNeedValue(need, valueToSetTo);

                if (effectDescription.Values.Count >= 4 && bool.TryParse(effectDescription.Values[3], out bool affectGroup) && affectGroup)
                {
                    var workforceProvider = scavenger.ExecutorBase.RelatedWorkforce.GetWorkforceProvider();
                    if (workforceProvider is PCBuildingInstance buildingInstance && !buildingInstance.HasAccessToGlobalStorage)
                    {
                        var workersCount = buildingInstance.GetPrimaryWorkforce().WorkingCitizens.Count;
                        // Integer Random.Range excludes its upper bound, so with 4 workers this
                        // yields 0 to 3 and never all of them; 0 ends the effect here.
                        var affectedWorkersCount = UnityEngine.Random.Range(0, workersCount);

                        if (affectedWorkersCount <= 0)
                        {
                            return;
                        }

                        // The scavenger's own citizen is left out so it is not queued twice; the
                        // first affectedWorkersCount of the remaining workers are taken in list
                        // order.
                        var workers = buildingInstance.GetPrimaryWorkforce().WorkingCitizens.Where(w => w != scavenger.Citizen).ToList();

                        for (int i = 0; i < affectedWorkersCount; ++i)
                        {
                            workers[i].NeedManager.EnqueueScavengerNeedValue(need, valueToSetTo);
                        }
                    }
                }
            }
            else
            {
                // RefreshStatus follows SetValue so the need's status reflects the new value at
                // once.
                need.SetValue(valueToSetTo);
                need.RefreshStatus();
            }
        }
    }
}
