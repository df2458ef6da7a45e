/*
 * Builds and switches a set of child trait instances that a parent trait unlocks. Initialize turns
 * trait ids into instances through the injected traits manager, giving each one the parent's
 * owner. Unlock then activates or deactivates all of them together. ChangeAffectedTribes passes a
 * tribe set down to tribe-modifying children and into nested unlockers. Initialize has to run
 * after injection and before Unlock, because only Initialize fills TraitUnlocks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitTraitContentUnlocker : VMSerializableScriptableObject, IPCTraitContentUnlockerProvider
    {
        /// <summary>
        /// Injected, and dereferenced inside Initialize, so injection has to finish before
        /// Initialize is called.
        /// </summary>
        [Inject]
        private PCTraitsManager TraitsManager;
        [SerializeField]
        private PCTraitInstance ParentTrait;
        /// <summary>
        /// Holds the child instances created by Initialize, and is serialized together with this
        /// object.
        /// </summary>
        [SerializeField]
        private List<PCTraitInstance> TraitUnlocks = new List<PCTraitInstance>();
        /// <summary>
        /// Ids that the manager cannot resolve are skipped without a warning. A second call appends
        /// another set of instances and does not clear the first.
        /// </summary>
        public void Initialize(List<string> traitIds, PCTraitInstance parentTrait)
        {
            ParentTrait = parentTrait;
            foreach (var traitId in traitIds)
            {
                if (TraitsManager.TryGetTraitById(traitId, out var trait, false))
                {
                    // Each child is created with this unlocker as its creator and with the
                    // parent's owner and owner id, so it targets the same object as the parent.
                    var traitInstance = TraitsManager.CreateTraitInstance(this, trait, ParentTrait.Owner, ParentTrait.OwnerId);
                    TraitUnlocks.Add(traitInstance);
                }
            }
        }
        public void Unlock(bool traitIsActivating)
        {
            // On deactivation, callbacks are cleared on every child before the loop below
            // deactivates any of them. On activation, callbacks are left untouched.
            if (!traitIsActivating && TraitUnlocks.IsNullOrEmpty() == false)
            {
                TraitUnlocks.ForEach((tr) =>
                {
                    tr.ClearCallbacks();
                });
            }
            foreach (var t in TraitUnlocks)
            {
                // Children already in the requested state are skipped, so calling Unlock(true)
                // twice calls Activate only once per child.
                if (traitIsActivating)
                {
                    if (!t.IsActivated)
                    {
                        t.Activate();
                    }
                }
                else
                {
                    if (t.IsActivated)
                    {
                        t.Deactivate();
                    }
                }
            }
        }

        /// <summary>
        /// Only children of the two matched types receive the tribes, and any other child is
        /// ignored. Nested unlockers recurse, so grandchildren are reached too, and content
        /// instances without an unlocker are skipped by the null check.
        /// </summary>
        public void ChangeAffectedTribes(IEnumerable<Citizens.PCCitizenTribe> tribes)
        {
            foreach (var traitUnlock in TraitUnlocks)
            {
                if(traitUnlock is PCTraitInstanceModifyTribeFeature traitInstanceModifyTribeFeature)
                {
                    traitInstanceModifyTribeFeature.ChangeAffectedTribes(tribes);
                }
                else if(traitUnlock is PCTraitInstanceUnlockContent content)
                {
                    content.GetTraitContentUnlocker()?.ChangeAffectedTribes(tribes);
                }
            }
        }
    }
}
