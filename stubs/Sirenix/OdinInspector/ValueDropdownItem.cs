// Stand-in for Odin Inspector's ValueDropdownItem (Sirenix.OdinInspector): one entry (shown text and value) of an editor dropdown.
namespace Sirenix.OdinInspector
{
    public struct ValueDropdownItem
    {
        public string Text;
        public object Value;

        public ValueDropdownItem(string text, object value)
        {
            Text = text;
            Value = value;
        }
    }
}
