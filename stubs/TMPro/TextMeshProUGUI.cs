// Stand-in for TextMesh Pro's TextMeshProUGUI (TMPro): a UI text component; the game only passes it around.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
    }
}
