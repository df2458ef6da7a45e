/*
 * Keeps a list of allowed tribes and raises an event each time ToggleTribeAllow adds a tribe or
 * removes one.
 */
using System;
using System.Collections.Generic;
using IXRANEX;
using UnityEngine;

namespace PC.Citizens
{
    public class PCCitizenTribeFilter : VMSerializableScriptableObject
    {
        [SerializeField] List<PCCitizenTribe> AllowedTribes;

        [field: SerializeField] public event Action<PCCitizenTribe> EventTribeToggledToAllowed;
        [field: SerializeField] public event Action<PCCitizenTribe> EventTribeToggledToNotAllowed;

        public void Initialize(List<PCCitizenTribe> initialAllowedTribes)
        {
            // The list is copied, so later edits to the caller's list do not affect the filter.
            // Null starts the filter empty.
            AllowedTribes = initialAllowedTribes != null
                ? new List<PCCitizenTribe>(initialAllowedTribes)
                : new List<PCCitizenTribe>();
        }

        public List<PCCitizenTribe> GetAllowedTribes()
        {
            // Returns the live list itself, so changes made through it raise neither event.
            return AllowedTribes;
        }

        public bool IsTribeAllowed(PCCitizenTribe tribe)
        {
            return AllowedTribes.Contains(tribe);
        }

        public void ToggleTribeAllow(PCCitizenTribe tribe)
        {
            if (AllowedTribes.Contains(tribe))
            {
                AllowedTribes.Remove(tribe);
                EventTribeToggledToNotAllowed?.Invoke(tribe);
            }
            else
            {
                AllowedTribes.Add(tribe);
                EventTribeToggledToAllowed?.Invoke(tribe);
            }
        }

        public void DisableAll()
        {
            // The loop walks backwards because each toggle removes the tribe at i, and a forward
            // walk would skip entries. Every removal raises EventTribeToggledToNotAllowed.
            for (int i = AllowedTribes.Count - 1; i >= 0; i--)
            {
                ToggleTribeAllow(AllowedTribes[i]);
            }
        }
    }
}
