/*
 * A generic Dictionary subclass adding nothing but the IDictionaryWithNullValueAllowed interface.
 */
using System.Collections.Generic;

namespace IXRANEX
{
    public class DictionaryWithNullValueAllowed<Key, Value> : Dictionary<Key, Value>, IDictionaryWithNullValueAllowed
    {
    }
}
