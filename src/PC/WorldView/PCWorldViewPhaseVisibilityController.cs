/*
 * Shows one list of objects for each day phase and hides the others, driven by a string event that
 * carries the phase name. Each event starts a coroutine that waits a random delay before
 * refreshing. An emergency-shift list can be switched on top of the phase lists.
 * CurrentPhaseObjects and EmergencyShiftIsActive are shared between the two paths so that each
 * path leaves the other's objects alone.
 */
using UnityEngine;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using System.Linq;
using ModsToolkit;


namespace PC.WorldView
{
    public class PCWorldViewPhaseVisibilityController : SerializedMonoBehaviour
    {
        [SerializeField]
        List<GameObject> ObjectsVisibleInWorkPhase = new List<GameObject>();

        [SerializeField]
        List<GameObject> ObjectsVisibleInLeisurePhase = new List<GameObject>();

        [SerializeField]
        List<GameObject> ObjectsVisibleInRestPhase = new List<GameObject>();

        [SerializeField]
        List<GameObject> ObjectsVisibleInEmergencyShift = new List<GameObject>();


        /// <summary>
        /// Must be set before SetObjectsVisibility runs, because that method reads it to decide
        /// which objects to skip.
        /// </summary>
        bool EmergencyShiftIsActive = false;


        bool ObjectsVisibleInWorkPhaseHaveSomeNulls => ObjectsVisibleInWorkPhase.Any(s => (!s));
        bool ObjectsVisibleInLeisurePhaseHaveSomeNulls => ObjectsVisibleInLeisurePhase.Any(s => (!s));
        bool ObjectsVisibleInRestHaveSomeNulls => ObjectsVisibleInRestPhase.Any(s => (!s));
        bool ObjectsVisibleInEmergencyHaveSomeNulls => ObjectsVisibleInEmergencyShift.Any(s => (!s));


        [SerializeField]
        PCCoreEventStringParameter CoreEventNewPhase;



        /// <summary>
        /// Stays null until a refresh matches one of the known phase names.
        /// </summary>
        List<GameObject> CurrentPhaseObjects;


        //---------------------------------------------------------------------------


        public void InitializeFromModData(ModBuildingData modBuildingData)
        {
            // ToList gives this component its own lists, separate from the mod data's collections.
            ObjectsVisibleInWorkPhase = modBuildingData.ObjectsVisibleInWorkPhase.ToList();
            ObjectsVisibleInLeisurePhase = modBuildingData.ObjectsVisibleInLeisurePhase.ToList();
            ObjectsVisibleInRestPhase = modBuildingData.ObjectsVisibleInRestPhase.ToList();
            ObjectsVisibleInEmergencyShift = modBuildingData.ObjectsVisibleInEmergencyShift.ToList();
        }


        void Start()
        {
            AssignEvents();
        }


        void OnEnable()
        {
            AssignEvents();
        }

        void OnDisable()
        {
            if (CoreEventNewPhase)
            {
                CoreEventNewPhase.Event -= RequestPhaseVisibilityChange;
            }
        }


        void AssignEvents()
        {
            if (!CoreEventNewPhase)
            {
                Debug.LogError("Reference for CoreEventNewPhase is required in prefab " + this, this);
                return;
            }

            // Removing before adding keeps a single subscription, even though both Start and
            // OnEnable call this.
            CoreEventNewPhase.Event -= RequestPhaseVisibilityChange;
            CoreEventNewPhase.Event += RequestPhaseVisibilityChange;
        }

        void RequestPhaseVisibilityChange(string phase)
        {
            StartCoroutine(PhaseVisibilityChangeCoroutine(phase));
        }

        System.Collections.IEnumerator PhaseVisibilityChangeCoroutine(string phase)
        {
            // UnityEngine.Random gives a delay between 0 and 3 seconds, so instances react at
            // staggered times.
            yield return new WaitForSeconds(Random.Range(0, 3.0f));

            RefreshVisibility(phase);
        }

        public void RefreshVisibility(string phase)
        {
            var tuples = new List<(string, List<GameObject>)>
            {
                ("Phase_Work", ObjectsVisibleInWorkPhase),
                ("Phase_Leisure", ObjectsVisibleInLeisurePhase),
                ("Phase_Rest", ObjectsVisibleInRestPhase)
            };

            // Ordering by a bool puts false first, so the matching phase is processed last and
            // objects shared with other lists end up visible. A phase name that matches no entry
            // hides all three lists and keeps the previous CurrentPhaseObjects.
            foreach (var (p, objs) in tuples.OrderBy(p => p.Item1.Equals(phase)))
            {            
                bool isActiveObject = p.Equals(phase);
                if (isActiveObject)
                {
                    CurrentPhaseObjects = objs;
                }

                SetObjectsVisibility(isActiveObject, objs);
            }
        }

        public void SetEmergencyShiftVisibility(bool visibility)
        {
            EmergencyShiftIsActive = visibility;
            SetObjectsVisibility(visibility, ObjectsVisibleInEmergencyShift);
        }

        void SetObjectsVisibility(bool visibility, List<GameObject> objects)
        {
            bool nullFound = false;

            foreach (var o in objects)
            {
                if (!o)
                {
                    nullFound = true;
                    continue;
                }


                // During an emergency, phase updates leave emergency objects untouched. When the
                // emergency list is hidden, objects of the current phase stay as they are.
                if (EmergencyShiftIsActive)
                {
                    if ((objects != ObjectsVisibleInEmergencyShift) &&
                        ObjectsVisibleInEmergencyShift != null && ObjectsVisibleInEmergencyShift.Contains(o) == true)
                    {
                        continue;
                    }
                }
                else if (objects == ObjectsVisibleInEmergencyShift && CurrentPhaseObjects != null && CurrentPhaseObjects.Contains(o) == true)
                {
                    continue;
                }


                o.TrySetActive(visibility);
            }


            // Null entries are skipped and reported once per call.
            if (nullFound)
            {
                Debug.LogError($"{this} has Nulls in one of Objects per phase list");
            }
        }
    }
}
