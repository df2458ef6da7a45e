/*
 * Runtime state of the onboarding flow. Initialize turns each asset into a sequence and an
 * instance, keeps starting frames by ID and chains the rest behind them by NextSequenceId, then
 * waits for game start to trigger the camera chain, possibly after a tick delay.
 * TryTriggerSequenceById starts a chain; CloseCurrent advances to the next unshown step or raises
 * the finished event; the skip methods mark a chain shown and close it. IsShown on each instance
 * stops a step from showing twice, and CurrentSequence is the single active step.
 */
using UnityEngine;
using IXRANEX;
using Zenject;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using Sirenix.OdinInspector;

namespace PC.Onboarding
{
    public class PCOnboardingSequenceManagerState : VMSerializableScriptableObject
    {
        /// <summary>
        /// Filled by Zenject injection; GameManager must be set before Initialize, which subscribes
        /// to it.
        /// </summary>
        [InjectAttribute] private PCOnboardingSequenceManager OnboardingSequenceManager;
        [InjectAttribute] private IGameManager GameManager;
        [InjectAttribute] private PCDefaults Defaults;


        /// <summary>
        /// Every sequence by data ID; a later asset with the same ID replaces the earlier entry.
        /// </summary>
        [SerializeField] private Dictionary<string, PCOnboardingSequence> AllSequencesById = new Dictionary<string, PCOnboardingSequence>();
        /// <summary>
        /// Only starting-frame instances; the public trigger and mark methods can reach nothing
        /// else.
        /// </summary>
        [SerializeField] private Dictionary<string, PCOnboardingSequenceInstance> StartSequencesById = new Dictionary<string, PCOnboardingSequenceInstance>();

        public PCOnboardingSequenceInstance CurrentSequence;

        /// <summary>
        /// Pending delayed camera trigger, cleared when it fires or on destroy.
        /// </summary>
        [SerializeField] private PCTimeTickBasedEvent CameraOnboardingEvent;

        /// <summary>
        /// When true, CloseCurrent keeps CurrentSequence after raising the finished event; it is
        /// reset to false only after CloseCurrent triggers a next step.
        /// </summary>
        public bool WasFinishEventInvokedForInstituteSequence = false;

        public void Initialize(PCOnboardingSequenceAssetSet actorsSet)
        {
            var elementBank = new List<PCOnboardingSequenceInstance>();
            const string TYPE_NAME = "PCOnboardingSequence";
            // First pass: one sequence and one instance per asset; non-starting instances wait in
            // elementBank to be linked.
            foreach (PCOnboardingSequenceAsset onboardingSequenceAsset in actorsSet.GetAssets())
            {
                PCOnboardingSequence newSequence = GenericFactory.Create<PCOnboardingSequence>(this, TYPE_NAME);
                newSequence.Initialize(onboardingSequenceAsset);
                PCOnboardingSequenceInstance newInstance = GenericFactory.Create<PCOnboardingSequenceInstance>(this);
                newInstance.Initialize(newSequence);
                AllSequencesById[newSequence.Asset.Data.ID] = newSequence;
                if (newInstance.OnboardingSequence.Asset.Data.IsStartngFrame)
                {
                    StartSequencesById[newInstance.OnboardingSequence.Asset.Data.ID] = newInstance;
                }
                else
                {
                    elementBank.Add(newInstance);
                }
            }


            // Second pass: from each start, follow NextSequenceId through the bank, removing each
            // match so it joins one chain only. Example: start A names B, B names C, C names an ID
            // not in the bank, giving A then B then C; if C named B instead, B is already gone and
            // the chain ends, so cycles cannot loop. Instances no chain reaches stay unlinked and
            // cannot be triggered.
            foreach (PCOnboardingSequenceInstance startElement in StartSequencesById.Values)
            {
                PCOnboardingSequenceInstance nextElement = startElement;
                while (true)
                {
                    string nextId = nextElement.OnboardingSequence.Asset.Data.NextSequenceId;
                    var foundNextElement = elementBank.Find((seq) =>
                    {
                        return seq.OnboardingSequence.Asset.Data.ID == nextId;
                    });

                    if (foundNextElement == null)
                    {
                        break;
                    }

                    elementBank.Remove(foundNextElement);
                    // Both setters re-check the IDs, which match here by construction, so both
                    // links are set.
                    nextElement.NextSequence = foundNextElement;
                    foundNextElement.PrevSequence = nextElement;
                    nextElement = foundNextElement;
                }

            }

            GameManager.AddOnGameStartedListener(OnGameStarted);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            AllSequencesById?.Clear();
            AllSequencesById = null;

            StartSequencesById?.Clear();
            StartSequencesById = null;

            CurrentSequence = null;
            CameraOnboardingEvent = null;


            GameManager?.RemoveOnGameStartedListener(OnGameStarted);
        }

