using UnityEngine;
using IXRANEX;

namespace PC.Hyperlinks
{
    /// <summary>
    /// Imported data for one hyperlink: the screen it opens and which part of that screen.
    /// </summary>
    [CreateAssetMenu(fileName = "PCHyperlinkAsset", menuName = "PC/Hyperlinks/PCHyperlinkAsset")]
    public class PCHyperlinkAsset : VMAsset<PCDataHyperlinksTuple>
    {
    }
}
