/*
 * Handles one tribe's response to law events. Initialize stores the tribe and subscribes four
 * handlers to the law manager's state, and each handler works out a backing sum for that tribe and
 * passes it to ApplyBacking. For per-tribe laws the sum depends on whether the tribe is among the
 * selected tribes; for other laws it is looked up by the tribe's ideology combination. Suspension
 * negates the sum so that it offsets what establishing or retrieving the law adds. Inactive tribes
 * are skipped, and suspensions or retrievals flagged as caused by resources are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using PC.Laws;
using UnityEngine;
using IXRANEX;
using Zenject;


namespace PC.Citizens
{
    public class PCCitizenTribeLawManager : VMSerializableScriptableObject
    {
        [SerializeField]
        private PCCitizenTribe Tribe = default;
        [Inject]
        private PCLawManager LawManager = default;


        /// <summary>
        /// Must run after injection, since LawManager is used here; calling it twice would
        /// subscribe every handler twice, so each would run twice per event.
        /// </summary>
        internal void Initialize(PCCitizenTribe tribe)
        {
            Tribe = tribe;

            LawManager.GetState().EventLawEstablished += OnNewLawEstablished;
            LawManager.GetState().EventLawTribeSelectionChanged += OnLawTribeSelectionChanged;
            LawManager.GetState().EventLawSuspension += OnLawSuspension;
            LawManager.GetState().EventLawRetrieval += OnLawRetrieval;
        }


        private void OnNewLawEstablished(PCLaw law)
        {
            if (TryCountBackingLawAndApply(law, out int backingSum))
            {
                Debug.Log($"{nameof(PCCitizenTribeLawManager)}.{nameof(OnNewLawEstablished)}[{law.GetId()}][{Tribe.GetId()}]: backing sum [{backingSum}]");
            }
        }

        private void OnLawTribeSelectionChanged(PCLaw law, List<PCCitizenTribe> tribesWithChangedSelection)
        {
            // Unlike the other handlers, this one also requires a per-tribe law, because only
            // per-tribe laws read the selection.
            if (!Tribe.IsActive() || !law.IsPerTribe)
            {
                return;
            }

            // Only a tribe whose own selection changed recomputes; the sum uses the law's current
            // SelectedTribes and is not negated.
            if (tribesWithChangedSelection.Contains(Tribe))
            {
                var backingSum = GetLawBackingSum(law, law.SelectedTribes);
                ApplyBacking(backingSum);

                Debug.Log($"{nameof(PCCitizenTribeLawManager)}.{nameof(OnLawTribeSelectionChanged)}[{law.GetId()}][{Tribe.GetId()}]: backing sum [{backingSum}]");
            }
        }

        private void OnLawSuspension(PCLaw law, List<PCCitizenTribe> prevSelectedTribes)
        {
            // Resource-caused suspensions are skipped here, and retrievals of such laws are
            // skipped in OnLawRetrieval, so the two stay paired.
            if (law.ResourcesCausedSuspension)
            {
                return;
            }

            // The tribe list passed with the event, not law.SelectedTribes, decides per-tribe
            // membership here, and the sum is negated.
            if (TryCountSuspendedBackingLawAndApply(law, prevSelectedTribes, out int backingSum))
            {
                Debug.Log($"{nameof(PCCitizenTribeLawManager)}.{nameof(OnLawSuspension)}[{law.GetId()}][{Tribe.GetId()}]: backing sum [{backingSum}]");
            }
        }

        private void OnLawRetrieval(PCLaw law)
        {
            if (law.ResourcesCausedSuspension)
            {
                return;
            }

            if (TryCountBackingLawAndApply(law, out int backingSum))
            {
                Debug.Log($"{nameof(PCCitizenTribeLawManager)}.{nameof(OnLawRetrieval)}[{law.GetId()}][{Tribe.GetId()}]: backing sum [{backingSum}]");
            }
        }


        private bool TryCountSuspendedBackingLawAndApply(PCLaw law, IEnumerable<PCCitizenTribe> prevSelectedTribes, out int backingSum)
        {
            return TryCountBackingLawAndApply(law, prevSelectedTribes, true, out backingSum);
        }

        private bool TryCountBackingLawAndApply(PCLaw law, out int backingSum)
        {
            return TryCountBackingLawAndApply(law, law.SelectedTribes, false, out backingSum);
        }

        /// <summary>
        /// Returns false with backingSum 0 when the tribe is inactive, so callers log only when a
        /// sum was applied.
        /// </summary>
        private bool TryCountBackingLawAndApply(PCLaw law, IEnumerable<PCCitizenTribe> selectedTribes, bool reverseBacking, out int backingSum)
        {
            backingSum = 0;
            
            if (!Tribe.IsActive())
            {
                return false;
            }
            
            backingSum = GetLawBackingSum(law, selectedTribes, reverseBacking);

            ApplyBacking(backingSum);
            return true;
        }

        private int GetLawBackingSum(PCLaw law, IEnumerable<PCCitizenTribe> selectedTribes, bool reverseBacking = false)
        {
            var backingSum = 0;
            
            // Per-tribe laws take Item1 of the selected or unselected backing tuple; for example,
            // a tribe found in selectedTribes gets PerTribeBackingSelected.Item1. Other laws look
            // up the tribe's ideology combination and leave 0 when it has no entry.
            if (law.IsPerTribe)
            {
                backingSum = selectedTribes.Contains(Tribe)
                    ? law.Asset.Data.PerTribeBackingSelected.Item1
                    : law.Asset.Data.PerTribeBackingUnselected.Item1;
            }
            else if (law.BackingEffectByCombinationType.TryGetValue(Tribe.GetIdeologyCombination(), out var backingEffect))
            {
                backingSum += backingEffect.Item1;
            }

            // Reversal only negates: a sum of 3 becomes -3.
            return reverseBacking ? -backingSum : backingSum;
        }

        private void ApplyBacking(int backingSum)
        {
        }
    }
}