        /// <summary>
        /// Runs once: unsubscribes first, then triggers the camera chain after IntroDelayTicks
        /// ticks, or at once when the delay is zero or less.
        /// </summary>
        private void OnGameStarted()
        {
            GameManager.RemoveOnGameStartedListener(OnGameStarted);
            if (Defaults.IntroDelayTicks() > 0)
            {
                CameraOnboardingEvent = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(Defaults.IntroDelayTicks(), RunCameraOnboarding);
            }
            else
            {
                RunCameraOnboarding(null);
            }
        }

        /// <summary>
        /// Marks the whole chain from a start as shown without displaying it, so later
        /// TryTriggerSequenceById calls for that key do nothing; unknown keys log an error.
        /// </summary>
        public void MarkAsShownSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey id)
        {
            string idString = OnboardingStaticKeys.EStartingIDKeyToString(id);

            PCOnboardingSequenceInstance sequence;
            if (!StartSequencesById.TryGetValue(idString, out sequence))
            {
                Debug.LogError("incorrect onboarding sequence id");
                return;
            }

            MarkSequenceRecursively(sequence, true);
        }

        /// <summary>
        /// Starts a chain only when its first step is unshown; allowNull is passed on to
        /// TriggerSequence.
        /// </summary>
        public void TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey id, bool allowNull = false)
        {
            string idString = OnboardingStaticKeys.EStartingIDKeyToString(id);

            PCOnboardingSequenceInstance sequence;
            if (!StartSequencesById.TryGetValue(idString, out sequence))
            {
                Debug.LogError("incorrect onboarding sequence id");
                return;
            }

            if (sequence.IsShown)
            {
                return;
            }

            TriggerSequence(sequence, allowNull);
        }

        /// <summary>
        /// Resolves the step's scene elements by ElementID, then makes it current and raises the
        /// triggered event. A missing required element aborts through SkipFullSequence, which acts
        /// on CurrentSequence, not on this step: with nothing current the step stays unshown and
        /// can be tried again, and when called from CloseCurrent the previous step's chain is
        /// marked shown and finished.
        /// </summary>
        private void TriggerSequence(PCOnboardingSequenceInstance sequence, bool allowNull)
        {
            // FindObjectsOfType returns only active objects by default, so a hidden element cannot
            // satisfy an ID.
            PCOnboardingElement[] onboardingElements = GameObject.FindObjectsOfType<PCOnboardingElement>();

            List<PCOnboardingElement> onboardingElementList = onboardingElements.ToList();

            var onboardingElement = onboardingElementList.Find((elem) =>
            {
                return elem.ElementID == sequence.UIElementID;
            });

            // An empty UIElementID is allowed and leaves OnboardingElement null; allowNull only
            // silences the error for a named but missing element.
            if (onboardingElement == null && !sequence.UIElementID.IsNullOrEmpty())
            {
                if (!allowNull)
                {
                    Debug.LogError("No active onboarding element with id: [" + sequence.UIElementID + "]. Sequence id : [" + sequence.ID + "]");
                }

                SkipFullSequence();
                return;
            }

            // Closing and arrow-override elements are optional, but once an ID is given a missing
            // element logs an error whatever allowNull says.
            PCOnboardingElement closingOnboardingElement = null;
            if (!sequence.UIElementToCloseID.IsNullOrEmpty())
            {
                closingOnboardingElement = onboardingElementList.Find((elem) =>
                {
                    return elem.ElementID == sequence.UIElementToCloseID;
                });

                if (closingOnboardingElement == null)
                {
                    Debug.LogError("No active onboarding element with id: [" + sequence.UIElementToCloseID + "]. Sequence id : [" + sequence.ID + "]");
                    SkipFullSequence();
                    return;
                }
            }



            PCOnboardingElement overrideOnboardingElement = null;
            if (!sequence.UIElementArrowOverride.IsNullOrEmpty())
            {
                overrideOnboardingElement = onboardingElementList.Find((elem) =>
                {
                    return elem.ElementID == sequence.UIElementArrowOverride;
                });

                if (overrideOnboardingElement == null)
                {
                    Debug.LogError("No active onboarding element with id: [" + sequence.UIElementArrowOverride + "]. Sequence id : [" + sequence.ID + "]");
                    SkipFullSequence();
                    return;
                }
            }

            PCOnboardingElement secondaryOverrideOnboardingElement = null;
            if (!sequence.UIElementSecondaryArrowOverride.IsNullOrEmpty())
            {
                secondaryOverrideOnboardingElement = onboardingElementList.FirstOrDefault((elem) =>
                {
                    return elem.ElementID == sequence.UIElementSecondaryArrowOverride;
                });

                if (secondaryOverrideOnboardingElement == null)
                {
                    Debug.LogError("No active onboarding element with id: [" + sequence.UIElementSecondaryArrowOverride + "]. Sequence id : [" + sequence.ID + "]");
                    SkipFullSequence();
                    return;
                }
            }

            // Assigned only after every lookup succeeded; IsShown is set before the
            // skip-preference check, so with onboarding skipped the step is still recorded as
            // shown.
            sequence.OnboardingElement = onboardingElement;
            sequence.ClosingOnboardingElement = closingOnboardingElement;
            sequence.PrimaryArrowOverride = overrideOnboardingElement;
            sequence.SecondaryArrowOverride = secondaryOverrideOnboardingElement;
            sequence.IsShown = true;


            if (VMUserPrefsManager.GetValue(PCUserPrefsKeys.OnboardingSkippedKey))
            {
                SkipFullSequence();
                return;
            }

            // Replaces any step already current without closing it or raising its finished event.
            CurrentSequence = sequence;
            OnboardingSequenceManager.EventOnboardingSequenceTriggered?.Invoke(CurrentSequence);
        }

        /// <summary>
        /// Clears the skip preference and marks every chain unseen, so each start can trigger
        /// again.
        /// </summary>
        public void MarkAllSeqAsUnseen()
        {
            RestoreOnboarding();

            foreach (PCOnboardingSequenceInstance seq in StartSequencesById.Values)
            {
                MarkSequenceRecursively(seq, false);
            }
        }

        public void RestoreOnboarding()
        {
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.OnboardingSkippedKey, false);
        }

        /// <summary>
        /// Persists the skip preference, which makes later TriggerSequence calls skip, then ends
        /// the current chain.
        /// </summary>
        public void SkipOnboarding()
        {
            VMUserPrefsManager.SetValue(PCUserPrefsKeys.OnboardingSkippedKey, true);
            SkipFullSequence();
        }

        /// <summary>
        /// Returns false when nothing is current, otherwise CloseCurrent's result, which is true
        /// since it is called with no id.
        /// </summary>
        public bool SkipFullSequence()
        {
            if (CurrentSequence == null)
            {
                return false;
            }

            MarkSequenceRecursively(CurrentSequence, true);
            return CloseCurrent();
        }

        /// <summary>
        /// Walks NextSequence links until null; Initialize links each instance at most once, so the
        /// walk ends.
        /// </summary>
        private void MarkSequenceRecursively(PCOnboardingSequenceInstance sequence, bool wasShown)
        {
            PCOnboardingSequenceInstance seq = sequence;
            while (seq != null)
            {
                seq.IsShown = wasShown;

                seq = seq.NextSequence;
            }
        }

        /// <summary>
        /// With a non-empty id, closes only if it equals the current step's ID, e.g.
        /// CloseCurrent("X") while "Y" is current returns false and changes nothing.
        /// </summary>
        public bool CloseCurrent(string id = "")
        {
            if (CurrentSequence == null)
            {
                return false;
            }

            if (!id.IsNullOrEmpty() && CurrentSequence.ID != id)
            {
                return false;
            }

            // No next step, or one already shown, ends the chain: the finished event fires with
            // the current step, which is then cleared unless the institute flag is set.
            if (CurrentSequence.NextSequence == null || CurrentSequence.NextSequence.IsShown)
            {
                OnboardingSequenceManager.EventOnboardingSequenceFinished?.Invoke(CurrentSequence);
                if (!WasFinishEventInvokedForInstituteSequence)
                {
                    CurrentSequence = null;
                }
                return true;
            }

            // A missing primary element skips without logging; that skip re-enters CloseCurrent,
            // finds the next step now shown, and fires the finished event.
            TriggerSequence(CurrentSequence.NextSequence, true);
            WasFinishEventInvokedForInstituteSequence = false;

            return true;
        }

        /// <summary>
        /// Ignores its argument; drops the pending event reference before triggering the camera
        /// chain with errors enabled.
        /// </summary>
        private void RunCameraOnboarding(PCTimeTickBasedEvent tickBasedEvent)
        {
            CameraOnboardingEvent = null;
            TryTriggerSequenceById(PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Camera_Movement, false);
        }

    }
}
