using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.ContentLock
{
    /// <summary>
    /// Active locks and the callbacks notified when each lock changes.
    /// </summary>
    public class PCContentLockManagerState : VMSerializableScriptableObject
    {
        public enum EContentLockType
        {
            LawTree,
            TribePanel,
            DistrictView,
            RelationshipPanel,
            TechTree,
            MainToolbar,
            FilterView,
        }

        public delegate void ContentLockChanged(bool isLocked);
        
        /// <summary>
        /// A set, so adding a lock twice keeps one entry.
        /// </summary>
        public HashSet<EContentLockType> ActiveContentLocks = new HashSet<EContentLockType>();

        [NonSerialized]
        public Dictionary<EContentLockType, ContentLockChanged> LockChangeDelegatesByLockType = new Dictionary<EContentLockType, ContentLockChanged>();

        /// <summary>
        /// Adds multiple locks at once, making sure which sets off their relevant gameData data changes via AddContentLock
        /// </summary>
        public void AddContentLocks(List<EContentLockType> locks)
        {
            // Each lock goes through AddContentLock, so each fires its callback.
            locks.ForEach(AddContentLock);
        }
        
        /// <summary>
        /// Adds a content lock if it doesn't already exist, firing off the relevant data updated
        /// Note: This will cause the relevant UI elements to handle disabling their functionality, gray out their buttons, and so on.
        /// </summary>
        public void AddContentLock(EContentLockType lockType)
        {
            if (!ActiveContentLocks.Contains(lockType))
            {
                ActiveContentLocks.Add(lockType);
            }

            // Fires even when the lock was already active, so listeners can get true repeatedly.
            if (LockChangeDelegatesByLockType.TryGetValue(lockType, out var callback))
            {
                callback(true);
            }
        }
        
        /// <summary>
        /// Removes a content lock if it exists, firing off the relevant data updater
        /// Note: This will cause the relevant UI elements to handle re-enabling functionality, un-gray their buttons, and so on.
        /// </summary>
        public void RemoveAllContentLocks() => new List<EContentLockType>(ActiveContentLocks).ForEach(RemoveContentLock);
        public void RemoveContentLock(EContentLockType lockType)
        {
            // Locks that are not active are ignored and fire no callback.
            if (!ActiveContentLocks.Contains(lockType))
            {
                return;
            }

            ActiveContentLocks.Remove(lockType);
            if (LockChangeDelegatesByLockType.TryGetValue(lockType, out var callback))
            {
                callback(false);
            }
        }

        /// <summary>
        /// Multicast: several listeners can register for the same lock.
        /// </summary>
        public void AddLockChangeCallback(EContentLockType lockType, ContentLockChanged callback)
        {
            if (LockChangeDelegatesByLockType.ContainsKey(lockType))
            {
                LockChangeDelegatesByLockType[lockType] += callback;
            }
            else
            {
                LockChangeDelegatesByLockType.Add(lockType, callback);
            }
        }

        public void RemoveLockChangeCallback(EContentLockType lockType, ContentLockChanged callback)
        {
            if (LockChangeDelegatesByLockType.ContainsKey(lockType))
            {
                LockChangeDelegatesByLockType[lockType] -= callback;
            }
            
            // Remove the entry from the dictionary if it's empty.
            if (LockChangeDelegatesByLockType.ContainsKey(lockType) && LockChangeDelegatesByLockType[lockType] == null)
            {
                LockChangeDelegatesByLockType.Remove(lockType);
            }
        }
    }
}
