// Stand-in for the game's I2 Localization Gender (I2.Loc): the grammatical gender that picks a text's gendered forms.
namespace I2.Loc
{
    public enum Gender
    {
        Unknown,
        Male,
        Female
    }
}
