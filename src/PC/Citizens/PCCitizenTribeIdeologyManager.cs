/*
 * Builds a tribe's ideology instances from its asset data and derives a main and a secondary
 * ideology, their combination type, and whether the pair counts as radical. The main ideology is
 * drawn from instances whose Value is 2, preferring those that are not already the main one of
 * another tribe. The secondary comes from the rest of that group or, if that yields none, from the
 * other instances. Picks happen only while a slot is empty, so recalculations triggered by an
 * instance's modified event keep the pair and only recompute the combination, the display flags
 * and the radical flag.
 */
using System.Collections.Generic;
using IXRANEX;
using UnityEngine;
using System.Linq;
using Sirenix.Utilities;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenTribeIdeologyManager : VMSerializableScriptableObject
    {
        [Inject] PCCitizenManager CitizenManager;
        [Inject] PCDefaults Defaults;
        [SerializeField] PCCitizenTribe Tribe;
        [SerializeField] private List<PCCitizenIdeologyInstance> Ideologies = new List<PCCitizenIdeologyInstance>();
        [SerializeField] PCCitizenIdeologyInstance MainIdeology;
        [SerializeField] PCCitizenIdeologyInstance SecondaryIdeology;

        #region Read-Only

        [field: SerializeField] public EIdeologyCombinationType IdeologyCombination { get; private set; }
        [field: SerializeField] public bool HasRadicalIdeologyCombination { get; private set; }

        #endregion


        #region Initialization

        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;
            // InitIdeologies already ran SetTribeIdeologyAttributes. This second run keeps the
            // picked pair and recomputes the derived values.
            InitIdeologies(Tribe.Asset.Data.Ideologies);

            SetTribeIdeologyAttributes();
        }

        /// <summary>
        /// Each call appends new instances without clearing the existing ones, then recomputes.
        /// </summary>
        public void InitIdeologies(PCDataCitizenTribesTuple.IdeologiesTuple[] ideologies)
        {
            ideologies.ForEach(t =>
            {
                CreateIdeologyInstance(t.Item1, t.Item2);
            });
            SetTribeIdeologyAttributes();
        }

        private void CreateIdeologyInstance(string ideologyId, int ideologyLvl)
        {
            PCCitizenIdeologyInstance ideologyInstance =
                GenericFactory.Create<PCCitizenIdeologyInstance>(this, "Ideologies");

            ideologyInstance.Initialize(CitizenManager.GetState().IdeologyById.Get(ideologyId),
                ideologyLvl);
            // Any change to an instance recomputes the tribe's attributes. OnDestroy removes this
            // handler.
            ideologyInstance.EventIdeologyModified += OnIdeologyModified;

            Ideologies.Add(ideologyInstance);
        }

        private void OnIdeologyModified(PCCitizenIdeologyInstance a, int _1)
        {
            SetTribeIdeologyAttributes();
        }

        #endregion



        #region Getters

        public List<PCCitizenIdeologyInstance> GetIdeologies()
        {
            return Ideologies;
        }

        public PCCitizenIdeologyInstance GetMainIdeology()
        {
            return MainIdeology;
        }

        public PCCitizenIdeologyInstance GetSecondaryIdeology()
        {
            return SecondaryIdeology;
        }

        /// <summary>
        /// Returns a new list on every call with the four named combinations, leaving out Null.
        /// </summary>
        public static List<EIdeologyCombinationType> GenerateAllIdeologyCombinations()
        {
            return new List<EIdeologyCombinationType>()
            {
                EIdeologyCombinationType.OldWorldAutocracy,
                EIdeologyCombinationType.OldWorldLiberty,
                EIdeologyCombinationType.NewWorldAutocracy,
                EIdeologyCombinationType.NewWorldLiberty
            };
        }

        #endregion

        #region Ideology Validation

        private void ValidateIdeologies()
        {
            foreach (PCCitizenIdeologyInstance ideology in Ideologies)
            {
                // Only logs an error, once for each instance whose id another instance names as
                // its opposing ideology. The list itself is left unchanged.
                if (Ideologies.Find(i => i.GetOpposingIdeologyId() == ideology.GetId()))
                {
                    Debug.LogError($"PCCitizenTribe.ValidateIdeologies: two opposing ideologies [{ideology.GetId()} - {ideology.GetId()}] in tribe [{Tribe.GetId()}]");
                }
            }
        }

        #endregion

        #region Set Ideologies

        private void SetTribeIdeologyAttributes()
        {
            // Only instances whose Value is exactly 2 are candidates for the first draw.
            List<PCCitizenIdeologyInstance> mainIdeologies = Ideologies.Where(ideology => ideology.Value == 2).ToList();
            List<PCCitizenIdeologyInstance> secondaryIdeologies = Ideologies.Except(mainIdeologies).ToList();

            // Holds the current main ideology of every tribe the citizen manager returns,
            // including this tribe's own once it is set.
            List<PCCitizenIdeologyInstance> allTribeIdeologies =
                CitizenManager.GetTribes().Select(tribe => tribe.GetMainIdeology()).Distinct().ToList();


            // Draw ideologies of Tribe
            DrawIdeologies(mainIdeologies, allTribeIdeologies);

            // The remaining instances are drawn from only when the first draw left a slot empty,
            // for example when just one instance has Value 2.
            if (MainIdeology == null || SecondaryIdeology == null)
            {
                DrawIdeologies(secondaryIdeologies, allTribeIdeologies);
            }

            // These defaults hold for the world-first branches. The Autocracy and Liberty branches
            // swap them.
            MainIdeology.ShouldBeDisplayedAsMain = true;
            SecondaryIdeology.ShouldBeDisplayedAsMain = false;

            // A main of NewWorld with a secondary of Autocracy gives NewWorldAutocracy. A pairing
            // outside the four cases gives Null, and a main id matching none of the four branches
            // leaves IdeologyCombination at its previous value.
            if (MainIdeology.GetId() == "NewWorld")
            {
                IdeologyCombination = SecondaryIdeology.GetId() == "Autocracy"
                    ? EIdeologyCombinationType.NewWorldAutocracy
                    : SecondaryIdeology.GetId() == "Liberty"
                        ? EIdeologyCombinationType.NewWorldLiberty
                        : EIdeologyCombinationType.Null;

                MainIdeology.ShouldBeDisplayedAsMain = true;
                SecondaryIdeology.ShouldBeDisplayedAsMain = false;
            }
            else if (MainIdeology.GetId() == "OldWorld")
            {
                IdeologyCombination = SecondaryIdeology.GetId() == "Autocracy"
                    ? EIdeologyCombinationType.OldWorldAutocracy
                    : SecondaryIdeology.GetId() == "Liberty"
                        ? EIdeologyCombinationType.OldWorldLiberty
                        : EIdeologyCombinationType.Null;

                MainIdeology.ShouldBeDisplayedAsMain = true;
                SecondaryIdeology.ShouldBeDisplayedAsMain = false;
            }
            else if (MainIdeology.GetId() == "Autocracy")
            {
                // With main Autocracy and secondary OldWorld, the result is OldWorldAutocracy, and
                // the flags below mark the world ideology as the one to display as main.
                IdeologyCombination = SecondaryIdeology.GetId() == "OldWorld"
                    ? EIdeologyCombinationType.OldWorldAutocracy
                    : SecondaryIdeology.GetId() == "NewWorld"
                        ? EIdeologyCombinationType.NewWorldAutocracy
                        : EIdeologyCombinationType.Null;

                MainIdeology.ShouldBeDisplayedAsMain = false;
                SecondaryIdeology.ShouldBeDisplayedAsMain = true;
            }
            else if (MainIdeology.GetId() == "Liberty")
            {
                IdeologyCombination = SecondaryIdeology.GetId() == "OldWorld"
                    ? EIdeologyCombinationType.OldWorldLiberty
                    : SecondaryIdeology.GetId() == "NewWorld"
                        ? EIdeologyCombinationType.NewWorldLiberty
                        : EIdeologyCombinationType.Null;

                MainIdeology.ShouldBeDisplayedAsMain = false;
                SecondaryIdeology.ShouldBeDisplayedAsMain = true;
            }

            // The radical threshold is strict. If RadicalIdeologyValue were 3, values of 2 and 2
            // (sum 4) would be radical, while 2 and 1 (sum 3) would not.
            var totalCombinationToAssess = MainIdeology.Value + SecondaryIdeology.Value;
            HasRadicalIdeologyCombination = totalCombinationToAssess > Defaults.Data.RadicalIdeologyValue;

            ValidateIdeologies();
        }

        private void DrawIdeologies(List<PCCitizenIdeologyInstance> drawFromList,
            List<PCCitizenIdeologyInstance> ideologiesToExclude)
        {
            // An empty source list changes neither slot.
            if (drawFromList.Count == 0) return;
            var differentFromExcludedIdeologies = drawFromList.Except(ideologiesToExclude).ToList();
            if (MainIdeology == null)
            {
                // The candidates not in the exclusion list are preferred. If all of them are
                // excluded, any entry of drawFromList is taken.
                MainIdeology = differentFromExcludedIdeologies.Count > 0
                    ? differentFromExcludedIdeologies.GetRandomElement()
                    : drawFromList.GetRandomElement();
            }

            // If not found try assigning differing SO
            if (SecondaryIdeology == null)
            {
                // Entries equal to the main pick or in the exclusion list are left out here.
                var differentFromMainIdeology = drawFromList
                    .Where(ideologyInstance =>
                        ideologyInstance != MainIdeology && !ideologiesToExclude.Contains(ideologyInstance)).ToList();
                SecondaryIdeology =
                    differentFromMainIdeology.GetRandomElement();
            }

            // If not found assign any
            if (SecondaryIdeology == null)
            {
                // This fallback drops only the main pick, so an excluded entry can still become
                // the secondary.
                var differentFromMainIdeology = drawFromList
                    .Where(ideologyInstance =>
                        ideologyInstance != MainIdeology).ToList();
                SecondaryIdeology = differentFromMainIdeology.GetRandomElement();
            }
        }

        #endregion


        #region Helper Methods

        /// <summary>
        /// Sums absolute value gaps over every ideology id the citizen manager knows, counting a
        /// missing instance as 0. For example, X=2, Y=1 here against X=1, Z=2 there gives 1 + 1 + 2
        /// = 4. The result is the same in either direction.
        /// </summary>
        public int CalculateIdeologyDifference(PCCitizenTribe tribe2)
        {
            var ideologyDifference = 0;

            foreach (var ideologyId in CitizenManager.GetState().IdeologyById.Keys)
            {
                var value = TryGetIdeology(ideologyId, out PCCitizenIdeologyInstance tribeIdeology)
                    ? tribeIdeology.Value
                    : 0;

                var value2 =
                    tribe2.TribeIdeologyManager.TryGetIdeology(ideologyId, out PCCitizenIdeologyInstance tribeIdeology2)
                        ? tribeIdeology2.Value
                        : 0;

                ideologyDifference += Mathf.Abs(value - value2);
            }

            return ideologyDifference;
        }

        public bool TryGetIdeology(string ideologyId, out PCCitizenIdeologyInstance ideologyInstance)
        {
            // Returns the first instance whose id matches with ordinal string comparison, or false
            // with a null instance.
            ideologyInstance =
                Ideologies.Find(ideologyInstanceToMatch => ideologyInstanceToMatch.GetId().Equals(ideologyId));
            return ideologyInstance != null;
        }

        public void GetIdeologyInstance(PCCitizenIdeology ideology, out PCCitizenIdeologyInstance ideologyInstance)
        {
            // Matches by id, not by reference. The out value is null when no instance matches.
            ideologyInstance = GetIdeologies().Find(element => element.GetId() == ideology.GetId());
        }

        public override void OnDestroy()
        {
            // The handlers are detached only when the game controller allows it. base.OnDestroy
            // runs in every case.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                Ideologies.ForEach(ideology => ideology.EventIdeologyModified -= OnIdeologyModified);
            }

            base.OnDestroy();
        }
        #endregion
    }
}
