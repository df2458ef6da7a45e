using IXRANEX;
using UnityEngine;

/// <summary>
/// Asset set containing a set of Defaults and their arguments as loaded from the spreadsheet.
/// </summary>
namespace PC.Defaults
{
    /// <summary>
    /// Set of defaults assets built from the sheet.
    /// </summary>
    [CreateAssetMenu(fileName = "PCDefaultsAssetSet", menuName = "PC/Defaults/PCDefaultsAssetSet")]
    public class PCDefaultsAssetSet : VMAssetSet<PCDefaultsAsset, PCDataDefaultsSheet, PCDataDefaultsTuple>
    {

    }
}
