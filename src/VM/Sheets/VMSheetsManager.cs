namespace VM.Sheets
{
    /// <summary>
    /// The sheets manager under the namespace that the generated sheet classes import.
    /// </summary>
    public class VMSheetsManager : IXRANEX.Sheets.VMSheetsManager
    {
    }
}
