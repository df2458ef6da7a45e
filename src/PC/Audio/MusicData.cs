/*
 * Enums naming music artists and moods. EMusicMood lists None last, so default(EMusicMood) is
 * Ordinary, not None.
 */
namespace PC.Audio
{
    public enum EMusicArtist
    {
        Pawel,
        Bruce,
        Piotr,
        Songs,
    }

    public enum EMusicMood
    {
        Ordinary,
        Tension,
        Drama,
        Hope,
        None,
    }
}
