/*
 * Labels where a disease came from. None has value 0 and is the default.
 */
namespace PC.Citizens
{
    public enum EDiseaseSource
    {
        None,
        Event,
        Token,
        FromCluster,
        DiseaseSpread,
        Debug,
    }
}
