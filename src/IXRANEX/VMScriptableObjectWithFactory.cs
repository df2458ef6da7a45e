/*
 * Gives each subclass a nested Zenject PlaceholderFactory that creates TFinalClass.
 */
using Zenject;

namespace IXRANEX
{
    public class VMScriptableObjectWithFactory<TFinalClass> : VMSerializableScriptableObject
    {
        public class Factory : PlaceholderFactory<TFinalClass>
        {
        }
    }
}
