// Stand-in for the Unity engine's Sprite (UnityEngine).
namespace UnityEngine
{
    /// <summary>
    /// A rectangle of a texture with a pivot, used as an icon or image.
    /// </summary>
    public class Sprite : Object
    {
        [SerializeField] private Texture2D Texture;

        [SerializeField] private Rect Area;

        [SerializeField] private Vector2 Pivot;

        public Texture2D texture
        {
            get { return Texture; }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            Sprite sprite = new Sprite();
            sprite.Texture = texture;
            sprite.Area = rect;
            sprite.Pivot = pivot;
            return sprite;
        }
    }
}
