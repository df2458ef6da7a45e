using IXRANEX;
using UnityEngine;

/// <summary>
/// Asset containing data for a single Defaults as loaded from the spreadsheet.
/// </summary>
namespace PC.Defaults
{
    /// <summary>
    /// One defaults row as an asset.
    /// </summary>
    [CreateAssetMenu(fileName = "PCDefaults", menuName = "PC/Defaults/PCDefaultsAsset")]
    public class PCDefaultsAsset : VMAsset<PCDataDefaultsTuple>
    {

    }
}
