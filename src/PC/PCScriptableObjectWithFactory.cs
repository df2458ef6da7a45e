/*
 * Gives each subclass a nested Zenject placeholder factory producing TFinalClass.
 */
using IXRANEX;
using Zenject;

namespace PC
{
	public class PCScriptableObjectWithFactory<TFinalClass> : VMSerializableScriptableObject
	{
		public class Factory : PlaceholderFactory<TFinalClass>
		{ }
	}
}
