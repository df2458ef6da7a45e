namespace IXRANEX
{
    /// <summary>
    /// Marks a dictionary whose entries with a null value are saved too; other dictionaries
    /// leave such entries out of the save.
    /// </summary>
    public interface IDictionaryWithNullValueAllowed
    {
    }
}
