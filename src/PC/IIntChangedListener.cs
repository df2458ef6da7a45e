/*
 * Callback that receives a changed integer value.
 */
namespace PC
{
	public interface IIntChangedListener
	{
		void OnValueChanged(int value);
	}
}
