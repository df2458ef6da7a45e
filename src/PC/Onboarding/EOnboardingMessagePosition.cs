/*
 * A three-by-three grid of message anchors in row order, top row first, so value 4 is
 * MiddleCenter.
 */
namespace PC.Onboarding
{
    public enum EOnboardingMessagePosition
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
