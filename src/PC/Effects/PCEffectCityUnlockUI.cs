/*
 * Parses the first value as a content lock type name and removes that lock. An unknown name logs a
 * warning and changes nothing.
 */
using PC.Audio;
using PC.ContentLock;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using Zenject;

namespace PC.Effects
{
    [CreateAssetMenu(fileName = "EffectCityUnlockUI", menuName = "PC/Effects/City/UnlockUI")]
    public class PCEffectCityUnlockUI : PCEffectCity
    {
        [Inject]
        private PCContentLockManager ContentLockManager;

        /// <summary>
        /// Both log ids are replaced by a fixed marker instead of the id built from Target and
        /// EffectId.
        /// </summary>
        protected override string LogId => "doNotShowAsOutcome";
        protected override string SecondaryLogId => "doNotShowAsOutcome";
        
        protected override int RequiredNumberOfValues => 1;
        
        protected override void Execute(PCEffectDescription effectDescription, IConditionContext context)
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings.
            if (!System.Enum.TryParse<PCContentLockManagerState.EContentLockType>(effectDescription.Values[0], out var contentLockType))
            {
                Debug.LogWarningFormat("Unknown content lock type: {0}!", effectDescription.Values[0]);
                return;
            }
            
            ContentLockManager.RemoveContentLock(contentLockType);
            // A neutral entry with no parameters is recorded after the lock is removed.
            AddLog(PCGameEventsLogEntry.ELogType.Neutral);
        }
    }
}
