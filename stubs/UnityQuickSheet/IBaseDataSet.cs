// Stand-in for Unity-QuickSheet's IBaseDataSet (UnityQuickSheet): a sheet asset holding the rows of one worksheet.
namespace UnityQuickSheet
{
    public interface IBaseDataSet<T>
    {
        T[] DataArray { get; }

        string GetWorksheetName();

        bool TryLoad(T defaultTuple, T[] extraData);
    }
}
