/*
 * Declares the UI controller contract: opening a tribe window, hiding windows, info and view
 * panels and tooltips, and queries on which windows are active. It also carries flags for the
 * current frame, hidden UI, pause-blocking animation and building mode.
 */
using System;
using PC;
using PC.Citizens;
using UnityEngine;

public interface IUIController {
    event Action EventUiRevealedOnStart;
    
    void OpenTribeWindow(PCCitizenTribe tribe);

    public enum EWindowTypeToNotHide {
        None, TechTree, LawTree, TribesInfoAndRelationsView
    }

    /// <summary>
    /// windowToRemainShown names one window kind that is kept out of the hiding; it defaults to
    /// None.
    /// </summary>
    void HideWindows(EWindowTypeToNotHide windowToRemainShown = EWindowTypeToNotHide.None);

    void HideInfoPanels(GameObject caller, bool instant);

    void HideViewPanels();
    
    void HideDefaultTooltip();

    bool AnyWindowActive();

    bool AnyFullscreenWindowActive();
    
    bool IsChapterViewActive();

    bool TribesAndRelationsActive();

    bool AnySettingsWindowActive();

    /// <summary>
    /// Both per-frame flags have setters, so callers record them as well as read them.
    /// </summary>
    bool WasAnyWindowActiveThisFrame { get; set; }
    
    bool WasAnySettingsWindowActiveThisFrame { get; set; }

    bool IsDuringBuilding { get; }

    PCResourceSet GetMaterialsForNewBuilds();

    bool SaveOrLoadMenuActive();
    
    bool EventWindowActive();

    bool QuestWindowActive();
    
    bool OnboardingWindowActive();

    bool AnimationForBlockPauseMenuActive { get; set; }

    bool IsUiHidden { get; set; }
    
    bool AnyTransitionWindowToggleActive { get; }

    void ToggleUiWithKeyboardInputsEnabled();
    
    bool IsBuildingPanelActive(out PCStructureInstance currentStructure);
}
