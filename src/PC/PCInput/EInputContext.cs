/*
 * Eighteen input contexts with implicit values from Default at 0 to CameraMovementOnly at 17. UI
 * and Secondary entries are interleaved, so no value range stands for one category.
 */
namespace PC.PCInput
{
    public enum EInputContext
    {
        Default,
        Standard,
        UIStandard,
        UIScroll,
        UITechLawTree,
        ClustersView,
        SecondaryGamepadCursor,
        UIGameplay,
        SecondaryMainPauseMenus,
        SecondaryToolbarSelection,
        SecondaryPauseMenuOnEsc,
        Empty,
        SecondaryClanInfo,
        SecondaryCarousel,
        LoadingScreen,
        SecondaryChangeBuildings,
        SecondaryEventsWindow,
        CameraMovementOnly
    }
}
