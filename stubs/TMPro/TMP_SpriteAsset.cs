// Stand-in for TextMesh Pro's TMP_SpriteAsset (TMPro): an asset that keeps the sprite sheet texture the text's inline icons come from.
namespace TMPro
{
    public class TMP_SpriteAsset : UnityEngine.ScriptableObject
    {
        public UnityEngine.Texture spriteSheet;
    }
}
