/*
 * Chooses whether onboarding highlights world objects, and which kind: resources, derelicts or
 * all.
 */
namespace PC.Onboarding
{
    public enum EOnboardingWorldViewActivation
    {
        None,
        HighlightObjects,
    }
    
    public enum EOnboardingWorldViewObjectsType
    {
        Resources,
        Derelicts,
        All
    }
}
