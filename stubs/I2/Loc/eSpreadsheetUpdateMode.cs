// Stand-in for I2 Localization's eSpreadsheetUpdateMode (I2.Loc): how imported rows join a source's terms.
namespace I2.Loc
{
    public enum eSpreadsheetUpdateMode
    {
        /// <summary>Updates the imported terms' texts, adds new terms and keeps all other terms.</summary>
        Merge
    }
}
