/*
 * Three input modes. Standard comes first and is therefore the default value.
 */
namespace PC.PCInput
{
    public enum EInputMode
    {
        Standard,
        FirstUILayer,
        DeepUI,
    }
}
