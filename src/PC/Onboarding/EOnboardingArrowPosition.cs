/*
 * Four arrow placements listed clockwise from Top, with values 0 to 3.
 */
namespace PC.Onboarding
{
    public enum EOnboardingArrowPosition
    {
        Top,
        Right,
        Botton,
        Left
    }
}
