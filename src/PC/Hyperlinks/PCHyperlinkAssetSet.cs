using UnityEngine;
using IXRANEX;

namespace PC.Hyperlinks
{
    /// <summary>
    /// Groups the hyperlink assets built from the hyperlinks data sheet.
    /// </summary>
    [CreateAssetMenu(fileName = "PCHyperlinkAssetSet", menuName = "PC/Hyperlinks/PCHyperlinkAssetSet")]
    public class PCHyperlinkAssetSet : VMAssetSet<PCHyperlinkAsset, PCDataHyperlinksSheet, PCDataHyperlinksTuple>
    {
    }
}
