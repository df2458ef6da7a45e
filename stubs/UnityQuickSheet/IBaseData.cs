// Stand-in for Unity-QuickSheet's IBaseData (UnityQuickSheet): one row of a worksheet, known by its ID.
namespace UnityQuickSheet
{
    public interface IBaseData
    {
        string ID { get; }
    }
}
