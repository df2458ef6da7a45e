/*
 * Keeps the set of deposit groups and raises an add or remove event whenever a group is registered
 * or unregistered. OnDestroy detaches all listeners and drops the set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PC.Extensions;
using PC.Notifications;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Buildings
{
    public class DepositGroupManagerState : VMSerializableScriptableObject
    {
        [field: SerializeField]
        public event Action<IDepositGroup> EventGroupAdded;
        [field: SerializeField]
        public event Action<IDepositGroup> EventGroupRemoved;
        public HashSet<IDepositGroup> Groups = new HashSet<IDepositGroup>();

        public override void OnDestroy()
        {
            base.OnDestroy();
            EventGroupAdded   = null;
            EventGroupRemoved = null;
            Groups?.Clear();
            Groups = null;
        }
        public void RegisterGroup(IDepositGroup group)
        {
            Groups.Add(group);
            // This event fires even when the group was already in the set, because the result of
            // HashSet.Add is not checked.
            EventGroupAdded?.Invoke(group);
        }
        public void UnregisterGroup(IDepositGroup group)
        {
            Groups.Remove(group);
            EventGroupRemoved?.Invoke(group);
        }
    }
}
