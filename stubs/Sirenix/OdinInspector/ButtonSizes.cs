// Stand-in for Odin Inspector's ButtonSizes (Sirenix.OdinInspector): the size of an inspector button.
namespace Sirenix.OdinInspector
{
    public enum ButtonSizes
    {
        Small = 0
    }
}
