/*
 * Finishes a build in a single Run: once the base checks pass, it takes the materials from the
 * global resource manager, runs the archetype's finish hook and notifies the run listeners. Its
 * progress is always reported as complete.
 */
using UnityEngine;
using IXRANEX;

namespace PC
{
    public class PCConstructionInstantCommand : PCConstructionCommand
    {
        /// <summary>
        /// Takes nothing when the base checks fail. A null archetype logs an error and returns
        /// false.
        /// </summary>
        public override bool Run()
        {
            if (!base.Run())
            {
                return false;
            }
            if (ArchetypeToConstruct != null)
            {
                ResourceManager.TakeResources( GetMaterials() );
                ArchetypeToConstruct.OnConstructionCommandFinished(this, false);

                this.ConstructionRunnedListeners?.Invoke();

                return true;
            }
            else
            {
                Debug.LogError("PCBuildInstantCommand.Run Failed! - We shouldn't be here!");
            }

            return false;
        }

        public override float GetProductionProgress()
        {
            return 1;
        }
    }
}
