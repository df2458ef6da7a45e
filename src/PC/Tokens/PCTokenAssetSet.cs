/*
 * Asset set type for token assets, creatable from the editor's asset menu, with no members of its
 * own.
 */
using UnityEngine;
using IXRANEX;

namespace PC.Tokens
{
    [CreateAssetMenu(fileName = nameof(PCTokenAssetSet), menuName = "PC/Tokens/PCTokenAssetSet")]
    public class PCTokenAssetSet : VMAssetSet<Tokens.PCTokenAsset, PCDataTokensSheet, PCDataTokensTuple>
    {

    }
}
