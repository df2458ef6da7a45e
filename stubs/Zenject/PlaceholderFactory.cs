// Stand-in for Zenject's PlaceholderFactory<...>: Create builds the product through the container.
using System.Collections.Generic;

namespace Zenject
{
    public class PlaceholderFactory<TValue> : PlaceholderFactoryBase<TValue>
    {
        public virtual TValue Create()
        {
            return CreateInternal(new List<TypeValuePair>());
        }
    }

    /// <summary>
    /// Zenject also has factories with more parameters, but this stub stops at one.
    /// </summary>
    public class PlaceholderFactory<TParam1, TValue> : PlaceholderFactoryBase<TValue>
    {
        public virtual TValue Create(TParam1 param)
        {
            return CreateInternal(new List<TypeValuePair> { new TypeValuePair(typeof(TParam1), param) });
        }
    }
}
