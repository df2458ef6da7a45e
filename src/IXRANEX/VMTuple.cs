using System;

namespace IXRANEX
{
    /// <summary>
    /// A pair of values that the save can write (its items are plain fields).
    /// </summary>
    [Serializable]
    public class VMTuple<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;

        public VMTuple()
        {
        }

        public VMTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
